// Stand-in for the game's EnemyHeartHugger, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHeartHugger : MonoBehaviour
{
    public enum State { Idle, Lure, LureStop, ChompGasp, Chomp, AggroGrow }
    public State currentState;
    public float stateTimer;
    public bool stateStart;
    public float lookAtActiveTimer;
    public PlayerAvatar currentTarget;
    public Transform headLook;
    private void Update() { stateTimer += Time.deltaTime; if (lookAtActiveTimer > 0f) lookAtActiveTimer -= Time.deltaTime; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StateSetRPC(State _state) { currentState = _state; stateStart = true; stateTimer = 0f; }
}
