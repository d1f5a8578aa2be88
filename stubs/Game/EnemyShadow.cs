// Stand-in for the game's EnemyShadow, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyShadow : MonoBehaviour
{
    public enum State { Idle, Follow, CoolDown, Slap, StuckAttack }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public PlayerAvatar playerTarget;
    public int attacksPlayed;
    private void Update()
    {
        if (stateImpulse && (currentState == State.Slap || currentState == State.StuckAttack)) attacksPlayed++;
        stateImpulse = false;
        if (currentState == State.Idle) currentState = State.Follow;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
}
