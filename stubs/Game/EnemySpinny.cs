// Stand-in for the game's EnemySpinny, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemySpinny : MonoBehaviour
{
    public enum State { Idle, Roam, GoToPlayer, WaitForRoulette, Roulette, RouletteEndPause, RouletteEnd, RouletteEffect, CloseMouth, Cinematic }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public float maxStateTimer;
    public PlayerAvatar playerTarget;
    public int rouletteRotations;
    public float rouletteSpeed;
    public bool RouletteGoingOn() => currentState >= State.WaitForRoulette && currentState <= State.CloseMouth;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (currentState == State.Idle) { UpdateState(State.Roam); return; }
        if (!RouletteGoingOn() && currentState != State.Cinematic) return;
        if (stateImpulse) { stateImpulse = false; stateTimer = 0f; }
        stateTimer += Time.deltaTime;
        if (stateTimer >= 0.5f) UpdateState(currentState >= State.CloseMouth ? State.Idle : currentState + 1);
    }
    public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void UpdatePlayerTargetRPC(int _photonViewID) { var v = PhotonView.Find(_photonViewID); playerTarget = v != null ? v.GetComponent<PlayerAvatar>() : null; }
    public void GetAndSyncRandomRotationRPC(int _rotations, float _speed) { rouletteRotations = _rotations; rouletteSpeed = _speed; }
}
