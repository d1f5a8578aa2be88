// Stand-in for the game's EnemyHunter, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHunter : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, Aim, Shoot, LeaveStart }
    public Enemy enemy;
    public Transform verticalAimTransform;
    public Transform gunAimTransform;
    public HurtCollider hurtCollider;
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public Vector3 investigatePoint;
    public bool investigatePointHasTransform;
    public bool shootFast;
    public int shotsFired;
    public Transform targetPlayer;
    public Quaternion horizontalAimTarget = Quaternion.identity;
    public Quaternion investigateAimHorizontal = Quaternion.identity;
    public Quaternion investigateAimVertical = Quaternion.identity;
    public float hurtColliderTimer;
    public bool lineRendererActive;
    public float lineRendererLerp;
    public Vector3 lastShotPosition;
    public int shotsReceived;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Roam); HurtColliderTimer(); LineRendererLogic(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void ShootRPC(Vector3 _hitPosition, PhotonMessageInfo _info) { lastShotPosition = _hitPosition; shotsReceived++; shotsFired++; hurtColliderTimer = 0.25f; lineRendererActive = true; lineRendererLerp = 0f; }
    private void HurtColliderTimer()
    {
        if (hurtColliderTimer > 0f) hurtColliderTimer -= Time.deltaTime;
        if (hurtCollider != null) hurtCollider.gameObject.SetActive(hurtColliderTimer > 0f);
    }
    private void LineRendererLogic() { if (lineRendererActive) { lineRendererLerp += Time.deltaTime * 4f; if (lineRendererLerp >= 1f) lineRendererActive = false; } }
}
