// Stand-in for the game's EnemyTumbler, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyTumbler : MonoBehaviour
{
    public enum State { Idle, Roam, MoveToPlayer, Tell, Tumble }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public Quaternion lookDirection = Quaternion.identity;
    private void Update() { stateTimer += Time.deltaTime; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
}
