// Stand-in for the game's EnemyBirthdayBoy, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBirthdayBoy : MonoBehaviour
{
    public enum State { Idle, IdleAway, ActionTarget, Annoy, Den, HideScenery }
    public State currentState;
    public bool stateImpulse;
    public float onScreenTimer;
    public int balloonsBlown;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.IdleAway); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; onScreenTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    private void BlowBalloonAnimation() { balloonsBlown++; }
}
