// Stand-in for the game's EnemyTick, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyTick : MonoBehaviour
{
    public enum State { Idle, Roam, Bite, RunAway }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public PlayerAvatar playerTarget;
    private void Update()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = 0f; }
        stateTimer += Time.deltaTime;
        if (currentState == State.Bite && stateTimer >= 1f) { currentState = State.RunAway; stateImpulse = true; }
        else if (currentState == State.RunAway && stateTimer >= 1f) { currentState = State.Idle; stateImpulse = true; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void UpdatePlayerTargetRPC(int _photonViewID) { var v = PhotonView.Find(_photonViewID); playerTarget = v != null ? v.GetComponent<PlayerAvatar>() : null; }
}
