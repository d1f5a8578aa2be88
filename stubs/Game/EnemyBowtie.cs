// Stand-in for the game's EnemyBowtie, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBowtie : MonoBehaviour
{
    public enum State { Idle, Move, Leave, LockAndLoad }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public PlayerAvatar playerTarget;
    public float leaveSpeed = 5f;
    public Collider hurtColliderLeave;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Move); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
}
