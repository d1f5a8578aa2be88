// Stand-in for the game's EnemyBombThrower, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBombThrower : MonoBehaviour
{
    public enum State { Idle, Hunt, Chase, Dig }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public bool headGrown;
    public PlayerAvatar playerTarget;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Hunt); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void HeadGrownSet(bool _headGrown) { headGrown = _headGrown; }
}
