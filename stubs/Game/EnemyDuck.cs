// Stand-in for the game's EnemyDuck, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyDuck : MonoBehaviour
{
    public enum State { Idle, Roam, AttackStart, Transform, ChaseTowards, DeTransform }
    public Enemy enemy;
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public Quaternion rotationTarget = Quaternion.identity;
    public PlayerAvatar playerTarget;
    public SpringQuaternion rotationSpring = new SpringQuaternion();
    public Transform followOffsetTransform;
    public Transform bodyTransform;
    public Transform bodyTargetTransform;
    public SpringQuaternion bodySpring = new SpringQuaternion();
    public Transform headLookAtSource;
    public Transform headLookAtTarget;
    public SpringQuaternion headLookAtSpring = new SpringQuaternion();
    public int idleBreakers;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { stateTimer += Time.deltaTime; if (currentState == State.Idle) UpdateState(State.Roam); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void UpdatePlayerTargetRPC(int _photonViewID) { var v = PhotonView.Find(_photonViewID); playerTarget = v != null ? v.GetComponent<PlayerAvatar>() : null; }
    public void IdleBreakerSet() { idleBreakers++; }
}
