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
    private Vector3? jumpLaunch;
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
    private Vector3 tonguePoint;
    private PlayerAvatar mountingRider;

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
    // The body climbs to hang 2 below the ceiling point once the charge is over, stays there while attached
    // (dropping after the minimum stay), and falls again otherwise. Attached, it no longer follows the enemy's
    // transform: its velocity across the ceiling is the ceiling movement's.
    private void CeilingStateTick()
    {
        Rigidbody body = enemy.Rigidbody.rb;
        Vector3 hang = ceilingPoint + Vector3.down * 2f;
        body.useGravity = ceilingState != CeilingState.GoingUp && ceilingState != CeilingState.Attached;
        enemy.Rigidbody.followTarget = ceilingState == CeilingState.Attached ? null : transform;
        if (ceilingState == CeilingState.GoingUp && currentState != State.JumpCharge)
        {
            body.velocity = Vector3.zero;
            body.position = Vector3.MoveTowards(body.position, hang, 12f * Time.deltaTime);
            if (body.position == hang) ceilingState = CeilingState.Attached;
        }
        else if (ceilingState == CeilingState.Attached)
        {
            body.position = new Vector3(body.position.x, hang.y, body.position.z);
            body.velocity = new Vector3(body.velocity.x, 0f, body.velocity.z);
            ceilingStateTimer += Time.deltaTime;
            if (ceilingStateTimer > ceilingMinimumStayTime) CeilingDrop();
        }
    }
    private void TongueAttackCooldownTick() { }
    private void TonguePlayerGripSafetyTick() { }
    private void TonguePlayerCaptureLogic() { }
    private void JumpStateLogic() { }
    private void HorseMovementTick() { RotationTrackVelocity(); }
    private void TonguePhysObjectGripSafetyTick() { }
    // Every state but the free ones (Wander, Roam, CeilingLookAround) runs its time, then hands over to the
    // next one, back to a free state in the end.
    private void StateMachine()
    {
        if (currentState == State.Wander || currentState == State.Roam || currentState == State.CeilingLookAround) return;
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 0f;
            if (currentState != State.JumpCharge) stateTimerMax = currentState == State.TongueAttackTell ? 0.5f : 0.3f;
            if (currentState == State.TongueAttack) tonguePoint = PlayerPosition(playerTarget);
            if (currentState == State.PhysObjThrow) physObjectThrowState = 0;
            if (currentState == State.PlayerThrow) playerReleaseState = 0;
            return;
        }
        switch (currentState)
        {
            case State.Hold: case State.DefensiveShake:
                RotationTrackPlayer();
                if (!PlayerTumbleReady() && playerTarget != null && playerTarget.tumble != null) playerTarget.tumble.TumbleRequest(true, false);
                if (CheckRescued() || PlayerTargetLost()) { ReleaseGrabbedPlayer(); TongueCommandRelease(); UpdateState(State.Wander); }
                return;
            case State.PhysObjGrip: case State.PhysObjGripSlam:
                RotationTrackPhysObject();
                if (!TonguePhysObjectHoldActive()) { TonguePhysObjectGripBreak(); UpdateState(State.Wander); }
                return;
            case State.TongueAttackTell:
                RotationTrackPlayer();
                if (TongueAttackTellTargetLost()) { UpdateState(State.Wander); return; }
                break;
            case State.FrontPunchWindUp: case State.FrontPunchAttack:
                if (PlayerTargetLost()) { UpdateState(State.Wander); return; }
                break;
        }
        if (stateTimer < stateTimerMax) return;
        switch (currentState)
        {
            case State.TongueAttackTell: UpdateState(State.TongueAttack); break;
            case State.TongueAttack:
                bool caught = TonguePointValid() && playerTarget != null && Vector3.Distance(playerTarget.transform.position, tonguePoint) < 1f;
                tongueCommandState = caught ? 2 : 0;
                UpdateState(caught ? tongueAttackTellNextState : State.Wander);
                break;
            case State.TongueChargeGrab:
                tongueCommandState = 2;
                UpdateState(tongueAttackTellNextState == State.PhysObjSlam ? State.PhysObjGripSlam : State.PhysObjGrip);
                break;
            case State.TonguePhysObjectRelease: UpdateState(tonguePhysObjectReleaseNextState); break;
            case State.PhysObjThrow when physObjectThrowState < 2:
                stateTimer = 0f;
                if (++physObjectThrowState == 2 && tonguePhysObjectTarget != null && tonguePhysObjectTarget.rb != null) tonguePhysObjectTarget.rb.velocity = physObjectThrowDirection * 15f;
                break;
            case State.PlayerThrow when playerReleaseState == 0: playerReleaseState = 4; stateTimer = 0f; break;
            case State.PlayerThrow when playerReleaseState == 4:
                if (!TonguePlayerFlingReady()) break;
                PlayerReleaseImpulsePrepare();
                Rigidbody thrown = playerTarget.GetComponent<Rigidbody>();
                if (thrown != null) thrown.velocity = playerReleaseImpulse;
                playerReleaseState = 1;
                stateTimer = 0f;
                break;
            case State.PhysObjThrow: case State.PlayerThrow:
                TongueCommandRelease();
                ReleaseGrabbedPlayer();
                tonguePhysObjectTarget = null;
                UpdateState(tongueReleaseNextState);
                break;
            case State.JumpCharge: if (jumpLaunch.HasValue) JumpLaunch(); else UpdateState(jumpReturnState); break;
            case State.JumpInAir: case State.CeilingFall:
                if (Physics.Raycast(enemy.Rigidbody.rb.position + Vector3.up * 0.1f, Vector3.down, 0.2f, LayerMask.GetMask("Default"))) UpdateState(currentState == State.JumpInAir ? State.JumpLand : State.Wander);
                break;
            case State.JumpLand: UpdateState(jumpReturnState); break;
            case State.FrontPunchWindUp: UpdateState(State.FrontPunchAttack); break;
            case State.FrontPunchAttack: UpdateState(playerTarget != null ? State.FrontPunchCommit : State.AttackPlayerMissed); break;
            case State.BackKickWindUp: UpdateState(State.BackKickAttack); break;
            default: UpdateState(State.Wander); break;
        }
    }
    private void LookUnderAttackTick() { }
    private void TongueAttackCrouchTick() { if (tongueAttackCrouchTimer > 0f) tongueAttackCrouchTimer -= Time.deltaTime; }
    private void PlayLoopSoundLogic() { }
    private void HorseAgentSpeedApply() { }
    private void TongueAttachConfirmLogic() { }
    private void RotationSpringApply() { transform.rotation = rotationTarget; enemy.Rigidbody.rb.MoveRotation(rotationTarget); }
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
        jumpLaunch = null;
        JumpStart();
        return true;
    }
    // The launch when the charge ends: the agent goes ahead to the landing spot, the body leaves upward and
    // follows it across.
    private void JumpLaunch()
    {
        Rigidbody body = enemy.Rigidbody.rb;
        Vector3 across = jumpTargetPosition - body.position;
        across.y = 0f;
        transform.position = new Vector3(jumpTargetPosition.x, transform.position.y, jumpTargetPosition.z);
        enemy.Rigidbody.OverrideFollowPosition(1f, Mathf.Max(3f, across.magnitude));
        body.AddForce(Vector3.up * jumpLaunch.Value.y, ForceMode.Impulse);
        jumpLaunch = null;
        UpdateState(State.JumpInAir);
    }
    private void RiderEjectKick() { mountingRider = null; UpdateState(State.BackKickAttack); }
    private bool MountingRiderClaimed() => mountingRider != null;
    private bool TryGetTargetedPlayerHeldItem(out PhysGrabObject _item) { _item = playerTarget != null ? playerTarget.GetComponentInChildren<PhysGrabObject>() : null; return _item != null; }
    private PlayerAvatar TongueHitPlayer(Collider _collider) => _collider != null ? _collider.GetComponentInParent<PlayerAvatar>() : null;
    private PhysGrabObject TongueHitPhysGrabObject(Collider _collider) => _collider != null ? _collider.GetComponentInParent<PhysGrabObject>() : null;
    // A hold keeps the player, or the object, at the mouth.
    private void PlayerHoldOverride(float _force, float _offset)
    {
        playerHoldOverrideTimer = 0.1f;
        if (playerTarget != null) playerTarget.transform.position = mouthTransform.position + Vector3.up * _offset;
    }
    private void PhysObjectHoldOverride()
    {
        physObjectHoldOverrideTimer = 0.1f;
        if (tonguePhysObjectTarget == null) return;
        tonguePhysObjectTarget.Teleport(mouthTransform.position + mouthTransform.forward, mouthTransform.rotation);
        if (tonguePhysObjectTarget.rb != null) tonguePhysObjectTarget.rb.velocity = Vector3.zero;
    }
    private void TongueAttackCooldownsReset() { mainAttackCooldownTimer = 0f; tongueAttackRecoveryTimer = 0f; }
    private void TonguePhysObjectGripBreak() { tonguePhysObjectTarget = null; tongueCommandState = 0; }
    private void TongueCommandRelease() { tongueCommandState = 0; }
    private void ReleaseGrabbedPlayer() { playerTarget = null; }
    private void FullPhysicsReset() { }
    private void RigidbodyFollowTargetReset() { enemy.Rigidbody.followTarget = transform; }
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
    private void JumpStart()
    {
        // The set-up, from SetStateJumpCharge: the path ahead is checked and the launch kept for the charge's end.
        Vector3 across = jumpTargetPosition - enemy.Rigidbody.rb.position;
        across.y = 0f;
        if (!RecoveryJumpPathClear(across.normalized, jumpLaunchUp, jumpLaunchSide, out Vector3 force)) { UpdateState(jumpReturnState); return; }
        jumpLaunch = force;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RotationTrackPlayer() { if (playerTarget != null) rotationTarget = Quaternion.LookRotation(playerTarget.transform.position - transform.position); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RotationTrackPhysObject() { if (tonguePhysObjectTarget != null) rotationTarget = Quaternion.LookRotation(tonguePhysObjectTarget.transform.position - transform.position); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RotationTrackVelocity()
    {
        Vector3 v = enemy.Rigidbody.rb.velocity;
        v.y = 0f;
        if (v.sqrMagnitude > 0.01f) rotationTarget = Quaternion.LookRotation(v);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CeilingDrop() { ceilingState = CeilingState.Fall; UpdateState(State.CeilingFall); }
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
    private bool TonguePointValid() => Vector3.Distance(mouthTransform.position, tonguePoint) <= tongueWhipLength;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RecoveryJumpPathClear(Vector3 _direction, float _up, float _side, out Vector3 _force)
    {
        _force = _direction * _side + Vector3.up * _up;
        return !Physics.Raycast(transform.position + Vector3.up, _direction, recoveryJumpDistance, LayerMask.GetMask("Default"));
    }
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
