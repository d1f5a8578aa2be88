// Stand-in for the game's EnemySnatcher and EnemySnatcherVisuals, written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemySnatcher : MonoBehaviour
{
    public enum State
    {
        Spawn, Idle, Wander, Roam, Roaming, CeilingLookAround, Attack, AttackPlayer, AttackPlayerMissed, Chase, ChaseStop, ChaseLoseTrack,
        ChaseItem, ChaseItemStop, ThrowItem, Cutscene, OpenCryoPod, Possessed, FallenLostTrack, IgnoredLostTrack, TraverseThrow,
        Hold, DefensiveShake, PlayerThrow, PhysObjGrab, PhysObjGrip, PhysObjGripSlam, PhysObjSlam, PhysObjThrow, TonguePhysObjectRelease,
        TongueAttackTell, TongueAttack, TongueChargeGrab, FrontPunchWindUp, FrontPunchAttack, FrontPunchCommit, BackKickWindUp, BackKickAttack,
        JumpCharge, JumpInAir, JumpLand, CeilingFall, IdleBreaker, Stunned, SteeringWheel
    }
    public enum CeilingState { None, GoingUp, Climbing, Attached, Fall }
    public enum TongueTargetType { None, Player, PhysObject }
    public enum PresentationTier { Full, Reduced, Minimal }

    public State currentState = State.Idle;
    public Enemy enemy;
    public PhotonView photonView;
    public Transform mounting, mouthTransform;
    public SpringQuaternion rotationSpring = new SpringQuaternion();
    public EnemySnatcherVisuals snatcherVisuals;
    public Sound[] soundCeilingScareDrop = { new Sound() };

    public float ceilingCrouchTime = 0.3f, ceilingMaximumHeight = 6f, ceilingMoveAcceleration = 20f, ceilingMoveSpeed = 4f;
    public float chaseAcceleration = 12f, fleeAcceleration = 30f, fleeSpeed = 10f, frontPunchRange = 3f, gallopHurtMinSpeed = 6f;
    public float gallopMovementSpeedMultiplier = 1.5f, gallopPace = 1f, gallopRigidbodySpeed = 20f, lookUnderConditionHoldTime = 0.25f, lookUnderSpeed = 1.5f;
    public float playerHoldForce = 10f, recoveryJumpDistance = 3f, tongueWhipLength = 6f, backKickTurnSpeed = 30f;
    public float defensiveShakeHeight = 0.3f, defensiveShakeHoldForce = 12f, defensiveShakeSpeed = 10f, playerReleaseFlingForce = 25f;
    public float tonguePhysObjectThrowPullback = 0.5f, tonguePhysObjectThrowTime = 0.3f, tonguePhysObjectThrowUp = 0.25f;

    private bool stateImpulse;
    private float stateTimer, stateTimerMax = 1f;
    private Quaternion rotationTarget = Quaternion.identity;
    private float turnAlignmentScale, wideTurnScale, horseGallopSpeedScale = 1f, horseAgentSpeedRaw, horseScaledAgentSpeed;
    private float chaseDirectMoveTimer, stuckTimer, stuckJumpTimer, navmeshRecoveryLostTimer, navmeshRecoveryRequestTimer;
    private Vector3 chaseDirectDestination, agentDestination;
    private PlayerAvatar playerTarget;
    private PhysGrabObject tonguePhysObjectTarget;
    private Vector3 jumpStartPosition, jumpTargetPosition;
    private float jumpLaunchUp, jumpLaunchSide, jumpLandHurtCooldownTimer;
    private State jumpReturnState = State.Wander;
    private float tongueAttackCrouchTimer, mainAttackTimer, mainAttackCooldownTimer, tongueAttackRecoveryTimer, attackPauseTimer, frontPunchCooldownTimer, backKickCooldownTimer;
    private Vector3 frontPunchDirection;
    private Vector3 playerReleaseImpulse, playerReleaseTorqueDirection;
    private int playerReleaseState, physObjectThrowState;
    private float playerHoldOverrideTimer, physObjectHoldOverrideTimer;
    private Vector3 physObjectThrowDirection, physObjectThrowTorqueDirection, physObjectThrowWindupOffset;
    private CeilingState ceilingState;
    private Vector3 ceilingPoint, ceilingSafePosition, ceilingProgressPosition;
    private float ceilingStateTimer, ceilingMinimumStayTime, ceilingBlockedTimer, ceilingNavigationTimer, ceilingCooldownTimer, ceilingCheckTimer, ceilingWiggleBlend;
    private float presentationFullTimer;
    private PresentationTier presentationTier;
    private float loopBreathingOverrideTimer, loopRoamSingOverrideTimer;
    private float tonguePlayerReachedReportTimer, tonguePhysObjectWrapReportTimer, tonguePhysObjectUnwrapReportTimer, tonguePlayerUnwrapReportTimer;
    private float playerTumbleRetryTimer, playerTumbleOverrideTimer;
    private int tongueCommandState;
    private TongueTargetType tongueAttackTellTargetType;
    private int tongueAttackTellTargetViewID, tongueAttackTellGrabIndex;
    private State tongueAttackTellNextState = State.Hold, tongueReleaseNextState = State.Wander, tonguePhysObjectReleaseNextState = State.PhysObjThrow;
    private bool gallopHurtActive, lookUnderRigidbodyOverride;
    private float frustratedTimer;

    private void Awake()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }

    public bool FrustratedActive { [MethodImpl(MethodImplOptions.NoInlining)] get => frustratedTimer > 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (currentState == State.Idle || currentState == State.Wander) UpdateState(State.Roaming);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState(State _state)
    {
        currentState = _state;
        stateImpulse = true;
    }

    private Transform SnatcherRoot() => enemy != null && enemy.EnemyParent != null ? enemy.EnemyParent.transform : transform.parent;

    // Per-frame ticks ManagedUpdate calls by name.
    private void SnatcherReferencesFindTick()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
        if (snatcherVisuals == null && SnatcherRoot() != null) snatcherVisuals = SnatcherRoot().GetComponentInChildren<EnemySnatcherVisuals>(true);
    }
    private void CeilingRotationOverrideTick() { }
    private void CeilingVisionTick() { }
    private void CeilingMoveAudioTick() { }
    private void JumpAutomaticDisable() { }
    private bool TerminalStateTick() => false;
    private void PresentationTierTick() { }
    private void PlayerEyesLogic() { }
    private void MountingFind() { }
    private void MountingVisualAnchorSetup() { }
    private void MountingTumbleDamageOverride() { }
    private void OverrideTimerTick()
    {
        if (loopBreathingOverrideTimer > 0f) loopBreathingOverrideTimer -= Time.deltaTime;
        if (loopRoamSingOverrideTimer > 0f) loopRoamSingOverrideTimer -= Time.deltaTime;
    }
    private void CeilingStateTick() { if (ceilingState == CeilingState.GoingUp) ceilingState = CeilingState.Attached; }
    private void TongueAttackCooldownTick() { }
    private void TonguePlayerGripSafetyTick() { }
    private void TonguePlayerCaptureLogic() { }
    private void JumpStateLogic() { }
    private void HorseMovementTick() { }
    private void TonguePhysObjectGripSafetyTick() { }
    private void StateMachine()
    {
        bool free = currentState == State.Wander || currentState == State.Roam || currentState == State.CeilingLookAround;
        if (!free && !stateImpulse && stateTimer >= stateTimerMax) UpdateState(State.Wander);
        stateImpulse = false;
    }
    private void LookUnderAttackTick() { }
    private void TongueAttackCrouchTick() { if (tongueAttackCrouchTimer > 0f) tongueAttackCrouchTimer -= Time.deltaTime; }
    private void PlayLoopSoundLogic() { }
    private void HorseAgentSpeedApply() { }
    private void TongueAttachConfirmLogic() { }
    private void RotationSpringApply() { transform.rotation = rotationTarget; }
    private void CeilingMovementOverride() { }

    // Actions and queries the controller calls by name.
    private void SetPlayerTarget(PlayerAvatar _player) { playerTarget = _player; }
    private bool SetStateTongueAttackTellPlayer(PlayerAvatar _player, State _nextState, int _grabIndex)
    {
        playerTarget = _player;
        tongueAttackTellTargetType = TongueTargetType.Player;
        tongueAttackTellNextState = _nextState;
        tongueAttackTellGrabIndex = _grabIndex;
        UpdateState(State.TongueAttackTell);
        return true;
    }
    private bool SetStateGrabPhysObject(PhysGrabObject _physGrabObject, State _nextState)
    {
        tonguePhysObjectTarget = _physGrabObject;
        tongueAttackTellTargetType = TongueTargetType.PhysObject;
        tongueAttackTellNextState = _nextState;
        tongueCommandState = 1;
        UpdateState(State.TongueChargeGrab);
        return true;
    }
    private bool SetStateIdleBreaker(int _index, State _nextState) { UpdateState(State.IdleBreaker); return true; }
    private bool SetStateJumpCharge(Vector3 _target, float _delay)
    {
        jumpTargetPosition = _target;
        stateTimerMax = _delay;
        UpdateState(State.JumpCharge);
        return true;
    }
    private void RiderEjectKick() { }
    private bool MountingRiderClaimed() => false;
    private bool TryGetTargetedPlayerHeldItem(out PhysGrabObject _item) { _item = null; return false; }
    private PlayerAvatar TongueHitPlayer(Collider _collider) => _collider != null ? _collider.GetComponentInParent<PlayerAvatar>() : null;
    private PhysGrabObject TongueHitPhysGrabObject(Collider _collider) => _collider != null ? _collider.GetComponentInParent<PhysGrabObject>() : null;
    private void PlayerHoldOverride(float _force, float _offset) { playerHoldOverrideTimer = 0.1f; }
    private void PhysObjectHoldOverride() { physObjectHoldOverrideTimer = 0.1f; }
    private void TongueAttackCooldownsReset() { mainAttackCooldownTimer = 0f; tongueAttackRecoveryTimer = 0f; }
    private void TonguePhysObjectGripBreak() { tonguePhysObjectTarget = null; tongueCommandState = 0; }
    private void TongueCommandRelease() { tongueCommandState = 0; }
    private void ReleaseGrabbedPlayer() { playerTarget = null; }
    private void FullPhysicsReset() { }
    private void RigidbodyFollowTargetReset() { }
    private void LookUnderRigidbodyOverride() { lookUnderRigidbodyOverride = true; }
    private void LookUnderMovement() { }
    private void CeilingStateSet(CeilingState _state) { ceilingState = _state; }
    private void CeilingRotationReset() { }
    private void SoundPlay(Sound _sound) { if (_sound != null) _sound.Play(transform.position); }

    public void GallopHurtRPC(bool _active) { gallopHurtActive = _active; }

    // Harmony targets.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TonguePlayerFlingReady() => playerTarget != null && stateTimer >= stateTimerMax;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TonguePhysObjectHoldActive() => tonguePhysObjectTarget != null && tongueCommandState != 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckRescued() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerReleaseImpulsePrepare() { playerReleaseImpulse = transform.forward * playerReleaseFlingForce; playerReleaseTorqueDirection = transform.right; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void JumpStart() { jumpStartPosition = transform.position; UpdateState(State.JumpInAir); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RotationTrackPlayer() { if (playerTarget != null) rotationTarget = Quaternion.LookRotation(playerTarget.transform.position - transform.position); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RotationTrackPhysObject() { if (tonguePhysObjectTarget != null) rotationTarget = Quaternion.LookRotation(tonguePhysObjectTarget.transform.position - transform.position); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RotationTrackVelocity() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CeilingDrop() { ceilingState = CeilingState.Fall; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CeilingSupport(Vector3 _position, out Vector3 _point) { _point = Vector3.zero; return false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 PlayerPosition(PlayerAvatar _player) => _player != null ? _player.transform.position + Vector3.up * 0.5f : Vector3.zero;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlayerTumbleReady() => playerTarget != null && playerTarget.tumble != null && playerTarget.tumble.isTumbling;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlayerTargetLost() => playerTarget == null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TongueAttackTellTargetLost() => playerTarget == null && tonguePhysObjectTarget == null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TonguePointValid() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RecoveryJumpPathClear(Vector3 _direction, float _up, float _side, out Vector3 _force) { _force = Vector3.zero; return false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision() { UpdateState(State.Attack); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGrabbed() { UpdateState(State.DefensiveShake); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTouchPlayer() { UpdateState(State.AttackPlayer); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInvestigate() { UpdateState(State.Roaming); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHurt() { UpdateState(State.Stunned); }
}

