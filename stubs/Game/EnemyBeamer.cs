// Stand-in for the game's EnemyBeamer, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyBeamer : MonoBehaviour
{
    public enum State { Idle, Roam, AttackStart, Attack, MeleeStart }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public bool moveFast;
    public Transform aimVerticalTransform;
    public Transform laserRayTransform;
    public bool laserActive;
    public Vector3 laserDirection;
    public int meleeTriggers;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Roam); VerticalAimLogic(); LaserLogic(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    private void VerticalAimLogic() { if (laserRayTransform != null && aimVerticalTransform != null && currentState == State.Attack) laserRayTransform.rotation = aimVerticalTransform.rotation; }
    private void LaserLogic() { laserActive = currentState == State.Attack; if (laserActive) laserDirection = laserRayTransform.forward; }
    public void MeleeTriggerRPC() { meleeTriggers++; }
    public void MoveFastRPC(bool _moveFast) { moveFast = _moveFast; }
}
