/*
 * Lets the local player drive one duck enemy while it is possessed. OnEnter sets the enemy's
 * MasterClient flag, freezes its spawn timer, finds its rigidbody, nav and jump helpers by
 * reflection, and turns gravity and the health bar off. OnExit restores those values and puts the
 * unit back on the navmesh. Between the two, HandleInputAndMovement reads keys and mouse each
 * frame, runs a four-stage attack state machine and moves the body by placing the duck's transform
 * as a target the enemy rigidbody is told to follow. HandleCamera orbits the camera and steers the
 * duck's rotation. Game members are reached through cached reflection and are skipped when absent.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace RepoOmniPossession
{
    /// <summary>
    /// Holds per-possession state, so OnEnter must run before the per-frame methods and OnExit
    /// afterwards; all of them return early while duck is null.
    /// </summary>
    public class DuckController : IPossessedController
    {
        // References
        private EnemyDuck duck;
        /// <summary>
        /// Resolved from the possessed object, or from duck.enemy when the object has no Enemy
        /// component.
        /// </summary>
        private Enemy enemyBase;
        private Rigidbody physRb;
        private UnityEngine.AI.NavMeshAgent unityNavAgent;

        /// <summary>
        /// The three game helpers are kept as plain Component because they are found by member name
        /// or by type name ("EnemyRigidbody", "EnemyNavMeshAgent", "EnemyJump") rather than by
        /// static type.
        /// </summary>
        private Component enemyRbComp = null;
        private Component enemyNavComp = null;
        private Component enemyJumpComp = null;

        // Native State Maps
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();

        // Reflection Caches
        private FieldInfo cachedStateField = null;
        private FieldInfo cachedImpulseField = null;
        private FieldInfo cachedTimerField = null;
        private FieldInfo cachedRotationTargetField = null;
        private FieldInfo cachedPlayerTargetField = null;
        /// <summary>
        /// Read and overwritten with true in OnEnter; the saved value is written back in OnExit.
        /// </summary>
        private FieldInfo masterClientField = null;

        /// <summary>
        /// The rigidbody helper's gravity flag may be a property or a field, so both lookups are
        /// kept and SetDuckFlightGravity writes through whichever is non-null.
        /// </summary>
        private PropertyInfo gravityProp = null;
        private FieldInfo gravityField = null;

        /// <summary>
        /// Resolved in CacheDuckSubComponents and left null when not found; each call site checks
        /// for null and swallows exceptions from Invoke.
        /// </summary>
        private MethodInfo m_rbOverrideFollowPosition = null;
        private MethodInfo m_rbOverrideFollowRotation = null;
        private MethodInfo m_rbStuckReset = null;
        private MethodInfo m_rbGrabRelease = null;
        private MethodInfo m_navDisable = null;
        private MethodInfo m_navEnable = null;
        private MethodInfo m_navWarp = null;
        private MethodInfo m_jumpStuckTrigger = null;
        /// <summary>
        /// Called with either two or three arguments, chosen by its parameter count in
        /// EvaluateSpringQuaternion.
        /// </summary>
        private MethodInfo m_springQuaternionGet = null;

        // Attack charge state machine
        private int attackStage = 0; // 0=Idle, 1=Puff, 2=Full Transform (Flying), 3=Transform Dash
        /// <summary>
        /// Counts down the remaining time of stage 1 (0.45 s) and stage 2 (1.25 s) while the left
        /// button is held.
        /// </summary>
        private float attackStageTimer = 0f;
        /// <summary>
        /// Set to 0.6 s when an attack is released; until it reaches zero, ground movement does not
        /// switch the state to Roam or Idle, so DeTransform is not replaced on the next frame.
        /// </summary>
        private float deTransformHoldTimer = 0f;

        /// <summary>
        /// Used both as the orbit distance in HandleCamera and as the multiplier on raw mouse axes
        /// for yaw and pitch.
        /// </summary>
        private const float CameraRadius = 3.5f;
        private const float GroundWalkSpeed = 4.2f;
        /// <summary>
        /// Follow speeds passed to the rigidbody helper and used as the dash velocity in stage 3;
        /// sprint swaps 7.5 for 11.5.
        /// </summary>
        private const float FlyAttackSpeed = 7.5f;
        private const float FlySprintSpeed = 11.5f;

        /// <summary>
        /// Saved so OnExit can restore the MasterClient flag exactly as OnEnter found it.
        /// </summary>
        private bool originalMasterClientState;
        // The unit's spawn timer as OnEnter found it, put back by OnExit.
        private object spawnedTimerParent;
        private PropertyInfo spawnedTimerProperty;
        private float originalSpawnedTimer;

        /// <summary>
        /// The order matters: reflection caches and the state map are built first, then the
        /// sub-components. SetDuckFlightGravity and the position snap both depend on enemyRbComp
        /// and physRb, which CacheDuckSubComponents fills.
        /// </summary>
        public void OnEnter(GameObject enemyObject)
        {
            duck = enemyObject.GetComponent<EnemyDuck>();
            enemyBase = enemyObject.GetComponent<Enemy>();
            if (enemyBase == null && duck != null)
            {
                enemyBase = duck.enemy;
            }

            // Clears any attack progress left from an earlier possession handled by this same
            // controller.
            attackStage = 0;
            attackStageTimer = 0f;
            deTransformHoldTimer = 0f;

            // Cache reflection on the EnemyDuck fields
            BindingFlags allFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var t = typeof(EnemyDuck);
            // Each lookup yields null when the duck type lacks the member; later writers use ?. or
            // null checks, so missing fields simply do nothing.
            cachedStateField = t.GetField("currentState", allFlags);
            cachedImpulseField = t.GetField("stateImpulse", allFlags);
            cachedTimerField = t.GetField("stateTimer", allFlags);
            cachedRotationTargetField = t.GetField("rotationTarget", allFlags);
            cachedPlayerTargetField = t.GetField("playerTarget", allFlags);

            m_springQuaternionGet = typeof(SemiFunc).GetMethod("SpringQuaternionGet", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

            // Map the actual game's Duck state machine dynamically
            if (cachedStateField != null)
            {
                // Builds a lower-cased name-to-value map of the duck's state enum, so
                // SetDuckState("ChaseTowards") finds a member named ChaseTowards under the key
                // "chasetowards". Names missing from the enum are ignored by SetDuckState.
                Type stateType = cachedStateField.FieldType;
                // Clearing first drops values mapped during an earlier OnEnter.
                nativeStates.Clear();
                foreach (var name in Enum.GetNames(stateType))
                {
                    nativeStates[name.ToLower()] = Enum.Parse(stateType, name);
                }
            }

            if (enemyBase != null)
            {
                masterClientField = typeof(Enemy).GetField("MasterClient", allFlags);
                if (masterClientField != null)
                {
                    // The cast assumes a bool field; the original is kept before forcing true for
                    // the possession.
                    originalMasterClientState = (bool)masterClientField.GetValue(enemyBase);
                    masterClientField.SetValue(enemyBase, true);
                }

                // Keep roaming Duck unit in the level!
                FieldInfo enemyParentField = typeof(Enemy).GetField("EnemyParent", allFlags);
                if (enemyParentField != null)
                {
                    var parent = enemyParentField.GetValue(enemyBase);
                    if (parent != null)
                    {
                        PropertyInfo spawnedTimerProp = parent.GetType().GetProperty("SpawnedTimer", BindingFlags.Public | BindingFlags.Instance);
                        if (spawnedTimerProp != null)
                        {
                            spawnedTimerParent = parent;
                            spawnedTimerProperty = spawnedTimerProp;
                            originalSpawnedTimer = (float)spawnedTimerProp.GetValue(parent);
                            // Stores the current timer, then sets it to positive infinity for the
                            // possession; OnExit writes the stored value back, only if this
                            // property was found.
                            spawnedTimerProp.SetValue(parent, float.PositiveInfinity);
                        }
                    }
                }
            }

            // Must run before the gravity and position steps below, which read the fields it sets.
            CacheDuckSubComponents(enemyObject);

            if (physRb != null)
            {
                // Velocity is only written in HandleInputAndMovement when the body is not
                // kinematic, so it is cleared here.
                physRb.isKinematic = false;
            }

            SetDuckFlightGravity(false);

            if (duck != null && enemyRbComp != null)
            {
                // Moves the follow target onto the body so the first follow call does not pull the
                // body toward a stale target.
                duck.transform.position = enemyRbComp.transform.position;
            }

            // Safely remove the native enemy health bar.
            SafeToggleHealthBar(false);
        }

        /// <summary>
        /// Looks up sub-components in two passes: named members on Enemy first, then a type-name
        /// scan under the unit root for any still missing. It then derives the Rigidbody, the
        /// gravity member and the helper methods from what it found. The four references are nulled
        /// first so nothing from a previous enemy survives.
        /// </summary>
        private void CacheDuckSubComponents(GameObject enemyObject)
        {
            BindingFlags allFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            enemyRbComp = null;
            enemyNavComp = null;
            enemyJumpComp = null;
            physRb = null;

            // First, try to read the sub-components directly from the Enemy class fields or properties
            if (enemyBase != null)
            {
                var type = typeof(Enemy);
                // Tries a field, then a property, of the same name; "as Component" turns any
                // non-Component value into null.
                enemyRbComp = (type.GetField("Rigidbody", allFlags)?.GetValue(enemyBase) ?? type.GetProperty("Rigidbody", allFlags)?.GetValue(enemyBase, null)) as Component;
                enemyNavComp = (type.GetField("NavMeshAgent", allFlags)?.GetValue(enemyBase) ?? type.GetProperty("NavMeshAgent", allFlags)?.GetValue(enemyBase, null)) as Component;
                enemyJumpComp = (type.GetField("Jump", allFlags)?.GetValue(enemyBase) ?? type.GetProperty("Jump", allFlags)?.GetValue(enemyBase, null)) as Component;
            }

            // Fallback for missing or inactive sub-components:
            var duckUnit = GetDuckUnitRoot();
            // The child scan includes inactive objects and runs only when at least one helper is
            // still null; the first match of each type name wins and set references are kept.
            if (duckUnit != null && (enemyRbComp == null || enemyNavComp == null || enemyJumpComp == null))
            {
                foreach (var comp in duckUnit.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null) continue;
                    string typeName = comp.GetType().Name;
                    if (typeName == "EnemyRigidbody" && enemyRbComp == null) enemyRbComp = comp;
                    else if (typeName == "EnemyNavMeshAgent" && enemyNavComp == null) enemyNavComp = comp;
                    else if (typeName == "EnemyJump" && enemyJumpComp == null) enemyJumpComp = comp;
                }
            }

            // Physics and NavMeshAgent native wrappers
            unityNavAgent = enemyObject.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // Falls back to a NavMeshAgent on the nav helper's own GameObject.
            if (unityNavAgent == null && enemyNavComp != null)
            {
                unityNavAgent = enemyNavComp.GetComponent<UnityEngine.AI.NavMeshAgent>();
            }

            if (enemyRbComp != null)
            {
                Type rbType = enemyRbComp.GetType();
                FieldInfo rbField = rbType.GetField("rb", allFlags);
                // Prefers the helper's inner "rb" field, then a Rigidbody on the helper's object;
                // the line after this block tries any Rigidbody under the possessed object as a
                // last resort.
                if (rbField != null) physRb = rbField.GetValue(enemyRbComp) as Rigidbody;
                if (physRb == null) physRb = enemyRbComp.GetComponent<Rigidbody>();

                gravityProp = rbType.GetProperty("gravity", allFlags);
                gravityField = rbType.GetField("gravity", allFlags);

                m_rbOverrideFollowPosition = rbType.GetMethod("OverrideFollowPosition", allFlags);
                m_rbOverrideFollowRotation = rbType.GetMethod("OverrideFollowRotation", allFlags);
                m_rbStuckReset = rbType.GetMethod("StuckReset", allFlags);
                m_rbGrabRelease = rbType.GetMethod("GrabRelease", allFlags);
            }

            if (physRb == null)
            {
                physRb = enemyObject.GetComponentInChildren<Rigidbody>();
            }

            if (enemyNavComp != null)
            {
                Type navType = enemyNavComp.GetType();
                m_navDisable = navType.GetMethod("Disable", allFlags);
                m_navEnable = navType.GetMethod("Enable", allFlags);
                // Prefers a public Warp(Vector3) overload, then any Warp found by name; OnExit
                // checks the parameter count before invoking it.
                m_navWarp = navType.GetMethod("Warp", new Type[] { typeof(Vector3) }) ?? navType.GetMethod("Warp", allFlags);
            }

            if (enemyJumpComp != null)
            {
                m_jumpStuckTrigger = enemyJumpComp.GetType().GetMethod("StuckTrigger", allFlags);
            }
        }

        /// <summary>
        /// Runs each frame: updates springs, keeps navigation off, ages the hold timer, reads
        /// input, advances the attack machine, then moves the follow target according to the
        /// current stage.
        /// </summary>
        public void HandleInputAndMovement()
        {
            if (duck == null) return;

            UpdateDuckVisualSprings();

            // Force off NavMesh local calculations
            if (unityNavAgent != null && unityNavAgent.enabled)
            {
                // Both the engine's NavMeshAgent and the game's wrapper are switched off each
                // frame, the wrapper through Disable(0.2f), so path-following does not fight the
                // player's steering.
                unityNavAgent.enabled = false;
            }

            if (enemyNavComp != null && m_navDisable != null)
            {
                try { m_navDisable.Invoke(enemyNavComp, new object[] { 0.2f }); } catch { }
            }

            if (enemyRbComp != null && m_rbStuckReset != null)
            {
                // StuckReset is invoked each frame so the helper's stuck handling does not act on
                // the player-driven movement.
                try { m_rbStuckReset.Invoke(enemyRbComp, null); } catch { }
            }

            if (deTransformHoldTimer > 0f)
            {
                deTransformHoldTimer -= Time.deltaTime;
            }

            // 1. Raw inputs
            float forwardInput = 0f;
            float rightInput = 0f;
            float vertInput = 0f;

            // Opposing keys cancel: holding W and S gives forwardInput 0.
            if (UnityEngine.Input.GetKey(KeyCode.W)) forwardInput += 1f;
            if (UnityEngine.Input.GetKey(KeyCode.S)) forwardInput -= 1f;
            if (UnityEngine.Input.GetKey(KeyCode.A)) rightInput -= 1f;
            if (UnityEngine.Input.GetKey(KeyCode.D)) rightInput += 1f;

            // Space raises and Ctrl or C lowers only in the dash stage; on the ground Space
            // instead triggers a jump below.
            if (UnityEngine.Input.GetKey(KeyCode.Space)) vertInput += 1f;
            if (UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.C)) vertInput -= 1f;

            bool sprint = UnityEngine.Input.GetKey(KeyCode.LeftShift);

            // 2. Camera directions
            Vector3 camForward3D = Vector3.forward;
            Vector3 camRight3D = Vector3.right;
            if (OmniPossessionManager.MainCamera != null)
            {
                camForward3D = OmniPossessionManager.MainCamera.transform.forward;
                camRight3D = OmniPossessionManager.MainCamera.transform.right;
            }

            // 3. Idle Bark (R)
            if (UnityEngine.Input.GetKeyDown(KeyCode.R) && attackStage == 0)
            {
                duck.IdleBreakerSet();
            }

            // --- Attack & Cancel State Machine ---
            if (UnityEngine.Input.GetMouseButton(0))
            {
                if (attackStage == 0)
                {
                    AssignBestPlayerTarget(camForward3D);
                    if (enemyRbComp != null && m_rbGrabRelease != null)
                    {
                        try { m_rbGrabRelease.Invoke(enemyRbComp, null); } catch { }
                    }
                    attackStage = 1;
                    attackStageTimer = 0.45f;
                    deTransformHoldTimer = 0f;
                    SetDuckState("AttackStart");
                }
                else if (attackStage == 1)
                {
                    attackStageTimer -= Time.deltaTime;
                    if (attackStageTimer <= 0f)
                    {
                        attackStage = 2;
                        attackStageTimer = 1.25f; // Charge range
                        SetDuckState("Transform");
                    }
                }
                else if (attackStage == 2)
                {
                    attackStageTimer -= Time.deltaTime;
                    if (attackStageTimer <= 0f)
                    {
                        attackStage = 3;
                        SetDuckState("ChaseTowards");
                    }
                }
            }
            else
            {
                // Runs on release after any stage above 0, or on a right-click press while the
                // left button is up; it resets to stage 0, starts the 0.6 s hold and sends
                // DeTransform.
                if (attackStage > 0 || UnityEngine.Input.GetMouseButtonDown(1))
                {
                    attackStage = 0;
                    attackStageTimer = 0f;
                    deTransformHoldTimer = 0.6f;
                    SetDuckFlightGravity(false);
                    SetDuckState("DeTransform");
                }
            }

            // The body position comes from the rigidbody helper because the duck transform itself
            // is moved every frame as a follow target.
            Vector3 enemyCenterPos = enemyRbComp != null ? enemyRbComp.transform.position : duck.transform.position;

            if (attackStage == 2)
            {
                SetDuckFlightGravity(true);
                UpdateFollowOffset(true);

                // Flattens the camera forward; looking almost straight down leaves a near-zero
                // vector, so the duck's own forward is used instead.
                Vector3 charging = new Vector3(camForward3D.x, 0f, camForward3D.z).normalized;
                if (charging.sqrMagnitude < 0.01f) charging = duck.transform.forward;

                // With the camera facing +Z, charging is (0,0,1), puffDir is (0,1.1,1.2) and the
                // target sits at (0,0.242,0.264) from the body center.
                Vector3 puffDir = Vector3.up * 1.1f + charging * 1.2f;
                duck.transform.position = enemyCenterPos + puffDir * 0.22f;

                InvokeRbFollowPosition(0.1f, 3.0f);
                InvokeRbFollowRotation(0.1f, 6.0f);

                if (physRb != null && !physRb.isKinematic)
                {
                    // Velocity is steered toward puffDir (length about 1.63) at up to 18 units per
                    // second each second, giving a slow lift forward.
                    physRb.linearVelocity = Vector3.MoveTowards(physRb.linearVelocity, puffDir, 18.0f * Time.deltaTime);
                }
            }
            else if (attackStage == 3)
            {
                SetDuckFlightGravity(true);
                UpdateFollowOffset(true);
                // Called each frame, but SetDuckState returns early when the state already
                // matches, so no repeated RPCs are sent.
                SetDuckState("ChaseTowards");

                Vector3 attackDir;
                bool hasDirectionInput = Mathf.Abs(rightInput) > 0.01f || Mathf.Abs(forwardInput) > 0.01f || Mathf.Abs(vertInput) > 0.01f;

                if (hasDirectionInput)
                {
                    // W alone, or no key, flies along the full camera forward including pitch; any
                    // other mix is combined. For example S alone gives -camForward, and W with
                    // Space gives camForward plus up, normalized.
                    Vector3 targetDir = forwardInput >= 0f && Mathf.Abs(rightInput) < 0.01f && Mathf.Abs(vertInput) < 0.01f
                        ? camForward3D
                        : camForward3D * forwardInput + camRight3D * rightInput + Vector3.up * vertInput;

                    attackDir = targetDir.sqrMagnitude > 0.01f ? targetDir.normalized : camForward3D;
                }
                else
                {
                    attackDir = camForward3D;
                }

                float attackSpeed = sprint ? FlySprintSpeed : FlyAttackSpeed;
                // The target is placed 1.2 units ahead in the dash direction, and the follow speed
                // matches the dash speed.
                Vector3 targetPos = enemyCenterPos + attackDir * 1.2f;
                duck.transform.position = targetPos;

                InvokeRbFollowPosition(0.1f, attackSpeed);
                InvokeRbFollowRotation(0.1f, 8.0f);

                if (physRb != null && !physRb.isKinematic)
                {
                    Vector3 velocity = attackDir * attackSpeed;
                    // The dash velocity is reached quickly: at 40 units per second per second it
                    // goes from rest to 7.5 in about 0.19 s.
                    physRb.linearVelocity = Vector3.MoveTowards(physRb.linearVelocity, velocity, 40.0f * Time.deltaTime);
                }
            }
            else
            {
                // Stages 0 and 1 keep gravity on and lower the visual offset back toward zero.
                SetDuckFlightGravity(false);
                UpdateFollowOffset(false);

                if (attackStage == 1)
                {
                    // During the puff-up stage the target stays on the body, so the duck does not
                    // walk.
                    duck.transform.position = enemyCenterPos;
                }
                else
                {
                    Vector3 horizForward = new Vector3(camForward3D.x, 0f, camForward3D.z).normalized;
                    Vector3 horizRight = new Vector3(camRight3D.x, 0f, camRight3D.z).normalized;
                    // Normalizing keeps diagonals at the same speed; with no keys the sum is zero
                    // and stays zero.
                    Vector3 input3D = (horizForward * forwardInput + horizRight * rightInput).normalized;

                    // Sprinting walks at 4.2 × 1.4 = 5.88.
                    float walkSpeed = sprint ? GroundWalkSpeed * 1.4f : GroundWalkSpeed;

                    if (input3D.sqrMagnitude > 0.01f)
                    {
                        Vector3 targetPos = enemyCenterPos + input3D * 0.65f;
                        RaycastHit groundHit;
                        // Casts 2.5 units down from 1 unit above the target, so ground from 1 unit
                        // above to 1.5 units below the step is found; otherwise the current height
                        // is kept.
                        if (Physics.Raycast(targetPos + Vector3.up * 1.0f, Vector3.down, out groundHit, 2.5f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        {
                            targetPos.y = groundHit.point.y;
                        }
                        else
                        {
                            targetPos.y = enemyCenterPos.y;
                        }
                        duck.transform.position = targetPos;
                        InvokeRbFollowPosition(0.15f, walkSpeed);

                        if (deTransformHoldTimer <= 0f)
                        {
                            SetDuckState("Roam");
                        }
                    }
                    else
                    {
                        duck.transform.position = enemyCenterPos;
                        if (deTransformHoldTimer <= 0f)
                        {
                            SetDuckState("Idle");
                        }
                    }

                    // Jump
                    if (UnityEngine.Input.GetKeyDown(KeyCode.Space))
                    {
                        // Jumps along the movement direction, or along the flat camera forward
                        // when standing still.
                        TriggerOriginalJump(input3D.sqrMagnitude > 0.01f ? input3D : horizForward);
                    }
                }
            }
        }

        /// <summary>
        /// Mouse axes are scaled by 3.5 into yaw and pitch, and pitch is clamped to -75..85
        /// degrees. The body turns with full pitch only in stages 2 and 3, and yaw only otherwise.
        /// The camera sits 3.5 units behind the orbit target: with yaw 0, pitch 0 and the target at
        /// (0,1,0), it lands at (0,1,-3.5).
        /// </summary>
        public void HandleCamera()
        {
            if (duck == null || OmniPossessionManager.MainCamera == null) return;

            OmniPossessionManager.CameraYaw += UnityEngine.Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= UnityEngine.Input.GetAxis("Mouse Y") * CameraRadius;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -75f, 85f);

            Quaternion targetRot = (attackStage == 2 || attackStage == 3)
                ? Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f)
                : Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);

            // The target rotation is written to the duck's rotationTarget field and also applied
            // directly through its rotation spring.
            cachedRotationTargetField?.SetValue(duck, targetRot);
            duck.transform.rotation = EvaluateSpringQuaternion(duck.rotationSpring, targetRot);

            // The orbit point prefers the enemy's center transform, then half a unit above the
            // rigidbody helper, then half a unit above the duck.
            Vector3 orbitTarget = (enemyBase != null && enemyBase.CenterTransform != null)
                ? enemyBase.CenterTransform.position
                : (enemyRbComp != null ? enemyRbComp.transform.position + Vector3.up * 0.5f : duck.transform.position + Vector3.up * 0.5f);

            Quaternion cameraRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            OmniPossessionManager.MainCamera.transform.position = orbitTarget - cameraRot * Vector3.forward * CameraRadius;
            OmniPossessionManager.MainCamera.transform.rotation = cameraRot;
        }

        /// <summary>
        /// Undoes OnEnter: clears the attack state, turns gravity back on, zeroes the visual offset
        /// and restores the flag and timer. It then snaps the duck to the navmesh and restarts
        /// navigation before sending Idle and showing the health bar. Nothing is restored when duck
        /// is null.
        /// </summary>
        public void OnExit()
        {
            if (duck == null) return;

            attackStage = 0;
            attackStageTimer = 0f;
            deTransformHoldTimer = 0f;

            SetDuckFlightGravity(false);

            if (duck.followOffsetTransform != null)
            {
                duck.followOffsetTransform.localPosition = Vector3.zero;
            }

            if (enemyBase != null && masterClientField != null)
            {
                masterClientField.SetValue(enemyBase, originalMasterClientState);
            }
            spawnedTimerProperty?.SetValue(spawnedTimerParent, originalSpawnedTimer);

            if (enemyRbComp != null)
            {
                Vector3 finalPos = enemyRbComp.transform.position;
                UnityEngine.AI.NavMeshHit hit;
                // Searches within 5 units for a navmesh point; when none is found the raw body
                // position is used.
                if (UnityEngine.AI.NavMesh.SamplePosition(finalPos, out hit, 5.0f, UnityEngine.AI.NavMesh.AllAreas))
                {
                    duck.transform.position = hit.position;
                }
                else
                {
                    duck.transform.position = finalPos;
                }
            }

            if (unityNavAgent != null)
            {
                unityNavAgent.enabled = true;
            }

            if (enemyNavComp != null)
            {
                try { m_navEnable?.Invoke(enemyNavComp, null); } catch { }
                try
                {
                    if (m_navWarp != null)
                    {
                        var navWarpParams = m_navWarp.GetParameters();
                        // Warp is invoked with one argument, or with two where the second is true;
                        // other signatures are skipped.
                        if (navWarpParams.Length == 1) m_navWarp.Invoke(enemyNavComp, new object[] { duck.transform.position });
                        else if (navWarpParams.Length == 2) m_navWarp.Invoke(enemyNavComp, new object[] { duck.transform.position, true });
                    }
                }
                catch { }
            }

            SetDuckState("Idle");
            SafeToggleHealthBar(true);
        }

        /// <summary>
        /// Sets the game helper's gravity flag and Rigidbody.useGravity together. It also clears
        /// isKinematic on every call so later velocity writes still apply.
        /// </summary>
        private void SetDuckFlightGravity(bool isFlying)
        {
            if (enemyRbComp != null)
            {
                bool gravityOn = !isFlying;
                try { gravityProp?.SetValue(enemyRbComp, gravityOn, null); } catch { }
                try { gravityField?.SetValue(enemyRbComp, gravityOn); } catch { }
            }

            if (physRb != null)
            {
                if (physRb.isKinematic) physRb.isKinematic = false;
                physRb.useGravity = !isFlying;
            }
        }

        /// <summary>
        /// Passes time and speed unchanged to the helper's OverrideFollowPosition; the rotation
        /// variant below works the same way.
        /// </summary>
        private void InvokeRbFollowPosition(float time, float speed)
        {
            if (enemyRbComp == null || m_rbOverrideFollowPosition == null) return;
            try { m_rbOverrideFollowPosition.Invoke(enemyRbComp, new object[] { time, speed }); } catch { }
        }

        private void InvokeRbFollowRotation(float time, float speed)
        {
            if (enemyRbComp == null || m_rbOverrideFollowRotation == null) return;
            try { m_rbOverrideFollowRotation.Invoke(enemyRbComp, new object[] { time, speed }); } catch { }
        }

        /// <summary>
        /// Returns targetRot unchanged when the spring or method is missing, the call throws or the
        /// result is not a Quaternion, so the rotation then snaps with no smoothing.
        /// </summary>
        private Quaternion EvaluateSpringQuaternion(SpringQuaternion spring, Quaternion targetRot)
        {
            if (spring != null && m_springQuaternionGet != null)
            {
                try
                {
                    var parameters = m_springQuaternionGet.GetParameters();
                    object res = parameters.Length == 2
                        ? m_springQuaternionGet.Invoke(null, new object[] { spring, targetRot })
                        : m_springQuaternionGet.Invoke(null, new object[] { spring, targetRot, Time.deltaTime });

                    if (res is Quaternion q) return q;
                }
                catch { }
            }
            return targetRot;
        }

        /// <summary>
        /// Eases the visual offset toward 0.25 up while flying and back to zero on the ground. At
        /// 60 fps the flying factor is about 0.083 per frame; Vector3.Lerp clamps the factor at 1
        /// on long frames.
        /// </summary>
        private void UpdateFollowOffset(bool isFlying)
        {
            if (duck.followOffsetTransform == null) return;
            Vector3 targetOffset = isFlying ? Vector3.up * 0.25f : Vector3.zero;
            float lerpSpeed = isFlying ? 5.0f : 10.0f;
            duck.followOffsetTransform.localPosition = Vector3.Lerp(duck.followOffsetTransform.localPosition, targetOffset, lerpSpeed * Time.deltaTime);
        }

        /// <summary>
        /// Eases the body and head rotations toward their target transforms each frame through the
        /// same spring evaluation.
        /// </summary>
        private void UpdateDuckVisualSprings()
        {
            if (duck.bodyTransform != null && duck.bodyTargetTransform != null)
            {
                duck.bodyTransform.rotation = EvaluateSpringQuaternion(duck.bodySpring, duck.bodyTargetTransform.rotation);
            }
            if (duck.headLookAtSource != null && duck.headLookAtTarget != null)
            {
                duck.headLookAtSource.rotation = EvaluateSpringQuaternion(duck.headLookAtSpring, duck.headLookAtTarget.rotation);
            }
        }

        /// <summary>
        /// Chooses the other player whose direction is nearest the aim and whose dot product is
        /// above 0.5 (within 60 degrees). A player straight ahead (dot 1) beats one 45 degrees off
        /// (about 0.707). With no candidate it falls back to the local player, writes the choice
        /// into the duck and, in multiplayer, broadcasts its ViewID.
        /// </summary>
        private void AssignBestPlayerTarget(Vector3 aimDir)
        {
            if (cachedPlayerTargetField == null) return;
            PlayerAvatar best = null;
            float bestDot = 0.5f;
            Vector3 originPos = enemyBase != null && enemyBase.CenterTransform != null
                ? enemyBase.CenterTransform.position
                : duck.transform.position;

            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            foreach (var p in players)
            {
                // The local player's own avatar is skipped so the duck does not target its
                // possessor first.
                if (p == null || p == PlayerAvatar.instance) continue;
                Vector3 toPlayerDir = (p.transform.position - originPos).normalized;
                float dot = Vector3.Dot(aimDir, toPlayerDir);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = p;
                }
            }
            if (best == null) best = PlayerAvatar.instance;

            cachedPlayerTargetField.SetValue(duck, best);
            PhotonView pv = duck.GetComponent<PhotonView>();
            if (pv != null && SemiFunc.IsMultiplayer() && best != null)
            {
                PhotonView bestPv = best.GetComponent<PhotonView>();
                if (bestPv != null)
                {
                    pv.RPC("UpdatePlayerTargetRPC", RpcTarget.All, bestPv.ViewID);
                }
            }
        }

        /// <summary>
        /// Uses the jump helper's StuckTrigger with the given direction, or the duck's forward if
        /// that is near zero. It falls back to SemiFunc.EnemyCartJump when the method is missing or
        /// throws.
        /// </summary>
        private void TriggerOriginalJump(Vector3 jumpDir)
        {
            if (enemyJumpComp != null && m_jumpStuckTrigger != null)
            {
                try
                {
                    m_jumpStuckTrigger.Invoke(enemyJumpComp, new object[] { jumpDir.sqrMagnitude > 0.01f ? jumpDir : duck.transform.forward });
                    return;
                }
                catch { }
            }
            SemiFunc.EnemyCartJump(enemyBase);
        }

        /// <summary>
        /// Looks up the state case-insensitively and does nothing for unknown names or when the
        /// duck is already in that state. Otherwise it writes the state, raises the impulse flag
        /// and zeroes the timer. In multiplayer it broadcasts the change, with IsModSendingRPC true
        /// only while that RPC call runs.
        /// </summary>
        private void SetDuckState(string stateName)
        {
            if (nativeStates.TryGetValue(stateName.ToLower(), out object enumVal))
            {
                if (cachedStateField != null && enumVal.Equals(cachedStateField.GetValue(duck))) return;

                cachedStateField?.SetValue(duck, enumVal);
                cachedImpulseField?.SetValue(duck, true);
                cachedTimerField?.SetValue(duck, 0f);

                PhotonView pv = duck.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    pv.RPC("UpdateStateRPC", RpcTarget.All, enumVal);
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }

        /// <summary>
        /// Returns the transform of Enemy's EnemyParent when it is a Component, otherwise the
        /// duck's parent or the duck itself; the result is non-null whenever duck is set.
        /// </summary>
        private Transform GetDuckUnitRoot()
        {
            if (duck == null) return null;

            if (enemyBase != null)
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                object parent = typeof(Enemy).GetField("EnemyParent", flags)?.GetValue(enemyBase)
                             ?? typeof(Enemy).GetProperty("EnemyParent", flags)?.GetValue(enemyBase, null);
                Component parentComp = parent as Component;
                if (parentComp != null)
                {
                    return parentComp.transform;
                }
            }

            return duck.transform.parent != null ? duck.transform.parent : duck.transform;
        }

        /// <summary>
        /// Sets the "enabled" property of the first EnemyHealthBar found under the unit root,
        /// inactive children included, and stops there.
        /// </summary>
        private void SafeToggleHealthBar(bool enable)
        {
            Transform duckUnit = GetDuckUnitRoot();
            if (duckUnit == null) return;

            foreach (var comp in duckUnit.GetComponentsInChildren<Component>(true))
            {
                if (comp != null && comp.GetType().Name == "EnemyHealthBar")
                {
                    var prop = comp.GetType().GetProperty("enabled");
                    prop?.SetValue(comp, enable);
                    break;
                }
            }
        }
    }
}
