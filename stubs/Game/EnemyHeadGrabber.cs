// Stand-in for the game's EnemyHeadGrabber, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHeadGrabber : MonoBehaviour
{
    public enum State { Idle, Roam, RoamFast, Attack, IdleBreaker, GrabHead, ReleaseHead }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public Quaternion horizontalRotationTarget = Quaternion.identity;
    public bool headTargetActive;
    public PlayerAvatar headTarget;
    public int attackType = -1, idleBreakerType = -1;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Roam); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void AttackSetRPC(int _type) { attackType = _type; }
    public void IdleBreakerSetRPC(int _type) { idleBreakerType = _type; }
    public void UpdateHeadTargetActiveRPC(bool _active) { headTargetActive = _active; }
    // The grabbed head is carried in front of the grabber, outside its Update.
    private void LateUpdate() { if (headTargetActive && headTarget != null) headTarget.transform.position = transform.position + transform.forward; }
}
