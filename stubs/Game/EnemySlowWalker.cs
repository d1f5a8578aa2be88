// Stand-in for the game's EnemySlowWalker, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemySlowWalker : MonoBehaviour
{
    public enum State { Idle, Roam, Sneak, LookUnder, Attack, StuckAttack }
    public Enemy enemy;
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Roam); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
}
