// Stand-in for the game's EnemyElsa, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyElsa : MonoBehaviour
{
    public enum State { IdleSmall, RoamSmall, GoToPlayerUnderSmall, TransformSmallToBig, IdleBig, GoToPlayerBig, LookUnderStartBig, LookUnderBig, TransformBigToSmall }
    public Enemy enemy;
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public float angryTimer;
    public int barks;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.IdleSmall) UpdateState(State.RoamSmall); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void BarkRPC() { barks++; }
    public void TransformSmallToBigRPC() { transform.localScale = Vector3.one * 2f; stateTimer = 1f; }
    public void TransformBigToSmallRPC(bool _fast) { transform.localScale = Vector3.one; stateTimer = 1f; }
}