public class EnemySnatcherVisuals : MonoBehaviour
{
    public class GaitLeg
    {
        public Vector3 locomotionVelocity, directionSmoothed;
        public float speed;
    }
    public class PoseAnimator
    {
        public float cullingVisualOverrideTimer;
        public void CullingVisualOverride(float _time) { cullingVisualOverrideTimer = _time; }
    }

    public EnemySnatcher enemySnatcher;
    public PoseAnimator poseAnimator = new PoseAnimator();
    public List<GaitLeg> gaitLegs = new List<GaitLeg> { new GaitLeg(), new GaitLeg(), new GaitLeg(), new GaitLeg() };
    private float currentSpeed, currentSpeedVelocity, frontSpeed, backSpeed, locomotionRawSpeed, locomotionYawRate;
    private Vector3 locomotionVelocity;
    private bool isMoving;
    private float moveStartTimer, brakingTimer, stopSpeedLowTimer, sideStepBlend, sideStepBlendVelocity;
    private Vector3 previousPosition;

    private void Update()
    {
        if (enemySnatcher == null) enemySnatcher = transform.root.GetComponentInChildren<EnemySnatcher>(true);
        MeasureSpeedTick();
        SideStepBlendTick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MeasureSpeedTick()
    {
        if (enemySnatcher == null || Time.deltaTime <= 0f) return;
        Vector3 position = enemySnatcher.transform.position;
        locomotionVelocity = (position - previousPosition) / Time.deltaTime;
        previousPosition = position;
        locomotionRawSpeed = currentSpeed = frontSpeed = backSpeed = locomotionVelocity.magnitude;
        isMoving = currentSpeed > 0.1f;
        foreach (GaitLeg leg in gaitLegs) { leg.locomotionVelocity = locomotionVelocity; leg.speed = currentSpeed; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SideStepBlendTick() { sideStepBlend = Mathf.MoveTowards(sideStepBlend, isMoving ? 0.5f : 0f, Time.deltaTime); }

    private void CancelStopTransition() { brakingTimer = 0f; stopSpeedLowTimer = 0f; }
}
