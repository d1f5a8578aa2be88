/*
 * Lets the local user fly an Oogly enemy by hand and run a scripted ambush against players or
 * other enemies. OnEnter caches components and reflected members, switches the enemy's
 * MasterClient flag on, and makes its rigidbody non-kinematic with no gravity. Each frame,
 * HandleInputAndMovement reads keys and dispatches on attackPhase: None is free flight, and a left
 * click starts Spotted, which turns toward a target for 0.45 s. Dive then charges for up to 1.6 s,
 * and a hit starts Wrestle, which holds and bites for 4.5 s. Right click, timeouts or a lost
 * target return to None through StopAttackAndResetToRoam. HandleCamera orbits the camera around
 * the body, and OnExit restores the flag and switches to Despawn.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Photon.Pun;

namespace RepoOmniPossession
{
    /// <summary>
    /// Implements IPossessedController; OnEnter resets the phase, timer and targets, so one
    /// instance can be entered again.
    /// </summary>
    public class OoglyController : IPossessedController
    {
        /// <summary>
        /// Set in OnEnter; HandleInputAndMovement and HandleCamera return early while this or rb is
        /// null.
        /// </summary>
        private EnemyOogly oogly;
        private Enemy enemyBase;
        /// <summary>
        /// Taken from oogly.rb, or else the first child Rigidbody; movement, targeting, impact
        /// checks and the camera all measure from its position.
        /// </summary>
        private Rigidbody rb;
        
        /// <summary>
        /// Used both as the orbit distance and as the multiplier on the mouse axes in HandleCamera,
        /// so changing it also changes look sensitivity.
        /// </summary>
        private const float CameraRadius = 3.5f;
        /// <summary>
        /// Force and speed constants come in pairs: the force goes to PhysMoveTowards and the
        /// matching MaxSpeed clamps rb.velocity after the move.
        /// </summary>
        private const float NormalMoveForce = 13f;
        private const float NormalMaxSpeed = 15f;
        private const float SprintMoveForce = 18f;
        private const float SprintMaxSpeed = 20f;
        private const float DiveMoveForce = 20f;
        private const float DiveMaxSpeed = 22f;
        /// <summary>
        /// Extra upward or downward acceleration added in free flight while Space or Ctrl/C is
        /// held.
        /// </summary>
        private const float VerticalBoost = 7.5f;

        /// <summary>
        /// Read in OnEnter before the flag is forced to true, and written back in OnExit.
        /// </summary>
        private FieldInfo masterClientField;
        private bool originalMasterClientState;

        /// <summary>
        /// All of these are looked up by name in OnEnter and may be null if the name is absent, so
        /// every use goes through ?. or a try block.
        /// </summary>
        private FieldInfo stateStartField;
        private FieldInfo stateTimerField;
        private FieldInfo stateTimerMaxField;
        private FieldInfo findCeilingAttemptsField;
        private FieldInfo spotlightOnTimerField;
        private FieldInfo hurtColliderTimerField;
        private FieldInfo tailScrollTimerField;
        private FieldInfo grabbedTrailTimerField;
        private FieldInfo audioIdleTimerField;
        private FieldInfo audioOoglyTimerField;
        private FieldInfo audioFastFlightTimerField;
        private FieldInfo audioWrestleTimerField;
        private FieldInfo headLookDownTimerField;
        private FieldInfo headLookAtTargetTimerField;
        private FieldInfo grabbedPlayerField;
        private MethodInfo setTargetMethod;
        private MethodInfo stateStartResetsMethod;
        private MethodInfo hooverHandsMethod;
        private MethodInfo headSpringOverrideMethod;
        private MethodInfo overrideTurnOffFresnelMethod;

        /// <summary>
        /// Phases normally run None, Spotted, Dive, Wrestle and back to None; Dive can also time
        /// out straight back to None.
        /// </summary>
        private enum AttackPhase
        {
            None,
            Spotted,
            Dive,
            Wrestle
        }
        private AttackPhase attackPhase = AttackPhase.None;
        /// <summary>
        /// Seconds left in the current phase; each Update method subtracts Time.deltaTime and acts
        /// once it reaches zero or below.
        /// </summary>
        private float phaseTimer = 0f;
        /// <summary>
        /// Countdown to the next bite during Wrestle; it is zeroed on entry, so the first bite
        /// lands on the first Wrestle frame.
        /// </summary>
        private float enemyBiteTickTimer = 0f;
        /// <summary>
        /// FindBestTarget and CheckDiveImpact each hand back at most one of these two, so only one
        /// target is locked at a time.
        /// </summary>
        private PlayerAvatar lockedPlayer = null;
        private Enemy lockedEnemy = null;

        /// <summary>
        /// Player members resolved in OnEnter; the two tumble methods are instead resolved on first
        /// use from the runtime type of the tumble object and then kept.
        /// </summary>
        private FieldInfo playerDisabledField;
        private FieldInfo playerIsLocalField;
        private FieldInfo playerHealthField;
        private FieldInfo tumbleField;
        private MethodInfo tumbleReqMethod;
        private MethodInfo tumbleOverrideTimeMethod;
        private MethodInfo fallDamageResetMethod;

        /// <summary>
        /// NonPublic is included so private fields and methods on the game types can be reached.
        /// </summary>
        private readonly BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public void OnEnter(GameObject enemyObject)
        {
            oogly = enemyObject.GetComponent<EnemyOogly>();
            enemyBase = enemyObject.GetComponent<Enemy>();
            // Clearing phase and targets here means a new possession always starts in free flight.
            attackPhase = AttackPhase.None;
            phaseTimer = 0f;
            lockedPlayer = null;
            lockedEnemy = null;

            // These player lookups do not depend on the Oogly component, so they run even when it
            // is missing.
            playerDisabledField = typeof(PlayerAvatar).GetField("isDisabled", flags);
            playerIsLocalField = typeof(PlayerAvatar).GetField("isLocal", flags);
            playerHealthField = typeof(PlayerAvatar).GetField("playerHealth", flags);
            tumbleField = typeof(PlayerAvatar).GetField("tumble", flags);
            fallDamageResetMethod = typeof(PlayerAvatar).GetMethod("FallDamageResetSet", flags);

            if (oogly != null)
            {
                rb = oogly.rb != null ? oogly.rb : enemyObject.GetComponentInChildren<Rigidbody>();
                Type t = typeof(EnemyOogly);
                stateStartField = t.GetField("stateStart", flags);
                stateTimerField = t.GetField("stateTimer", flags);
                stateTimerMaxField = t.GetField("stateTimerMax", flags);
                findCeilingAttemptsField = t.GetField("findCeilingAttempts", flags);
                spotlightOnTimerField = t.GetField("spotlightOnTimer", flags);
                hurtColliderTimerField = t.GetField("hurtColliderTimer", flags);
                tailScrollTimerField = t.GetField("tailScrollTimer", flags);
                grabbedTrailTimerField = t.GetField("grabbedPlayerTrailScrollTimer", flags);
                audioIdleTimerField = t.GetField("audioIdleLoopTimer", flags);
                audioOoglyTimerField = t.GetField("audioOoglyLoopTimer", flags);
                audioFastFlightTimerField = t.GetField("audioFastFlightLoopTimer", flags);
                audioWrestleTimerField = t.GetField("audioWrestleLoopTimer", flags);
                headLookDownTimerField = t.GetField("headLookDownTimer", flags);
                headLookAtTargetTimerField = t.GetField("headLookAtTargetTimer", flags);
                grabbedPlayerField = t.GetField("grabbedPlayer", flags);
                setTargetMethod = t.GetMethod("SetTarget", flags);
                stateStartResetsMethod = t.GetMethod("StateStartResets", flags);
                hooverHandsMethod = t.GetMethod("HooverHandsOverride", flags);
                headSpringOverrideMethod = t.GetMethod("HeadSpringOverride", flags);
                overrideTurnOffFresnelMethod = t.GetMethod("OverrideTurnOffFresnel", flags);

                // Any exception from StateStartResets is swallowed, so a failed reset does not
                // stop possession.
                try { stateStartResetsMethod?.Invoke(oogly, null); } catch {}

                // Puts the teleport transform back to unit scale and no rotation before flight
                // starts.
                if (oogly.teleportTransform != null)
                {
                    oogly.teleportTransform.localScale = Vector3.one;
                    oogly.teleportTransform.localRotation = Quaternion.identity;
                }

                // Starts the enemy in Idle with idle hand and tail poses, the same resting look
                // StopAttackAndResetToRoam restores.
                SyncOoglyState(EnemyOogly.State.Idle);
                SafeSetPose(oogly.handPose, "idle");
                SafeSetPose(oogly.tailPose, "idle");
            }

            if (enemyBase != null)
            {
                masterClientField = typeof(Enemy).GetField("MasterClient", flags);
                if (masterClientField != null)
                {
                    // The original value is saved first; OnExit writes it back, but only when
                    // oogly is non-null.
                    originalMasterClientState = (bool)masterClientField.GetValue(enemyBase);
                    masterClientField.SetValue(enemyBase, true);
                }
            }

            if (rb != null)
            {
                // Non-kinematic so physics forces move the body; no gravity so it hovers when no
                // input is given.
                rb.isKinematic = false;
                rb.useGravity = false;
                // Aligns the camera yaw with the body's facing, so the first HandleCamera frame
                // places the view behind it.
                OmniPossessionManager.CameraYaw = rb.transform.eulerAngles.y;
            }
        }

        public void HandleInputAndMovement()
        {
            // Nothing runs without the physics controller and rigidbody, not even the despawn
            // pause below.
            if (oogly == null || oogly.physicsController == null || rb == null) return;

            // Called every frame with 1 second, so the pause is renewed for as long as input is
            // handled.
            PauseDespawnTimer();

            // Each axis ends at -1, 0 or 1; opposing keys held together cancel to 0.
            float moveX = 0f;
            float moveY = 0f;
            float moveZ = 0f;

            if (Input.GetKey(KeyCode.W)) moveZ += 1f;
            if (Input.GetKey(KeyCode.S)) moveZ -= 1f;
            if (Input.GetKey(KeyCode.A)) moveX -= 1f;
            if (Input.GetKey(KeyCode.D)) moveX += 1f;
            if (Input.GetKey(KeyCode.Space)) moveY += 1f;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C)) moveY -= 1f;

            // Falls back to world axes when there is no main camera.
            Vector3 camForward = Vector3.forward;
            Vector3 camRight = Vector3.right;
            if (OmniPossessionManager.MainCamera != null)
            {
                camForward = OmniPossessionManager.MainCamera.transform.forward;
                camRight = OmniPossessionManager.MainCamera.transform.right;
            }

            // Because this runs before the left-click check, pressing both buttons in one frame
            // ends the attack and at once starts a new Spotted phase.
            if (Input.GetMouseButtonDown(1) && attackPhase != AttackPhase.None) // Right-Click to interrupt attack and reset to roam
            {
                StopAttackAndResetToRoam();
            }

            // A new ambush can only start from free flight; clicks during an attack are ignored.
            if (Input.GetMouseButtonDown(0) && attackPhase == AttackPhase.None) // Left-Click ambush
            {
                StartSpottedPhase(camForward);
            }

            switch (attackPhase)
            {
                case AttackPhase.Spotted:
                    UpdateSpottedPhase(camForward);
                    break;
                case AttackPhase.Dive:
                    UpdateDivePhase(camForward);
                    break;
                case AttackPhase.Wrestle:
                    UpdateWrestlePhase(camForward, camRight, moveX, moveY, moveZ);
                    break;
                case AttackPhase.None:
                default:
                    UpdateNormalFlight(camForward, camRight, moveX, moveY, moveZ);
                    break;
            }
        }

        /// <summary>
        /// Free flight, run every frame while attackPhase is None.
        /// </summary>
        private void UpdateNormalFlight(Vector3 camForward, Vector3 camRight, float moveX, float moveY, float moveZ)
        {
            // Small positive values are written into these timer fields each frame, and written
            // again on the next frame.
            spotlightOnTimerField?.SetValue(oogly, 0.2f);
            audioIdleTimerField?.SetValue(oogly, 0.1f);
            tailScrollTimerField?.SetValue(oogly, 0.1f);
            headLookDownTimerField?.SetValue(oogly, 0.1f);
            
            // Any exception from HooverHandsOverride is swallowed.
            try { hooverHandsMethod?.Invoke(oogly, new object[] { 0.05f, 0.1f, 0.5f }); } catch {}

            bool sprint = Input.GetKey(KeyCode.LeftShift);
            float forceCap = sprint ? SprintMoveForce : NormalMoveForce;
            float maxSpeedCap = sprint ? SprintMaxSpeed : NormalMaxSpeed;

            // The camera direction is flattened so looking up or down does not slow horizontal
            // travel; when the camera points almost straight up or down, the body's own forward is
            // used instead.
            Vector3 flatForward = new Vector3(camForward.x, 0f, camForward.z);
            if (flatForward.sqrMagnitude < 0.001f) flatForward = new Vector3(rb.transform.forward.x, 0f, rb.transform.forward.z);
            flatForward.Normalize();
            Vector3 flatRight = new Vector3(camRight.x, 0f, camRight.z);
            flatRight.Normalize();

            Vector3 horizontalInput = (flatForward * moveZ) + (flatRight * moveX);
            // Stops diagonals from being faster: W+D gives length about 1.414, which is cut back
            // to 1.
            if (horizontalInput.sqrMagnitude > 1f) horizontalInput.Normalize();

            Vector3 inputDir = horizontalInput + (Vector3.up * moveY);
            // Horizontal plus vertical input is clamped to unit length again, so W+Space is no
            // faster than W alone.
            if (inputDir.sqrMagnitude > 1f) inputDir.Normalize();

            if (inputDir.sqrMagnitude > 0.01f)
            {
                oogly.physicsController.SetDragOverride("omni_move", 3.5f, 0.2f, 1f);
                // Force fades as speed grows, down to 30% at the cap: with a normal cap of 15,
                // speed 0 gives 13, speed 7.5 gives 13*(1-0.35)=8.45, and speed 15 or more gives
                // 3.9.
                float speedRatio = Mathf.Clamp01(rb.velocity.magnitude / maxSpeedCap);
                float effectiveCap = forceCap * (1f - speedRatio * 0.7f);
                oogly.physicsController.PhysMoveTowards(inputDir, effectiveCap, 0.2f);
                // Faces the horizontal input, or the camera's flat forward when only vertical keys
                // are held.
                Vector3 faceDir = horizontalInput.sqrMagnitude > 0.05f ? horizontalInput : flatForward;
                oogly.physicsController.PhysRotateTowards(faceDir, 60f, 8f, 0.2f);

                // With vertical input the boost is added; without it, vertical velocity is eased
                // toward zero at deltaTime*10 per frame, so the body holds altitude while moving
                // sideways.
                if (Mathf.Abs(moveY) > 0.01f)
                {
                    rb.AddForce(Vector3.up * (moveY * VerticalBoost), ForceMode.Acceleration);
                }
                else if (Mathf.Abs(rb.velocity.y) > 0.01f)
                {
                    rb.velocity = new Vector3(rb.velocity.x, Mathf.Lerp(rb.velocity.y, 0f, Time.deltaTime * 10f), rb.velocity.z);
                }

                // Hard cap after all forces, since the boost and physics can still exceed the
                // force falloff.
                if (rb.velocity.magnitude > maxSpeedCap)
                {
                    rb.velocity = Vector3.ClampMagnitude(rb.velocity, maxSpeedCap);
                }
            }
            else
            {
                // With no input a stronger drag, a slower turn to camera forward and a per-frame
                // lerp toward zero bring the body to rest.
                oogly.physicsController.SetDragOverride("omni_brake", 7f, 0.2f, 1f);
                oogly.physicsController.PhysRotateTowards(flatForward, 40f, 6f, 0.2f);
                if (rb.velocity.sqrMagnitude > 0.01f)
                {
                    rb.velocity = Vector3.Lerp(rb.velocity, Vector3.zero, Time.deltaTime * 8f);
                }
            }
        }

        /// <summary>
        /// Called on left click from None; it enters Spotted even when no target is found, and the
        /// Update methods keep searching.
        /// </summary>
        private void StartSpottedPhase(Vector3 camForward)
        {
            attackPhase = AttackPhase.Spotted;
            // Length of the Spotted wind-up before Dive.
            phaseTimer = 0.45f;
            
            FindBestTarget(camForward, out lockedPlayer, out lockedEnemy);
            if (lockedPlayer != null) 
            {
                // Only a player target is passed to SetTarget; enemy targets leave the Oogly's own
                // target unchanged.
                try { setTargetMethod?.Invoke(oogly, new object[] { lockedPlayer }); } catch {}
            }

            if (oogly.audioSeePlayer != null) oogly.audioSeePlayer.Play(rb.transform);
            if (oogly.audioSeePlayerGlobal != null) oogly.audioSeePlayerGlobal.Play(rb.transform);

            SafeSetPose(oogly.handPose, "spotted");
            // Evil is the state shown during the wind-up; Dive moves to Teleport and Wrestle to
            // Wrestle.
            SyncOoglyState(EnemyOogly.State.Evil);
        }

        private void UpdateSpottedPhase(Vector3 camForward)
        {
            phaseTimer -= Time.deltaTime;
            
            // Keeps searching each frame until something comes into view.
            if (lockedPlayer == null && lockedEnemy == null)
            {
                FindBestTarget(camForward, out lockedPlayer, out lockedEnemy);
                if (lockedPlayer != null) 
                {
                    try { setTargetMethod?.Invoke(oogly, new object[] { lockedPlayer }); } catch {}
                }
            }

            oogly.OverrideEvilEyes(0.2f);
            SafeSetPose(oogly.handPose, "spotted");
            audioOoglyTimerField?.SetValue(oogly, 0.1f);
            tailScrollTimerField?.SetValue(oogly, 0.1f);
            headLookAtTargetTimerField?.SetValue(oogly, 0.2f);
            
            try { headSpringOverrideMethod?.Invoke(oogly, new object[] { 0.8f, 35f, 0.1f }); } catch {}

            // Points at the locked target, or along the camera when nothing is locked.
            Vector3 dir = GetTargetDirection(camForward);
            Vector3 flatDir = new Vector3(dir.x, 0f, dir.z);
            // Skips turning when the target is almost straight above or below, where the flat
            // direction has no usable heading.
            if (flatDir.sqrMagnitude > 0.001f)
            {
                oogly.physicsController.PhysRotateTowards(flatDir.normalized, 120f, 12f, 0.2f);
            }
            oogly.physicsController.SetDragOverride("omni_spotted", 6f, 0.2f, 1f);

            // At the end of the wind-up the phase becomes Dive for 1.6 s, and the attack pose,
            // charge sound and Teleport state are applied once.
            if (phaseTimer <= 0f)
            {
                attackPhase = AttackPhase.Dive;
                phaseTimer = 1.6f;
                SafeSetPose(oogly.handPose, "attack");
                if (oogly.audioStartCharge != null) oogly.audioStartCharge.Play(rb.transform);
                SyncOoglyState(EnemyOogly.State.Teleport);
            }
        }

        /// <summary>
        /// Charges toward the target until CheckDiveImpact finds a hit or the 1.6 s run out.
        /// </summary>
        private void UpdateDivePhase(Vector3 camForward)
        {
            phaseTimer -= Time.deltaTime;
            
            if (lockedPlayer == null && lockedEnemy == null)
            {
                FindBestTarget(camForward, out lockedPlayer, out lockedEnemy);
                if (lockedPlayer != null) 
                {
                    try { setTargetMethod?.Invoke(oogly, new object[] { lockedPlayer }); } catch {}
                }
            }

            oogly.OverrideEvilEyes(0.2f);
            SafeSetPose(oogly.handPose, "attack");
            audioOoglyTimerField?.SetValue(oogly, 0.1f);
            audioFastFlightTimerField?.SetValue(oogly, 0.1f);
            audioWrestleTimerField?.SetValue(oogly, 0.1f);
            tailScrollTimerField?.SetValue(oogly, 0.1f);
            headLookAtTargetTimerField?.SetValue(oogly, 0.2f);

            try { headSpringOverrideMethod?.Invoke(oogly, new object[] { 0.8f, 35f, 0.1f }); } catch {}
            // Renewed every frame so the hurt collider stays active for the whole dive.
            ActivateNativeHurtCollider();

            Vector3 diveDir = GetTargetDirection(camForward);
            oogly.physicsController.SetDragOverride("omni_dive", 2.5f, 0.2f, 1f);
            // Unlike free flight, the dive moves in full 3D toward the target and ignores movement
            // keys.
            oogly.physicsController.PhysMoveTowards(diveDir, DiveMoveForce, 0.15f);

            if (rb.velocity.magnitude > DiveMaxSpeed)
            {
                rb.velocity = Vector3.ClampMagnitude(rb.velocity, DiveMaxSpeed);
            }

            // Limits pitch while facing the dive: diveDir (0.6,-0.8,0) becomes (0.6,-0.7,0), which
            // normalizes to about (0.65,-0.76,0).
            Vector3 lookDir = new Vector3(diveDir.x, Mathf.Clamp(diveDir.y, -0.7f, 0.7f), diveDir.z).normalized;
            if (lookDir.sqrMagnitude > 0.001f)
            {
                oogly.physicsController.PhysRotateTowards(lookDir, 160f, 12f, 0.15f);
            }

            // A hit replaces the locked target with whatever was struck, which may differ from the
            // target aimed at.
            if (CheckDiveImpact(diveDir, out PlayerAvatar p, out Enemy e))
            {
                lockedPlayer = p;
                lockedEnemy = e;
                EnterWrestlePhase();
            }
            else if (phaseTimer <= 0f)
            {
                StopAttackAndResetToRoam();
            }
        }

        /// <summary>
        /// Starts the 4.5 s hold; called only from UpdateDivePhase after a hit.
        /// </summary>
        private void EnterWrestlePhase()
        {
            attackPhase = AttackPhase.Wrestle;
            phaseTimer = 4.5f; // 4.5 seconds holding time
            enemyBiteTickTimer = 0f;

            // Velocity is cut to a quarter so the body does not overshoot the grabbed target.
            if (rb != null) rb.velocity *= 0.25f;
            if (oogly.audioGrabPlayer != null) oogly.audioGrabPlayer.Play(rb.transform);
            SafeSetPose(oogly.handPose, "attack");

            if (lockedPlayer != null)
            {
                try { setTargetMethod?.Invoke(oogly, new object[] { lockedPlayer }); } catch {}
                // grabbedPlayer and the tumble are only set for player targets; enemy targets are
                // held through movement alone.
                grabbedPlayerField?.SetValue(oogly, lockedPlayer);
                TriggerPlayerTumble(lockedPlayer);
            }

            SyncOoglyState(EnemyOogly.State.Wrestle);
        }

        /// <summary>
        /// Holds the target, lets the user steer and bites on a timer until the time runs out or
        /// the target is lost.
        /// </summary>
        private void UpdateWrestlePhase(Vector3 camForward, Vector3 camRight, float moveX, float moveY, float moveZ)
        {
            phaseTimer -= Time.deltaTime;
            if (enemyBiteTickTimer > 0f) enemyBiteTickTimer -= Time.deltaTime;

            ActivateNativeHurtCollider();
            oogly.OverrideEvilEyes(0.2f);
            SafeSetPose(oogly.handPose, "attack");
            tailScrollTimerField?.SetValue(oogly, 0.1f);
            grabbedTrailTimerField?.SetValue(oogly, 0.1f);
            audioWrestleTimerField?.SetValue(oogly, 0.1f);
            headLookAtTargetTimerField?.SetValue(oogly, 0.2f);
            
            try { overrideTurnOffFresnelMethod?.Invoke(oogly, new object[] { 0.1f }); } catch {}
            try { headSpringOverrideMethod?.Invoke(oogly, new object[] { 0.8f, 35f, 0.1f }); } catch {}

            oogly.physicsController.SetDragOverride("omni_wrestle", 4.5f, 0.2f, 1f);

            // Input is mapped the same way as in UpdateNormalFlight.
            Vector3 flatForward = new Vector3(camForward.x, 0f, camForward.z);
            if (flatForward.sqrMagnitude < 0.001f) flatForward = new Vector3(rb.transform.forward.x, 0f, rb.transform.forward.z);
            flatForward.Normalize();
            Vector3 flatRight = new Vector3(camRight.x, 0f, camRight.z);
            flatRight.Normalize();

            Vector3 horizontalInput = (flatForward * moveZ) + (flatRight * moveX);
            if (horizontalInput.sqrMagnitude > 1f) horizontalInput.Normalize();

            Vector3 inputDir = horizontalInput + (Vector3.up * moveY);
            if (inputDir.sqrMagnitude > 1f) inputDir.Normalize();

            // A player target counts as held while it exists and its isDisabled field does not
            // read true.
            if (lockedPlayer != null && !IsPlayerDisabled(lockedPlayer))
            {
                // Renewed every frame so the grabbed player stays tumbling while held.
                MaintainPlayerTumble(lockedPlayer);
                Vector3 targetPos = GetPlayerPosition(lockedPlayer);
                Vector3 dir = (targetPos - rb.position);
                Vector3 flatDir = new Vector3(dir.x, 0f, dir.z);
                if (flatDir.sqrMagnitude > 0.001f)
                {
                    oogly.physicsController.PhysRotateTowards(flatDir.normalized, 100f, 5f, 0.2f);
                }

                // User input takes priority over the pull; with no input, the pull scales with
                // distance: none within 0.5 m, 13*0.5=6.5 at 1.5 m, and the full 13 at 3 m or
                // more.
                if (inputDir.sqrMagnitude > 0.05f)
                {
                    oogly.physicsController.PhysMoveTowards(inputDir, NormalMoveForce * 0.8f, 0.2f);
                }
                else if (dir.magnitude > 0.5f)
                {
                    oogly.physicsController.PhysMoveTowards(dir.normalized, NormalMoveForce * Mathf.Clamp01(dir.magnitude / 3f), 0.2f);
                }

                if (rb.velocity.magnitude > NormalMaxSpeed)
                {
                    rb.velocity = Vector3.ClampMagnitude(rb.velocity, NormalMaxSpeed);
                }

                // Players take 15 damage every 0.6 s, about 7 or 8 bites over the 4.5 s hold.
                if (enemyBiteTickTimer <= 0f)
                {
                    enemyBiteTickTimer = 0.6f;
                    DealDamageToPlayer(lockedPlayer, 15);
                    oogly.OnHitPlayer();
                }
            }
            else if (lockedEnemy != null && lockedEnemy.gameObject.activeInHierarchy)
            {
                Vector3 targetPos = GetEnemyPosition(lockedEnemy);
                Vector3 dir = (targetPos - rb.position);
                Vector3 flatDir = new Vector3(dir.x, 0f, dir.z);
                if (flatDir.sqrMagnitude > 0.001f)
                {
                    oogly.physicsController.PhysRotateTowards(flatDir.normalized, 100f, 5f, 0.2f);
                }

                if (inputDir.sqrMagnitude > 0.05f)
                {
                    oogly.physicsController.PhysMoveTowards(inputDir, NormalMoveForce * 0.8f, 0.2f);
                }
                else if (dir.magnitude > 1.2f)
                {
                    oogly.physicsController.PhysMoveTowards(dir.normalized, NormalMoveForce, 0.2f);
                }

                if (rb.velocity.magnitude > NormalMaxSpeed)
                {
                    rb.velocity = Vector3.ClampMagnitude(rb.velocity, NormalMaxSpeed);
                }

                // Enemies take 25 damage every 0.45 s with a push away along dir; OnHitPlayer is
                // called for these bites as well.
                if (enemyBiteTickTimer <= 0f)
                {
                    enemyBiteTickTimer = 0.45f;
                    DealDamageToEnemy(lockedEnemy, 25, dir.normalized);
                    oogly.OnHitPlayer();
                }
            }
            else
            {
                // Returns at once, so losing the target does not also play the drop sound below.
                StopAttackAndResetToRoam();
                return;
            }

            // The drop sound plays only when the hold ends by timeout.
            if (phaseTimer <= 0f)
            {
                if (oogly.audioDropPlayer != null) oogly.audioDropPlayer.Play(rb.transform);
                StopAttackAndResetToRoam();
            }
        }

        /// <summary>
        /// The single exit from any attack, used by right click, dive timeout, the end of Wrestle
        /// and OnExit; it clears targets, the grab, the hurt collider and poses.
        /// </summary>
        private void StopAttackAndResetToRoam()
        {
            attackPhase = AttackPhase.None;
            phaseTimer = 0f;
            lockedPlayer = null;
            lockedEnemy = null;
            grabbedPlayerField?.SetValue(oogly, null);

            try { setTargetMethod?.Invoke(oogly, new object[] { null }); } catch {}
            hurtColliderTimerField?.SetValue(oogly, 0f);

            // The collider is switched off here because ActivateNativeHurtCollider is only ever
            // switched on, never off.
            if (oogly.hurtCollider != null && oogly.hurtCollider.gameObject.activeSelf)
            {
                oogly.hurtCollider.gameObject.SetActive(false);
            }

            SafeSetPose(oogly.handPose, "idle");
            SyncOoglyState(EnemyOogly.State.Idle);
        }

        /// <summary>
        /// Picks the target nearest the camera's aim within 12 m and a clear line through
        /// environmentMask; a dot above 0.78 means within about 39 degrees.
        /// </summary>
        private void FindBestTarget(Vector3 camForward, out PlayerAvatar bestPlayer, out Enemy bestEnemy)
        {
            bestPlayer = null;
            bestEnemy = null;
            Vector3 oogPos = rb.position;

            float bestPlayerDot = 0.78f;
            PlayerAvatar selfPlayer = null;
            // The local player needs a tighter dot of 0.85, about 32 degrees, and is only used
            // when no other player and no enemy qualifies.
            float selfDot = 0.85f;
            PlayerAvatar[] allPlayers = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
            foreach (var p in allPlayers)
            {
                if (p == null || IsPlayerDisabled(p)) continue;
                Vector3 tPos = GetPlayerPosition(p);
                float dist = Vector3.Distance(oogPos, tPos);
                if (dist > 12.0f) continue;
                if (Physics.Linecast(oogPos, tPos, oogly.environmentMask, QueryTriggerInteraction.Ignore)) continue;

                Vector3 toTarget = (tPos - oogPos).normalized;
                float dot = Vector3.Dot(camForward, toTarget);

                if (IsSelfPlayer(p))
                {
                    if (dot > selfDot)
                    {
                        selfDot = dot;
                        selfPlayer = p;
                    }
                }
                else
                {
                    if (dot > bestPlayerDot)
                    {
                        bestPlayerDot = dot;
                        bestPlayer = p;
                    }
                }
            }

            // Any qualifying non-local player wins, and enemies are not searched.
            if (bestPlayer != null) return;

            float bestEnemyDot = 0.78f;
            Enemy[] allEnemies = UnityEngine.Object.FindObjectsOfType<Enemy>();
            foreach (var enemy in allEnemies)
            {
                // Skips the possessed enemy itself and any inactive enemy.
                if (enemy == null || enemy == enemyBase || !enemy.gameObject.activeInHierarchy) continue;
                Vector3 tPos = GetEnemyPosition(enemy);
                float dist = Vector3.Distance(oogPos, tPos);
                if (dist > 12.0f) continue;
                if (Physics.Linecast(oogPos, tPos, oogly.environmentMask, QueryTriggerInteraction.Ignore)) continue;

                Vector3 toTarget = (tPos - oogPos).normalized;
                float dot = Vector3.Dot(camForward, toTarget);
                if (dot > bestEnemyDot)
                {
                    bestEnemyDot = dot;
                    bestEnemy = enemy;
                }
            }

            // The local player is the last resort, chosen only when nothing else was in range and
            // view.
            if (bestEnemy == null && selfPlayer != null)
            {
                bestPlayer = selfPlayer;
            }
        }

        /// <summary>
        /// Any one of three checks marks the local player: the static instance, the manager's local
        /// player object, or the isLocal field; a failed field read counts as not local.
        /// </summary>
        private bool IsSelfPlayer(PlayerAvatar p)
        {
            if (p == null) return false;
            if (PlayerAvatar.instance != null && p == PlayerAvatar.instance) return true;
            if (OmniPossessionManager.LocalPlayerObject != null && p.gameObject == OmniPossessionManager.LocalPlayerObject) return true;
            if (playerIsLocalField != null)
            {
                try { if ((bool)playerIsLocalField.GetValue(p)) return true; } catch {}
            }
            return false;
        }

        /// <summary>
        /// Returns a unit vector to the locked target when it is still valid, or else the camera
        /// forward passed in.
        /// </summary>
        private Vector3 GetTargetDirection(Vector3 fallbackCamForward)
        {
            Vector3 pos = rb.position;
            if (lockedPlayer != null && !IsPlayerDisabled(lockedPlayer)) return (GetPlayerPosition(lockedPlayer) - pos).normalized;
            if (lockedEnemy != null && lockedEnemy.gameObject.activeInHierarchy) return (GetEnemyPosition(lockedEnemy) - pos).normalized;
            return fallbackCamForward;
        }

        /// <summary>
        /// Reports a hit on the locked target first, by distance under 2.3 m for a player or 2.5 m
        /// for an enemy, and then on anything touching a 2 m sphere 0.8 m ahead along the dive.
        /// </summary>
        private bool CheckDiveImpact(Vector3 diveDir, out PlayerAvatar hitPlayer, out Enemy hitEnemy)
        {
            hitPlayer = null;
            hitEnemy = null;
            Vector3 pos = rb.position;

            if (lockedPlayer != null && !IsPlayerDisabled(lockedPlayer))
            {
                if (Vector3.Distance(pos, GetPlayerPosition(lockedPlayer)) < 2.3f)
                {
                    hitPlayer = lockedPlayer;
                    return true;
                }
            }
            if (lockedEnemy != null && lockedEnemy.gameObject.activeInHierarchy)
            {
                if (Vector3.Distance(pos, GetEnemyPosition(lockedEnemy)) < 2.5f)
                {
                    hitEnemy = lockedEnemy;
                    return true;
                }
            }

            PlayerAvatar localFallback = null;
            // Colliders are checked in the order OverlapSphere returns them, and the first
            // qualifying one wins.
            Collider[] cols = Physics.OverlapSphere(pos + diveDir * 0.8f, 2.0f);
            foreach (var c in cols)
            {
                // Colliders sharing the Oogly's root transform are its own body and are skipped.
                if (c == null || c.transform.root == oogly.transform.root) continue;
                PlayerAvatar p = c.GetComponentInParent<PlayerAvatar>();
                if (p != null && !IsPlayerDisabled(p))
                {
                    // The local player is remembered but not taken, so any other player or enemy
                    // in the sphere is preferred.
                    if (IsSelfPlayer(p))
                    {
                        localFallback = p;
                        continue;
                    }
                    hitPlayer = p;
                    return true;
                }
                Enemy enemy = c.GetComponentInParent<Enemy>();
                if (enemy != null && enemy != enemyBase)
                {
                    hitEnemy = enemy;
                    return true;
                }
            }
            if (localFallback != null)
            {
                hitPlayer = localFallback;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Orbits the camera around the body by mouse input, independent of the attack phase.
        /// </summary>
        public void HandleCamera()
        {
            if (oogly == null || rb == null || OmniPossessionManager.MainCamera == null) return;

            // Both axes are scaled by CameraRadius, 3.5 degrees per unit of mouse axis.
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            // The pitch clamp keeps the view from flipping over the top or bottom.
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -85f, 85f);

            Quaternion rotation = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            Vector3 lookTarget = rb.position;
            if (enemyBase != null && enemyBase.CenterTransform != null) lookTarget = enemyBase.CenterTransform.position;

            // The camera sits CameraRadius behind the look target along the view direction: pitch
            // 0 and yaw 0 put it at target minus (0,0,3.5).
            OmniPossessionManager.MainCamera.transform.position = lookTarget - (rotation * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = rotation;
        }

        /// <summary>
        /// Undoes possession: ends any attack first so targets and the hurt collider are cleared,
        /// then restores the MasterClient flag and switches to Despawn.
        /// </summary>
        public void OnExit()
        {
            if (oogly != null)
            {
                StopAttackAndResetToRoam();
                if (enemyBase != null && masterClientField != null)
                {
                    masterClientField.SetValue(enemyBase, originalMasterClientState);
                }

                // The state fields are set to a fresh start with a zero timer and a 0.001 maximum
                // before Despawn is applied.
                findCeilingAttemptsField?.SetValue(oogly, 0);
                stateStartField?.SetValue(oogly, true);
                stateTimerField?.SetValue(oogly, 0f);
                stateTimerMaxField?.SetValue(oogly, 0.001f);

                SyncOoglyState(EnemyOogly.State.Despawn);
            }
        }

        // --- Helper Methods ---

        private void ActivateNativeHurtCollider()
        {
            // Writes 0.2 into the hurt collider timer and turns the collider object on if it is
            // off; callers repeat this each frame while attacking.
            hurtColliderTimerField?.SetValue(oogly, 0.2f);
            if (oogly.hurtCollider != null && !oogly.hurtCollider.gameObject.activeSelf)
            {
                oogly.hurtCollider.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Calls the player's health Hurt method by reflection, filling each argument by type: the
        /// first int is the damage and later ints are -1, floats get the damage, bools true,
        /// Vector3 the Oogly position, and anything else its default or null.
        /// </summary>
        private void DealDamageToPlayer(PlayerAvatar player, int damage)
        {
            if (player == null) return;
            try
            {
                object health = playerHealthField != null ? playerHealthField.GetValue(player) : null;
                if (health == null) return;

                MethodInfo hurtMethod = health.GetType().GetMethod("Hurt", flags);
                if (hurtMethod != null)
                {
                    ParameterInfo[] ps = hurtMethod.GetParameters();
                    object[] args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        Type pType = ps[i].ParameterType;
                        // Example: a Hurt(int, bool, int) signature receives {15, true, -1}.
                        if (pType == typeof(int)) args[i] = (i == 0) ? damage : -1;
                        else if (pType == typeof(float)) args[i] = (float)damage;
                        else if (pType == typeof(bool)) args[i] = true;
                        else if (pType == typeof(Vector3)) args[i] = (rb != null) ? rb.position : Vector3.zero;
                        else args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                    }
                    // Any exception, from a mismatched signature or from Hurt itself, is
                    // swallowed, so that bite does nothing.
                    hurtMethod.Invoke(health, args);
                }
            }
            catch {}
        }

        /// <summary>
        /// Calls TumbleRequest(true, false) on the player's tumble object once, when the grab
        /// starts.
        /// </summary>
        private void TriggerPlayerTumble(PlayerAvatar player)
        {
            if (player == null || tumbleField == null) return;
            try
            {
                object tumble = tumbleField.GetValue(player);
                if (tumble == null) return;
                if (tumbleReqMethod == null) tumbleReqMethod = tumble.GetType().GetMethod("TumbleRequest", flags);
                tumbleReqMethod?.Invoke(tumble, new object[] { true, false });
            }
            catch {}
        }

        /// <summary>
        /// Run every held frame: passes 1.5 to TumbleOverrideTime and 0.1 to FallDamageResetSet on
        /// the player.
        /// </summary>
        private void MaintainPlayerTumble(PlayerAvatar player)
        {
            if (player == null || tumbleField == null) return;
            try
            {
                object tumble = tumbleField.GetValue(player);
                if (tumble != null)
                {
                    if (tumbleOverrideTimeMethod == null) tumbleOverrideTimeMethod = tumble.GetType().GetMethod("TumbleOverrideTime", flags);
                    tumbleOverrideTimeMethod?.Invoke(tumble, new object[] { 1.5f });
                }
                fallDamageResetMethod?.Invoke(player, new object[] { 0.1f });
            }
            catch {}
        }

        /// <summary>
        /// Hurts an enemy through its Health field, or a child EnemyHealth when that field is not
        /// found, then knocks back its first child rigidbody if it is not kinematic.
        /// </summary>
        private void DealDamageToEnemy(Enemy targetEnemy, int damage, Vector3 hurtDir)
        {
            if (targetEnemy == null) return;
            try
            {
                FieldInfo healthField = typeof(Enemy).GetField("Health", flags);
                object health = healthField != null ? healthField.GetValue(targetEnemy) : targetEnemy.GetComponentInChildren<EnemyHealth>();
                if (health != null)
                {
                    MethodInfo hurt = health.GetType().GetMethod("Hurt", flags);
                    hurt?.Invoke(health, new object[] { damage, hurtDir });
                }

                Rigidbody erb = targetEnemy.GetComponentInChildren<Rigidbody>();
                if (erb != null && !erb.isKinematic)
                {
                    // Impulse is 2.5 along hurtDir plus 1 upward: a hurtDir of (1,0,0) gives
                    // (2.5,1,0).
                    erb.AddForce((hurtDir * 2.5f) + (Vector3.up * 1.0f), ForceMode.Impulse);
                }
            }
            catch {}
        }

        /// <summary>
        /// Looks up EnemyParent and SpawnedTimerPause by reflection on every call and passes 1
        /// second; failures are swallowed.
        /// </summary>
        private void PauseDespawnTimer()
        {
            if (enemyBase == null) return;
            try
            {
                FieldInfo spawnedParentField = typeof(Enemy).GetField("EnemyParent", flags);
                object parent = spawnedParentField?.GetValue(enemyBase);
                if (parent != null)
                {
                    MethodInfo pauseMethod = parent.GetType().GetMethod("SpawnedTimerPause", flags);
                    pauseMethod?.Invoke(parent, new object[] { 1f });
                }
            }
            catch {}
        }

        /// <summary>
        /// Raises IsModSendingRPC around StateSet and the direct currentState write, and lowers it
        /// afterward even when either throws, since the catch swallows the error.
        /// </summary>
        private void SyncOoglyState(EnemyOogly.State newState)
        {
            if (oogly == null) return;
            OmniPossessionManager.IsModSendingRPC = true;
            try
            {
                oogly.StateSet(newState);
                oogly.currentState = newState;
            }
            catch {}
            OmniPossessionManager.IsModSendingRPC = false;
        }

        /// <summary>
        /// A null player counts as disabled; a missing isDisabled field or a failed read counts as
        /// enabled.
        /// </summary>
        private bool IsPlayerDisabled(PlayerAvatar p) 
        {
            if (p == null) return true;
            if (playerDisabledField != null)
            {
                try { return (bool)playerDisabledField.GetValue(p); } catch {}
            }
            return false;
        }

        /// <summary>
        /// Aims at the player's vision transform when present, or else 0.8 above its root; the
        /// player must not be null.
        /// </summary>
        private Vector3 GetPlayerPosition(PlayerAvatar p)
        {
            if (p.PlayerVisionTarget != null && p.PlayerVisionTarget.VisionTransform != null)
            {
                return p.PlayerVisionTarget.VisionTransform.position;
            }
            return p.transform.position + Vector3.up * 0.8f;
        }

        /// <summary>
        /// Prefers the enemy's CenterTransform, then its first child rigidbody, then its root
        /// transform.
        /// </summary>
        private Vector3 GetEnemyPosition(Enemy e)
        {
            if (e.CenterTransform != null) return e.CenterTransform.position;
            Rigidbody erb = e.GetComponentInChildren<Rigidbody>();
            if (erb != null) return erb.position;
            return e.transform.position;
        }

        /// <summary>
        /// Calls SetPoseByName with just the name for a one-parameter method, or the name plus the
        /// parameter's default or 0.2f for a two-parameter one; other arities and a null animator
        /// do nothing.
        /// </summary>
        private void SafeSetPose(object poseAnimator, string poseName)
        {
            if (poseAnimator == null) return;
            try
            {
                MethodInfo setPose = poseAnimator.GetType().GetMethod("SetPoseByName", flags);
                if (setPose != null)
                {
                    ParameterInfo[] ps = setPose.GetParameters();
                    if (ps.Length == 1) setPose.Invoke(poseAnimator, new object[] { poseName });
                    else if (ps.Length == 2)
                    {
                        object blend = ps[1].HasDefaultValue ? ps[1].DefaultValue : 0.2f;
                        setPose.Invoke(poseAnimator, new object[] { poseName, blend });
                    }
                }
            }
            catch {}
        }
    }
}
