/*
 * Puts one EnemySlowMouth under player control, reaching the game's private members through
 * reflection. OnEnter caches handles on the enemy, its Enemy component, its rigidbody wrapper and
 * its nav component. It also forces the master-client flag and the spawn timer, then starts in
 * Idle. Each frame, HandleInputAndMovement turns keys and mouse into walking, hovering, puking and
 * attaching to or detaching from a player, and HandleCamera orbits the main camera around the unit
 * or its host's head. The static ManagedUpdate and ManagedFixedUpdate run chosen parts of the
 * enemy's own per-frame logic. OnExit detaches if needed and restores what OnEnter changed.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace RepoOmniPossession
{
    /// <summary>
    /// OnEnter must run before the other instance methods, because they rely on slowMouth and on
    /// the handles it fills. OnExit is the matching undo.
    /// </summary>
    public class SlowMouthController : IPossessedController
    {
        private EnemySlowMouth slowMouth;
        /// <summary>
        /// The component fetched by the string name "Enemy". Its members are reached only through
        /// reflection.
        /// </summary>
        private Component enemyBase;
        /// <summary>
        /// The Enemy component's NavMeshAgent member, read as a field or else a property. It is
        /// kept only if it is a Component, and its Disable, Enable and Warp are invoked by
        /// reflection.
        /// </summary>
        private Component enemyNavComp;
        /// <summary>
        /// The physics body that is steered and frozen. It is the wrapper's rb field, else a
        /// Rigidbody on the wrapper, else one on physGrabObject.
        /// </summary>
        private Rigidbody physRb;
        /// <summary>
        /// Unity agent found on the enemy object or on the nav component's object. It is switched
        /// off every free frame and switched back on by OnExit.
        /// </summary>
        private NavMeshAgent unityNavAgent;

        /// <summary>
        /// Serves twice: as the camera's orbit distance in metres from its focus, and as the mouse
        /// sensitivity in degrees per axis unit.
        /// </summary>
        private const float CameraRadius = 3.5f;
        public const float NormalMoveSpeed = 3.2f;
        public const float SprintMoveSpeed = 5.2f;

        /// <summary>
        /// Matches both private and public instance members. It is used for every lookup in the
        /// class.
        /// </summary>
        private static BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Handles on EnemySlowMouth members, filled by EnsureStaticReflection and shared by every
        /// instance. Any of them stays null when the member is absent, and the uses are
        /// null-checked.
        /// </summary>
        private static FieldInfo f_currentState;
        private static FieldInfo f_stateImpulse;
        private static FieldInfo f_stateStartFixed;
        private static FieldInfo f_stateTimer;
        private static FieldInfo f_enemyHiddenTimer;
        private static FieldInfo f_idlePukeCooldown;
        private static FieldInfo f_idlePukePreviousState;
        private static FieldInfo f_idleBreakerVOCooldown;
        private static FieldInfo f_stuckTimer;
        private static FieldInfo f_randomNudgeTimer;
        private static FieldInfo f_possessCooldown;
        private static FieldInfo f_attachedTimer;
        private static FieldInfo f_playerTarget;
        private static FieldInfo f_currentTarget;
        private static FieldInfo f_agentDestination;
        private static FieldInfo f_attachingObj;
        private static FieldInfo f_followPointPositionPrev;
        /// <summary>
        /// Unlike its neighbours, this handle is looked up on the Enemy component's type inside
        /// OnEnter, and it is reassigned on each entry.
        /// </summary>
        private static FieldInfo f_masterClient;

        /// <summary>
        /// Private EnemySlowMouth methods, mostly invoked inside try blocks with empty catches. A
        /// throwing method therefore does not stop the rest of the frame.
        /// </summary>
        private static MethodInfo m_loopSounds;
        private static MethodInfo m_stateMachine;
        private static MethodInfo m_overrideHideEnemy;
        private static MethodInfo m_playerEffects;
        private static MethodInfo m_animStateIdle;
        private static MethodInfo m_animStatePuke;
        private static MethodInfo m_animStateAttached;
        private static MethodInfo m_updatePlayerTargetRPC;

        /// <summary>
        /// Maps each lower-cased member name of currentState's enum to its boxed value, for example
        /// "idle" to State.Idle. SetSlowMouthState uses it to turn plain strings into the typed
        /// value.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        /// <summary>
        /// Enemy.MasterClient as OnEnter found it. OnEnter then forces it true, and OnExit writes
        /// this value back.
        /// </summary>
        private bool originalMasterClientState;
        // The unit's spawn timer as OnEnter found it, put back by OnExit.
        private object spawnedTimerParent;
        /// <summary>
        /// Stays null when the parent has no public SpawnedTimer property. In that case OnExit's
        /// restore call is skipped by the null-conditional.
        /// </summary>
        private PropertyInfo spawnedTimerProperty;
        private float originalSpawnedTimer;
        /// <summary>
        /// Height of followTarget above the body. Space raises it and LeftControl or C lowers it,
        /// within 0.25 to 2.6. With neither held it drifts back to 1.0; OnEnter also resets it to
        /// 1.0.
        /// </summary>
        private float customHeightOffset = 1.0f;
        /// <summary>
        /// Seconds accumulated in Attack. At 0.4 the state is forced to Attached, and any detach or
        /// new attach resets it to zero.
        /// </summary>
        private float attackFlightTimer = 0f;
        /// <summary>
        /// The chosen player's world position at the moment of attaching. A value with sqrMagnitude
        /// of 0.01 or less is treated as unset, so the origin counts as no cache.
        /// </summary>
        private Vector3 cachedHostWorldPos = Vector3.zero;
        private Quaternion cachedHostWorldRot = Quaternion.identity;

        /// <summary>
        /// Handles on the run-time types of the rigidbody wrapper and nav component. They are
        /// looked up per entry in OnEnter, from the actual objects.
        /// </summary>
        private MethodInfo m_rbOverrideFollowPosition;
        private MethodInfo m_rbStuckReset;
        private MethodInfo m_navDisable;
        private MethodInfo m_navEnable;
        private MethodInfo m_navWarp;

        /// <summary>
        /// Runs the lookups only while f_currentState is null. That one field acts as the done
        /// flag, so if it is never found, the whole lookup repeats on each call.
        /// </summary>
        private static void EnsureStaticReflection()
        {
            if (f_currentState != null) return;
            var type = typeof(EnemySlowMouth);
            f_currentState = type.GetField("currentState", flags);
            f_stateImpulse = type.GetField("stateImpulse", flags);
            f_stateStartFixed = type.GetField("stateStartFixed", flags);
            f_stateTimer = type.GetField("stateTimer", flags);
            f_enemyHiddenTimer = type.GetField("enemyHiddenTimer", flags);
            f_idlePukeCooldown = type.GetField("idlePukeCooldown", flags);
            f_idlePukePreviousState = type.GetField("idlePukePreviousState", flags);
            f_idleBreakerVOCooldown = type.GetField("idleBreakerVOCooldown", flags);
            f_stuckTimer = type.GetField("stuckTimer", flags);
            f_randomNudgeTimer = type.GetField("randomNudgeTimer", flags);
            f_possessCooldown = type.GetField("possessCooldown", flags);
            f_attachedTimer = type.GetField("attachedTimer", flags);
            f_playerTarget = type.GetField("playerTarget", flags);
            f_currentTarget = type.GetField("currentTarget", flags);
            f_agentDestination = type.GetField("agentDestination", flags);
            f_attachingObj = type.GetField("enemySlowMouthAttaching", flags);
            f_followPointPositionPrev = type.GetField("followPointPositionPrev", flags);

            m_loopSounds = type.GetMethod("LoopSounds", flags);
            m_stateMachine = type.GetMethod("StateMachine", flags);
            m_overrideHideEnemy = type.GetMethod("OverrideHideEnemy", flags);
            m_playerEffects = type.GetMethod("PlayerEffects", flags);
            m_animStateIdle = type.GetMethod("AnimStateIdle", flags);
            m_animStatePuke = type.GetMethod("AnimStatePuke", flags);
            m_animStateAttached = type.GetMethod("AnimStateAttached", flags);
            m_updatePlayerTargetRPC = type.GetMethod("UpdatePlayerTargetRPC", flags);
        }

        /// <summary>
        /// Binds to the enemy on the given object and prepares it for control. It caches handles,
        /// saves then overrides MasterClient and SpawnedTimer, makes the body dynamic, hides the
        /// health bar, and sets Idle.
        /// </summary>
        public void OnEnter(GameObject enemyObject)
        {
            EnsureStaticReflection();
            slowMouth = enemyObject.GetComponent<EnemySlowMouth>();
            enemyBase = enemyObject.GetComponent("Enemy");
            customHeightOffset = 1.0f;
            attackFlightTimer = 0f;

            // nativeStates is rebuilt from the field's real enum type, so lower-case names resolve
            // to values of that exact type.
            if (f_currentState != null)
            {
                Type enumType = f_currentState.FieldType;
                nativeStates.Clear();
                foreach (string name in Enum.GetNames(enumType))
                {
                    nativeStates[name.ToLower()] = Enum.Parse(enumType, name);
                }
            }

            if (enemyBase != null)
            {
                Type eType = enemyBase.GetType();
                f_masterClient = eType.GetField("MasterClient", flags);
                if (f_masterClient != null)
                {
                    // The cast expects a bool field. The value is saved before being forced true,
                    // so OnExit can put it back.
                    originalMasterClientState = (bool)f_masterClient.GetValue(enemyBase);
                    f_masterClient.SetValue(enemyBase, true);
                }

                FieldInfo f_enemyParent = eType.GetField("EnemyParent", flags);
                if (f_enemyParent != null)
                {
                    object parent = f_enemyParent.GetValue(enemyBase);
                    if (parent != null)
                    {
                        PropertyInfo p_spawnedTimer = parent.GetType().GetProperty("SpawnedTimer", BindingFlags.Instance | BindingFlags.Public);
                        if (p_spawnedTimer != null) { spawnedTimerParent = parent; spawnedTimerProperty = p_spawnedTimer; originalSpawnedTimer = (float)p_spawnedTimer.GetValue(parent); }
                        // Positive infinity is held for the whole possession. The value read just
                        // before is what OnExit restores.
                        p_spawnedTimer?.SetValue(parent, float.PositiveInfinity);
                    }
                }

                // Tries a field named NavMeshAgent, then a property of that name. Anything that is
                // not a Component leaves enemyNavComp null.
                enemyNavComp = (eType.GetField("NavMeshAgent", flags)?.GetValue(enemyBase) ?? eType.GetProperty("NavMeshAgent", flags)?.GetValue(enemyBase, null)) as Component;
            }

            if (slowMouth != null && slowMouth.enemyRigidbody != null)
            {
                Type rbType = slowMouth.enemyRigidbody.GetType();
                FieldInfo f_rb = rbType.GetField("rb", flags);
                if (f_rb != null) physRb = f_rb.GetValue(slowMouth.enemyRigidbody) as Rigidbody;
                if (physRb == null) physRb = slowMouth.enemyRigidbody.GetComponent<Rigidbody>();

                // Prefers the overload taking three floats. Otherwise it takes a method of that
                // name with any shape, and InvokeRbFollowPosition checks the parameter count
                // before calling it.
                m_rbOverrideFollowPosition = rbType.GetMethod("OverrideFollowPosition", new Type[] { typeof(float), typeof(float), typeof(float) })
                                          ?? rbType.GetMethod("OverrideFollowPosition", flags);
                m_rbStuckReset = rbType.GetMethod("StuckReset", flags);
            }

            if (physRb == null && slowMouth != null && slowMouth.physGrabObject != null)
            {
                physRb = slowMouth.physGrabObject.GetComponent<Rigidbody>();
            }

            if (enemyNavComp != null)
            {
                Type navType = enemyNavComp.GetType();
                m_navDisable = navType.GetMethod("Disable", flags);
                m_navEnable = navType.GetMethod("Enable", flags);
                // Same pattern as above: the Vector3-only overload first, else any Warp. OnExit
                // checks the parameter count before invoking.
                m_navWarp = navType.GetMethod("Warp", new Type[] { typeof(Vector3) }) ?? navType.GetMethod("Warp", flags);
            }

            unityNavAgent = enemyObject.GetComponent<NavMeshAgent>();
            if (unityNavAgent == null && enemyNavComp != null)
            {
                unityNavAgent = enemyNavComp.GetComponent<NavMeshAgent>();
            }

            // The body must be dynamic, because the free branch steers it by writing
            // linearVelocity, and only does so when it is not kinematic.
            if (physRb != null) physRb.isKinematic = false;
            // Places the logic transform on the physics body, so both start from the same point.
            if (slowMouth != null && slowMouth.enemyRigidbody != null) slowMouth.transform.position = slowMouth.enemyRigidbody.transform.position;

            // The health bar is hidden for the whole possession. OnExit turns it back on.
            SafeToggleHealthBar(false);
            SetSlowMouthState("Idle");
        }

        /// <summary>
        /// Runs the state-specific pieces of EnemySlowMouth's per-frame logic on any given
        /// instance. It uses only static handles, so it needs no controller object. Chase and
        /// states not listed get only the shared steps at the top.
        /// </summary>
        public static void ManagedUpdate(EnemySlowMouth instance)
        {
            if (instance == null) return;
            EnsureStaticReflection();

            // Every state except Chase gets OverrideZeroGravity(0.1f) on the grab object, renewed
            // each frame.
            if (instance.currentState != EnemySlowMouth.State.Chase && instance.physGrabObject != null)
            {
                instance.physGrabObject.OverrideZeroGravity(0.1f);
            }

            try { m_loopSounds?.Invoke(instance, null); } catch { }

            // followPointPositionPrev is written from followTarget only on frames where
            // SemiFunc.PerSecond(30f, instance) returns true.
            if (instance.followTarget != null && SemiFunc.PerSecond(30f, instance))
            {
                f_followPointPositionPrev?.SetValue(instance, instance.followTarget.position);
            }

            EnemySlowMouth.State state = instance.currentState;
            if (state == EnemySlowMouth.State.Idle || state == EnemySlowMouth.State.NoticeToChase)
            {
                // stateImpulse is cleared each frame before the idle animation step runs.
                f_stateImpulse?.SetValue(instance, false);
                try { m_animStateIdle?.Invoke(instance, null); } catch { }
            }
            else if (state == EnemySlowMouth.State.Puke)
            {
                f_stateImpulse?.SetValue(instance, false);
                try { m_animStatePuke?.Invoke(instance, null); } catch { }

                if (instance.semiPuke != null && instance.mouthTransform != null)
                {
                    // In this state the puke follows the camera's aim rather than the mouth's
                    // facing. The mouth is turned to that aim, and the spray starts 0.25 m ahead
                    // of it.
                    Quaternion aimedRot = GetAimPukeRotation(instance.mouthTransform.rotation);
                    instance.mouthTransform.rotation = aimedRot;
                    Vector3 pukePos = instance.mouthTransform.position + (aimedRot * Vector3.forward * 0.25f);
                    instance.semiPuke.PukeActive(pukePos, aimedRot);
                }
            }
            else if (state == EnemySlowMouth.State.Detatch)
            {
                // Detatch is the only state handed to the native StateMachine, called with false,
                // so the enemy's own detach handling runs.
                try { m_stateMachine?.Invoke(instance, new object[] { false }); } catch { }
            }
            else if (state == EnemySlowMouth.State.Attack || state == EnemySlowMouth.State.Attached)
            {
                // Attack and Attached run the native hide, attached animation and player-effect
                // steps in that order, each guarded by its own try.
                f_stateImpulse?.SetValue(instance, false);
                try { m_overrideHideEnemy?.Invoke(instance, null); } catch { }
                try { m_animStateAttached?.Invoke(instance, null); } catch { }
                try { m_playerEffects?.Invoke(instance, null); } catch { }
            }
        }

        /// <summary>
        /// Physics-step part of the hidden timer. While enemyHiddenTimer is above zero, it counts
        /// down by fixedDeltaTime and the collider and animation object are turned off. At zero or
        /// below, they come back on if the collider was off. For example, 0.5 at a 0.02 s step
        /// needs 25 steps.
        /// </summary>
        public static void ManagedFixedUpdate(EnemySlowMouth instance)
        {
            if (instance == null) return;
            EnsureStaticReflection();

            f_stateStartFixed?.SetValue(instance, false);

            float hidden = f_enemyHiddenTimer != null ? (float)f_enemyHiddenTimer.GetValue(instance) : 0f;
            if (hidden <= 0f && instance.enemyCollider != null && !instance.enemyCollider.enabled)
            {
                if (instance.enemySlowMouthAnim != null) instance.enemySlowMouthAnim.gameObject.SetActive(true);
                instance.enemyCollider.enabled = true;
            }
            else if (hidden > 0f)
            {
                hidden -= Time.fixedDeltaTime;
                f_enemyHiddenTimer?.SetValue(instance, hidden);
                if (instance.enemyCollider != null && instance.enemyCollider.enabled)
                {
                    if (instance.enemySlowMouthAnim != null) instance.enemySlowMouthAnim.gameObject.SetActive(false);
                    instance.enemyCollider.enabled = false;
                }
            }
        }

        /// <summary>
        /// Aims along the camera, tilted up by adding 0.06 to the up axis before normalizing. A
        /// level forward of (0,0,1) ends about 3.4 degrees above horizontal. Without a camera, or
        /// with a near-zero direction, the given rotation is returned.
        /// </summary>
        private static Quaternion GetAimPukeRotation(Quaternion fallbackRot)
        {
            if (OmniPossessionManager.MainCamera != null)
            {
                Vector3 camLook = OmniPossessionManager.MainCamera.transform.forward;
                Vector3 dir = (camLook + Vector3.up * 0.06f).normalized;
                if (dir.sqrMagnitude > 0.001f)
                {
                    return Quaternion.LookRotation(dir, Vector3.up);
                }
            }
            return fallbackRot;
        }

        /// <summary>
        /// Per-frame control. It pins the enemy's own timers, folds AI-chosen states back into
        /// Idle, and then takes one of two branches. The attached branch holds the host, sprays
        /// from the host's head, and detaches on Q or E. The free branch walks, hovers, idle-pukes,
        /// plays a voice line on R, and attaches on E.
        /// </summary>
        public void HandleInputAndMovement()
        {
            if (slowMouth == null) return;

            // Rewritten every frame: both cooldowns are held at 999, and the stuck, nudge and
            // possess timers at 0. StuckReset is also invoked on the wrapper.
            f_idlePukeCooldown?.SetValue(slowMouth, 999f);
            f_idleBreakerVOCooldown?.SetValue(slowMouth, 999f);
            f_stuckTimer?.SetValue(slowMouth, 0f);
            f_randomNudgeTimer?.SetValue(slowMouth, 0f);
            f_possessCooldown?.SetValue(slowMouth, 0f);

            if (slowMouth.enemyRigidbody != null && m_rbStuckReset != null)
            {
                try { m_rbStuckReset.Invoke(slowMouth.enemyRigidbody, null); } catch { }
            }

            string state = GetCurrentStateName();

            // These states can only come from the enemy's own logic. The logic transform is first
            // snapped to the body, then the state is set back to Idle, so the branches below see
            // "idle".
            if (state == "leave" || state == "notice" ||
                state == "gotoplayer" || state == "gotoplayerover" ||
                state == "gotoplayerunder" || state == "movebacktonavmesh" ||
                state == "investigate")
            {
                if (slowMouth.enemyRigidbody != null)
                    slowMouth.transform.position = slowMouth.enemyRigidbody.transform.position;
                SetSlowMouthState("Idle");
                state = "idle";
            }
            else if (state == "detatch")
            {
                PerformSafeDetach();
                return;
            }

            // Attached branch. Puke counts here as well, because it is converted to Attached
            // below.
            if (state == "attack" || state == "attached" || state == "puke")
            {
                PlayerAvatar hostPlayer = f_playerTarget?.GetValue(slowMouth) as PlayerAvatar;
                // A missing playerTarget while attached is handled by detaching.
                if (hostPlayer == null)
                {
                    PerformSafeDetach();
                    return;
                }

                // Set to 0.5 each frame, so ManagedFixedUpdate never counts it down to zero while
                // attached. The collider and animation object are also turned off here directly.
                f_enemyHiddenTimer?.SetValue(slowMouth, 0.5f);
                if (slowMouth.enemyCollider != null && slowMouth.enemyCollider.enabled)
                {
                    slowMouth.enemyCollider.enabled = false;
                }
                if (slowMouth.enemySlowMouthAnim != null && slowMouth.enemySlowMouthAnim.gameObject.activeSelf)
                {
                    slowMouth.enemySlowMouthAnim.gameObject.SetActive(false);
                }

                // Velocities are zeroed before the body turns kinematic, so no motion carries over
                // once it is released later.
                if (physRb != null && !physRb.isKinematic)
                {
                    physRb.linearVelocity = Vector3.zero;
                    physRb.angularVelocity = Vector3.zero;
                    physRb.isKinematic = true;
                }

                // Only when the host is the local player: undo its tumble, pin it to the cached
                // position, and force its renderers on.
                if (hostPlayer == PlayerAvatar.instance)
                {
                    StabilizeAndShowLocalHost(hostPlayer);
                }

                // Attack lasts 0.4 s of summed deltaTime, then Attached is forced with an impulse.
                // At 60 fps that is about 24 frames.
                if (state == "attack")
                {
                    attackFlightTimer += Time.deltaTime;
                    if (attackFlightTimer >= 0.4f)
                    {
                        attackFlightTimer = 0f;
                        SetSlowMouthState("Attached", true);
                        // attachedTimer is held at 60 and stateTimer at 999, rewritten every frame
                        // while attached, so neither runs down.
                        f_attachedTimer?.SetValue(slowMouth, 60f);
                        f_stateTimer?.SetValue(slowMouth, 999f);
                        ForceThirdPersonJawVisibility(hostPlayer);
                    }
                }
                else
                {
                    // Puke is turned back into Attached every frame. Puking while attached is done
                    // directly through semiPuke further down instead.
                    if (state == "puke")
                    {
                        SetSlowMouthState("Attached");
                    }

                    f_attachedTimer?.SetValue(slowMouth, 60f);
                    f_stateTimer?.SetValue(slowMouth, 999f);
                    ForceThirdPersonJawVisibility(hostPlayer);

                    if (hostPlayer == PlayerAvatar.instance)
                    {
                        // The local host's body and visuals are turned to the camera yaw every
                        // frame, with no pitch or roll.
                        Quaternion lockedCamYawRot = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
                        hostPlayer.transform.rotation = lockedCamYawRot;
                        if (hostPlayer.playerAvatarVisuals != null)
                        {
                            hostPlayer.playerAvatarVisuals.transform.rotation = lockedCamYawRot;
                        }
                    }

                    // Holding the left button sprays from the host's head point, starting 0.45 m
                    // ahead along the camera-based aim. The host's rotation is the fallback aim.
                    if (Input.GetMouseButton(0) && slowMouth.semiPuke != null)
                    {
                        Vector3 hostHeadPos = GetHostHeadWorldPosition(hostPlayer);
                        Quaternion aimedRot = GetAimPukeRotation(hostPlayer.transform.rotation);
                        Vector3 pukePos = hostHeadPos + (aimedRot * Vector3.forward * 0.45f);
                        slowMouth.semiPuke.PukeActive(pukePos, aimedRot);
                    }
                }

                // Q detaches at any time while attached. E detaches only outside Attack, so during
                // the 0.4 s flight only Q works.
                if (Input.GetKeyDown(KeyCode.Q) || (Input.GetKeyDown(KeyCode.E) && state != "attack"))
                {
                    PerformSafeDetach();
                }
            }
            else
            {
                // Free branch. It first undoes the attached hiding and freezing in case the
                // previous frame was attached.
                f_enemyHiddenTimer?.SetValue(slowMouth, 0f);
                if (physRb != null && physRb.isKinematic)
                {
                    physRb.isKinematic = false;
                }

                if (slowMouth.enemySlowMouthAnim != null && !slowMouth.enemySlowMouthAnim.gameObject.activeSelf)
                {
                    slowMouth.enemySlowMouthAnim.gameObject.SetActive(true);
                }
                if (slowMouth.enemyCollider != null && !slowMouth.enemyCollider.enabled)
                {
                    slowMouth.enemyCollider.enabled = true;
                }

                if (Input.GetKeyDown(KeyCode.R))
                {
                    slowMouth.IdleBreakerVO();
                }

                // On a successful attach the state is now Attack, and the rest of the frame is
                // skipped.
                if (Input.GetKeyDown(KeyCode.E))
                {
                    if (TryAttachToBestPlayer())
                    {
                        return;
                    }
                }

                // Holding the left button enters IdlePuke, first storing the Idle value as the
                // state to return to. stateTimer is held at 0.5 while the button stays down, and
                // releasing it goes back to Idle.
                if (Input.GetMouseButton(0))
                {
                    if (state != "idlepuke")
                    {
                        if (nativeStates.TryGetValue("idle", out object idleState))
                        {
                            f_idlePukePreviousState?.SetValue(slowMouth, idleState);
                        }
                        SetSlowMouthState("IdlePuke");
                        state = "idlepuke";
                    }
                    f_stateTimer?.SetValue(slowMouth, 0.5f);
                }
                else if (state == "idlepuke")
                {
                    SetSlowMouthState("Idle");
                    state = "idle";
                }

                // Both the Unity agent and the game's nav component are turned off every frame, so
                // the enemy's movement comes only from the steering below.
                if (unityNavAgent != null && unityNavAgent.enabled)
                {
                    unityNavAgent.ResetPath();
                    unityNavAgent.velocity = Vector3.zero;
                    unityNavAgent.enabled = false;
                }

                if (enemyNavComp != null && m_navDisable != null)
                {
                    try { m_navDisable.Invoke(enemyNavComp, new object[] { 0.2f }); } catch { }
                }

                // Keyboard Controls
                float inputX = 0f;
                float inputZ = 0f;

                // Opposite keys cancel: W and S together leave inputZ at 0.
                if (Input.GetKey(KeyCode.W)) inputZ += 1f;
                if (Input.GetKey(KeyCode.S)) inputZ -= 1f;
                if (Input.GetKey(KeyCode.A)) inputX -= 1f;
                if (Input.GetKey(KeyCode.D)) inputX += 1f;

                if (Input.GetKey(KeyCode.Space))
                {
                    // Climbs or sinks at 1.8 per second. For example, holding Space for 0.5 s from
                    // 1.0 gives 1.9, and the clamp stops it at 2.6.
                    customHeightOffset = Mathf.Clamp(customHeightOffset + (1.8f * Time.deltaTime), 0.25f, 2.6f);
                }
                else if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C))
                {
                    customHeightOffset = Mathf.Clamp(customHeightOffset - (1.8f * Time.deltaTime), 0.25f, 2.6f);
                }
                else
                {
                    // With no height key held, it returns to 1.0 at 0.8 per second. From 2.6 that
                    // takes 2 s.
                    customHeightOffset = Mathf.MoveTowards(customHeightOffset, 1.0f, 0.8f * Time.deltaTime);
                }

                // Camera axes are flattened onto the ground plane, so looking up or down does not
                // slow walking. World axes are used when there is no camera.
                Vector3 cForward = Vector3.forward, cRight = Vector3.right;
                if (OmniPossessionManager.MainCamera != null)
                {
                    cForward = OmniPossessionManager.MainCamera.transform.forward; cRight = OmniPossessionManager.MainCamera.transform.right;
                    cForward.y = 0; cRight.y = 0;
                    if (cForward.sqrMagnitude > 0.001f) cForward.Normalize();
                    if (cRight.sqrMagnitude > 0.001f) cRight.Normalize();
                }

                // Normalized, so a diagonal such as W+D has length 1, not about 1.41.
                Vector3 inputDir = (cForward * inputZ + cRight * inputX).normalized;
                float activeMoveSpeed = Input.GetKey(KeyCode.LeftShift) ? SprintMoveSpeed : NormalMoveSpeed;

                Vector3 actualPos = (slowMouth.enemyRigidbody != null) ? slowMouth.enemyRigidbody.transform.position : slowMouth.transform.position;

                // Ground Projection
                float ySnap = slowMouth.transform.position.y;
                if (Physics.Raycast(actualPos + Vector3.up * 0.8f, Vector3.down, out RaycastHit hitInfo, 6f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    ySnap = hitInfo.point.y;
                }

                if (inputDir.sqrMagnitude > 0.01f)
                {
                    // The logic transform goes 0.7 m ahead of the body on the ground, and
                    // agentDestination 3 m beyond that.
                    Vector3 nextPos = new Vector3(actualPos.x, ySnap, actualPos.z) + inputDir * 0.7f;
                    slowMouth.transform.position = nextPos;
                    f_agentDestination?.SetValue(slowMouth, nextPos + inputDir * 3f);

                    if (slowMouth.followTarget != null)
                    {
                        slowMouth.followTarget.localPosition = new Vector3(0f, customHeightOffset, 0f);
                    }

                    // Follow override with speed activeMoveSpeed and 12 as the third value.
                    // Horizontal velocity then moves toward inputDir times speed by at most 22 ×
                    // deltaTime, keeping vertical velocity. From rest at 60 fps, the first step
                    // gives about 0.37 m/s.
                    InvokeRbFollowPosition(0.2f, activeMoveSpeed, 12.0f);
                    if (physRb != null && !physRb.isKinematic)
                    {
                        Vector3 curVel = physRb.linearVelocity;
                        Vector3 targetXZ = inputDir * activeMoveSpeed;
                        Vector3 nextXZ = Vector3.MoveTowards(new Vector3(curVel.x, 0, curVel.z), targetXZ, 22.0f * Time.deltaTime);
                        physRb.linearVelocity = new Vector3(nextXZ.x, curVel.y, nextXZ.z);
                    }

                    // Roam is set only when the button is up, so the IdlePuke entered above is not
                    // replaced while spraying.
                    if (!Input.GetMouseButton(0) && state != "roam")
                    {
                        SetSlowMouthState("Roam");
                    }
                }
                else
                {
                    // With no input, the logic transform and destination sit on the body.
                    // Horizontal velocity brakes toward zero by 25 × deltaTime per frame.
                    Vector3 nextPos = new Vector3(actualPos.x, ySnap, actualPos.z);
                    slowMouth.transform.position = nextPos;
                    f_agentDestination?.SetValue(slowMouth, nextPos);

                    if (slowMouth.followTarget != null)
                    {
                        slowMouth.followTarget.localPosition = new Vector3(0f, customHeightOffset, 0f);
                    }

                    InvokeRbFollowPosition(0.2f, NormalMoveSpeed, 10.0f);
                    if (physRb != null && !physRb.isKinematic)
                    {
                        Vector3 curVel = physRb.linearVelocity;
                        Vector3 nextXZ = Vector3.MoveTowards(new Vector3(curVel.x, 0, curVel.z), Vector3.zero, 25.0f * Time.deltaTime);
                        physRb.linearVelocity = new Vector3(nextXZ.x, curVel.y, nextXZ.z);
                    }

                    // Idle is restored only when the button is up, mirroring the Roam case.
                    if (!Input.GetMouseButton(0) && state != "idle")
                    {
                        SetSlowMouthState("Idle");
                    }
                }
            }
        }

        /// <summary>
        /// Head point of the host, tried in order. For the local host with a cached position, that
        /// position plus 1.35 m. Else the jaw-top attach point, else the visuals plus 1.35 m, else
        /// the enemy's currentTarget, else the host's transform plus 1.35 m. With no host, 1.2 m
        /// above the enemy.
        /// </summary>
        private Vector3 GetHostHeadWorldPosition(PlayerAvatar hostPlayer)
        {
            if (hostPlayer == null) return slowMouth.transform.position + Vector3.up * 1.2f;

            if (hostPlayer == PlayerAvatar.instance && cachedHostWorldPos.sqrMagnitude > 0.01f)
            {
                return cachedHostWorldPos + Vector3.up * 1.35f;
            }

            if (hostPlayer.playerAvatarVisuals != null)
            {
                if (hostPlayer.playerAvatarVisuals.attachPointJawTop != null)
                {
                    return hostPlayer.playerAvatarVisuals.attachPointJawTop.position;
                }
                return hostPlayer.playerAvatarVisuals.transform.position + Vector3.up * 1.35f;
            }

            var currentTarget = f_currentTarget?.GetValue(slowMouth) as Transform;
            if (currentTarget != null) return currentTarget.position;

            return hostPlayer.transform.position + Vector3.up * 1.35f;
        }

        /// <summary>
        /// Undoes tumbling, pins the local player and its visuals to the cached attach position
        /// when one is set, and turns on every disabled renderer under the visuals, inactive ones
        /// included.
        /// </summary>
        private void StabilizeAndShowLocalHost(PlayerAvatar localPlayer)
        {
            if (localPlayer == null) return;

            ResetLocalPlayerTumble(localPlayer);

            if (cachedHostWorldPos.sqrMagnitude > 0.01f)
            {
                localPlayer.transform.position = cachedHostWorldPos;
                if (localPlayer.playerAvatarVisuals != null)
                {
                    localPlayer.playerAvatarVisuals.transform.position = cachedHostWorldPos;
                }
            }

            if (localPlayer.playerAvatarVisuals != null)
            {
                var renderers = localPlayer.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true);
                foreach (var rend in renderers)
                {
                    if (rend != null && !rend.enabled) rend.enabled = true;
                }
            }
        }

        /// <summary>
        /// For each component named EnemySlowMouthAttached under the host's visuals, it deactivates
        /// the localParentTransform object. It then activates the other top and bottom jaw objects,
        /// with their renderers on, on the Default layer, and casting shadows.
        /// </summary>
        private void ForceThirdPersonJawVisibility(PlayerAvatar hostPlayer)
        {
            if (hostPlayer == null || hostPlayer.playerAvatarVisuals == null) return;

            int safeLayer = LayerMask.NameToLayer("Default");

            foreach (var comp in hostPlayer.playerAvatarVisuals.GetComponentsInChildren<Component>(true))
            {
                // Matched by type-name string, so any type with that name is treated alike.
                if (comp == null || comp.GetType().Name != "EnemySlowMouthAttached") continue;

                Type t = comp.GetType();

                FieldInfo f_parent = t.GetField("localParentTransform", flags);
                var localParent = f_parent?.GetValue(comp) as Transform;
                if (localParent != null && localParent.gameObject.activeSelf)
                {
                    localParent.gameObject.SetActive(false);
                }

                FieldInfo f_topJaw = t.GetField("otherTopJawTransform", flags);
                var topJaw = f_topJaw?.GetValue(comp) as Transform;
                if (topJaw != null)
                {
                    if (!topJaw.gameObject.activeSelf) topJaw.gameObject.SetActive(true);
                    var renderers = topJaw.GetComponentsInChildren<Renderer>(true);
                    foreach (var rend in renderers)
                    {
                        if (rend != null)
                        {
                            rend.enabled = true;
                            rend.gameObject.layer = safeLayer;
                            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        }
                    }
                }

                FieldInfo f_botJaw = t.GetField("otherBotJawTransform", flags);
                var botJaw = f_botJaw?.GetValue(comp) as Transform;
                if (botJaw != null)
                {
                    if (!botJaw.gameObject.activeSelf) botJaw.gameObject.SetActive(true);
                    var renderers = botJaw.GetComponentsInChildren<Renderer>(true);
                    foreach (var rend in renderers)
                    {
                        if (rend != null)
                        {
                            rend.enabled = true;
                            rend.gameObject.layer = safeLayer;
                            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends any attach and puts the enemy in front of its host. It clears the timers, finishes
        /// and destroys the attaching object, and destroys this enemy's attached jaw objects
        /// anywhere in the scene. It then moves the body, grab object and transform to a spawn
        /// point, plays the detach sounds and returns to Idle.
        /// </summary>
        private void PerformSafeDetach()
        {
            attackFlightTimer = 0f;

            f_attachedTimer?.SetValue(slowMouth, 0f);
            f_enemyHiddenTimer?.SetValue(slowMouth, 0f);

            if (f_attachingObj != null)
            {
                var attachingComp = f_attachingObj.GetValue(slowMouth) as Component;
                if (attachingComp != null)
                {
                    try
                    {
                        var m_finishAttack = attachingComp.GetType().GetMethod("FinishAttack", flags);
                        // FinishAttack(false) runs inside try, so the destroy below still happens
                        // if it throws.
                        m_finishAttack?.Invoke(attachingComp, new object[] { false });
                    }
                    catch { }
                    if (attachingComp != null && attachingComp.gameObject != null)
                    {
                        UnityEngine.Object.Destroy(attachingComp.gameObject);
                    }
                    f_attachingObj.SetValue(slowMouth, null);
                }
            }

            // Scans every Component in the scene, which also reaches attached objects that sit
            // outside the host's visuals.
            var allComps = UnityEngine.Object.FindObjectsOfType<Component>();
            foreach (var comp in allComps)
            {
                if (comp == null) continue;
                string tName = comp.GetType().Name;
                if (tName == "EnemySlowMouthAttached")
                {
                    var f_owner = comp.GetType().GetField("enemySlowMouth", flags);
                    // An attached component without an enemySlowMouth field is destroyed
                    // regardless of owner. An attaching one needs the field and a matching owner.
                    if (f_owner == null || (f_owner.GetValue(comp) as EnemySlowMouth) == slowMouth)
                    {
                        FieldInfo f_parent = comp.GetType().GetField("localParentTransform", flags);
                        var lp = f_parent?.GetValue(comp) as Transform;
                        if (lp != null) UnityEngine.Object.Destroy(lp.gameObject);

                        FieldInfo f_topJaw = comp.GetType().GetField("otherTopJawTransform", flags);
                        var tj = f_topJaw?.GetValue(comp) as Transform;
                        if (tj != null) UnityEngine.Object.Destroy(tj.gameObject);

                        FieldInfo f_botJaw = comp.GetType().GetField("otherBotJawTransform", flags);
                        var bj = f_botJaw?.GetValue(comp) as Transform;
                        if (bj != null) UnityEngine.Object.Destroy(bj.gameObject);

                        UnityEngine.Object.Destroy(comp.gameObject);
                    }
                }
                else if (tName == "EnemySlowMouthAttaching")
                {
                    var f_owner = comp.GetType().GetField("enemySlowMouth", flags);
                    if (f_owner != null && (f_owner.GetValue(comp) as EnemySlowMouth) == slowMouth)
                    {
                        UnityEngine.Object.Destroy(comp.gameObject);
                    }
                }
            }

            // Without a host, the enemy reappears at its own current position and rotation.
            Vector3 spawnPos = slowMouth.transform.position;
            Quaternion spawnRot = slowMouth.transform.rotation;

            var hostP = f_playerTarget?.GetValue(slowMouth) as PlayerAvatar;
            if (hostP != null)
            {
                ResetLocalPlayerTumble(hostP);

                // The local host uses the cached attach position, because the attached branch
                // pinned it there.
                Vector3 hostPos = (hostP == PlayerAvatar.instance && cachedHostWorldPos.sqrMagnitude > 0.01f) ? cachedHostWorldPos : hostP.transform.position;
                Vector3 hostFwd = hostP.transform.forward;
                hostFwd.y = 0f;
                if (hostFwd.sqrMagnitude < 0.01f) hostFwd = Vector3.forward;
                hostFwd.Normalize();

                // The spawn point is 1 m ahead of a point 1.15 m above the host. If a
                // Default-layer surface lies within 1.15 m ahead, the spawn point falls back to
                // that head point. A downward ray then keeps it at least 0.9 m above the ground
                // hit.
                Vector3 headCenter = hostPos + Vector3.up * 1.15f;
                spawnPos = headCenter + (hostFwd * 1.0f);
                if (Physics.Raycast(headCenter, hostFwd, out RaycastHit blockHit, 1.15f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    spawnPos = headCenter;
                }
                if (Physics.Raycast(spawnPos + Vector3.up * 1.0f, Vector3.down, out RaycastHit groundHit, 5f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    spawnPos.y = Mathf.Max(spawnPos.y, groundHit.point.y + 0.9f);
                }

                // The enemy faces the host's flattened forward; forward falls back to world
                // forward when the host looks nearly straight up or down.
                spawnRot = Quaternion.LookRotation(hostFwd, Vector3.up);

                // Turns every renderer under the local host's visuals off, including the ones
                // StabilizeAndShowLocalHost forced on.
                if (hostP == PlayerAvatar.instance && hostP.playerAvatarVisuals != null)
                {
                    var rends = hostP.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true);
                    foreach (var rend in rends)
                    {
                        if (rend != null) rend.enabled = false;
                    }
                }
            }

            // The body, the grab object and the logic transform all move to the spawn point, so
            // none is left at the host.
            if (physRb != null)
            {
                physRb.isKinematic = false;
                physRb.position = spawnPos;
                physRb.linearVelocity = Vector3.zero;
                physRb.angularVelocity = Vector3.zero;
            }

            if (slowMouth.physGrabObject != null)
            {
                slowMouth.physGrabObject.Teleport(spawnPos, spawnRot);
            }

            slowMouth.transform.position = spawnPos;

            if (slowMouth.enemySlowMouthAnim != null) slowMouth.enemySlowMouthAnim.gameObject.SetActive(true);
            if (slowMouth.enemyCollider != null) slowMouth.enemyCollider.enabled = true;
            slowMouth.soundDetach?.Play(spawnPos);
            slowMouth.soundDetachVO?.Play(spawnPos);

            SetSlowMouthState("Idle");
        }

        /// <summary>
        /// Through reflection on the player's tumble object: calls TumbleSet(false, true) only when
        /// isTumbling is true, and always zeroes tumbleOverrideTimer. Any exception is swallowed.
        /// </summary>
        private void ResetLocalPlayerTumble(PlayerAvatar player)
        {
            if (player == null) return;
            try
            {
                FieldInfo f_tumble = player.GetType().GetField("tumble", flags);
                object tumbleObj = f_tumble?.GetValue(player);
                if (tumbleObj != null)
                {
                    Type tType = tumbleObj.GetType();
                    FieldInfo f_isTumbling = tType.GetField("isTumbling", flags);
                    if (f_isTumbling != null && (bool)f_isTumbling.GetValue(tumbleObj))
                    {
                        MethodInfo m_tumbleSet = tType.GetMethod("TumbleSet", flags);
                        m_tumbleSet?.Invoke(tumbleObj, new object[] { false, true });
                    }
                    FieldInfo f_timer = tType.GetField("tumbleOverrideTimer", flags);
                    f_timer?.SetValue(tumbleObj, 0f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Picks a player within 10 m of the mouth, scoring camera alignment from 0 to 2 plus
        /// closeness from 0 to 1. A player 5 m away straight ahead scores 2 + 0.5 = 2.5, while one
        /// 2 m away but behind scores 0 + 0.8 = 0.8. Any remote player wins over the local one,
        /// whatever the scores.
        /// </summary>
        private bool TryAttachToBestPlayer()
        {
            PlayerAvatar bestRemotePlayer = null;
            PlayerAvatar localAvatarFallback = null;
            float bestScore = -1f;
            float fallbackScore = -1f;

            Vector3 mouthWorldPos = slowMouth.centerTransform != null
                                     ? slowMouth.centerTransform.position
                                     : slowMouth.transform.position + Vector3.up * 0.8f;

            Vector3 camFwd = OmniPossessionManager.MainCamera != null
                              ? OmniPossessionManager.MainCamera.transform.forward
                              : slowMouth.transform.forward;

            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (p == null || IsPlayerDisabled(p)) continue;
                // The distance is measured to 1 m above the player's transform. Players beyond 10
                // m and disabled players are skipped.
                Vector3 playerHeadPos = p.transform.position + Vector3.up * 1.0f;
                float dist = Vector3.Distance(mouthWorldPos, playerHeadPos);
                if (dist > 10f) continue;

                Vector3 dirToPlayer = (playerHeadPos - mouthWorldPos).normalized;
                float alignment = Vector3.Dot(camFwd, dirToPlayer);
                float score = (Mathf.Max(0f, alignment) * 2.0f) + (1.0f - (dist / 10f));

                if (p != PlayerAvatar.instance)
                {
                    if (score > bestScore) { bestScore = score; bestRemotePlayer = p; }
                }
                else
                {
                    if (score > fallbackScore) { fallbackScore = score; localAvatarFallback = p; }
                }
            }

            var target = bestRemotePlayer != null ? bestRemotePlayer : localAvatarFallback;
            if (target == null) return false;

            // The saved position is what the attached branch, the head point and detach use for a
            // local host.
            cachedHostWorldPos = target.transform.position;
            cachedHostWorldRot = target.transform.rotation;

            f_playerTarget?.SetValue(slowMouth, target);

            // The enemy's currentTarget becomes the face-eye transform, falling back to the
            // player's own transform.
            var bestTargetTransform = SemiFunc.PlayerGetFaceEyeTransform(target);
            if (bestTargetTransform == null) bestTargetTransform = target.transform;
            f_currentTarget?.SetValue(slowMouth, bestTargetTransform);

            // In multiplayer, the target's view ID goes out by RPC to all clients, with
            // IsModSendingRPC raised only around the call. Offline, the private
            // UpdatePlayerTargetRPC is invoked directly with an empty PhotonMessageInfo.
            PhotonView pv = slowMouth.GetComponent<PhotonView>();
            if (pv != null && SemiFunc.IsMultiplayer() && target.photonView != null)
            {
                OmniPossessionManager.IsModSendingRPC = true;
                pv.RPC("UpdatePlayerTargetRPC", RpcTarget.All, new object[] { target.photonView.ViewID });
                OmniPossessionManager.IsModSendingRPC = false;
            }
            else if (m_updatePlayerTargetRPC != null && target.photonView != null)
            {
                try { m_updatePlayerTargetRPC.Invoke(slowMouth, new object[] { target.photonView.ViewID, default(PhotonMessageInfo) }); } catch { }
            }

            attackFlightTimer = 0f;
            // Attack is forced with an impulse and the flight timer restarts, so the 0.4 s count
            // begins from here.
            SetSlowMouthState("Attack", true);
            return true;
        }

        /// <summary>
        /// True for null, or when an isDisabled field exists and is true. False when no such field
        /// exists.
        /// </summary>
        private bool IsPlayerDisabled(PlayerAvatar player)
        {
            if (player == null) return true;
            FieldInfo f_disabled = player.GetType().GetField("isDisabled", flags);
            return f_disabled != null && (bool)f_disabled.GetValue(player);
        }

        /// <summary>
        /// Passes three or two arguments to match whichever OverrideFollowPosition was found. Any
        /// other parameter count is not called, and exceptions are swallowed.
        /// </summary>
        private void InvokeRbFollowPosition(float time, float posSpeed, float rotSpeed)
        {
            if (slowMouth.enemyRigidbody == null || m_rbOverrideFollowPosition == null) return;
            try
            {
                ParameterInfo[] ps = m_rbOverrideFollowPosition.GetParameters();
                if (ps.Length == 3) m_rbOverrideFollowPosition.Invoke(slowMouth.enemyRigidbody, new object[] { time, posSpeed, rotSpeed });
                else if (ps.Length == 2) m_rbOverrideFollowPosition.Invoke(slowMouth.enemyRigidbody, new object[] { time, posSpeed });
            }
            catch { }
        }

        /// <summary>
        /// Lower-cased name of the current state, for example "attached". It is an empty string
        /// when the field or value is missing, which matches no branch.
        /// </summary>
        private string GetCurrentStateName()
        {
            return f_currentState?.GetValue(slowMouth)?.ToString().ToLower() ?? "";
        }

        /// <summary>
        /// Applies only when the name differs from the current one, or when forceImpulse is set.
        /// Names absent from nativeStates are ignored. Both the RPC path and the direct local call
        /// raise IsModSendingRPC around UpdateStateRPC.
        /// </summary>
        private void SetSlowMouthState(string newState, bool forceImpulse = false)
        {
            string curr = GetCurrentStateName();
            if (curr != newState.ToLower() || forceImpulse)
            {
                if (nativeStates.TryGetValue(newState.ToLower(), out object typedState))
                {
                    PhotonView pv = slowMouth.GetComponent<PhotonView>();
                    if (pv != null && SemiFunc.IsMultiplayer())
                    {
                        OmniPossessionManager.IsModSendingRPC = true;
                        pv.RPC("UpdateStateRPC", RpcTarget.All, new object[] { typedState });
                        OmniPossessionManager.IsModSendingRPC = false;
                    }
                    else
                    {
                        OmniPossessionManager.IsModSendingRPC = true;
                        slowMouth.UpdateStateRPC((EnemySlowMouth.State)typedState, default(PhotonMessageInfo));
                        OmniPossessionManager.IsModSendingRPC = false;
                    }
                }
            }
        }

        /// <summary>
        /// Mouse X and Y change yaw and pitch by 3.5 times the axis value, with pitch clamped to
        /// -65..65. The camera then sits 3.5 m behind its focus along the look direction. A level
        /// look toward +z from focus (0,1,0) puts it at (0,1,-3.5).
        /// </summary>
        public void HandleCamera()
        {
            if (slowMouth == null || OmniPossessionManager.MainCamera == null) return;

            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -65f, 65f);

            Quaternion customLookRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);

            string state = GetCurrentStateName();
            // Detatch counts as attached here, so the unit is not turned by the camera during it.
            bool isAttached = (state == "attack" || state == "attached" || state == "puke" || state == "detatch");

            // When free, the body takes the camera yaw only, followTarget takes the full look
            // rotation, and the mouth aims slightly above the look direction.
            if (!isAttached)
            {
                slowMouth.transform.rotation = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
                if (slowMouth.followTarget != null)
                {
                    slowMouth.followTarget.rotation = customLookRot;
                }
                if (slowMouth.mouthTransform != null)
                {
                    slowMouth.mouthTransform.rotation = GetAimPukeRotation(customLookRot);
                }
            }

            Vector3 focus;
            PlayerAvatar hostP = f_playerTarget?.GetValue(slowMouth) as PlayerAvatar;

            // Focus order: the host's head point while attached, then centerTransform, then the
            // body, then 1 m above the transform.
            if (isAttached && hostP != null)
            {
                focus = GetHostHeadWorldPosition(hostP);
            }
            else if (slowMouth.centerTransform != null)
            {
                focus = slowMouth.centerTransform.position;
            }
            else if (slowMouth.enemyRigidbody != null)
            {
                focus = slowMouth.enemyRigidbody.transform.position;
            }
            else
            {
                focus = slowMouth.transform.position + Vector3.up * 1.0f;
            }

            OmniPossessionManager.MainCamera.transform.position = focus - (customLookRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = customLookRot;
        }

        /// <summary>
        /// Undoes OnEnter. It detaches if attached, makes the body dynamic, clears the local
        /// player's tumble, and restores MasterClient and SpawnedTimer. It then places the
        /// transform on the NavMesh near the body, re-enables navigation and shows the health bar.
        /// </summary>
        public void OnExit()
        {
            if (slowMouth == null) return;
            string state = GetCurrentStateName();

            if (state == "attack" || state == "attached" || state == "puke" || state == "detatch")
            {
                PerformSafeDetach();
            }

            if (physRb != null && physRb.isKinematic)
            {
                physRb.isKinematic = false;
            }

            if (PlayerAvatar.instance != null)
            {
                ResetLocalPlayerTumble(PlayerAvatar.instance);
            }

            if (enemyBase != null && f_masterClient != null)
            {
                f_masterClient.SetValue(enemyBase, originalMasterClientState);
            }
            spawnedTimerProperty?.SetValue(spawnedTimerParent, originalSpawnedTimer);

            if (slowMouth.enemyRigidbody != null)
            {
                Vector3 bodyPos = slowMouth.enemyRigidbody.transform.position;
                // Uses the nearest NavMesh point within 5 m of the body, else the body position
                // itself.
                if (NavMesh.SamplePosition(bodyPos, out NavMeshHit hit, 5.0f, NavMesh.AllAreas))
                {
                    slowMouth.transform.position = hit.position;
                }
                else
                {
                    slowMouth.transform.position = bodyPos;
                }
            }

            if (unityNavAgent != null)
            {
                unityNavAgent.enabled = true;
                unityNavAgent.updateRotation = true;
            }

            // Enable runs before Warp. Warp gets one or two arguments to fit the overload found,
            // the second being true.
            if (enemyNavComp != null)
            {
                try { m_navEnable?.Invoke(enemyNavComp, null); } catch { }
                try
                {
                    if (m_navWarp != null)
                    {
                        var ps = m_navWarp.GetParameters();
                        if (ps.Length == 1) m_navWarp.Invoke(enemyNavComp, new object[] { slowMouth.transform.position });
                        else if (ps.Length == 2) m_navWarp.Invoke(enemyNavComp, new object[] { slowMouth.transform.position, true });
                    }
                }
                catch { }
            }

            SafeToggleHealthBar(true);
        }

        /// <summary>
        /// Searches from the enemy's parent, or the enemy itself when it has none, for the first
        /// component named EnemyHealthBar, inactive ones included. It sets that component's public
        /// enabled property and then stops.
        /// </summary>
        private void SafeToggleHealthBar(bool enable)
        {
            if (slowMouth == null) return;
            Transform root = slowMouth.transform.parent != null ? slowMouth.transform.parent : slowMouth.transform;
            foreach (var comp in root.GetComponentsInChildren<Component>(true))
            {
                if (comp != null && comp.GetType().Name == "EnemyHealthBar")
                {
                    PropertyInfo p_enabled = comp.GetType().GetProperty("enabled");
                    p_enabled?.SetValue(comp, enable);
                    break;
                }
            }
        }
    }
}
