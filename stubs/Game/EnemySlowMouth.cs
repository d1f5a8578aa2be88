// Stand-in for the game's EnemySlowMouth, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemySlowMouth : MonoBehaviour
{
    public enum State
    {
        Spawn, Idle, Roam, IdlePuke, Investigate, NoticeToChase, Chase, GoToPlayer, GoToPlayerOver, GoToPlayerUnder,
        MoveBackToNavMesh, Attack, Attached, Puke, Detatch, Leave, Despawn
    }

    public State currentState = State.Idle;
    public EnemyRigidbody enemyRigidbody;
    public PhysGrabObject physGrabObject;
    public Transform followTarget, mouthTransform, centerTransform;
    public SemiPuke semiPuke;
    public EnemySlowMouthAnim enemySlowMouthAnim;
    public Collider enemyCollider;
    public Sound soundDetach = new Sound(), soundDetachVO = new Sound();

    private bool stateImpulse, stateStartFixed;
    private float stateTimer, enemyHiddenTimer, idlePukeCooldown, idleBreakerVOCooldown, stuckTimer, randomNudgeTimer, possessCooldown, attachedTimer;
    private State idlePukePreviousState = State.Idle;
    private PlayerAvatar playerTarget;
    private Transform currentTarget;
    private Vector3 agentDestination, followPointPositionPrev;
    private EnemySlowMouthAttaching enemySlowMouthAttaching;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (currentState == State.Idle) UpdateStateRPC(State.Roam);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        stateStartFixed = false;
        if (enemyHiddenTimer > 0f) enemyHiddenTimer -= Time.fixedDeltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStateRPC(State _state, PhotonMessageInfo _info = default)
    {
        currentState = _state;
        stateImpulse = true;
        stateStartFixed = true;
        stateTimer = 0f;
    }

    private void UpdatePlayerTargetRPC(int _photonViewID, PhotonMessageInfo _info = default)
    {
        PhotonView view = PhotonView.Find(_photonViewID);
        playerTarget = view != null ? view.GetComponent<PlayerAvatar>() : null;
        if (playerTarget != null) currentTarget = SemiFunc.PlayerGetFaceEyeTransform(playerTarget) ?? playerTarget.transform;
    }

    private void StateMachine(bool _fixedUpdate)
    {
        if (currentState == State.Detatch) UpdateStateRPC(State.Idle);
    }

    private void LoopSounds() { }
    private void OverrideHideEnemy() { enemyHiddenTimer = Mathf.Max(enemyHiddenTimer, 0.1f); }
    // The game's side of the attack on the target: the flying mouth in Attack, the mouth on the target's visuals (a local
    // part and the jaws others see) once Attached.
    private void PlayerEffects()
    {
        if (playerTarget == null) return;
        if (currentState == State.Attack && enemySlowMouthAttaching == null)
        {
            enemySlowMouthAttaching = new GameObject("EnemySlowMouthAttaching").AddComponent<EnemySlowMouthAttaching>();
            enemySlowMouthAttaching.enemySlowMouth = this;
        }
        var visuals = playerTarget.playerAvatarVisuals;
        if (currentState != State.Attached || visuals == null || visuals.GetComponentInChildren<EnemySlowMouthAttached>(true) != null) return;
        var attached = new GameObject("EnemySlowMouthAttached").AddComponent<EnemySlowMouthAttached>();
        attached.transform.SetParent(visuals.transform, false);
        attached.enemySlowMouth = this;
        attached.localParentTransform = Part(attached.transform, "Local", true);
        attached.otherTopJawTransform = Part(attached.transform, "TopJaw", false);
        attached.otherBotJawTransform = Part(attached.transform, "BotJaw", false);
    }

    private static Transform Part(Transform parent, string name, bool shown)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.enabled = shown;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        go.SetActive(shown);
        return go.transform;
    }

    private void AnimStateIdle() { if (enemySlowMouthAnim != null) enemySlowMouthAnim.animState = "Idle"; }
    private void AnimStatePuke() { if (enemySlowMouthAnim != null) enemySlowMouthAnim.animState = "Puke"; }
    private void AnimStateAttached() { if (enemySlowMouthAnim != null) enemySlowMouthAnim.animState = "Attached"; }
    public void IdleBreakerVO() { idleBreakerVOCooldown = 10f; }
}
