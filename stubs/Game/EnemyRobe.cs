// Stand-in for the game's EnemyRobe, written from the plug-in's calls (patch targets only).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyRobe : MonoBehaviour
{
    public enum State { Idle, Roam }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Roam); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
}
