using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    /// <summary>
    /// The static fields below are shared by every SnatcherController and read by the static
    /// ManagedUpdate.
    /// </summary>
    public class SnatcherController : IPossessedController
    {
        private EnemySnatcher snatcher;
        private Enemy enemyBase;
        private Rigidbody rb;
        private NavMeshAgent unityNavAgent;
        private Component enemyRbComp, enemyNavComp, enemyJumpComp;

        public static bool AllowMovementStateChange = false;
        public static bool AllowCeilingDrop = false;
        public static bool AllowJump = false;
        public static bool IsPossessedFrontPunching = false;
        public static bool IsUsingDummyTongueTarget = false;

        public static Vector3 PossessedAimDirection = Vector3.forward;
        public static Quaternion PossessedDesiredRotation = Quaternion.identity;
        public static Vector3 PossessedTongueAimPoint = Vector3.zero;
        
        public static Vector3 PossessedMoveInput = Vector3.zero;
        public static bool PossessedIsSprinting = false;
        public static bool PossessedIsCrouching = false;

        private const float CameraRadius = 4.2f;
        public const float WalkSpeed = 3.8f;
        /// <summary>
        /// Example: a raw sprint speed of 21 becomes 14.
        /// </summary>
        private const float SprintSpeedScale = 2.0f / 3.0f;
        
        private System.Reflection.FieldInfo masterClientField;
        private bool originalMasterClientState = false;
        // The unit's spawn timer as OnEnter found it, put back by OnExit.
        private object spawnedTimerParent;
        private PropertyInfo spawnedTimerProperty;
        private float originalSpawnedTimer;
        private bool isGallopHurtEnabled = false;

        // ---------------- REFLECTION FIELDS & METHODS ----------------
        private static bool reflectionInitialized = false;

        // Fields
        private static FieldInfo f_stateImpulse, f_stateTimer, f_stateTimerMax, f_rotationTarget, f_turnAlignmentScale, f_wideTurnScale, f_horseGallopSpeedScale, f_horseAgentSpeedRaw, f_horseScaledAgentSpeed;
        private static FieldInfo f_chaseDirectMoveTimer, f_chaseDirectDestination, f_stuckTimer, f_stuckJumpTimer, f_navmeshRecoveryLostTimer, f_navmeshRecoveryRequestTimer;
        private static FieldInfo f_playerTarget, f_tonguePhysObjectTarget, f_agentDestination;
        private static FieldInfo f_jumpStartPosition, f_jumpTargetPosition, f_jumpLaunchUp, f_jumpLaunchSide, f_jumpReturnState, f_jumpLandHurtCooldownTimer;
        private static FieldInfo f_tongueAttackCrouchTimer, f_mainAttackTimer, f_mainAttackCooldownTimer, f_tongueAttackRecoveryTimer, f_attackPauseTimer, f_frontPunchCooldownTimer, f_frontPunchDirection, f_backKickCooldownTimer;
        private static FieldInfo f_playerReleaseImpulse, f_playerReleaseTorqueDirection, f_playerReleaseState, f_playerHoldOverrideTimer, f_physObjectThrowState, f_physObjectHoldOverrideTimer, f_physObjectThrowDirection, f_physObjectThrowTorqueDirection, f_physObjectThrowWindupOffset;
        private static FieldInfo f_ceilingState, f_ceilingPoint, f_ceilingSafePosition, f_ceilingProgressPosition, f_ceilingStateTimer, f_ceilingMinimumStayTime, f_ceilingBlockedTimer, f_ceilingNavigationTimer, f_ceilingCooldownTimer, f_ceilingCheckTimer, f_ceilingWiggleBlend;
        private static FieldInfo f_presentationFullTimer, f_presentationTier;
        private static FieldInfo f_snatcherVisuals, f_poseAnimator, f_loopBreathingOverrideTimer, f_loopRoamSingOverrideTimer;
        private static FieldInfo f_tonguePlayerReachedReportTimer, f_tonguePhysObjectWrapReportTimer, f_tonguePhysObjectUnwrapReportTimer, f_tonguePlayerUnwrapReportTimer;
        private static FieldInfo f_playerTumbleRetryTimer, f_playerTumbleOverrideTimer;
        private static FieldInfo f_tongueCommandState, f_tongueAttackTellTargetType, f_tongueAttackTellTargetViewID, f_tongueAttackTellNextState, f_tongueAttackTellGrabIndex, f_tongueReleaseNextState, f_tonguePhysObjectReleaseNextState;
        private static FieldInfo f_playerIsDisabled, f_playerDeadSet, f_playerTumble;
        private static FieldInfo f_tumbleRb, f_springLastRotation, f_springVelocity;
        private static FieldInfo f_enemyRb, f_enemyNav, f_enemyJump, f_enemyParent;
        private static PropertyInfo p_enemyRb, p_enemyNav, p_enemyJump, p_enemyParent;

        // Methods
        private static MethodInfo m_SnatcherRoot, m_UpdateState, m_SetPlayerTarget, m_SetStateTongueAttackTellPlayer, m_SetStateGrabPhysObject, m_SetStateIdleBreaker, m_SetStateJumpCharge;
        private static MethodInfo m_RiderEjectKick, m_MountingRiderClaimed, m_TryGetTargetedPlayerHeldItem, m_TongueHitPlayer, m_TongueHitPhysGrabObject;
        private static MethodInfo m_PlayerPosition, m_PlayerHoldOverride, m_PhysObjectHoldOverride, m_TongueAttackCooldownsReset;
        private static MethodInfo m_TonguePhysObjectGripBreak, m_TongueCommandRelease, m_ReleaseGrabbedPlayer, m_FullPhysicsReset, m_RigidbodyFollowTargetReset;
        private static MethodInfo m_LookUnderRigidbodyOverride, m_LookUnderMovement;
        private static MethodInfo m_CeilingSupport, m_CeilingStateSet, m_CeilingDrop, m_CeilingRotationReset;
        private static MethodInfo m_CullingVisualOverride, m_SoundPlay;
        private static MethodInfo m_SnatcherReferencesFindTick, m_CeilingRotationOverrideTick, m_CeilingVisionTick, m_CeilingMoveAudioTick, m_JumpAutomaticDisable, m_TerminalStateTick, m_PresentationTierTick, m_PlayerEyesLogic, m_MountingFind, m_MountingVisualAnchorSetup, m_MountingTumbleDamageOverride, m_OverrideTimerTick, m_CeilingStateTick, m_TongueAttackCooldownTick, m_TonguePlayerGripSafetyTick, m_TonguePlayerCaptureLogic, m_JumpStateLogic, m_HorseMovementTick, m_TonguePhysObjectGripSafetyTick, m_StateMachine, m_LookUnderAttackTick, m_TongueAttackCrouchTick, m_PlayLoopSoundLogic, m_HorseAgentSpeedApply, m_TongueAttachConfirmLogic, m_RotationSpringApply, m_CeilingMovementOverride;
        private static MethodInfo m_RbOverrideFollowPosition, m_RbStuckReset;
        private static MethodInfo m_NavResetPath, m_NavDisable, m_NavEnable, m_NavStop, m_NavWarp, m_NavSetDestination, m_NavOverrideAgent;
        private static FieldInfo f_NavDisableTimer, f_NavStopTimer, f_NavDefaultSpeed;
        private static PropertyInfo p_NavDefaultSpeed;
        private static FieldInfo f_JumpForceUp, f_JumpForceForward, f_JumpDelay, f_JumpCooldown, f_JumpStuckJumpTimer;
        private static MethodInfo m_JumpPendingReset, m_JumpingDelaySet, m_JumpStuckDisable, m_JumpStuckReset;

        private static Type t_CeilingState, t_TongueTargetType, t_PresentationTier;

        /// <summary>
        /// Calls a reflected method and swallows any failure, returning null. A missing method, a
        /// missing target for an instance method, or an exception all come back as null. Callers
        /// that test "is bool &amp;&amp; (bool)" therefore read every failure as false and take
        /// their fallback path.
        /// </summary>
        private static object SafeInvoke(MethodInfo method, object target, params object[] providedArgs)
        {
            if (method == null || (target == null && !method.IsStatic)) return null;
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 0)
                {
                    // A parameterless method ignores any provided arguments instead of failing on
                    // a count mismatch.
                    return method.Invoke(target, null);
                }

                int providedLen = providedArgs != null ? providedArgs.Length : 0;
                if (providedLen == parameters.Length)
                {
                    return method.Invoke(target, providedArgs);
                }

                // Populate mismatched parameters array safely with defaults
                object[] callArgs = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (i < providedLen)
                    {
                        callArgs[i] = providedArgs[i];
                    }
                    else
                    {
                        // Missing trailing arguments take the parameter's declared default. A
                        // default reported as DBNull is not a usable value, so it falls through to
                        // a zeroed value type or null.
                        if (parameters[i].HasDefaultValue && parameters[i].DefaultValue != System.DBNull.Value)
                        {
                            callArgs[i] = parameters[i].DefaultValue;
                        }
                        else
                        {
                            Type pType = parameters[i].ParameterType;
                            // A ref/out parameter's type is T&, which Activator cannot build, so
                            // the placeholder is made from the element type T.
                            if (pType.IsByRef) pType = pType.GetElementType();
                            callArgs[i] = pType.IsValueType ? Activator.CreateInstance(pType) : null;
                        }
                    }
                }

                object result = method.Invoke(target, callArgs);
                
                // Copy ref/out values back if the original array was passed
                if (providedArgs != null)
                {
                    for (int i = 0; i < providedLen && i < parameters.Length; i++)
                    {
                        if (parameters[i].ParameterType.IsByRef)
                        {
                            providedArgs[i] = callArgs[i];
                        }
                    }
                }
                
                return result;
            }
            catch
            {
                // Silent ignore to protect gameplay continuity
                return null;
            }
        }

        /// <summary>
        /// Resolves every member once per process. A member that is not found stays null, and each
        /// use checks for null.
        /// </summary>
        private static void EnsureReflection()
        {
            if (reflectionInitialized) return;
            Type t = typeof(EnemySnatcher);
            BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            f_stateImpulse = t.GetField("stateImpulse", bf);
            f_stateTimer = t.GetField("stateTimer", bf);
            f_stateTimerMax = t.GetField("stateTimerMax", bf);
            f_rotationTarget = t.GetField("rotationTarget", bf);
            f_turnAlignmentScale = t.GetField("turnAlignmentScale", bf);
            f_wideTurnScale = t.GetField("wideTurnScale", bf);
            f_horseGallopSpeedScale = t.GetField("horseGallopSpeedScale", bf);
            f_horseAgentSpeedRaw = t.GetField("horseAgentSpeedRaw", bf);
            f_horseScaledAgentSpeed = t.GetField("horseScaledAgentSpeed", bf);
            f_chaseDirectMoveTimer = t.GetField("chaseDirectMoveTimer", bf);
            f_chaseDirectDestination = t.GetField("chaseDirectDestination", bf);
            f_stuckTimer = t.GetField("stuckTimer", bf);
            f_stuckJumpTimer = t.GetField("stuckJumpTimer", bf);
            f_navmeshRecoveryLostTimer = t.GetField("navmeshRecoveryLostTimer", bf);
            f_navmeshRecoveryRequestTimer = t.GetField("navmeshRecoveryRequestTimer", bf);
            f_playerTarget = t.GetField("playerTarget", bf);
            f_tonguePhysObjectTarget = t.GetField("tonguePhysObjectTarget", bf);
            f_agentDestination = t.GetField("agentDestination", bf);
            
            f_jumpStartPosition = t.GetField("jumpStartPosition", bf);
            f_jumpTargetPosition = t.GetField("jumpTargetPosition", bf);
            f_jumpLaunchUp = t.GetField("jumpLaunchUp", bf);
            f_jumpLaunchSide = t.GetField("jumpLaunchSide", bf);
            f_jumpReturnState = t.GetField("jumpReturnState", bf);
            f_jumpLandHurtCooldownTimer = t.GetField("jumpLandHurtCooldownTimer", bf);
            
            f_tongueAttackCrouchTimer = t.GetField("tongueAttackCrouchTimer", bf);
            f_mainAttackTimer = t.GetField("mainAttackTimer", bf);
            f_mainAttackCooldownTimer = t.GetField("mainAttackCooldownTimer", bf);
            f_tongueAttackRecoveryTimer = t.GetField("tongueAttackRecoveryTimer", bf);
            f_attackPauseTimer = t.GetField("attackPauseTimer", bf);
            f_frontPunchCooldownTimer = t.GetField("frontPunchCooldownTimer", bf);
            f_frontPunchDirection = t.GetField("frontPunchDirection", bf);
            f_backKickCooldownTimer = t.GetField("backKickCooldownTimer", bf);
            
            f_playerReleaseImpulse = t.GetField("playerReleaseImpulse", bf);
            f_playerReleaseTorqueDirection = t.GetField("playerReleaseTorqueDirection", bf);
            f_playerReleaseState = t.GetField("playerReleaseState", bf);
            f_playerHoldOverrideTimer = t.GetField("playerHoldOverrideTimer", bf);
            f_physObjectThrowState = t.GetField("physObjectThrowState", bf);
            f_physObjectHoldOverrideTimer = t.GetField("physObjectHoldOverrideTimer", bf);
            f_physObjectThrowDirection = t.GetField("physObjectThrowDirection", bf);
            f_physObjectThrowTorqueDirection = t.GetField("physObjectThrowTorqueDirection", bf);
            f_physObjectThrowWindupOffset = t.GetField("physObjectThrowWindupOffset", bf);

            f_ceilingState = t.GetField("ceilingState", bf);
            f_ceilingPoint = t.GetField("ceilingPoint", bf);
            f_ceilingSafePosition = t.GetField("ceilingSafePosition", bf);
            f_ceilingProgressPosition = t.GetField("ceilingProgressPosition", bf);
            f_ceilingStateTimer = t.GetField("ceilingStateTimer", bf);
            f_ceilingMinimumStayTime = t.GetField("ceilingMinimumStayTime", bf);
            f_ceilingBlockedTimer = t.GetField("ceilingBlockedTimer", bf);
            f_ceilingNavigationTimer = t.GetField("ceilingNavigationTimer", bf);
            f_ceilingCooldownTimer = t.GetField("ceilingCooldownTimer", bf);
            f_ceilingCheckTimer = t.GetField("ceilingCheckTimer", bf);
            f_ceilingWiggleBlend = t.GetField("ceilingWiggleBlend", bf);

            f_presentationFullTimer = t.GetField("presentationFullTimer", bf);
            f_presentationTier = t.GetField("presentationTier", bf);
            f_snatcherVisuals = t.GetField("snatcherVisuals", bf);
            f_loopBreathingOverrideTimer = t.GetField("loopBreathingOverrideTimer", bf);
            f_loopRoamSingOverrideTimer = t.GetField("loopRoamSingOverrideTimer", bf);

            f_tonguePlayerReachedReportTimer = t.GetField("tonguePlayerReachedReportTimer", bf);
            f_tonguePhysObjectWrapReportTimer = t.GetField("tonguePhysObjectWrapReportTimer", bf);
            f_tonguePhysObjectUnwrapReportTimer = t.GetField("tonguePhysObjectUnwrapReportTimer", bf);
            f_tonguePlayerUnwrapReportTimer = t.GetField("tonguePlayerUnwrapReportTimer", bf);
            f_playerTumbleRetryTimer = t.GetField("playerTumbleRetryTimer", bf);
            f_playerTumbleOverrideTimer = t.GetField("playerTumbleOverrideTimer", bf);

            f_tongueCommandState = t.GetField("tongueCommandState", bf);
            f_tongueAttackTellTargetType = t.GetField("tongueAttackTellTargetType", bf);
            f_tongueAttackTellTargetViewID = t.GetField("tongueAttackTellTargetViewID", bf);
            f_tongueAttackTellNextState = t.GetField("tongueAttackTellNextState", bf);
            f_tongueAttackTellGrabIndex = t.GetField("tongueAttackTellGrabIndex", bf);
            f_tongueReleaseNextState = t.GetField("tongueReleaseNextState", bf);
            f_tonguePhysObjectReleaseNextState = t.GetField("tonguePhysObjectReleaseNextState", bf);

            f_playerIsDisabled = typeof(PlayerAvatar).GetField("isDisabled", bf);
            f_playerDeadSet = typeof(PlayerAvatar).GetField("deadSet", bf);
            f_playerTumble = typeof(PlayerAvatar).GetField("tumble", bf);

            f_springLastRotation = typeof(SpringQuaternion).GetField("lastRotation", bf);
            f_springVelocity = typeof(SpringQuaternion).GetField("springVelocity", bf);

            Type tEnemy = typeof(Enemy);
            f_enemyRb = tEnemy.GetField("Rigidbody", bf);
            p_enemyRb = tEnemy.GetProperty("Rigidbody", bf);
            f_enemyNav = tEnemy.GetField("NavMeshAgent", bf);
            p_enemyNav = tEnemy.GetProperty("NavMeshAgent", bf);
            f_enemyJump = tEnemy.GetField("Jump", bf);
            p_enemyJump = tEnemy.GetProperty("Jump", bf);
            f_enemyParent = tEnemy.GetField("EnemyParent", bf);
            p_enemyParent = tEnemy.GetProperty("EnemyParent", bf);

            t_CeilingState = t.GetNestedType("CeilingState", BindingFlags.Public | BindingFlags.NonPublic);
            t_TongueTargetType = t.GetNestedType("TongueTargetType", BindingFlags.Public | BindingFlags.NonPublic);
            t_PresentationTier = t.GetNestedType("PresentationTier", BindingFlags.Public | BindingFlags.NonPublic);

            m_SnatcherRoot = t.GetMethod("SnatcherRoot", bf);
            m_UpdateState = t.GetMethod("UpdateState", bf);
            m_SetPlayerTarget = t.GetMethod("SetPlayerTarget", bf);
            m_SetStateTongueAttackTellPlayer = t.GetMethod("SetStateTongueAttackTellPlayer", bf);
            m_SetStateGrabPhysObject = t.GetMethod("SetStateGrabPhysObject", bf);
            m_SetStateIdleBreaker = t.GetMethod("SetStateIdleBreaker", bf);
            m_SetStateJumpCharge = t.GetMethod("SetStateJumpCharge", bf);
            m_RiderEjectKick = t.GetMethod("RiderEjectKick", bf);
            m_MountingRiderClaimed = t.GetMethod("MountingRiderClaimed", bf);
            m_TryGetTargetedPlayerHeldItem = t.GetMethod("TryGetTargetedPlayerHeldItem", bf);
            m_TongueHitPlayer = t.GetMethod("TongueHitPlayer", bf);
            m_TongueHitPhysGrabObject = t.GetMethod("TongueHitPhysGrabObject", bf);
            m_PlayerPosition = t.GetMethod("PlayerPosition", bf);
            m_PlayerHoldOverride = t.GetMethod("PlayerHoldOverride", bf);
            m_PhysObjectHoldOverride = t.GetMethod("PhysObjectHoldOverride", bf);
            m_TongueAttackCooldownsReset = t.GetMethod("TongueAttackCooldownsReset", bf);
            m_TonguePhysObjectGripBreak = t.GetMethod("TonguePhysObjectGripBreak", bf);
            m_TongueCommandRelease = t.GetMethod("TongueCommandRelease", bf);
            m_ReleaseGrabbedPlayer = t.GetMethod("ReleaseGrabbedPlayer", bf);
            m_FullPhysicsReset = t.GetMethod("FullPhysicsReset", bf);
            m_RigidbodyFollowTargetReset = t.GetMethod("RigidbodyFollowTargetReset", bf);
            m_LookUnderRigidbodyOverride = t.GetMethod("LookUnderRigidbodyOverride", bf);
            m_LookUnderMovement = t.GetMethod("LookUnderMovement", bf);
            m_CeilingSupport = t.GetMethod("CeilingSupport", bf);
            m_CeilingStateSet = t.GetMethod("CeilingStateSet", bf);
            m_CeilingDrop = t.GetMethod("CeilingDrop", bf);
            m_CeilingRotationReset = t.GetMethod("CeilingRotationReset", bf);
            // Single-parameter SoundPlay resolved via manual loop
            foreach(var m in t.GetMethods(bf))
            {
                // GetMethod by name alone throws when overloads exist, so the first one-parameter
                // SoundPlay is picked by hand.
                if(m.Name == "SoundPlay" && m.GetParameters().Length == 1)
                {
                    m_SoundPlay = m;
                    break;
                }
            }

            m_SnatcherReferencesFindTick = t.GetMethod("SnatcherReferencesFindTick", bf);
            m_CeilingRotationOverrideTick = t.GetMethod("CeilingRotationOverrideTick", bf);
            m_CeilingVisionTick = t.GetMethod("CeilingVisionTick", bf);
            m_CeilingMoveAudioTick = t.GetMethod("CeilingMoveAudioTick", bf);
            m_JumpAutomaticDisable = t.GetMethod("JumpAutomaticDisable", bf);
            m_TerminalStateTick = t.GetMethod("TerminalStateTick", bf);
            m_PresentationTierTick = t.GetMethod("PresentationTierTick", bf);
            m_PlayerEyesLogic = t.GetMethod("PlayerEyesLogic", bf);
            m_MountingFind = t.GetMethod("MountingFind", bf);
            m_MountingVisualAnchorSetup = t.GetMethod("MountingVisualAnchorSetup", bf);
            m_MountingTumbleDamageOverride = t.GetMethod("MountingTumbleDamageOverride", bf);
            m_OverrideTimerTick = t.GetMethod("OverrideTimerTick", bf);
            m_CeilingStateTick = t.GetMethod("CeilingStateTick", bf);
            m_TongueAttackCooldownTick = t.GetMethod("TongueAttackCooldownTick", bf);
            m_TonguePlayerGripSafetyTick = t.GetMethod("TonguePlayerGripSafetyTick", bf);
            m_TonguePlayerCaptureLogic = t.GetMethod("TonguePlayerCaptureLogic", bf);
            m_JumpStateLogic = t.GetMethod("JumpStateLogic", bf);
            m_HorseMovementTick = t.GetMethod("HorseMovementTick", bf);
            m_TonguePhysObjectGripSafetyTick = t.GetMethod("TonguePhysObjectGripSafetyTick", bf);
            m_StateMachine = t.GetMethod("StateMachine", bf);
            m_LookUnderAttackTick = t.GetMethod("LookUnderAttackTick", bf);
            m_TongueAttackCrouchTick = t.GetMethod("TongueAttackCrouchTick", bf);
            m_PlayLoopSoundLogic = t.GetMethod("PlayLoopSoundLogic", bf);
            m_HorseAgentSpeedApply = t.GetMethod("HorseAgentSpeedApply", bf);
            m_TongueAttachConfirmLogic = t.GetMethod("TongueAttachConfirmLogic", bf);
            m_RotationSpringApply = t.GetMethod("RotationSpringApply", bf);
            m_CeilingMovementOverride = t.GetMethod("CeilingMovementOverride", bf);

            reflectionInitialized = true;
        }

        /// <summary>
        /// Never null for a non-null instance. It tries SnatcherRoot, then EnemyParent, then the
        /// transform's parent, then the transform itself.
        /// </summary>
        public static Transform GetSnatcherUnitRoot(EnemySnatcher instance)
        {
            if (instance == null) return null;
            EnsureReflection();
            
            if (m_SnatcherRoot != null)
            {
                Transform result = SafeInvoke(m_SnatcherRoot, instance) as Transform;
                if (result != null) return result;
            }
            
            if (instance.enemy != null)
            {
                Component parentComp = null;
                if (f_enemyParent != null) parentComp = f_enemyParent.GetValue(instance.enemy) as Component;
                else if (p_enemyParent != null) parentComp = p_enemyParent.GetValue(instance.enemy, null) as Component;
                if (parentComp != null) return parentComp.transform;
            }
            
            if (instance.transform.parent != null)
            {
                return instance.transform.parent;
            }
            
            return instance.transform;
        }

        /// <summary>
        /// Fills only slots still empty, in order: Enemy fields or properties, the mounting object,
        /// then every child of the unit root, including inactive ones. The first match by type name
        /// wins.
        /// </summary>
        private void CacheEnemySubComponents(GameObject enemyObject)
        {
            BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            enemyRbComp = null; enemyNavComp = null; enemyJumpComp = null; rb = null;

            if (enemyBase != null)
            {
                if (f_enemyRb != null) enemyRbComp = f_enemyRb.GetValue(enemyBase) as Component;
                else if (p_enemyRb != null) enemyRbComp = p_enemyRb.GetValue(enemyBase, null) as Component;

                if (f_enemyNav != null) enemyNavComp = f_enemyNav.GetValue(enemyBase) as Component;
                else if (p_enemyNav != null) enemyNavComp = p_enemyNav.GetValue(enemyBase, null) as Component;

                if (f_enemyJump != null) enemyJumpComp = f_enemyJump.GetValue(enemyBase) as Component;
                else if (p_enemyJump != null) enemyJumpComp = p_enemyJump.GetValue(enemyBase, null) as Component;
            }
            
            if (enemyRbComp == null && snatcher != null && snatcher.mounting != null)
            {
                Component[] mCmps = snatcher.mounting.GetComponents<Component>();
                foreach (var c in mCmps)
                {
                    if (c != null && c.GetType().Name == "EnemyRigidbody")
                    {
                        enemyRbComp = c;
                        break;
                    }
                }
            }

            if (enemyRbComp == null || enemyNavComp == null || enemyJumpComp == null)
            {
                Transform unitRoot = GetSnatcherUnitRoot(snatcher);
                if (unitRoot != null)
                {
                    Component[] children = unitRoot.GetComponentsInChildren<Component>(true);
                    foreach (var cmp in children)
                    {
                        if (cmp == null) continue;
                        string tName = cmp.GetType().Name;
                        if (tName == "EnemyRigidbody" && enemyRbComp == null) enemyRbComp = cmp;
                        else if (tName == "EnemyNavMeshAgent" && enemyNavComp == null) enemyNavComp = cmp;
                        else if (tName == "EnemyJump" && enemyJumpComp == null) enemyJumpComp = cmp;
                    }
                }
            }

            unityNavAgent = enemyObject.GetComponent<NavMeshAgent>();
            if (unityNavAgent == null && enemyNavComp != null)
            {
                unityNavAgent = enemyNavComp.GetComponent<NavMeshAgent>();
            }

            // Cache methods for sub-components
            if (enemyRbComp != null)
            {
                Type tRb = enemyRbComp.GetType();
                FieldInfo fRbInner = tRb.GetField("rb", bf);
                if (fRbInner != null) rb = fRbInner.GetValue(enemyRbComp) as Rigidbody;
                if (rb == null) rb = enemyRbComp.GetComponent<Rigidbody>();
                
                // These members are static and kept from the first component type seen. Later
                // possessions reuse them.
                if (m_RbOverrideFollowPosition == null) m_RbOverrideFollowPosition = tRb.GetMethod("OverrideFollowPosition", bf);
                if (m_RbStuckReset == null) m_RbStuckReset = tRb.GetMethod("StuckReset", bf);
            }
            
            if (enemyNavComp != null)
            {
                Type tNav = enemyNavComp.GetType();
                if (m_NavResetPath == null) m_NavResetPath = tNav.GetMethod("ResetPath", bf);
                if (m_NavDisable == null) m_NavDisable = tNav.GetMethod("Disable", bf);
                if (m_NavEnable == null) m_NavEnable = tNav.GetMethod("Enable", bf);
                if (m_NavStop == null) m_NavStop = tNav.GetMethod("Stop", bf);
                if (m_NavWarp == null) m_NavWarp = tNav.GetMethod("Warp", bf);
                if (m_NavSetDestination == null) m_NavSetDestination = tNav.GetMethod("SetDestination", bf);
                if (m_NavOverrideAgent == null) m_NavOverrideAgent = tNav.GetMethod("OverrideAgent", bf);
                if (f_NavDisableTimer == null) f_NavDisableTimer = tNav.GetField("disableTimer", bf);
                if (f_NavStopTimer == null) f_NavStopTimer = tNav.GetField("stopTimer", bf);
                if (f_NavDefaultSpeed == null) f_NavDefaultSpeed = tNav.GetField("DefaultSpeed", bf);
                if (p_NavDefaultSpeed == null) p_NavDefaultSpeed = tNav.GetProperty("DefaultSpeed", bf);
            }
            
            if (enemyJumpComp != null)
            {
                Type tJump = enemyJumpComp.GetType();
                if (f_JumpForceUp == null) f_JumpForceUp = tJump.GetField("gapJumpForceUp", bf);
                if (f_JumpForceForward == null) f_JumpForceForward = tJump.GetField("gapJumpForceForward", bf);
                if (f_JumpDelay == null) f_JumpDelay = tJump.GetField("gapJumpDelay", bf);
                if (f_JumpCooldown == null) f_JumpCooldown = tJump.GetField("jumpCooldown", bf);
                if (f_JumpStuckJumpTimer == null) f_JumpStuckJumpTimer = tJump.GetField("stuckJumpTimer", bf);
                if (m_JumpPendingReset == null) m_JumpPendingReset = tJump.GetMethod("SnatcherPendingJumpReset", bf);
                if (m_JumpingDelaySet == null) m_JumpingDelaySet = tJump.GetMethod("JumpingDelaySet", bf);
                if (m_JumpStuckDisable == null) m_JumpStuckDisable = tJump.GetMethod("StuckDisable", bf);
                if (m_JumpStuckReset == null) m_JumpStuckReset = tJump.GetMethod("StuckReset", bf);
            }
        }

        // ---------------- POSSESSION LIFECYCLE ----------------

        public void OnEnter(GameObject enemyObject)
        {
            // Takes control. It clears the ceiling, grab and tongue states, puts the base
            // transform and all destinations onto the rigidbody's position, and starts in Wander.
            EnsureReflection();
            snatcher = enemyObject.GetComponent<EnemySnatcher>();
            enemyBase = enemyObject.GetComponent<Enemy>();
            if (enemyBase == null && snatcher != null) enemyBase = snatcher.enemy;
            
            if (snatcher != null) SafeInvoke(m_SnatcherReferencesFindTick, snatcher);
            CacheEnemySubComponents(enemyObject);

            if (rb == null && snatcher != null && snatcher.mounting != null)
            {
                rb = snatcher.mounting.GetComponent<Rigidbody>();
            }

            IsPossessedFrontPunching = false;
            IsUsingDummyTongueTarget = false;
            AllowCeilingDrop = false;
            AllowJump = false;
            PossessedMoveInput = Vector3.zero;
            PossessedIsSprinting = false;
            PossessedIsCrouching = false;
            isGallopHurtEnabled = false;

            if (enemyBase != null)
            {
                // The previous MasterClient value is kept and restored in OnExit.
                masterClientField = typeof(Enemy).GetField("MasterClient", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (masterClientField != null)
                {
                    originalMasterClientState = (bool)masterClientField.GetValue(enemyBase);
                    masterClientField.SetValue(enemyBase, true);
                }
                
                // Keep enemy alive regardless of Spawned()/Despawn timing
                FieldInfo fParentInfo = typeof(Enemy).GetField("EnemyParent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fParentInfo != null)
                {
                    object parentObj = fParentInfo.GetValue(enemyBase);
                    if (parentObj != null)
                    {
                        PropertyInfo pSpawnedTimer = parentObj.GetType().GetProperty("SpawnedTimer", BindingFlags.Instance | BindingFlags.Public);
                        if (pSpawnedTimer != null) { spawnedTimerParent = parentObj; spawnedTimerProperty = pSpawnedTimer; originalSpawnedTimer = (float)pSpawnedTimer.GetValue(parentObj, null); }
                        pSpawnedTimer?.SetValue(parentObj, float.PositiveInfinity, null);
                    }
                }
            }

            if (rb != null)
            {
                // The ceiling velocity writes below act only on a non-kinematic rigidbody.
                rb.isKinematic = false;
            }

            if (snatcher != null)
            {
                // The ceiling state is cleared before the physics resets.
                if (GetCeilingStateInt(snatcher) != 0 && t_CeilingState != null && m_CeilingStateSet != null)
                {
                    object noneState = Enum.ToObject(t_CeilingState, 0); // CeilingState.None = 0
                    SafeInvoke(m_CeilingStateSet, snatcher, noneState);
                }
                
                SafeInvoke(m_CeilingRotationReset, snatcher);
                SafeInvoke(m_FullPhysicsReset, snatcher);
                SafeInvoke(m_RigidbodyFollowTargetReset, snatcher);
                SafeInvoke(m_ReleaseGrabbedPlayer, snatcher);
                SafeInvoke(m_TongueAttackCooldownsReset, snatcher);
                SafeInvoke(m_TongueCommandRelease, snatcher);
                
                f_stuckTimer?.SetValue(snatcher, 0f);
                f_stuckJumpTimer?.SetValue(snatcher, 0f);
                f_navmeshRecoveryLostTimer?.SetValue(snatcher, 0f);
                f_navmeshRecoveryRequestTimer?.SetValue(snatcher, 0f);

                SyncBaseTransformToRigidbody();
                KeepNavAgentActiveAtRigidbody();

                // Every destination starts at the current position so nothing pulls the creature
                // elsewhere on the first frame.
                Vector3 safePos = enemyRbComp != null ? enemyRbComp.transform.position : snatcher.transform.position;
                f_agentDestination?.SetValue(snatcher, safePos);
                f_chaseDirectDestination?.SetValue(snatcher, safePos);
                f_ceilingSafePosition?.SetValue(snatcher, safePos);
                f_ceilingProgressPosition?.SetValue(snatcher, safePos);

                // The heading keeps only the current yaw.
                float yRot = enemyRbComp != null ? enemyRbComp.transform.eulerAngles.y : snatcher.transform.eulerAngles.y;
                PossessedDesiredRotation = Quaternion.Euler(0f, yRot, 0f);
                f_rotationTarget?.SetValue(snatcher, PossessedDesiredRotation);

                ForceSetState(EnemySnatcher.State.Wander);
            }

            SafeToggleHealthBar(false);
        }
        
        /// <summary>
        /// Runs the creature's per-frame ticks by hand, in a fixed order, with possession overrides
        /// between them. Where a field is written relative to a tick is load-bearing. Movement
        /// timers go before HorseMovementTick, and the sprint speed goes after
        /// HorseAgentSpeedApply, so the tick does not overwrite it.
        /// </summary>
        public static void ManagedUpdate(EnemySnatcher instance)
        {
            if (instance == null) return;
            EnsureReflection();

            SafeInvoke(m_SnatcherReferencesFindTick, instance);
            SafeInvoke(m_CeilingRotationOverrideTick, instance);
            SafeInvoke(m_CeilingVisionTick, instance);
            SafeInvoke(m_CeilingMoveAudioTick, instance);
            DecrementTimer(f_jumpLandHurtCooldownTimer, instance);
            SafeInvoke(m_JumpAutomaticDisable, instance);
            
            // A true result from TerminalStateTick ends the frame here, so none of the overrides
            // below run in that state. Null or non-bool results continue.
            if (SafeInvoke(m_TerminalStateTick, instance) is bool b && b) return;

            f_presentationFullTimer?.SetValue(instance, 1f);
            SafeInvoke(m_PresentationTierTick, instance);
            if (t_PresentationTier != null && f_presentationTier != null)
            {
                f_presentationTier.SetValue(instance, Enum.ToObject(t_PresentationTier, 0));
            }

            KeepPoseAnimatorAwake(instance);
            SafeInvoke(m_PlayerEyesLogic, instance);
            SafeInvoke(m_MountingFind, instance);
            SafeInvoke(m_MountingVisualAnchorSetup, instance);
            SafeInvoke(m_MountingTumbleDamageOverride, instance);
            SafeInvoke(m_OverrideTimerTick, instance);

            // These are re-pinned to 999 every frame, so whatever the ticks below do to them, they
            // never carry a run-down value into the next frame.
            f_ceilingCooldownTimer?.SetValue(instance, 999f);
            f_ceilingCheckTimer?.SetValue(instance, 999f);
            f_stuckTimer?.SetValue(instance, 0f);
            f_stuckJumpTimer?.SetValue(instance, 0f);
            f_navmeshRecoveryLostTimer?.SetValue(instance, 0f);
            f_navmeshRecoveryRequestTimer?.SetValue(instance, 0f);

            int ceilState = GetCeilingStateInt(instance);
            // State 3 is the value HandleInputAndMovement treats as attached to the ceiling. The
            // stay time is pinned at 99999 and the state timer at 2 every frame, so only
            // TriggerCeilingAmbushDrop, which sets stay 0 and timer 100 and switches to Fall in
            // the same call, releases it.
            if (ceilState == 3)
            {
                f_ceilingStateTimer?.SetValue(instance, 2f);
                f_ceilingMinimumStayTime?.SetValue(instance, 99999f);
                f_ceilingBlockedTimer?.SetValue(instance, 0f);
                f_ceilingNavigationTimer?.SetValue(instance, 0f);
                
                // While attached, the fall and jump states are pulled back to Wander, so the body
                // does not run those states while still on the ceiling.
                if (instance.currentState == EnemySnatcher.State.CeilingFall || instance.currentState == EnemySnatcher.State.JumpInAir || instance.currentState == EnemySnatcher.State.JumpLand)
                {
                    ForceSetStateStatic(instance, EnemySnatcher.State.Wander);
                }
            }
            else if (ceilState == 4) // Fall
            {
                // Ceiling state 4 is Fall (see TriggerCeilingAmbushDrop). Once the creature is
                // back in a free-movement state, the ceiling state is cleared to None and physics
                // reset, so Fall is never left lingering.
                if (instance.currentState == EnemySnatcher.State.Wander || instance.currentState == EnemySnatcher.State.Roam || instance.currentState == EnemySnatcher.State.CeilingLookAround)
                {
                    if (t_CeilingState != null && m_CeilingStateSet != null)
                    {
                        SafeInvoke(m_CeilingStateSet, instance, Enum.ToObject(t_CeilingState, 0));
                    }
                    SafeInvoke(m_FullPhysicsReset, instance);
                }
            }

            SafeInvoke(m_CeilingStateTick, instance);
            DecrementTimer(f_tonguePlayerReachedReportTimer, instance);
            DecrementTimer(f_tonguePhysObjectWrapReportTimer, instance);
            DecrementTimer(f_tonguePhysObjectUnwrapReportTimer, instance);
            DecrementTimer(f_tonguePlayerUnwrapReportTimer, instance);
            DecrementTimer(f_playerTumbleRetryTimer, instance);
            DecrementTimer(f_playerTumbleOverrideTimer, instance);
            
            // All attack cooldowns are zeroed each frame, so every attack is available as soon as
            // the player presses its key.
            f_attackPauseTimer?.SetValue(instance, 0f);
            f_mainAttackCooldownTimer?.SetValue(instance, 0f);
            f_tongueAttackRecoveryTimer?.SetValue(instance, 0f);
            f_frontPunchCooldownTimer?.SetValue(instance, 0f);
            f_backKickCooldownTimer?.SetValue(instance, 0f);

            EnemySnatcher.State state = instance.currentState;
            float stateTimer = f_stateTimer != null ? (float)f_stateTimer.GetValue(instance) : 0f;
            float stateTimerMax = f_stateTimerMax != null ? (float)f_stateTimerMax.GetValue(instance) : 0f;

            if (state == EnemySnatcher.State.Hold)
            {
                f_mainAttackTimer?.SetValue(instance, 10f);
                // Hold never times out. The timer is capped at 0.25 and the max is pushed to 999.
                // Only player input (release, throw, toggle) leaves this state.
                f_stateTimer?.SetValue(instance, Mathf.Min(stateTimer + Time.deltaTime, 0.25f));
                f_stateTimerMax?.SetValue(instance, 999f);
                SafeInvoke(m_PlayerHoldOverride, instance, instance.playerHoldForce, 0f);
            }
            else if (state == EnemySnatcher.State.DefensiveShake)
            {
                f_mainAttackTimer?.SetValue(instance, 10f);
                f_stateTimer?.SetValue(instance, stateTimer + Time.deltaTime);
                // The max is kept 5 s ahead of the timer, so DefensiveShake also never expires on
                // its own.
                f_stateTimerMax?.SetValue(instance, stateTimer + 5f);
                // Vertical hold offset. Example: stateTimer 0.5, defensiveShakeSpeed 10,
                // defensiveShakeHeight 0.3 gives sin(5) * 0.3 ≈ -0.29.
                float shakeOffset = Mathf.Sin(stateTimer * instance.defensiveShakeSpeed) * instance.defensiveShakeHeight;
                SafeInvoke(m_PlayerHoldOverride, instance, instance.defensiveShakeHoldForce, shakeOffset);
            }
            else if (state == EnemySnatcher.State.PhysObjGrip || state == EnemySnatcher.State.PhysObjGripSlam)
            {
                // The timer is pinned at 0.05 against a max of 999, so the grip states hold until
                // input ends them.
                f_stateTimer?.SetValue(instance, 0.05f);
                f_stateTimerMax?.SetValue(instance, 999f);
                SafeInvoke(m_PhysObjectHoldOverride, instance);
            }
            else if (state == EnemySnatcher.State.PhysObjThrow)
            {
                int physState = GetPhysObjectThrowStateInt(instance);
                // In throw sub-state 2 the hold override timer is zeroed instead of refreshed,
                // which stops holding the object. Every other sub-state keeps it held.
                if (physState != 2)
                {
                    SafeInvoke(m_PhysObjectHoldOverride, instance);
                }
                else
                {
                    f_physObjectHoldOverrideTimer?.SetValue(instance, 0f);
                }
                
                // The timer only advances while below its max, so it stops at the max and never
                // runs past it.
                if (stateTimer < stateTimerMax)
                {
                    f_stateTimer?.SetValue(instance, stateTimer + Time.deltaTime);
                }
            }
            else if (state == EnemySnatcher.State.PlayerThrow)
            {
                int playerThrowState = GetPlayerReleaseStateInt(instance);
                // In release sub-states 0, 3 and 4 the player is still held. In the others the
                // hold override timer is zeroed.
                if (playerThrowState == 0 || playerThrowState == 3 || playerThrowState == 4)
                {
                    SafeInvoke(m_PlayerHoldOverride, instance, instance.playerHoldForce, 0f);
                }
                else
                {
                    f_playerHoldOverrideTimer?.SetValue(instance, 0f);
                }

                if (stateTimer < stateTimerMax)
                {
                    f_stateTimer?.SetValue(instance, stateTimer + Time.deltaTime);
                }
            }
            else
            {
                if (stateTimer < stateTimerMax)
                {
                    f_stateTimer?.SetValue(instance, stateTimer + Time.deltaTime);
                }
            }

            SafeInvoke(m_TonguePlayerGripSafetyTick, instance);
            SafeInvoke(m_TonguePlayerCaptureLogic, instance);
            SafeInvoke(m_JumpStateLogic, instance);
            
            // Set wander movement timers before HorseMovementTick:
            if (PossessedMoveInput.sqrMagnitude > 0.01f)
            {
                // These must be written before HorseMovementTick reads them. A timer of -1 below
                // marks that there is no direct move.
                f_chaseDirectMoveTimer?.SetValue(instance, 0.2f);
                f_turnAlignmentScale?.SetValue(instance, 1f);
                f_wideTurnScale?.SetValue(instance, 1f);
            }
            else
            {
                f_chaseDirectMoveTimer?.SetValue(instance, -1f);
            }
            
            SafeInvoke(m_HorseMovementTick, instance);
            
            if (PossessedMoveInput.sqrMagnitude > 0.01f)
            {
                f_turnAlignmentScale?.SetValue(instance, 1f);
                f_wideTurnScale?.SetValue(instance, 1f);

                if (PossessedIsSprinting && ceilState == 0)
                {
                    float gallop = Mathf.Max(2f, instance.gallopMovementSpeedMultiplier);
                    float urgency = Mathf.Clamp(instance.gallopPace, 0.3f, 1f);
                    // Example: fleeSpeed 10, gallopPace 0.5 and multiplier 1.5 give urgency 0.5,
                    // 10 * 0.5 = 5, raised to 14, gallop 2, so 14 * 2 * 2/3 ≈ 18.67.
                    float sprintSpd = Mathf.Max(14f, instance.fleeSpeed * urgency) * gallop * SprintSpeedScale;
                    f_horseGallopSpeedScale?.SetValue(instance, gallop);
                    f_horseAgentSpeedRaw?.SetValue(instance, sprintSpd);
                }
            }
            
            SafeInvoke(m_TonguePhysObjectGripSafetyTick, instance);

            IsPossessedFrontPunching = (state == EnemySnatcher.State.FrontPunchWindUp || state == EnemySnatcher.State.FrontPunchAttack || state == EnemySnatcher.State.FrontPunchCommit);

            if (state != EnemySnatcher.State.Wander && state != EnemySnatcher.State.Roam && state != EnemySnatcher.State.CeilingLookAround)
            {
                if (state == EnemySnatcher.State.BackKickAttack)
                {
                    // The back kick faces away from the camera. The rotation target turns toward
                    // -aim at max(30, backKickTurnSpeed) * 2 degrees per second. At 30 that is
                    // 60°/s, about 1° per frame at 60 fps.
                    Vector3 kickAim = -PossessedAimDirection;
                    kickAim.y = 0f;
                    if (kickAim.sqrMagnitude > 0.01f && f_rotationTarget != null)
                    {
                        Quaternion baseRot = (Quaternion)f_rotationTarget.GetValue(instance);
                        Quaternion aimRot = Quaternion.LookRotation(kickAim.normalized);
                        Quaternion incrementedRot = Quaternion.RotateTowards(baseRot, aimRot, Mathf.Max(30f, instance.backKickTurnSpeed) * 2f * Time.deltaTime);
                        f_rotationTarget.SetValue(instance, incrementedRot);
                    }
                }

                // When a throw's impulse is pending, the throw direction is forced to the camera
                // before StateMachine consumes it.
                bool statePendingImpulse = f_stateImpulse != null && (bool)f_stateImpulse.GetValue(instance);
                if (statePendingImpulse && (state == EnemySnatcher.State.PhysObjThrow || state == EnemySnatcher.State.PlayerThrow))
                {
                    AlignThrowDirectionWithCamera(instance, true); // Force the final beat alignment
                }

                // The sub-states are sampled before StateMachine so the 0→1 and 0→4 transitions it
                // makes in this frame can be detected afterwards.
                int prePhysState = state == EnemySnatcher.State.PhysObjThrow ? GetPhysObjectThrowStateInt(instance) : -1;
                int prePlayerState = state == EnemySnatcher.State.PlayerThrow ? GetPlayerReleaseStateInt(instance) : -1;

                SafeInvoke(m_StateMachine, instance);

                // On entering the throw sub-state, the state duration is set to at least 0.15 s
                // from tonguePhysObjectThrowTime. The player release 0→4 transition uses the same
                // value.
                if (state == EnemySnatcher.State.PhysObjThrow && prePhysState == 0 && GetPhysObjectThrowStateInt(instance) == 1)
                {
                    f_stateTimerMax?.SetValue(instance, Mathf.Max(0.15f, instance.tonguePhysObjectThrowTime));
                }
                else if (state == EnemySnatcher.State.PlayerThrow && prePlayerState == 0 && GetPlayerReleaseStateInt(instance) == 4)
                {
                    f_stateTimerMax?.SetValue(instance, Mathf.Max(0.15f, instance.tonguePhysObjectThrowTime));
                }

                // After StateMachine the heading is overwritten with the player's desired
                // rotation, except during the back kick, which keeps the turn computed above.
                if (state != EnemySnatcher.State.BackKickAttack)
                {
                    f_rotationTarget?.SetValue(instance, PossessedDesiredRotation);
                }
                
                if (instance.currentState == EnemySnatcher.State.TongueAttackTell)
                {
                    if (!(f_stateImpulse != null && (bool)f_stateImpulse.GetValue(instance)) && f_stateTimerMax != null)
                    {
                        float stMax = (float)f_stateTimerMax.GetValue(instance);
                        // While no impulse is pending, the tell is shortened to at most 0.25 s.
                        if (stMax > 0.25f)
                        {
                            f_stateTimerMax.SetValue(instance, 0.25f);
                        }
                    }
                }

                AlignThrowDirectionWithCamera(instance, statePendingImpulse);

                EnemySnatcher.State instanceState = instance.currentState;
                bool stateImpulse = f_stateImpulse != null && (bool)f_stateImpulse.GetValue(instance);
                
                if (!stateImpulse)
                {
                    float st = f_stateTimer != null ? (float)f_stateTimer.GetValue(instance) : 0f;
                    int cmdState = GetTongueCommandStateInt(instance);

                    // Safety exits: TongueChargeGrab gives up after 1.2 s. PlayerThrow ends when
                    // the tongue command state reads 0, or after 4.5 s.
                    if (instanceState == EnemySnatcher.State.TongueChargeGrab && st >= 1.2f)
                    {
                        SafeInvoke(m_TongueCommandRelease, instance);
                        ForceSetStateStatic(instance, EnemySnatcher.State.Wander);
                    }
                    else if (instanceState == EnemySnatcher.State.PlayerThrow && (cmdState == 0 || st >= 4.5f))
                    {
                        SafeInvoke(m_TongueCommandRelease, instance);
                        ForceSetStateStatic(instance, EnemySnatcher.State.Wander);
                    }
                }
            }
            else
            {
                if (IsUsingDummyTongueTarget)
                {
                    IsUsingDummyTongueTarget = false;
                    // The dummy tongue target was the local player as a placeholder
                    // (TriggerVanillaTongueAttack), so it is removed once back in a free-movement
                    // state.
                    f_playerTarget?.SetValue(instance, null);
                }
                f_rotationTarget?.SetValue(instance, PossessedDesiredRotation);
                f_stateImpulse?.SetValue(instance, false);
                // Each frame, this refreshes the loop-sound override that matches the current idle
                // or moving state.
                if (state == EnemySnatcher.State.Wander) f_loopBreathingOverrideTimer?.SetValue(instance, 0.1f);
                else if (state == EnemySnatcher.State.Roam) f_loopRoamSingOverrideTimer?.SetValue(instance, 0.1f);
            }

            // Crouch on the ground is re-applied here as well as in HandleInputAndMovement, with
            // the crouch timer at least 0.25 s.
            if (PossessedIsCrouching && ceilState == 0)
            {
                f_tongueAttackCrouchTimer?.SetValue(instance, Mathf.Max(0.25f, instance.lookUnderConditionHoldTime));
                SafeInvoke(m_LookUnderRigidbodyOverride, instance);
            }

            SafeInvoke(m_LookUnderAttackTick, instance);
            SafeInvoke(m_TongueAttackCrouchTick, instance);
            SafeInvoke(m_PlayLoopSoundLogic, instance);
            SafeInvoke(m_HorseAgentSpeedApply, instance);
            
            // Sprint speed override after speed calculation:
            if (PossessedMoveInput.sqrMagnitude > 0.01f && PossessedIsSprinting && ceilState == 0)
            {
                float gallop = Mathf.Max(2f, instance.gallopMovementSpeedMultiplier);
                float urgency = Mathf.Clamp(instance.gallopPace, 0.3f, 1f);
                float sprintSpd = Mathf.Max(14f, instance.fleeSpeed * urgency) * gallop * SprintSpeedScale;
                f_horseScaledAgentSpeed?.SetValue(instance, sprintSpd);
            }

            SafeInvoke(m_TongueAttachConfirmLogic, instance);
            SafeInvoke(m_RotationSpringApply, instance);
            SafeInvoke(m_CeilingMovementOverride, instance);
        }

        /// <summary>
        /// Reads the keyboard, moves the creature, and maps movement onto states. Roam means
        /// walking, CeilingLookAround means sprinting, and Wander means idle, both on the ground
        /// and on the ceiling.
        /// </summary>
        public void HandleInputAndMovement()
        {
            if (snatcher == null || enemyBase == null) return;

            // Pre-emptive stuck/jump overrides to stop automatic jumps while possessed
            if (enemyRbComp != null)
            {
                // Stuck handling is reset every frame so the creature's own stuck recovery never
                // fires an automatic jump.
                SafeInvoke(m_RbStuckReset, enemyRbComp);
            }
            if (enemyJumpComp != null)
            {
                SafeInvoke(m_JumpStuckDisable, enemyJumpComp, 0.5f);
                SafeInvoke(m_JumpStuckReset, enemyJumpComp);
                f_JumpStuckJumpTimer?.SetValue(enemyJumpComp, 0f);
            }

            Vector3 camForward = Vector3.forward;
            Vector3 camRight = Vector3.right;
            if (OmniPossessionManager.MainCamera != null)
            {
                camForward = OmniPossessionManager.MainCamera.transform.forward;
                camRight = OmniPossessionManager.MainCamera.transform.right;
                // The camera vectors are flattened to the ground plane. A camera looking almost
                // straight down leaves them near zero and unnormalized, so aim-based code checks
                // their length first.
                camForward.y = 0f;
                camRight.y = 0f;
                if (camForward.sqrMagnitude > 0.001f) camForward.Normalize();
                if (camRight.sqrMagnitude > 0.001f) camRight.Normalize();
                PossessedAimDirection = camForward;
            }

            EnemySnatcher.State currentState = snatcher.currentState;
            int currentCeilingInt = GetCeilingStateInt(snatcher);
            bool ceilingActive = (currentCeilingInt == 3);
            bool climbing = (currentCeilingInt == 2 || currentCeilingInt == 4);

            // With no target during the punch windup, the base transform is placed 3 ahead of the
            // rigidbody along the aim.
            if ((currentState == EnemySnatcher.State.FrontPunchWindUp || currentState == EnemySnatcher.State.FrontPunchAttack) && 
                f_playerTarget?.GetValue(snatcher) == null && enemyRbComp != null)
            {
                snatcher.transform.position = enemyRbComp.transform.position + (PossessedAimDirection * 3f);
            }
            else if (currentState == EnemySnatcher.State.CeilingFall || currentState == EnemySnatcher.State.JumpLand || currentState == EnemySnatcher.State.FrontPunchCommit || climbing)
            {
                // In these states the base transform follows the rigidbody instead, dropped onto
                // ground within 3.5 below.
                SyncBaseTransformToRigidbody();
            }

            // Skills can change the state, so it is read again before movement gating.
            HandleSkillsInput(currentState, currentCeilingInt);
            currentState = snatcher.currentState;

            // Only these states take movement input. All others clear the shared input, stop
            // gallop damage, and return before the keys are read.
            bool allowsMovement = (currentState == EnemySnatcher.State.Wander || currentState == EnemySnatcher.State.Roam || currentState == EnemySnatcher.State.CeilingLookAround || currentState == EnemySnatcher.State.Hold || currentState == EnemySnatcher.State.DefensiveShake || currentState == EnemySnatcher.State.PhysObjGrip || currentState == EnemySnatcher.State.PhysObjGripSlam);
            if (!allowsMovement)
            {
                PossessedMoveInput = Vector3.zero;
                PossessedIsSprinting = false;
                PossessedIsCrouching = false;
                f_chaseDirectMoveTimer?.SetValue(snatcher, -1f);
                SetGallopHurt(false);
                return;
            }

            float moveX = 0f, moveZ = 0f;
            if (Input.GetKey(KeyCode.W)) moveZ += 1f;
            if (Input.GetKey(KeyCode.S)) moveZ -= 1f;
            if (Input.GetKey(KeyCode.A)) moveX -= 1f;
            if (Input.GetKey(KeyCode.D)) moveX += 1f;

            // The result is always length 1 or 0. W+D gives a diagonal of length 1, and opposite
            // keys cancel to zero.
            Vector3 moveDir = (camForward * moveZ + camRight * moveX).normalized;
            
            // Crouch is ignored while attached to the ceiling, and sprint requires movement
            // without crouch.
            bool wantsCrouch = !ceilingActive && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C));
            bool canSprint = !wantsCrouch && Input.GetKey(KeyCode.LeftShift) && moveDir.sqrMagnitude > 0.01f;

            PossessedMoveInput = moveDir;
            PossessedIsSprinting = canSprint;
            PossessedIsCrouching = wantsCrouch;

            // Forced smooth turning:
            Vector3 activeAim = moveDir.sqrMagnitude > 0.01f ? moveDir : camForward;
            // With no movement the creature turns to face the camera.
            if (activeAim.sqrMagnitude > 0.01f)
            {
                PossessedDesiredRotation = Quaternion.LookRotation(activeAim, Vector3.up);
                f_rotationTarget?.SetValue(snatcher, PossessedDesiredRotation);
            }

            // Keep nav agent anchored at rigidbody
            KeepNavAgentActiveAtRigidbody();
            Transform snatcherRootTransform = GetSnatcherUnitRoot(snatcher);

            if (ceilingActive)
            {
                SetGallopHurt(false);
                // Ceiling movement is driven through the rigidbody, so without one nothing moves
                // while attached.
                if (rb == null) return;

                Vector3 targetCeilingPoint = f_ceilingPoint != null ? (Vector3)f_ceilingPoint.GetValue(snatcher) : rb.position;

                if (moveDir.sqrMagnitude > 0.01f)
                {
                    // The ceiling speed is at least 5.5, times 1.35 when sprinting. Example:
                    // ceilingMoveSpeed 4 → 5.5 → 7.425.
                    float spd = Mathf.Max(5.5f, snatcher.ceilingMoveSpeed);
                    if (PossessedIsSprinting) spd *= 1.35f;

                    if (enemyNavComp != null)
                    {
                        SafeInvoke(m_NavOverrideAgent, enemyNavComp, spd, snatcher.ceilingMoveAcceleration, 0.25f);
                    }

                    if (unityNavAgent != null && unityNavAgent.enabled && unityNavAgent.isOnNavMesh)
                    {
                        // The agent steers 3 ahead, snapped to the NavMesh within 3 across all
                        // areas (-1) when possible.
                        Vector3 navDest = unityNavAgent.transform.position + (moveDir * 3f);
                        NavMeshHit navHit;
                        if (NavMesh.SamplePosition(navDest, out navHit, 3f, -1))
                        {
                            navDest = navHit.position;
                        }
                        unityNavAgent.speed = spd;
                        unityNavAgent.acceleration = snatcher.ceilingMoveAcceleration;
                        unityNavAgent.SetDestination(navDest);
                        unityNavAgent.velocity = moveDir * spd;
                        f_agentDestination?.SetValue(snatcher, navDest);
                    }

                    // The ceiling point is looked for 2 ahead. If none is found, a ceiling above
                    // the current spot within 6 gives only its height.
                    Vector3 navHorizontalPos = rb.position + (moveDir * 2f);
                    Vector3 targetCeilXZ = new Vector3(navHorizontalPos.x, targetCeilingPoint.y, navHorizontalPos.z);
                    
                    Vector3 foundCeil;
                    if (TryFindCleanCeilingPoint(navHorizontalPos, snatcherRootTransform, snatcher.ceilingMaximumHeight, out foundCeil))
                    {
                        targetCeilXZ = foundCeil;
                    }
                    else
                    {
                        Vector3 foundCeilFallback;
                        if (TryFindCleanCeilingPoint(rb.position, snatcherRootTransform, 6f, out foundCeilFallback))
                        {
                            targetCeilXZ.y = foundCeilFallback.y;
                        }
                    }

                    f_ceilingPoint?.SetValue(snatcher, targetCeilXZ);
                    f_ceilingSafePosition?.SetValue(snatcher, rb.position);
                    f_ceilingProgressPosition?.SetValue(snatcher, rb.position);

                    if (!rb.isKinematic)
                    {
                        Vector3 ceilVel = rb.linearVelocity;
                        Vector3 horVel = moveDir * spd;
                        // The horizontal velocity eases toward the target at
                        // ceilingMoveAcceleration per second, and the vertical velocity is left to
                        // the creature.
                        Vector3 targetHor = Vector3.MoveTowards(new Vector3(ceilVel.x, 0, ceilVel.z), horVel, snatcher.ceilingMoveAcceleration * Time.deltaTime);
                        rb.linearVelocity = new Vector3(targetHor.x, ceilVel.y, targetHor.z);
                    }

                    if (currentState == EnemySnatcher.State.Wander || currentState == EnemySnatcher.State.Roam || currentState == EnemySnatcher.State.CeilingLookAround)
                    {
                        EnemySnatcher.State newWanderState = PossessedIsSprinting ? EnemySnatcher.State.CeilingLookAround : EnemySnatcher.State.Roam;
                        if (currentState != newWanderState) ForceSetState(newWanderState);
                    }
                }
                else
                {
                    if (unityNavAgent != null && unityNavAgent.enabled && unityNavAgent.isOnNavMesh)
                    {
                        unityNavAgent.ResetPath();
                        unityNavAgent.velocity = Vector3.zero;
                    }
                    Vector3 holdCeilXZ = new Vector3(rb.position.x, targetCeilingPoint.y, rb.position.z);
                    Vector3 validCeilPos;
                    if (TryFindCleanCeilingPoint(rb.position, snatcherRootTransform, 6f, out validCeilPos))
                    {
                        holdCeilXZ.y = validCeilPos.y;
                    }
                    f_ceilingPoint?.SetValue(snatcher, holdCeilXZ);
                    
                    if (!rb.isKinematic)
                    {
                        Vector3 cVel = rb.linearVelocity;
                        // When idle on the ceiling, the horizontal velocity bleeds off at 25 per
                        // second.
                        Vector3 targetStable = Vector3.MoveTowards(new Vector3(cVel.x, 0, cVel.z), Vector3.zero, 25f * Time.deltaTime);
                        rb.linearVelocity = new Vector3(targetStable.x, cVel.y, targetStable.z);
                    }
                    if (currentState == EnemySnatcher.State.Roam || currentState == EnemySnatcher.State.CeilingLookAround)
                    {
                        ForceSetState(EnemySnatcher.State.Wander);
                    }
                }
            }
            else
            {
                // Ground movement writes the base transform a short step ahead of the rigidbody
                // each frame. The rigidbody and agent are set to follow it.
                Vector3 currPos = enemyRbComp != null ? enemyRbComp.transform.position : snatcher.transform.position;

                if (wantsCrouch)
                {
                    SetGallopHurt(false);
                    f_tongueAttackCrouchTimer?.SetValue(snatcher, Mathf.Max(0.25f, snatcher.lookUnderConditionHoldTime));
                    SafeInvoke(m_LookUnderRigidbodyOverride, snatcher);
                    
                    if (moveDir.sqrMagnitude > 0.01f)
                    {
                        // The crouch speed is at least 1.8, with a step of 0.6.
                        float lookUnderSpd = Mathf.Max(1.8f, snatcher.lookUnderSpeed);
                        if (enemyNavComp != null)
                        {
                            SafeInvoke(m_NavOverrideAgent, enemyNavComp, lookUnderSpd, snatcher.chaseAcceleration, 0.25f);
                        }
                        
                        if (enemyRbComp != null)
                        {
                            SafeInvoke(m_RbOverrideFollowPosition, enemyRbComp, 0.15f, lookUnderSpd);
                        }

                        Vector3 nextPos = currPos + (moveDir * 0.6f);
                        RaycastHit groundHit;
                        // The step is grounded on floor found between 1.2 above and 1.8 below.
                        // Otherwise the current height is kept.
                        if (Physics.Raycast(nextPos + Vector3.up * 1.2f, Vector3.down, out groundHit, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        {
                            nextPos.y = groundHit.point.y;
                        }
                        else
                        {
                            nextPos.y = currPos.y;
                        }
                        
                        snatcher.transform.position = nextPos;
                        f_agentDestination?.SetValue(snatcher, nextPos);
                        f_chaseDirectDestination?.SetValue(snatcher, nextPos);
                        f_chaseDirectMoveTimer?.SetValue(snatcher, 0.2f);
                        f_turnAlignmentScale?.SetValue(snatcher, 1f);

                        if (unityNavAgent != null && unityNavAgent.enabled && unityNavAgent.isOnNavMesh)
                        {
                            unityNavAgent.speed = lookUnderSpd;
                            unityNavAgent.acceleration = snatcher.chaseAcceleration;
                            unityNavAgent.nextPosition = nextPos;
                            unityNavAgent.velocity = moveDir * lookUnderSpd;
                        }

                        if (currentState == EnemySnatcher.State.Wander || currentState == EnemySnatcher.State.CeilingLookAround) ForceSetState(EnemySnatcher.State.Roam);
                    }
                    else
                    {
                        f_chaseDirectMoveTimer?.SetValue(snatcher, -1f);
                        SyncBaseTransformToRigidbody();
                        if (unityNavAgent != null && unityNavAgent.enabled && unityNavAgent.isOnNavMesh)
                        {
                            unityNavAgent.ResetPath();
                            unityNavAgent.velocity = Vector3.zero;
                        }
                        if (currentState == EnemySnatcher.State.Roam || currentState == EnemySnatcher.State.CeilingLookAround) ForceSetState(EnemySnatcher.State.Wander);
                    }
                }
                else
                {
                    if (moveDir.sqrMagnitude > 0.01f)
                    {
                        // The walk speed is the larger of WalkSpeed and the creature's default
                        // agent speed.
                        float baseNavSpd = Mathf.Max(WalkSpeed, GetDefaultNavSpeed());
                        float urgency = Mathf.Clamp(snatcher.gallopPace, 0.3f, 1f);
                        // The sprint rigidbody speed is at least 22 * 2/3 ≈ 14.67.
                        float gallopRigidbodySpeed = Mathf.Max(22f, snatcher.gallopRigidbodySpeed * urgency) * SprintSpeedScale;
                        // Example: fleeSpeed 10, gallopPace 1, multiplier 1 → max(14,10) = 14, *
                        // 1.5 * 2/3 = 14. ManagedUpdate recomputes with a multiplier floor of 2.
                        float gallopSpd = Mathf.Max(14f, snatcher.fleeSpeed * urgency) * Mathf.Max(1.5f, snatcher.gallopMovementSpeedMultiplier) * SprintSpeedScale;
                        // The sprint acceleration is at least 35 * 2/3 ≈ 23.3.
                        float gallopAccel = Mathf.Max(35f, snatcher.fleeAcceleration * urgency) * SprintSpeedScale;

                        float activeRbSpd = PossessedIsSprinting ? gallopRigidbodySpeed : baseNavSpd;
                        float activeNavSpd = PossessedIsSprinting ? gallopSpd : baseNavSpd;
                        float activeAccel = PossessedIsSprinting ? gallopAccel : snatcher.chaseAcceleration;
                        
                        if (enemyNavComp != null)
                        {
                            SafeInvoke(m_NavOverrideAgent, enemyNavComp, activeNavSpd, activeAccel, 0.25f);
                        }
                        
                        if (enemyRbComp != null)
                        {
                            SafeInvoke(m_RbOverrideFollowPosition, enemyRbComp, 0.15f, activeRbSpd);
                        }

                        // The lead distance is larger when sprinting so the follow target stays
                        // ahead at higher speed.
                        float distToTarget = PossessedIsSprinting ? 1.2f : 0.65f;
                        Vector3 nextPos = currPos + (moveDir * distToTarget);
                        RaycastHit groundHit;
                        if (Physics.Raycast(nextPos + Vector3.up * 1.2f, Vector3.down, out groundHit, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        {
                            nextPos.y = groundHit.point.y;
                        }
                        else
                        {
                            nextPos.y = currPos.y;
                        }
                        
                        snatcher.transform.position = nextPos;
                        f_agentDestination?.SetValue(snatcher, nextPos);
                        f_chaseDirectDestination?.SetValue(snatcher, nextPos);
                        f_chaseDirectMoveTimer?.SetValue(snatcher, 0.2f);
                        f_turnAlignmentScale?.SetValue(snatcher, 1f);
                        f_wideTurnScale?.SetValue(snatcher, 1f);

                        if (PossessedIsSprinting)
                        {
                            float gallopScale = Mathf.Max(2f, snatcher.gallopMovementSpeedMultiplier);
                            f_horseGallopSpeedScale?.SetValue(snatcher, gallopScale);
                            f_horseAgentSpeedRaw?.SetValue(snatcher, gallopSpd);
                            f_horseScaledAgentSpeed?.SetValue(snatcher, gallopSpd);
                        }

                        if (unityNavAgent != null && unityNavAgent.enabled && unityNavAgent.isOnNavMesh)
                        {
                            unityNavAgent.speed = activeNavSpd;
                            unityNavAgent.acceleration = activeAccel;
                            unityNavAgent.nextPosition = nextPos;
                            unityNavAgent.velocity = moveDir * activeNavSpd;
                        }

                        // Gallop damage is on only while sprinting and the rigidbody has reached
                        // gallopHurtMinSpeed.
                        bool isGalloping = PossessedIsSprinting && (rb != null && rb.linearVelocity.magnitude >= snatcher.gallopHurtMinSpeed);
                        SetGallopHurt(isGalloping);

                        if (currentState == EnemySnatcher.State.Wander || currentState == EnemySnatcher.State.Roam || currentState == EnemySnatcher.State.CeilingLookAround)
                        {
                            EnemySnatcher.State activeWanderState = PossessedIsSprinting ? EnemySnatcher.State.CeilingLookAround : EnemySnatcher.State.Roam;
                            if (currentState != activeWanderState) ForceSetState(activeWanderState);
                        }
                    }
                    else
                    {
                        f_chaseDirectMoveTimer?.SetValue(snatcher, -1f);
                        SetGallopHurt(false);
                        SyncBaseTransformToRigidbody();

                        if (unityNavAgent != null && unityNavAgent.enabled && unityNavAgent.isOnNavMesh)
                        {
                            unityNavAgent.ResetPath();
                            unityNavAgent.velocity = Vector3.zero;
                        }
                        
                        if (currentState == EnemySnatcher.State.Roam || currentState == EnemySnatcher.State.CeilingLookAround) ForceSetState(EnemySnatcher.State.Wander);
                    }
                }
            }
        }

        /// <summary>
        /// Each key press performs at most one action per frame, because every handled branch
        /// returns.
        /// </summary>
        private void HandleSkillsInput(EnemySnatcher.State st, int ceilingStateInt)
        {
            bool isWanderState = (st == EnemySnatcher.State.Wander || st == EnemySnatcher.State.Roam || st == EnemySnatcher.State.CeilingLookAround);
            bool isHoldState = (st == EnemySnatcher.State.Hold || st == EnemySnatcher.State.DefensiveShake);
            bool isPhysHoldState = (st == EnemySnatcher.State.PhysObjGrip || st == EnemySnatcher.State.PhysObjGripSlam);

            if (Input.GetKeyDown(KeyCode.F))
            {
                // F and Space both drop from any non-None ceiling state. F from a free state tries
                // a ceiling jump, and Space a normal jump.
                if (ceilingStateInt != 0) // Ceiling behaviors
                {
                    TriggerCeilingAmbushDrop();
                    return;
                }
                if (isWanderState)
                {
                    TriggerVanillaCeilingJump();
                    return;
                }
            }

            if (Input.GetKeyDown(KeyCode.Space))
            {
                if (ceilingStateInt != 0) // Ceiling behaviors
                {
                    TriggerCeilingAmbushDrop();
                    return;
                }
                if (isWanderState)
                {
                    TriggerVanillaJump();
                    return;
                }
            }

            if (Input.GetKeyDown(KeyCode.Q) && (isHoldState || isPhysHoldState))
            {
                if (isHoldState)
                {
                    // The release impulse is zeroed so the released player is dropped, not flung.
                    f_playerReleaseImpulse?.SetValue(snatcher, Vector3.zero);
                    SafeInvoke(m_ReleaseGrabbedPlayer, snatcher);
                    SafeInvoke(m_TongueCommandRelease, snatcher);
                }
                else
                {
                    SafeInvoke(m_TonguePhysObjectGripBreak, snatcher);
                }
                ForceSetState(EnemySnatcher.State.Wander);
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                // LMB while holding a player throws them, then returns to Wander.
                if (isHoldState)
                {
                    SafeInvoke(m_PlayerHoldOverride, snatcher, snatcher.playerHoldForce, 0f);
                    f_tongueReleaseNextState?.SetValue(snatcher, EnemySnatcher.State.Wander);
                    ForceSetState(EnemySnatcher.State.PlayerThrow);
                    return;
                }
                if (isPhysHoldState)
                {
                    SafeInvoke(m_PhysObjectHoldOverride, snatcher);
                    // Object release chains into PhysObjThrow and then Wander.
                    f_tonguePhysObjectReleaseNextState?.SetValue(snatcher, EnemySnatcher.State.PhysObjThrow);
                    f_tongueReleaseNextState?.SetValue(snatcher, EnemySnatcher.State.Wander);
                    ForceSetState(EnemySnatcher.State.TonguePhysObjectRelease);
                    return;
                }
                if (isWanderState)
                {
                    TriggerVanillaTongueAttack(false);
                    return;
                }
            }

            if (Input.GetMouseButtonDown(1))
            {
                if (isHoldState)
                {
                    // RMB toggles between Hold and DefensiveShake while holding.
                    ForceSetState(st == EnemySnatcher.State.Hold ? EnemySnatcher.State.DefensiveShake : EnemySnatcher.State.Hold);
                    return;
                }
                if (isWanderState)
                {
                    // RMB on the ceiling (state 3) is a defensive tongue grab. Elsewhere it is a
                    // front punch.
                    if (ceilingStateInt == 3) TriggerVanillaTongueAttack(true);
                    else TriggerVanillaFrontPunch();
                    return;
                }
            }

            if (Input.GetKeyDown(KeyCode.E) && ceilingStateInt == 0 && isWanderState)
            {
                // E ejects a mounted rider if one is claimed. Otherwise it starts a back kick, and
                // Shift skips the windup.
                object claimed = SafeInvoke(m_MountingRiderClaimed, snatcher);
                if (claimed is bool && (bool)claimed)
                {
                    SafeInvoke(m_RiderEjectKick, snatcher);
                }
                else
                {
                    if (Input.GetKey(KeyCode.LeftShift))
                    {
                        ForceSetState(EnemySnatcher.State.BackKickAttack);
                    }
                    else
                    {
                        ForceSetState(EnemySnatcher.State.BackKickWindUp);
                    }
                }
                return;
            }

            if (Input.GetKeyDown(KeyCode.R) && ceilingStateInt == 0 && isWanderState)
            {
                SafeInvoke(m_SetStateIdleBreaker, snatcher, 3, EnemySnatcher.State.Wander);
                return;
            }
        }

        /// <summary>
        /// Turns the creature to the camera at once. On the ground the transform, rotation spring
        /// and rigidbody yaw are all snapped, so the spring has nothing to swing back from.
        /// </summary>
        private void SnapHeadingToCrosshair()
        {
            // A near-zero aim (camera pointing straight down) leaves the heading unchanged.
            if (PossessedAimDirection.sqrMagnitude < 0.001f) return;
            Quaternion aimRot = Quaternion.LookRotation(PossessedAimDirection, Vector3.up);
            PossessedDesiredRotation = aimRot;
            f_rotationTarget?.SetValue(snatcher, aimRot);
            
            int ceilState = GetCeilingStateInt(snatcher);
            if (ceilState == 0) // Walking on ground
            {
                snatcher.transform.rotation = aimRot;
                if (snatcher.rotationSpring != null)
                {
                    f_springLastRotation?.SetValue(snatcher.rotationSpring, aimRot);
                    f_springVelocity?.SetValue(snatcher.rotationSpring, Vector3.zero);
                }
                if (rb != null && !rb.isKinematic)
                {
                    // Only the yaw is replaced, and the rigidbody's pitch and roll are kept.
                    Vector3 euler = rb.rotation.eulerAngles;
                    rb.MoveRotation(Quaternion.Euler(euler.x, aimRot.eulerAngles.y, euler.z));
                }
            }
        }

        /// <summary>
        /// Makes the grabbed player's tumble rigidbody non-kinematic before the grab. Errors are
        /// ignored.
        /// </summary>
        private void EnsurePlayerTumbleRigidbodyActive(PlayerAvatar targetPlayer)
        {
            if (targetPlayer == null || f_playerTumble == null) return;
            try
            {
                object tumbleObj = f_playerTumble.GetValue(targetPlayer);
                if (tumbleObj != null)
                {
                    // The field is looked up from the first tumble object seen and then reused as
                    // a static.
                    if (f_tumbleRb == null) f_tumbleRb = tumbleObj.GetType().GetField("rb", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    Rigidbody trb = f_tumbleRb?.GetValue(tumbleObj) as Rigidbody;
                    if (trb != null && trb.isKinematic)
                    {
                        trb.isKinematic = false;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tongue attack aimed through the crosshair. Priority: a player, then a grabbable object,
        /// then a miss whip to a point in the world. Without a camera, nothing happens.
        /// </summary>
        private void TriggerVanillaTongueAttack(bool defensiveShake)
        {
            if (OmniPossessionManager.MainCamera == null) return;
            
            SnapHeadingToCrosshair();
            SafeInvoke(m_TongueAttackCooldownsReset, snatcher);
            SafeInvoke(m_TongueCommandRelease, snatcher);

            Transform camTrans = OmniPossessionManager.MainCamera.transform;
            Vector3 mouthOrigin = snatcher.mouthTransform != null ? snatcher.mouthTransform.position : enemyBase.CenterTransform.position;
            int ceilingStateInt = GetCeilingStateInt(snatcher);
            // The reach is a fixed 10 while attached to the ceiling, and otherwise at least 5.
            float maxRange = ceilingStateInt == 3 ? 10f : Mathf.Max(5f, snatcher.tongueWhipLength);

            PlayerAvatar bestPlayer = FindBestPlayerInCrosshair(mouthOrigin, camTrans, maxRange);
            PhysGrabObject bestObj = FindBestPhysObjectInCrosshair(mouthOrigin, camTrans, maxRange);

            if (bestPlayer != null && bestObj != null)
            {
                Vector3 pCenter = GetPlayerCenterPosition(bestPlayer);
                float pDist = Vector3.Distance(mouthOrigin, pCenter);
                float objDist = Vector3.Distance(mouthOrigin, bestObj.transform.position);
                // The object wins only if it is more than 0.8 closer. Example: player 3.0 and
                // object 2.1 give 2.9 < 3.0, so the object is taken.
                if (objDist + 0.8f < pDist) bestPlayer = null;
            }

            if (bestPlayer != null)
            {
                IsUsingDummyTongueTarget = false;
                SafeInvoke(m_SetPlayerTarget, snatcher, bestPlayer);
                EnsurePlayerTumbleRigidbodyActive(bestPlayer);
                
                if (!defensiveShake && m_TryGetTargetedPlayerHeldItem != null)
                {
                    // args[0] receives the held item through the out parameter.
                    object[] args = new object[] { null };
                    object ok = SafeInvoke(m_TryGetTargetedPlayerHeldItem, snatcher, args);
                    // If the targeted player holds an item, the tongue slams that item instead of
                    // grabbing the player. This path is skipped for the defensive grab.
                    if (ok is bool && (bool)ok && args[0] != null)
                    {
                        object setPhysOk = SafeInvoke(m_SetStateGrabPhysObject, snatcher, args[0], EnemySnatcher.State.PhysObjSlam);
                        if (setPhysOk is bool && (bool)setPhysOk)
                            return;
                    }
                }

                EnemySnatcher.State nextState = defensiveShake ? EnemySnatcher.State.DefensiveShake : EnemySnatcher.State.Hold;
                // The int overload of Random.Range excludes the upper bound, so this yields 0, 1
                // or 2.
                int grabIndex = UnityEngine.Random.Range(0, 3);
                
                object setTellOk = SafeInvoke(m_SetStateTongueAttackTellPlayer, snatcher, bestPlayer, nextState, grabIndex);
                if (setTellOk is bool && (bool)setTellOk) return;

                // If SetStateTongueAttackTellPlayer is missing or fails, the tell fields are
                // written directly. The target type is 1, Player, as commented.
                if (t_TongueTargetType != null)
                {
                    f_tongueAttackTellTargetType?.SetValue(snatcher, Enum.ToObject(t_TongueTargetType, 1)); // Player = 1
                }
                PhotonView pv = bestPlayer.GetComponent<PhotonView>();
                // A player without a PhotonView is sent as view ID 0.
                int viewID = pv != null ? pv.ViewID : 0;
                f_tongueAttackTellTargetViewID?.SetValue(snatcher, viewID);
                f_tongueAttackTellNextState?.SetValue(snatcher, nextState);
                f_tongueAttackTellGrabIndex?.SetValue(snatcher, grabIndex);
                ForceSetState(EnemySnatcher.State.TongueAttackTell);
                return;
            }

            if (bestObj != null)
            {
                IsUsingDummyTongueTarget = false;
                object setPhysOk = SafeInvoke(m_SetStateGrabPhysObject, snatcher, bestObj, EnemySnatcher.State.PhysObjGrab);
                if (setPhysOk is bool && (bool)setPhysOk) return;
            }

            // Miss Whip / Open View
            Transform unitRoot = GetSnatcherUnitRoot(snatcher);
            // Miss whip. The end point is the nearest world hit along the camera ray, clamped to
            // the whip length measured from the mouth.
            float fallbackWhipLength = Mathf.Max(5f, snatcher.tongueWhipLength);
            Vector3 whipDefaultEnd = mouthOrigin + (camTrans.forward * fallbackWhipLength);
            // RaycastAll returns hits in no set order, so the nearest is chosen by hand. The ray
            // runs 4 farther because it starts at the camera behind the creature.
            RaycastHit[] hits = Physics.RaycastAll(camTrans.position, camTrans.forward, fallbackWhipLength + 4f, -1, QueryTriggerInteraction.Ignore);
            float nearestDist = float.MaxValue;
            foreach(var rh in hits)
            {
                if (rh.collider != null && (unitRoot == null || !rh.collider.transform.IsChildOf(unitRoot)))
                {
                    if (rh.distance < nearestDist)
                    {
                        Vector3 dir = (rh.point - mouthOrigin);
                        // Hits within 0.05 of the mouth are skipped, since their direction would
                        // be unusable.
                        if (dir.magnitude > 0.05f)
                        {
                            nearestDist = rh.distance;
                            whipDefaultEnd = mouthOrigin + (dir.normalized * Mathf.Min(dir.magnitude, fallbackWhipLength));
                        }
                    }
                }
            }
            PossessedTongueAimPoint = whipDefaultEnd;
            IsUsingDummyTongueTarget = true;

            // The local player stands in as the tell target. IsUsingDummyTongueTarget marks it so
            // ManagedUpdate can drop it afterwards.
            PlayerAvatar fallbackTarget = PlayerAvatar.instance;
            if (fallbackTarget != null)
            {
                f_playerTarget?.SetValue(snatcher, fallbackTarget);
            }
            EnemySnatcher.State missState = defensiveShake ? EnemySnatcher.State.DefensiveShake : EnemySnatcher.State.Hold;
            if (t_TongueTargetType != null)
            {
                f_tongueAttackTellTargetType?.SetValue(snatcher, Enum.ToObject(t_TongueTargetType, 1));
            }
            PhotonView fallbackPv = fallbackTarget != null ? fallbackTarget.GetComponent<PhotonView>() : null;
            int fallbackViewID = fallbackPv != null ? fallbackPv.ViewID : 0;
            f_tongueAttackTellTargetViewID?.SetValue(snatcher, fallbackViewID);
            f_tongueAttackTellNextState?.SetValue(snatcher, missState);
            f_tongueAttackTellGrabIndex?.SetValue(snatcher, 0);
            ForceSetState(EnemySnatcher.State.TongueAttackTell);
        }

        /// <summary>
        /// The punch target may be null. The base transform is placed 3.5 ahead along the aim
        /// either way.
        /// </summary>
        private void TriggerVanillaFrontPunch()
        {
            SnapHeadingToCrosshair();
            Vector3 basePos = enemyBase.CenterTransform != null ? enemyBase.CenterTransform.position : snatcher.transform.position;
            Transform camTrans = OmniPossessionManager.MainCamera != null ? OmniPossessionManager.MainCamera.transform : snatcher.transform;
            
            PlayerAvatar targetPlayer = FindBestPlayerInCrosshair(basePos, camTrans, snatcher.frontPunchRange);
            SafeInvoke(m_SetPlayerTarget, snatcher, targetPlayer);
            f_frontPunchDirection?.SetValue(snatcher, PossessedAimDirection);
            if (enemyRbComp != null)
            {
                snatcher.transform.position = enemyRbComp.transform.position + (PossessedAimDirection * 3.5f);
            }
            IsPossessedFrontPunching = true;
            ForceSetState(EnemySnatcher.State.FrontPunchWindUp);
        }

        /// <summary>
        /// Sets up the creature's own gap jump toward the aim direction. It needs both the jump and
        /// rigidbody components.
        /// </summary>
        private void TriggerVanillaJump()
        {
            if (enemyJumpComp == null || enemyRbComp == null) return;
            // AllowJump is true only while this method runs and is lowered again before it
            // returns.
            AllowJump = true;
            SnapHeadingToCrosshair();

            f_JumpCooldown?.SetValue(enemyJumpComp, 0f); // Reset total cooldown

            // Without the fields, these fixed forces and delay are used instead.
            float forceUp = f_JumpForceUp != null ? (float)f_JumpForceUp.GetValue(enemyJumpComp) : 14f;
            float forceFwd = f_JumpForceForward != null ? (float)f_JumpForceForward.GetValue(enemyJumpComp) : 20f;
            float delay = f_JumpDelay != null ? (float)f_JumpDelay.GetValue(enemyJumpComp) : 0.35f;

            Vector3 jumpStart = enemyRbComp.transform.position;
            // The jump length is at least 3.5. Example: recoveryJumpDistance 2 → 3.5 units ahead
            // of the rigidbody.
            float jumpLen = Mathf.Max(3.5f, snatcher.recoveryJumpDistance);
            Vector3 jumpTarget = jumpStart + (PossessedAimDirection * jumpLen);

            RaycastHit tHit;
            // The landing point is grounded if floor is found between 2 above and 3 below the
            // aimed spot. Otherwise the unadjusted point is kept.
            if (Physics.Raycast(jumpTarget + Vector3.up * 2f, Vector3.down, out tHit, 5f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                jumpTarget = tHit.point;
            }

            f_jumpReturnState?.SetValue(snatcher, EnemySnatcher.State.Wander);
            f_jumpStartPosition?.SetValue(snatcher, jumpStart);
            f_jumpLaunchUp?.SetValue(snatcher, forceUp);
            f_jumpLaunchSide?.SetValue(snatcher, forceFwd);

            SafeInvoke(m_JumpPendingReset, enemyJumpComp);
            InvokeJumpingDelaySet(true);
            // The charge delay is at least 0.1 s.
            SafeInvoke(m_SetStateJumpCharge, snatcher, jumpTarget, Mathf.Max(0.1f, delay));
            AllowJump = false;
        }

        /// <summary>
        /// A ceiling jump needs a downward-facing surface more than 2 above the rigidbody. It falls
        /// back to CeilingSupport and then to a normal jump.
        /// </summary>
        private void TriggerVanillaCeilingJump()
        {
            if (enemyJumpComp == null || rb == null) return;
            
            Transform snatcherRoot = GetSnatcherUnitRoot(snatcher);
            Vector3 ceilPoint;
            if (!TryFindCleanCeilingPoint(rb.position, snatcherRoot, snatcher.ceilingMaximumHeight, out ceilPoint))
            {
                // args[1] is CeilingSupport's output slot. It is filled through SafeInvoke's ref
                // copy, and a zero vector counts as nothing found.
                object[] args = new object[] { rb.position, Vector3.zero };
                object ok = SafeInvoke(m_CeilingSupport, snatcher, args);
                if (ok is bool && (bool)ok && args[1] is Vector3 && (Vector3)args[1] != Vector3.zero)
                {
                    ceilPoint = (Vector3)args[1];
                }
                else
                {
                    // TriggerVanillaJump also needs enemyJumpComp and enemyRbComp, and returns
                    // silently without them.
                    TriggerVanillaJump(); // Fallback normal jump if no suitable ceiling is found
                    return;
                }
            }

            AllowJump = true;
            f_ceilingPoint?.SetValue(snatcher, ceilPoint);
            f_ceilingSafePosition?.SetValue(snatcher, rb.position);
            f_ceilingProgressPosition?.SetValue(snatcher, rb.position);
            f_jumpReturnState?.SetValue(snatcher, EnemySnatcher.State.Wander);
            f_ceilingStateTimer?.SetValue(snatcher, 0f);
            // The stay time is pinned high at once, so the creature stays up after it arrives.
            f_ceilingMinimumStayTime?.SetValue(snatcher, 99999f);

            if (t_CeilingState != null && m_CeilingStateSet != null)
            {
                // The ceiling state is set to GoingUp before the jump charge so the charge heads
                // for the ceiling point.
                object upState = Enum.ToObject(t_CeilingState, 1); // CeilingState.GoingUp = 1
                SafeInvoke(m_CeilingStateSet, snatcher, upState);
            }

            SafeInvoke(m_JumpPendingReset, enemyJumpComp);
            InvokeJumpingDelaySet(true);
            SafeInvoke(m_SetStateJumpCharge, snatcher, ceilPoint, Mathf.Max(0.1f, snatcher.ceilingCrouchTime));
            AllowJump = false;
        }

        /// <summary>
        /// The stay time of 0 and timer of 100 undo the pins ManagedUpdate holds while attached
        /// (99999 and 2).
        /// </summary>
        private void TriggerCeilingAmbushDrop()
        {
            AllowCeilingDrop = true;
            f_ceilingMinimumStayTime?.SetValue(snatcher, 0f);
            f_ceilingStateTimer?.SetValue(snatcher, 100f);
            
            if (snatcher.soundCeilingScareDrop != null && snatcher.soundCeilingScareDrop.Length > 0)
            {
                Sound sc = snatcher.soundCeilingScareDrop[UnityEngine.Random.Range(0, snatcher.soundCeilingScareDrop.Length)];
                SafeInvoke(m_SoundPlay, snatcher, sc);
            }

            SafeInvoke(m_CeilingDrop, snatcher);

            // Transition state per condition
            int ceilState = GetCeilingStateInt(snatcher);
            // If CeilingDrop has already moved the state to None or Fall, nothing more is forced.
            // Otherwise Fall is set here, because ManagedUpdate would re-pin state 3 on the next
            // frame.
            if (ceilState != 0 && ceilState != 4 && t_CeilingState != null && m_CeilingStateSet != null)
            {
                object fallState = Enum.ToObject(t_CeilingState, 4); // CeilingState.Fall = 4
                SafeInvoke(m_CeilingStateSet, snatcher, fallState);
                ForceSetState(EnemySnatcher.State.CeilingFall);
            }
            
            // The flag is raised only for this call.
            AllowCeilingDrop = false;
        }

        /// <summary>
        /// Keeps the creature's agent wrapper enabled and unstopped. The Unity agent is placed back
        /// on the NavMesh below the rigidbody if it has left it.
        /// </summary>
        private void KeepNavAgentActiveAtRigidbody()
        {
            if (enemyNavComp == null || enemyRbComp == null) return;
            
            f_NavDisableTimer?.SetValue(enemyNavComp, 0f);
            f_NavStopTimer?.SetValue(enemyNavComp, 0f);
            SafeInvoke(m_NavEnable, enemyNavComp);

            if (unityNavAgent != null)
            {
                if (!unityNavAgent.enabled) unityNavAgent.enabled = true;
                
                Vector3 posSnap = enemyRbComp.transform.position;
                Vector3 sampled = posSnap;
                RaycastHit gHit;
                // The search point is dropped onto ground within 24.5 below the rigidbody.
                if (Physics.Raycast(posSnap + Vector3.up * 0.5f, Vector3.down, out gHit, 25f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    sampled.y = gHit.point.y;
                }

                if (!unityNavAgent.isOnNavMesh)
                {
                    NavMeshHit nHit;
                    // The agent is warped only when off the NavMesh and a NavMesh point lies
                    // within 5. Otherwise it stays where it is.
                    if (NavMesh.SamplePosition(sampled, out nHit, 5f, NavMesh.AllAreas))
                    {
                        unityNavAgent.Warp(nHit.position);
                    }
                }
            }
        }

        private static void KeepPoseAnimatorAwake(EnemySnatcher instance)
        {
            if (instance == null || f_snatcherVisuals == null) return;
            try
            {
                object visualsObj = f_snatcherVisuals.GetValue(instance);
                if (visualsObj == null) return;
                
                if (f_poseAnimator == null) f_poseAnimator = visualsObj.GetType().GetField("poseAnimator", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object paObj = f_poseAnimator?.GetValue(visualsObj);
                if (paObj == null) return;
                
                if (m_CullingVisualOverride == null) m_CullingVisualOverride = paObj.GetType().GetMethod("CullingVisualOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Refreshed every frame so the pose animator is kept out of culling.
                SafeInvoke(m_CullingVisualOverride, paObj, 0.25f);
            }
            catch { }
        }

        /// <summary>
        /// Returns the creature's default agent speed when positive, otherwise WalkSpeed. Zero or
        /// negative values and lookup errors fall through.
        /// </summary>
        private float GetDefaultNavSpeed()
        {
            if (enemyNavComp != null)
            {
                try
                {
                    if (f_NavDefaultSpeed != null)
                    {
                        float s = (float)f_NavDefaultSpeed.GetValue(enemyNavComp);
                        if (s > 0) return s;
                    }
                    if (p_NavDefaultSpeed != null)
                    {
                        float s = (float)p_NavDefaultSpeed.GetValue(enemyNavComp, null);
                        if (s > 0) return s;
                    }
                }
                catch { }
            }
            return WalkSpeed;
        }

        /// <summary>
        /// Returns the nearest downward-facing surface more than 2 above the origin. ceilPoint is
        /// zero when the result is false.
        /// </summary>
        public static bool TryFindCleanCeilingPoint(Vector3 originPos, Transform ignoreUnitRoot, float maxHeight, out Vector3 ceilPoint)
        {
            ceilPoint = Vector3.zero;
            // The ray starts 0.5 above the origin and runs at least 4. Example: origin y 0 and
            // maxHeight 6 search y 0.5 to 6.5. Only the Default layer is tested.
            RaycastHit[] hits = Physics.RaycastAll(originPos + Vector3.up * 0.5f, Vector3.up, Mathf.Max(4f, maxHeight), LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            bool foundClean = false;

            foreach (RaycastHit rh in hits)
            {
                if (rh.collider == null) continue;
                if (ignoreUnitRoot != null && rh.collider.transform.IsChildOf(ignoreUnitRoot)) continue;
                // Only surfaces whose normal points at least half downward count, which excludes
                // floors and walls.
                if (rh.normal.y > -0.5f) continue;

                // Example: origin y 0. A hit at y 1.8 is rejected, and one at y 2.5 is accepted.
                if (rh.distance < bestDist && rh.point.y > originPos.y + 2f)
                {
                    bestDist = rh.distance;
                    ceilPoint = rh.point;
                    foundClean = true;
                }
            }
            return foundClean;
        }

        /// <summary>
        /// Uses the creature's own player position when available, otherwise 0.5 above the player's
        /// root. A null player gives zero.
        /// </summary>
        private Vector3 GetPlayerCenterPosition(PlayerAvatar p)
        {
            if (p == null) return Vector3.zero;
            if (m_PlayerPosition != null && snatcher != null)
            {
                object val = SafeInvoke(m_PlayerPosition, snatcher, p);
                if (val is Vector3) return (Vector3)val;
            }
            return p.transform.position + Vector3.up * 0.5f;
        }

        /// <summary>
        /// Finds a player to target. A cast along the camera ray comes first, then an angular scan
        /// of all players. The local player (PlayerAvatar.instance) is returned only if no other
        /// player qualifies, and dead players are always skipped.
        /// </summary>
        private PlayerAvatar FindBestPlayerInCrosshair(Vector3 mouthOrigin, Transform camTrans, float maxRange)
        {
            PlayerAvatar best = null;
            PlayerAvatar fallback = null;
            Transform unitRoot = GetSnatcherUnitRoot(snatcher);

            // The cast starts at the camera, so 5 is added to reach past the camera-to-creature
            // gap. The range itself is checked from the mouth.
            RaycastHit[] hits = Physics.SphereCastAll(camTrans.position, 0.55f, camTrans.forward, maxRange + 5f, -1, QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;

            foreach (var rh in hits)
            {
                if (rh.collider == null) continue;
                if (unitRoot != null && rh.collider.transform.IsChildOf(unitRoot)) continue;

                PlayerAvatar p = null;
                // The creature's own collider-to-player mapping is tried first, then the nearest
                // PlayerAvatar up the hierarchy.
                if (m_TongueHitPlayer != null)
                {
                    p = SafeInvoke(m_TongueHitPlayer, snatcher, rh.collider) as PlayerAvatar;
                }
                if (p == null)
                {
                    p = rh.collider.GetComponentInParent<PlayerAvatar>();
                }

                if (p != null)
                {
                    bool pDead = false;
                    try { if (f_playerDeadSet != null) pDead = (bool)f_playerDeadSet.GetValue(p); } catch { }
                    if (pDead) continue;

                    Vector3 pCenter = GetPlayerCenterPosition(p);
                    float d = Vector3.Distance(mouthOrigin, pCenter);
                    if (d <= maxRange)
                    {
                        if (p != PlayerAvatar.instance && d < bestDist)
                        {
                            bestDist = d;
                            best = p;
                        }
                        else if (p == PlayerAvatar.instance && fallback == null)
                        {
                            fallback = p;
                        }
                    }
                }
            }

            if (best != null) return best;

            float bestScore = -1f;
            float fallbackScore = -1f;

            // fallback scan
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            foreach (PlayerAvatar p in players)
            {
                if (p == null) continue;
                bool pDead = false;
                try { if (f_playerDeadSet != null) pDead = (bool)f_playerDeadSet.GetValue(p); } catch { }
                if (pDead) continue;

                Vector3 pCenter = GetPlayerCenterPosition(p);
                float d = Vector3.Distance(mouthOrigin, pCenter);
                if (d > maxRange) continue;

                // The score is the better of two alignments, the camera ray and the flat aim from
                // the mouth, both as cosines.
                Vector3 crosshairDir = (pCenter - camTrans.position).normalized;
                Vector3 mouthDir = d > 0.01f ? (pCenter - mouthOrigin) / d : PossessedAimDirection;
                float score = Mathf.Max(Vector3.Dot(camTrans.forward, crosshairDir), Vector3.Dot(PossessedAimDirection, mouthDir));
                // Close players get a looser cone. The threshold rises from 0.35 at 0 to 0.8 at
                // 2.2 and beyond. Example: 1.1 → 0.575.
                float threshold = d < 2.2f ? Mathf.Lerp(0.35f, 0.8f, d / 2.2f) : 0.8f;

                if (score >= threshold)
                {
                    if (p != PlayerAvatar.instance)
                    {
                        bool disabled = false;
                        try { if (f_playerIsDisabled != null) disabled = (bool)f_playerIsDisabled.GetValue(p); } catch { }
                        if (!disabled && score > bestScore)
                        {
                            bestScore = score;
                            best = p;
                        }
                    }
                    else if (score > fallbackScore)
                    {
                        fallbackScore = score;
                        fallback = p;
                    }
                }
            }

            return best != null ? best : fallback;
        }

        /// <summary>
        /// Object search. A sphere just ahead of the mouth comes first, ranked by distance to the
        /// object's centre, then a cast along the camera ray.
        /// </summary>
        private PhysGrabObject FindBestPhysObjectInCrosshair(Vector3 origin, Transform camTrans, float maxRange)
        {
            if (m_TongueHitPhysGrabObject == null) return null;
            Transform unitRoot = GetSnatcherUnitRoot(snatcher);
            PhysGrabObject best = null;
            float bestDist = float.MaxValue;

            Vector3 checkPoint = origin + PossessedAimDirection * 0.75f;
            Collider[] nearCols = Physics.OverlapSphere(checkPoint, 1.15f, -1, QueryTriggerInteraction.Ignore);
            foreach (var col in nearCols)
            {
                if (col == null || (unitRoot != null && col.transform.IsChildOf(unitRoot))) continue;
                PhysGrabObject p = SafeInvoke(m_TongueHitPhysGrabObject, snatcher, col) as PhysGrabObject;
                if (p != null)
                {
                    Vector3 diff = p.centerPoint - origin;
                    float dist = diff.magnitude;
                    if (dist <= maxRange && dist < bestDist)
                    {
                        // A nearby object is accepted if it is within 0.8, within about 75° of the
                        // aim (dot > 0.25), or within 60° of the camera ray (dot > 0.5).
                        if ((dist < 0.8f || Vector3.Dot(PossessedAimDirection, diff.normalized) > 0.25f) ||
                            Vector3.Dot(camTrans.forward, (p.centerPoint - camTrans.position).normalized) > 0.5f)
                        {
                            bestDist = dist;
                            best = p;
                        }
                    }
                }
            }

            if (best != null) return best;

            RaycastHit[] hits = Physics.SphereCastAll(camTrans.position, 0.5f, camTrans.forward, maxRange + 4.5f, -1, QueryTriggerInteraction.Ignore);
            foreach (var rh in hits)
            {
                if (rh.collider == null || (unitRoot != null && rh.collider.transform.IsChildOf(unitRoot))) continue;
                PhysGrabObject p = SafeInvoke(m_TongueHitPhysGrabObject, snatcher, rh.collider) as PhysGrabObject;
                if (p != null)
                {
                    float d = Vector3.Distance(origin, p.transform.position);
                    // Here candidates are ranked by distance along the cast, while reach is
                    // measured from the mouth to the object's transform.
                    if (d <= maxRange && rh.distance < bestDist)
                    {
                        bestDist = rh.distance;
                        best = p;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Sends only on change, so it is called every frame without repeating the network call.
        /// </summary>
        private void SetGallopHurt(bool active)
        {
            if (isGallopHurtEnabled == active || snatcher == null) return;
            isGallopHurtEnabled = active;
            PhotonView pv = snatcher.photonView;
            if (pv != null && SemiFunc.IsMultiplayer())
            {
                // This flag is raised only around the mod's own RPC send.
                OmniPossessionManager.IsModSendingRPC = true;
                pv.RPC("GallopHurtRPC", RpcTarget.All, active);
                OmniPossessionManager.IsModSendingRPC = false;
            }
            else
            {
                // Outside multiplayer the same handler is reached by SendMessage. A missing
                // receiver is not an error.
                snatcher.SendMessage("GallopHurtRPC", active, SendMessageOptions.DontRequireReceiver);
            }
        }

        private void InvokeJumpingDelaySet(bool delay)
        {
            if (m_JumpingDelaySet == null || enemyJumpComp == null) return;
            ParameterInfo[] pars = m_JumpingDelaySet.GetParameters();
            // The call is made only when there are at least two parameters. The second receives
            // enum value 2 of its own type.
            if (pars.Length >= 2)
            {
                object autoOption = Enum.ToObject(pars[1].ParameterType, 2);
                SafeInvoke(m_JumpingDelaySet, enemyJumpComp, delay, autoOption);
            }
        }

        /// <summary>
        /// Points throw impulses along the camera with an upward bias. Example: a level camera
        /// (0,0,1) with tonguePhysObjectThrowUp ≤ 0.25 gives (0,0.25,1) normalized ≈
        /// (0,0.243,0.970).
        /// </summary>
        private static void AlignThrowDirectionWithCamera(EnemySnatcher instance, bool forceAlign = false)
        {
            if (OmniPossessionManager.MainCamera == null) return;
            Vector3 fwd = OmniPossessionManager.MainCamera.transform.forward;
            Vector3 throwDir = (fwd + Vector3.up * Mathf.Max(0.25f, instance.tonguePhysObjectThrowUp)).normalized;
            // The direction always keeps at least 0.15 of upward component before renormalizing.
            if (throwDir.y < 0.15f)
            {
                throwDir.y = 0.15f;
                throwDir.Normalize();
            }
            // The spin axis is horizontal and perpendicular to the throw. It is zero if the throw
            // direction is exactly vertical.
            Vector3 torqueDir = Vector3.Cross(Vector3.up, throwDir).normalized;

            if (instance.currentState == EnemySnatcher.State.PlayerThrow)
            {
                int pState = GetPlayerReleaseStateInt(instance);
                // Only sub-states 0 and 3 are re-aimed each frame, unless forceAlign is set.
                if (forceAlign || pState == 3 || pState == 0)
                {
                    Vector3 cur = f_playerReleaseImpulse != null ? (Vector3)f_playerReleaseImpulse.GetValue(instance) : Vector3.zero;
                    // An existing impulse keeps its strength and only changes direction. With
                    // none, the strength is at least 25.
                    float mag = cur.sqrMagnitude > 0.01f ? cur.magnitude : Mathf.Max(25f, instance.playerReleaseFlingForce);
                    f_playerReleaseImpulse?.SetValue(instance, throwDir * mag);
                    f_playerReleaseTorqueDirection?.SetValue(instance, torqueDir);
                }
            }
            else if (instance.currentState == EnemySnatcher.State.PhysObjThrow)
            {
                int ptState = GetPhysObjectThrowStateInt(instance);
                if (forceAlign || ptState == 3 || ptState == 0)
                {
                    f_physObjectThrowDirection?.SetValue(instance, throwDir);
                    f_physObjectThrowTorqueDirection?.SetValue(instance, torqueDir);
                    // The windup pulls the object back, opposite the horizontal throw direction
                    // and slightly up, by at least 0.5.
                    Vector3 offset = new Vector3(-throwDir.x, 0.1f, -throwDir.z).normalized * Mathf.Max(0.5f, instance.tonguePhysObjectThrowPullback);
                    f_physObjectThrowWindupOffset?.SetValue(instance, offset);
                }
            }
        }

        /// <summary>
        /// A missing field reads as 0, the same as the first enum value.
        /// </summary>
        private static int GetPhysObjectThrowStateInt(EnemySnatcher instance)
        {
            if (f_physObjectThrowState == null || instance == null) return 0;
            object val = f_physObjectThrowState.GetValue(instance);
            return val != null ? Convert.ToInt32(val) : 0;
        }

        private static int GetPlayerReleaseStateInt(EnemySnatcher instance)
        {
            if (f_playerReleaseState == null || instance == null) return 0;
            object val = f_playerReleaseState.GetValue(instance);
            return val != null ? Convert.ToInt32(val) : 0;
        }

        /// <summary>
        /// The base transform is snapped onto the rigidbody, grounded if floor lies within 3.5
        /// below.
        /// </summary>
        private void SyncBaseTransformToRigidbody()
        {
            if (enemyRbComp != null)
            {
                Vector3 posSnap = enemyRbComp.transform.position;
                RaycastHit gHit;
                if (Physics.Raycast(posSnap + Vector3.up * 0.5f, Vector3.down, out gHit, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    posSnap.y = gHit.point.y;
                }
                snatcher.transform.position = posSnap;
            }
        }

        private void ForceSetState(EnemySnatcher.State newState)
        {
            ForceSetStateStatic(snatcher, newState);
        }

        /// <summary>
        /// Every forced transition restarts the state timer at 0 first.
        /// </summary>
        private static void ForceSetStateStatic(EnemySnatcher instance, EnemySnatcher.State newState)
        {
            if (instance == null || m_UpdateState == null) return;
            f_stateTimer?.SetValue(instance, 0f);
            // This flag is true only for the duration of the UpdateState call. SafeInvoke swallows
            // exceptions, so it is always lowered again.
            AllowMovementStateChange = true;
            SafeInvoke(m_UpdateState, instance, newState);
            AllowMovementStateChange = false;
        }

        private static int GetCeilingStateInt(EnemySnatcher instance)
        {
            if (f_ceilingState == null || instance == null) return 0;
            object val = f_ceilingState.GetValue(instance);
            return val != null ? Convert.ToInt32(val) : 0;
        }

        private static int GetTongueCommandStateInt(EnemySnatcher instance)
        {
            if (f_tongueCommandState == null || instance == null) return 0;
            object val = f_tongueCommandState.GetValue(instance);
            return val != null ? Convert.ToInt32(val) : 0;
        }

        /// <summary>
        /// Counts down to 0 and stops there. Values that are already zero or negative are left
        /// alone.
        /// </summary>
        private static void DecrementTimer(FieldInfo field, EnemySnatcher instance)
        {
            if (field == null) return;
            float val = (float)field.GetValue(instance);
            if (val > 0f) field.SetValue(instance, Mathf.Max(0f, val - Time.deltaTime));
        }

        /// <summary>
        /// Orbit camera. Mouse X/Y turn it at 3.5 per axis unit, and it sits CameraRadius (4.2)
        /// behind the pivot along its view.
        /// </summary>
        public void HandleCamera()
        {
            if (snatcher == null || OmniPossessionManager.MainCamera == null) return;

            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * 3.5f;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * 3.5f;
            // In Unity's Euler pitch negative looks up, so this allows 75° up and 80° down.
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -75f, 80f);

            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // The pivot prefers the creature's centre plus 0.35, then the rigidbody plus 1.35,
            // then the base transform plus 1.4.
            Vector3 pivotPos = snatcher.transform.position + (Vector3.up * 1.4f);

            if (enemyBase != null && enemyBase.CenterTransform != null)
            {
                pivotPos = enemyBase.CenterTransform.position + (Vector3.up * 0.35f);
            }
            else if (enemyRbComp != null)
            {
                pivotPos = enemyRbComp.transform.position + (Vector3.up * 1.35f);
            }

            OmniPossessionManager.MainCamera.transform.position = pivotPos - (camRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }

        public void OnExit()
        {
            // OnExit resets all shared static input before the snatcher check, so it is cleared
            // even when no creature was found.
            IsPossessedFrontPunching = false;
            IsUsingDummyTongueTarget = false;
            AllowJump = false;
            PossessedMoveInput = Vector3.zero;
            PossessedIsSprinting = false;
            PossessedIsCrouching = false;
            SetGallopHurt(false);

            if (snatcher != null)
            {
                if (GetCeilingStateInt(snatcher) != 0 && t_CeilingState != null && m_CeilingStateSet != null)
                {
                    object noneState = Enum.ToObject(t_CeilingState, 0); // CeilingState.None = 0
                    SafeInvoke(m_CeilingStateSet, snatcher, noneState);
                }
                
                SafeInvoke(m_CeilingRotationReset, snatcher);
                SafeInvoke(m_FullPhysicsReset, snatcher);
                SafeInvoke(m_RigidbodyFollowTargetReset, snatcher);
                SafeInvoke(m_ReleaseGrabbedPlayer, snatcher);
                SafeInvoke(m_TongueCommandRelease, snatcher);
                
                f_chaseDirectMoveTimer?.SetValue(snatcher, -1f);
                f_stuckTimer?.SetValue(snatcher, 0f);

                // The base transform is put on the NavMesh within 5 of the rigidbody when
                // possible, otherwise on the rigidbody.
                if (enemyRbComp != null)
                {
                    Vector3 safePos = enemyRbComp.transform.position;
                    NavMeshHit finalHit;
                    if (NavMesh.SamplePosition(safePos, out finalHit, 5f, NavMesh.AllAreas))
                    {
                        snatcher.transform.position = finalHit.position;
                    }
                    else
                    {
                        snatcher.transform.position = safePos;
                    }
                }

                if (unityNavAgent != null)
                {
                    // The Unity agent is enabled before the wrapper's Warp so the warp has an
                    // active agent to move.
                    unityNavAgent.enabled = true;
                }
                if (enemyNavComp != null)
                {
                    SafeInvoke(m_NavEnable, enemyNavComp);
                    SafeInvoke(m_NavWarp, enemyNavComp, snatcher.transform.position, true);
                }
                
                ForceSetState(EnemySnatcher.State.Wander);
            }
            
            // MasterClient is restored only if OnEnter found the field.
            if (enemyBase != null && masterClientField != null)
            {
                masterClientField.SetValue(enemyBase, originalMasterClientState);
            }
            spawnedTimerProperty?.SetValue(spawnedTimerParent, originalSpawnedTimer, null);
            SafeToggleHealthBar(true);
        }

        /// <summary>
        /// Shows or hides only the first component whose type is named EnemyHealthBar under the
        /// unit root, inactive children included.
        /// </summary>
        private void SafeToggleHealthBar(bool enable)
        {
            if (snatcher == null) return;
            Transform unitRoot = GetSnatcherUnitRoot(snatcher);
            if (unitRoot == null) return;
            Component[] cmps = unitRoot.GetComponentsInChildren<Component>(true);
            foreach (var c in cmps)
            {
                if (c != null && c.GetType().Name == "EnemyHealthBar")
                {
                    PropertyInfo enabledProp = c.GetType().GetProperty("enabled");
                    enabledProp?.SetValue(c, enable, null);
                    break;
                }
            }
        }
    }
}
