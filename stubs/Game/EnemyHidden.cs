// Stand-in for the game's EnemyHidden, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHidden : MonoBehaviour
{
    public enum State { Idle, Roam, PlayerPickup, PlayerMove, PlayerRelease }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public Quaternion rotationTarget = Quaternion.identity;
    public PlayerAvatar playerTarget;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Roam); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void UpdatePlayerTargetRPC(int _photonViewID) { var v = PhotonView.Find(_photonViewID); playerTarget = v != null ? v.GetComponent<PlayerAvatar>() : null; }
}
