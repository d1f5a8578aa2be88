// Stand-in for the game's EnemyBang, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBang : MonoBehaviour
{
    public enum State { Idle, Move, Fuse, Explode }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public bool fuseActive;
    public float fuseLerp;
    public Quaternion horizontalRotationTarget = Quaternion.identity;
    public Transform rotationTransform;
    public bool talkBreaker;
    public int explodeCount;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Move); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void FuseRPC(bool _active, float _lerp) { fuseActive = _active; fuseLerp = _lerp; }
    public void TalkBreakerRPC(bool _active) { talkBreaker = _active; }
    public void ExplodeRPC() { explodeCount++; currentState = State.Explode; }
}
