/*
 * Lets the user drive an EnemyUpscream directly: it moves the body, turns the head, orbits the
 * camera and fires attacks from mouse and keyboard input. OnEnter caches reflected fields and the
 * enemy's state enum, and the per-frame HandleInputAndMovement and HandleCamera read that cache.
 * OnExit undoes the changes. States are set through ChangeState, which writes the enemy's
 * currentState field by enum name and, in multiplayer, broadcasts forced changes over the
 * PhotonView. Attacks are timed with cooldown fields: a click schedules a hit check that runs a
 * few frames later from the per-frame update. Reflected calls are wrapped in try/catch, so a
 * missing member or a failing call only skips that effect.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace RepoOmniPossession
{
    /// <summary>
    /// Controller dedicated to intercepting and mapping inputs for EnemyUpscream
    /// </summary>
    public class UpscreamController : IPossessedController
    {
        /// <summary>
        /// Component references filled by OnEnter; every other method reads them, and most return
        /// early when they are null.
        /// </summary>
        private EnemyUpscream upscream;
        private Enemy enemyBase;
        private PhotonView pv;
        
        // Camera Orbit Parameters
        private const float CameraRadius = 4.0f;

        // Movement Constants
        private const float WalkSpeed = 4.2f;
        private const float SprintSpeed = 7.5f;

        // Reflection Caches
        private FieldInfo currentStateField;
        private FieldInfo targetPlayerField;
        private FieldInfo stateImpulseField;
        private FieldInfo stateTimerField;
        private FieldInfo attackImpulseField;
        private FieldInfo playerDisabledField;
        private FieldInfo playerIsLocalField;
        private FieldInfo playerHealthField;
        private FieldInfo tumbleField;
        private MethodInfo tumbleReqMethod;
        private MethodInfo tumbleOverrideTimeMethod;
        private FieldInfo tumbleRbField;
        /// <summary>
        /// Maps each lowercased name of the currentState enum to its boxed value, so ChangeState
        /// can look up states by name in any casing.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        /// <summary>
        /// Instance members of either visibility, used for every reflected field and method lookup.
        /// </summary>
        private BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // Runtime State
        private string currentModState = "idle";
        /// <summary>
        /// Seconds left before another left or right click is accepted; when it reaches zero the
        /// target is cleared and Idle is forced again.
        /// </summary>
        private float attackCooldown = 0f;
        /// <summary>
        /// Seconds during which WASD movement is ignored and the body turns toward the target or
        /// camera instead.
        /// </summary>
        private float attackLockMoveTimer = 0f;
        
        // Damage queue for attack impact
        private bool pendingHitCheck = false;
        /// <summary>
        /// Delay before ExecuteAttackImpact runs; it counts down only while pendingHitCheck is
        /// true.
        /// </summary>
        private float pendingHitTimer = 0f;
        /// <summary>
        /// Keeps Space from starting another jump until one second has passed.
        /// </summary>
        private float jumpCooldown = 0f;

        // Cached original rotation of Upscream's head so we can override and restore it
        private Quaternion originalHeadIdleLocalRot = Quaternion.identity;
        /// <summary>
        /// Set only when the head's local rotation was stored, so HandleCamera and OnExit never
        /// apply the identity default.
        /// </summary>
        private bool hasCachedHeadRot = false;

        /// <summary>
        /// Must run before the per-frame methods, because it fills the reflection caches and the
        /// state map that ChangeState relies on. The enum map is built before the final ChangeState
        /// call, which would otherwise find no "idle" entry and only update currentModState. The
        /// health bar is found by type name and disabled through its enabled property via
        /// reflection.
        /// </summary>
        public void OnEnter(GameObject enemyObject)
        {
            upscream = enemyObject.GetComponent<EnemyUpscream>();
            enemyBase = enemyObject.GetComponent<Enemy>();
            pv = enemyObject.GetComponent<PhotonView>();

            // Each lookup yields null when the member does not exist, and every later use goes
            // through a null-conditional or null check.
            currentStateField = typeof(EnemyUpscream).GetField("currentState", flags);
            targetPlayerField = typeof(EnemyUpscream).GetField("targetPlayer", flags);
            stateImpulseField = typeof(EnemyUpscream).GetField("stateImpulse", flags);
            stateTimerField = typeof(EnemyUpscream).GetField("stateTimer", flags);
            attackImpulseField = typeof(EnemyUpscream).GetField("attackImpulse", flags);

            playerDisabledField = typeof(PlayerAvatar).GetField("isDisabled", flags);
            playerIsLocalField = typeof(PlayerAvatar).GetField("isLocal", flags);
            playerHealthField = typeof(PlayerAvatar).GetField("playerHealth", flags);
            tumbleField = typeof(PlayerAvatar).GetField("tumble", flags);

            if (currentStateField != null)
            {
                Type stateType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (var name in Enum.GetNames(stateType))
                {
                    // Keys are lowercased so that "GoToPlayer", "gotoplayer" and "GOTOPLAYER" all
                    // resolve to the same value.
                    nativeStates[name.ToLower()] = Enum.Parse(stateType, name);
                }
            }

            // Cache original headIdleTransform localRotation so we can override it when possessed
            if (upscream != null && upscream.headIdleTransform != null)
            {
                originalHeadIdleLocalRot = upscream.headIdleTransform.localRotation;
                hasCachedHeadRot = true;
            }

            SetNativeTargetPlayer(null);

            // Disable health bar while possessed
            var healthBar = upscream.GetComponent("EnemyHealthBar");
            if (healthBar != null)
                healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, false);

            ChangeState("Idle", true);
        }

        /// <summary>
        /// Called once per frame. The order is: keep the despawn timer paused, keep the
        /// NavMeshAgent off so it cannot fight the manual transform moves, tick the timers, run any
        /// due hit check, read the clicks, then either move or face the target. Left click takes
        /// priority over right click within the same frame.
        /// </summary>
        public void HandleInputAndMovement()
        {
            if (upscream == null) return;

            PauseDespawnTimer();

            // The agent is disabled every frame, not only once, so any other code that turns it
            // back on is undone on the next update.
            var agent = upscream.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled)
                agent.enabled = false;

            // Tick down cooldowns
            if (attackCooldown > 0)
            {
                attackCooldown -= Time.deltaTime;
                if (attackCooldown <= 0)
                {
                    SetNativeTargetPlayer(null);
                    ChangeState("Idle", true);
                }
            }

            if (attackLockMoveTimer > 0)
                attackLockMoveTimer -= Time.deltaTime;

            if (jumpCooldown > 0)
                jumpCooldown -= Time.deltaTime;

            // Impact delay-check for attacks
            if (pendingHitCheck)
            {
                pendingHitTimer -= Time.deltaTime;
                if (pendingHitTimer <= 0)
                {
                    pendingHitCheck = false;
                    ExecuteAttackImpact();
                }
            }

            // Left Click: Attack
            if (Input.GetMouseButtonDown(0) && attackCooldown <= 0)
            {
                StartAttackSequence();
            }
            // Right Click: Context Skill (Player notice or idle break)
            else if (Input.GetMouseButtonDown(1) && attackCooldown <= 0)
            {
                TriggerRightClickSkill();
            }

            // Movement
            if (attackLockMoveTimer <= 0)
            {
                // Opposite keys cancel out: W and S held together give forward 0.
                float forward = 0f, strafe = 0f;
                if (Input.GetKey(KeyCode.W)) forward += 1f;
                if (Input.GetKey(KeyCode.S)) forward -= 1f;
                if (Input.GetKey(KeyCode.A)) strafe -= 1f;
                if (Input.GetKey(KeyCode.D)) strafe += 1f;

                Vector3 moveDir = Vector3.zero;
                // Camera vectors are flattened to the ground plane and normalized, so looking up
                // or down does not slow the walk. Without a camera moveDir stays zero and the body
                // cannot move.
                if (OmniPossessionManager.MainCamera != null)
                {
                    Vector3 camForward = OmniPossessionManager.MainCamera.transform.forward;
                    Vector3 camRight = OmniPossessionManager.MainCamera.transform.right;
                    camForward.y = 0; camRight.y = 0;
                    moveDir = (camForward.normalized * forward + camRight.normalized * strafe).normalized;
                }

                // Jumping is only reachable while movement is unlocked. With no direction held,
                // the jump goes along the body's facing.
                if (Input.GetKeyDown(KeyCode.Space) && jumpCooldown <= 0)
                {
                    TriggerNativeJump(moveDir.sqrMagnitude > 0.01f ? moveDir : upscream.transform.forward);
                    jumpCooldown = 1.0f;
                }

                bool isSprinting = Input.GetKey(KeyCode.LeftShift);
                float speed = isSprinting ? SprintSpeed : WalkSpeed;

                // moveDir is either zero or unit length, so this test only separates "no input"
                // from "input".
                if (moveDir.magnitude > 0.1f)
                {
                    Vector3 pos = upscream.transform.position;
                    float moveDist = speed * Time.deltaTime;
                    Vector3 moveStep = moveDir * moveDist;

                    // 1. Wall Collision Check via SphereCast
                    if (Physics.SphereCast(pos + Vector3.up * 0.6f, 0.35f, moveDir, out RaycastHit wallHit, moveDist + 0.15f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    {
                        Vector3 slideDir = Vector3.ProjectOnPlane(moveDir, wallHit.normal).normalized;
                        moveStep = slideDir * (moveDist * 0.7f);
                    }

                    Vector3 nextPos = pos + moveStep;

                    // 2. Surface Ground Snapping (Climbing stairs)
                    if (Physics.Raycast(nextPos + Vector3.up * 1.2f, Vector3.down, out RaycastHit groundHit, 4.0f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    {
                        if (groundHit.transform.root != upscream.transform.root)
                        {
                            nextPos.y = Mathf.Lerp(pos.y, groundHit.point.y, Time.deltaTime * 18f);
                        }
                    }

                    upscream.transform.position = nextPos;
                    upscream.transform.rotation = Quaternion.Slerp(upscream.transform.rotation, Quaternion.LookRotation(moveDir), 15f * Time.deltaTime);

                    SyncEnemyRigidbodyFollow();

                    // While an attack or skill cooldown runs, the forced state is left alone;
                    // otherwise sprinting maps to GoToPlayer and walking to Roam. The change is
                    // not forced, so it is written only when the name differs.
                    if (attackCooldown <= 0)
                    {
                        ChangeState(isSprinting ? "GoToPlayer" : "Roam", false);
                    }
                }
                else
                {
                    SyncEnemyRigidbodyFollow();
                    if (attackCooldown <= 0)
                    {
                        ChangeState("Idle", false);
                    }
                }
            }
            else
            {
                // Face the target/camera during attacks
                Vector3 targetDir = OmniPossessionManager.MainCamera != null ? OmniPossessionManager.MainCamera.transform.forward : upscream.transform.forward;
                // A stored target player overrides the camera direction, so the body keeps turning
                // toward whoever it is attacking.
                targetDir.y = 0;

                var targetPlayer = targetPlayerField?.GetValue(upscream) as PlayerAvatar;
                if (targetPlayer != null)
                {
                    targetDir = targetPlayer.transform.position - GetActualPosition();
                    targetDir.y = 0;
                }

                if (targetDir.sqrMagnitude > 0.001f)
                {
                    upscream.transform.rotation = Quaternion.Slerp(upscream.transform.rotation, Quaternion.LookRotation(targetDir.normalized), 25f * Time.deltaTime);
                }

                SyncEnemyRigidbodyFollow();
            }
        }

        /// <summary>
        /// Sets a 1.6 s click cooldown, a 0.75 s movement lock and a 0.15 s hit delay. The forced
        /// Attack state and the raised attackImpulse flag both happen in the same frame as the
        /// animator trigger. The local player is never stored as the target.
        /// </summary>
        private void StartAttackSequence()
        {
            // Pick closest player in front (or any nearby player to attack)
            PlayerAvatar target = FindFrontPlayerTarget(3.2f, out bool isSelf);
            if (target != null && !isSelf)
            {
                SetNativeTargetPlayer(target);
            }
            else
            {
                SetNativeTargetPlayer(null);
            }

            // Force native attack state and impulse
            attackImpulseField?.SetValue(upscream, true);
            ChangeState("Attack", true);

            // Trigger animator/animation "Attack"
            TriggerAttackAnimator();

            // Set cooldowns
            attackCooldown = 1.6f;
            attackLockMoveTimer = 0.75f;

            pendingHitCheck = true;
            pendingHitTimer = 0.15f; // impact happens slightly after click
        }

        /// <summary>
        /// The hit sphere has radius 2.0 and is centered 1.3 ahead along the flattened camera
        /// direction and 0.8 up. Each player and each enemy is struck once, even when several of
        /// its colliders fall inside. A collider is tested as a player first. If it belongs to a
        /// disabled player or to one already hit, it falls through to the enemy test.
        /// </summary>
        private void ExecuteAttackImpact()
        {
            Vector3 pos = GetActualPosition();
            Vector3 dir = OmniPossessionManager.MainCamera != null ? OmniPossessionManager.MainCamera.transform.forward : upscream.transform.forward;
            dir.y = 0;
            if (dir.sqrMagnitude < 0.001f) dir = upscream.transform.forward;
            dir.Normalize();

            Vector3 center = pos + dir * 1.3f + Vector3.up * 0.8f;
            Collider[] cols = Physics.OverlapSphere(center, 2.0f);

            HashSet<PlayerAvatar> foundPlayers = new HashSet<PlayerAvatar>();
            HashSet<Enemy> foundEnemies = new HashSet<Enemy>();

            foreach (var col in cols)
            {
                // Colliders under the possessed enemy's own root are skipped, so it never hits
                // itself.
                if (col == null || col.transform.root == upscream.transform.root) continue;

                // Check Player
                var player = col.GetComponentInParent<PlayerAvatar>();
                if (player != null && !IsPlayerDisabled(player) && !foundPlayers.Contains(player))
                {
                    foundPlayers.Add(player);
                    ApplyUpscreamAttackToPlayer(player, dir);
                }
                else
                {
                    // Check Enemy
                    var enemy = col.GetComponentInParent<Enemy>();
                    if (enemy != null && enemy != enemyBase && !foundEnemies.Contains(enemy))
                    {
                        foundEnemies.Add(enemy);
                        ApplyUpscreamAttackToEnemy(enemy, dir);
                    }
                }
            }

            // Camera visual shake
            try
            {
                GameDirector.instance?.CameraShake?.ShakeDistance(2.5f, 3f, 8f, pos, 0.2f);
                GameDirector.instance?.CameraImpact?.ShakeDistance(3f, 3f, 8f, pos, 0.05f);
            }
            catch { }
        }

        /// <summary>
        /// Two independent try blocks: one puts the player into a forced tumble with an upward
        /// push, and one calls PlayerHealth.Hurt. A failure in the first does not stop the damage.
        /// </summary>
        private void ApplyUpscreamAttackToPlayer(PlayerAvatar player, Vector3 attackDir)
        {
            if (player == null) return;

            // 1. Forced Tumble Physics
            try
            {
                var tumbleComp = tumbleField?.GetValue(player);
                if (tumbleComp != null)
                {
                    // The tumble members are cached from the first tumble component seen and
                    // reused for every later player.
                    if (tumbleReqMethod == null) tumbleReqMethod = tumbleComp.GetType().GetMethod("TumbleRequest", flags);
                    if (tumbleOverrideTimeMethod == null) tumbleOverrideTimeMethod = tumbleComp.GetType().GetMethod("TumbleOverrideTime", flags);
                    if (tumbleRbField == null) tumbleRbField = tumbleComp.GetType().GetField("rb", flags);

                    // Trigger tumble ragdoll state
                    tumbleReqMethod?.Invoke(tumbleComp, new object[] { true, false });
                    
                    // Set tumble override time to 2.0s
                    tumbleOverrideTimeMethod?.Invoke(tumbleComp, new object[] { 2f });

                    // Apply rigid-body forces to physics body
                    var rb = tumbleRbField?.GetValue(tumbleComp) as Rigidbody;
                    if (rb != null)
                    {
                        if (rb.isKinematic) rb.isKinematic = false;
                        // The force points forward and up. With attackDir (0,0,1), (0,0.75,1)
                        // normalizes to (0,0.6,0.8), and times 16 gives an impulse of
                        // (0,9.6,12.8).
                        Vector3 force = (attackDir + Vector3.up * 0.75f).normalized * 16f;
                        rb.AddForce(force, ForceMode.Impulse);
                    }
                }
            }
            catch { }

            // 2. Native damage via PlayerHealth.Hurt
            try
            {
                var health = playerHealthField?.GetValue(player);
                if (health != null)
                {
                    MethodInfo hurtMethod = health.GetType().GetMethod("Hurt", flags);
                    if (hurtMethod != null)
                    {
                        // Arguments are built from whatever signature Hurt has: the first int gets
                        // 20 and later ints -1, floats get 20, bools true, Vector3 the enemy
                        // position, and anything else its default or null. A Hurt(int, bool, int)
                        // would receive 20, true, -1.
                        var pars = hurtMethod.GetParameters();
                        object[] args = new object[pars.Length];
                        for (int i = 0; i < pars.Length; i++)
                        {
                            Type pt = pars[i].ParameterType;
                            if (pt == typeof(int))
                                args[i] = (i == 0) ? 20 : -1;
                            else if (pt == typeof(float))
                                args[i] = 20f;
                            else if (pt == typeof(bool))
                                args[i] = true;
                            else if (pt == typeof(Vector3))
                                args[i] = GetActualPosition();
                            else
                                args[i] = pars[i].HasDefaultValue ? pars[i].DefaultValue : null;
                        }
                        hurtMethod.Invoke(health, args);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Damage is looked up on the Enemy "Health" field, falling back to a child EnemyHealth
        /// when that field does not exist. Hurt is invoked with exactly (30, attackDir). If either
        /// call throws, the rest of the try is skipped, including the knockback. The push only
        /// applies to non-kinematic rigidbodies.
        /// </summary>
        private void ApplyUpscreamAttackToEnemy(Enemy targetEnemy, Vector3 attackDir)
        {
            if (targetEnemy == null) return;

            try
            {
                var healthField = typeof(Enemy).GetField("Health", flags);
                var healthObj = healthField != null ? healthField.GetValue(targetEnemy) : targetEnemy.GetComponentInChildren<EnemyHealth>();
                if (healthObj != null)
                {
                    var hurt = healthObj.GetType().GetMethod("Hurt", flags);
                    hurt?.Invoke(healthObj, new object[] { 30, attackDir });
                }

                var rb = targetEnemy.GetComponentInChildren<Rigidbody>();
                if (rb != null && !rb.isKinematic)
                {
                    rb.AddForce((attackDir + Vector3.up * 0.5f).normalized * 12f, ForceMode.Impulse);
                }
            }
            catch { }
        }

        /// <summary>
        /// Searches up to 10 units. When another player is found, it is stored as the target and
        /// noticed, over RPC in multiplayer or directly on the animator script offline, and a 1.0 s
        /// cooldown starts. Otherwise it plays IdleBreak with a 1.5 s cooldown. Neither branch
        /// locks movement.
        /// </summary>
        private void TriggerRightClickSkill()
        {
            PlayerAvatar target = FindFrontPlayerTarget(10.0f, out bool isSelf);
            if (target != null && !isSelf && target.photonView != null)
            {
                SetNativeTargetPlayer(target);

                // Notice the player natively
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    pv.RPC("NoticeSetRPC", RpcTarget.All, target.photonView.ViewID);
                }
                else if (upscream.upscreamAnim != null)
                {
                    upscream.upscreamAnim.NoticeSet(target.photonView.ViewID);
                }

                ChangeState("PlayerNotice", true);
                attackCooldown = 1.0f;
            }
            else
            {
                // Idle break when no player is in front
                ChangeState("IdleBreak", true);
                attackCooldown = 1.5f;
            }
        }

        /// <summary>
        /// Mouse input accumulates into the shared yaw and pitch at 3.5 degrees per axis unit, with
        /// pitch clamped to ±45. The camera sits CameraRadius behind the aim point along the orbit
        /// rotation. At pitch 0 and yaw 0 it ends up 4 units along -Z from the target, looking down
        /// +Z.
        /// </summary>
        public void HandleCamera()
        {
            if (upscream == null || OmniPossessionManager.MainCamera == null) return;

            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * 3.5f;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * 3.5f;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            Quaternion orbitRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);

            // If using native Original head transform override (headIdleTransform), update its rotation too!
            if (upscream.headIdleTransform != null && hasCachedHeadRot)
            {
                // We apply pitch and yaw. We add a slight offset factor (0.7f) to match head aiming.
                Quaternion headRot = Quaternion.Euler(OmniPossessionManager.CameraPitch * 0.7f, OmniPossessionManager.CameraYaw, 0f);
                upscream.headIdleTransform.rotation = headRot;
            }

            // The enemy's CenterTransform, when present, replaces the rigidbody-based point 1.2
            // above the body.
            Vector3 aimTarget = GetActualPosition() + Vector3.up * 1.2f;
            if (enemyBase != null && enemyBase.CenterTransform != null)
            {
                aimTarget = enemyBase.CenterTransform.position;
            }

            OmniPossessionManager.MainCamera.transform.position = aimTarget - orbitRot * Vector3.forward * CameraRadius;
            OmniPossessionManager.MainCamera.transform.rotation = orbitRot;
        }

        /// <summary>
        /// Reverses OnEnter in this order: cancel any queued hit, clear the target, restore the
        /// head, force Idle, re-enable the health bar, then put the body back on the NavMesh. If no
        /// NavMesh point lies within 5 units, the agent is warped to the current position
        /// unchanged.
        /// </summary>
        public void OnExit()
        {
            if (upscream == null) return;

            // Clear pending attack
            pendingHitCheck = false;

            // Clear target player
            SetNativeTargetPlayer(null);

            // Restore original headIdleTransform rotation
            if (upscream.headIdleTransform != null && hasCachedHeadRot)
            {
                upscream.headIdleTransform.localRotation = originalHeadIdleLocalRot;
            }

            // Revert to Idle state natively
            ChangeState("Idle", true);

            // Restore health bar
            var healthBar = upscream.GetComponent("EnemyHealthBar");
            if (healthBar != null)
                healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, true);

            var agent = upscream.GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                Vector3 actualPos = GetActualPosition();
                if (NavMesh.SamplePosition(actualPos, out NavMeshHit hit, 5.0f, NavMesh.AllAreas))
                {
                    upscream.transform.position = hit.position;
                }
                agent.enabled = true;
                agent.Warp(upscream.transform.position);
            }
        }

        /// <summary>
        /// Skips disabled players, players beyond maxDist, and players more than 1.2 units away
        /// whose flat direction is over about 69.5 degrees from forward (a dot product below 0.35).
        /// Returns the nearest other player. Only when there is none does it return the local
        /// player, with isSelf set to true. Because minOtherDist starts at maxDist, a player
        /// exactly at maxDist is never chosen as the other.
        /// </summary>
        private PlayerAvatar FindFrontPlayerTarget(float maxDist, out bool isSelf)
        {
            isSelf = false;
            Vector3 pos = GetActualPosition();
            Vector3 dir = OmniPossessionManager.MainCamera != null ? OmniPossessionManager.MainCamera.transform.forward : upscream.transform.forward;
            dir.y = 0;
            if (dir.sqrMagnitude < 0.001f) dir = upscream.transform.forward;
            dir.Normalize();

            PlayerAvatar closestOther = null;
            float minOtherDist = maxDist;
            PlayerAvatar selfPlayer = null;

            PlayerAvatar[] allPlayers = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
            foreach (var p in allPlayers)
            {
                if (p == null || IsPlayerDisabled(p)) continue;

                Vector3 diff = p.transform.position - pos;
                float d = diff.magnitude;
                if (d > maxDist) continue;

                Vector3 toPlayer = new Vector3(diff.x, 0, diff.z).normalized;
                if (d > 1.2f && Vector3.Dot(dir, toPlayer) < 0.35f) continue;

                bool isSelfCheck = IsSelfPlayer(p);
                if (isSelfCheck)
                {
                    selfPlayer = p;
                }
                else if (d < minOtherDist)
                {
                    minOtherDist = d;
                    closestOther = p;
                }
            }

            if (closestOther != null)
            {
                isSelf = false;
                return closestOther;
            }
            else if (selfPlayer != null)
            {
                isSelf = true;
                return selfPlayer;
            }

            return null;
        }

        /// <summary>
        /// The field is always written locally, but the RPC is sent only for a non-null target in
        /// multiplayer, so clearing the target is not broadcast.
        /// </summary>
        private void SetNativeTargetPlayer(PlayerAvatar target)
        {
            if (upscream == null) return;

            targetPlayerField?.SetValue(upscream, target);

            if (pv != null && SemiFunc.IsMultiplayer() && target != null && target.photonView != null)
            {
                pv.RPC("TargetPlayerRPC", RpcTarget.All, target.photonView.ViewID);
            }
        }

        /// <summary>
        /// Looks for an Animator first on upscreamAnim, then on its children, then on the enemy and
        /// its children, and triggers "Attack" on the first one found.
        /// </summary>
        private void TriggerAttackAnimator()
        {
            if (upscream == null || upscream.upscreamAnim == null) return;

            var anim = upscream.upscreamAnim.GetComponent<Animator>();
            if (anim == null)
                anim = upscream.upscreamAnim.GetComponentInChildren<Animator>();
            if (anim == null)
                anim = upscream.GetComponent<Animator>() ?? upscream.GetComponentInChildren<Animator>();

            if (anim != null)
            {
                anim.SetTrigger("Attack");
            }
        }

        /// <summary>
        /// Passes the direction plus one unit of up to StuckTrigger on the Enemy "Jump" component.
        /// For a flat unit direction, that is a 45 degree launch vector.
        /// </summary>
        private void TriggerNativeJump(Vector3 jumpDir)
        {
            if (enemyBase == null) return;

            try
            {
                var jumpField = typeof(Enemy).GetField("Jump", flags);
                var jumpStuckComp = jumpField != null ? jumpField.GetValue(enemyBase) : null;
                if (jumpStuckComp != null)
                {
                    var trigger = jumpStuckComp.GetType().GetMethod("StuckTrigger", flags);
                    trigger?.Invoke(jumpStuckComp, new object[] { jumpDir + Vector3.up });
                }
            }
            catch { }
        }

        /// <summary>
        /// Called every frame, moving or not, with arguments 0.15 and 20, through the reflected
        /// Enemy "Rigidbody" component.
        /// </summary>
        private void SyncEnemyRigidbodyFollow()
        {
            if (enemyBase == null) return;
            try
            {
                var rigField = typeof(Enemy).GetField("Rigidbody", flags);
                var rigComp = rigField != null ? rigField.GetValue(enemyBase) : null;
                if (rigComp != null)
                {
                    var overrideMethod = rigComp.GetType().GetMethod("OverrideFollowPosition", flags);
                    overrideMethod?.Invoke(rigComp, new object[] { 0.15f, 20f });
                }
            }
            catch { }
        }

        /// <summary>
        /// Invoked every frame from HandleInputAndMovement with 1.0 on the Enemy "EnemyParent"
        /// component.
        /// </summary>
        private void PauseDespawnTimer()
        {
            if (enemyBase == null) return;
            try
            {
                var parentField = typeof(Enemy).GetField("EnemyParent", flags);
                var parentComp = parentField != null ? parentField.GetValue(enemyBase) : null;
                if (parentComp != null)
                {
                    var pauseMethod = parentComp.GetType().GetMethod("SpawnedTimerPause", flags);
                    pauseMethod?.Invoke(parentComp, new object[] { 1.0f });
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefers the transform of the Rigidbody on the Enemy or its children over the
        /// EnemyUpscream transform. It returns Vector3.zero only when both references are missing.
        /// </summary>
        private Vector3 GetActualPosition()
        {
            if (enemyBase != null)
            {
                var rb = enemyBase.GetComponent<Rigidbody>();
                if (rb == null)
                    rb = enemyBase.GetComponentInChildren<Rigidbody>();
                if (rb != null)
                    return rb.transform.position;
            }
            return upscream != null ? upscream.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Counts a player as local if it is PlayerAvatar.instance, matches the manager's stored
        /// local player object, or has its isLocal field set; a failed read counts as not local.
        /// </summary>
        private bool IsSelfPlayer(PlayerAvatar p)
        {
            if (p == null) return false;
            if (PlayerAvatar.instance != null && p == PlayerAvatar.instance) return true;
            if (OmniPossessionManager.LocalPlayerObject != null && p.gameObject == OmniPossessionManager.LocalPlayerObject) return true;
            if (playerIsLocalField != null)
            {
                try { if ((bool)playerIsLocalField.GetValue(p)) return true; } catch { }
            }
            return false;
        }

        /// <summary>
        /// A null player counts as disabled. A missing or unreadable isDisabled field counts as
        /// enabled.
        /// </summary>
        private bool IsPlayerDisabled(PlayerAvatar p)
        {
            if (p == null) return true;
            if (playerDisabledField != null)
            {
                try { return (bool)playerDisabledField.GetValue(p); } catch { }
            }
            return false;
        }

        /// <summary>
        /// The stored name changes even when the enum has no matching value; in that case only
        /// currentModState is updated. Non-forced calls with the current name do nothing. Forced
        /// calls rewrite the native state, raise stateImpulse, reset stateTimer and, in
        /// multiplayer, broadcast UpdateStateRPC.
        /// </summary>
        private void ChangeState(string newState, bool forceImpulse = false)
        {
            if (currentModState != newState.ToLower() || forceImpulse)
            {
                currentModState = newState.ToLower();
                if (nativeStates.TryGetValue(newState.ToLower(), out object nativeState))
                {
                    currentStateField?.SetValue(upscream, nativeState);
                    if (forceImpulse)
                    {
                        stateImpulseField?.SetValue(upscream, true);
                        stateTimerField?.SetValue(upscream, 0f);

                        if (pv != null && SemiFunc.IsMultiplayer())
                        {
                            // IsModSendingRPC is true only for the duration of this RPC call.
                            OmniPossessionManager.IsModSendingRPC = true;
                            pv.RPC("UpdateStateRPC", RpcTarget.All, new object[] { nativeState });
                            OmniPossessionManager.IsModSendingRPC = false;
                        }
                    }
                }
            }
        }
    }
}
