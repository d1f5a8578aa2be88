// Stand-in for the game's EnemyFloater, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyFloater : MonoBehaviour
{
    public enum State { Idle, Roam, Sneak, ChargeAttack, DelayAttack, Attack }
    public Enemy enemy;
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public int floatingFrames;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Roam); FloatingAnimation(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    private void FloatingAnimation() { floatingFrames++; }
}
