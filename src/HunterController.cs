/*
 * Lets the local player drive a possessed hunter enemy with keyboard and mouse, reaching the
 * hunter's private state fields and methods through reflection. OnEnter must run first: it caches
 * the field and method handles, builds a lookup from lower-case state names to enum values, makes
 * the rigidbody kinematic and hides the health bar. HandleInputAndMovement and HandleCamera then
 * run each frame, sharing the cached handles and the manager's camera yaw and pitch. Firing picks
 * a target, switches the hunter to Shoot, sends the shot through ShootRPC and applies damage and
 * knockback locally. OnExit reverses the OnEnter changes and puts the hunter back on the navmesh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class HunterController : IPossessedController
    {
        /// <summary>
        /// Set in OnEnter; the three public entry points return early while it is null.
        /// </summary>
        private EnemyHunter hunter;
        private Component enemyBase;
        /// <summary>
        /// The object held in the enemy component's Rigidbody field or property, cached so
        /// StuckReset and OverrideFollowPosition can be invoked on it each frame.
        /// </summary>
        private Component enemyRbComp;

        /// <summary>
        /// Serves twice: as the orbit distance between camera and hunter, and as the multiplier on
        /// raw mouse axis input.
        /// </summary>
        private const float CameraRadius = 3.5f;
        /// <summary>
        /// Maps each state enum name in lower case to its boxed value, e.g. "Roam" is stored under
        /// "roam"; SetHunterStateWithImpulse and the movement code look states up here.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        private Type stateEnumType = null;

        /// <summary>
        /// NonPublic is included because the hunter's state, timers and helper methods are not all
        /// public.
        /// </summary>
        private BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // Hunter specific fields
        private FieldInfo currentStateField;
        private FieldInfo stateImpulseField;
        private FieldInfo stateTimerField;
        private FieldInfo invPointField;
        private FieldInfo shootFastField;
        private FieldInfo invHasTransField;
        private FieldInfo shotsFiredField;
        private FieldInfo targetPlayerField;
        private FieldInfo hurtColliderTimerField;
        private FieldInfo lineRendererActiveField;
        private FieldInfo lineRendererLerpField;
        private FieldInfo investigateAimHorizontalField;
        private FieldInfo investigateAimVerticalField;
        private FieldInfo horizontalAimTargetField;

        private MethodInfo m_hurtColliderTimer;
        private MethodInfo m_lineRendererLogic;
        private MethodInfo m_shootRpc;
        private MethodInfo m_rbOverrideFollowPosition;
        private MethodInfo m_rbStuckReset;

        public void OnEnter(GameObject enemyObject)
        {
            hunter = enemyObject.GetComponent<EnemyHunter>();
            enemyBase = enemyObject.GetComponent("Enemy");

            currentStateField = typeof(EnemyHunter).GetField("currentState", flags);
            stateImpulseField = typeof(EnemyHunter).GetField("stateImpulse", flags);
            stateTimerField = typeof(EnemyHunter).GetField("stateTimer", flags);
            // If currentState is not found, nativeStates stays empty and every state change
            // becomes a no-op.
            if (currentStateField != null)
            {
                stateEnumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (string n in Enum.GetNames(stateEnumType))
                {
                    nativeStates[n.ToLower()] = Enum.Parse(stateEnumType, n);
                }
            }

            Type hType = typeof(EnemyHunter);
            invPointField = hType.GetField("investigatePoint", flags);
            shootFastField = hType.GetField("shootFast", flags);
            invHasTransField = hType.GetField("investigatePointHasTransform", flags);
            shotsFiredField = hType.GetField("shotsFired", flags);
            targetPlayerField = hType.GetField("targetPlayer", flags);
            hurtColliderTimerField = hType.GetField("hurtColliderTimer", flags);
            lineRendererActiveField = hType.GetField("lineRendererActive", flags);
            lineRendererLerpField = hType.GetField("lineRendererLerp", flags);
            investigateAimHorizontalField = hType.GetField("investigateAimHorizontal", flags);
            investigateAimVerticalField = hType.GetField("investigateAimVertical", flags);
            horizontalAimTargetField = hType.GetField("horizontalAimTarget", flags);

            m_hurtColliderTimer = hType.GetMethod("HurtColliderTimer", flags);
            m_lineRendererLogic = hType.GetMethod("LineRendererLogic", flags);
            m_shootRpc = hType.GetMethod("ShootRPC", flags);

            if (enemyBase != null)
            {
                Type beType = enemyBase.GetType();
                FieldInfo rbField = beType.GetField("Rigidbody", flags);
                PropertyInfo rbProp = rbField == null ? beType.GetProperty("Rigidbody", flags) : null;
                // The field is read first; the property is used only when no field exists.
                // Anything that is not a Component leaves enemyRbComp null.
                enemyRbComp = (rbField?.GetValue(enemyBase) ?? rbProp?.GetValue(enemyBase, null)) as Component;

                if (enemyRbComp != null)
                {
                    Type rbType = enemyRbComp.GetType();
                    // Tries the public (float, float) overload first, then falls back to any
                    // overload by name; InvokeRbFollowPosition picks the argument list from the
                    // parameter count.
                    m_rbOverrideFollowPosition = rbType.GetMethod("OverrideFollowPosition", new Type[] { typeof(float), typeof(float) }) ?? rbType.GetMethod("OverrideFollowPosition", flags);
                    m_rbStuckReset = rbType.GetMethod("StuckReset", flags);
                }
            }

            Rigidbody rb = hunter.GetComponent<Rigidbody>();
            // Kinematic keeps physics from moving a body whose transform is now written directly
            // each frame; OnExit sets it back.
            if (rb != null) rb.isKinematic = true;

            Component healthBar = hunter.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo enProp = healthBar.GetType().GetProperty("enabled");
                // Toggled through the reflected enabled property; OnExit sets it to true again.
                enProp?.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (hunter == null) return;

            // Runs the hunter's own timer and line-renderer helpers every frame; exceptions are
            // swallowed so a failing helper does not stop movement.
            try { m_hurtColliderTimer?.Invoke(hunter, null); } catch { }
            try { m_lineRendererLogic?.Invoke(hunter, null); } catch { }

            if (enemyRbComp != null && m_rbStuckReset != null)
            {
                try { m_rbStuckReset.Invoke(enemyRbComp, null); } catch { }
            }

            UnityEngine.AI.NavMeshAgent navAgent = hunter.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // Checked every frame, so anything that re-enables the agent is undone on the next
            // frame; OnExit enables it again.
            if (navAgent != null && navAgent.enabled) navAgent.enabled = false;

            float moveX = 0f;
            float moveZ = 0f;
            if (Input.GetKey(KeyCode.W)) moveZ += 1f;
            if (Input.GetKey(KeyCode.S)) moveZ -= 1f;
            if (Input.GetKey(KeyCode.A)) moveX -= 1f;
            if (Input.GetKey(KeyCode.D)) moveX += 1f;

            Vector3 moveDir = Vector3.zero;
            if (OmniPossessionManager.MainCamera != null)
            {
                Vector3 camForward = OmniPossessionManager.MainCamera.transform.forward;
                Vector3 camRight = OmniPossessionManager.MainCamera.transform.right;
                camForward.y = 0f;
                camRight.y = 0f;
                // Camera axes are flattened and normalized so pitch does not slow movement, and
                // the sum is normalized again so W+D moves at speed 1, not about 1.41.
                moveDir = (camForward.normalized * moveZ + camRight.normalized * moveX).normalized;
            }

            // Units per second: 5 with Left Shift held, 1.5 otherwise; animSpeed stays 0 when
            // idle.
            float speed = Input.GetKey(KeyCode.LeftShift) ? 5.0f : 1.5f;
            float animSpeed = 0f;

            if (moveDir.magnitude > 0.1f)
            {
                animSpeed = speed;
                Vector3 nextPos = hunter.transform.position + moveDir * speed * Time.deltaTime;

                RaycastHit hit;
                // Probes from 1 unit above the next position down 3 units, so ground from 1 above
                // to 2 below the feet is snapped to.
                if (Physics.Raycast(nextPos + Vector3.up * 1.0f, Vector3.down, out hit, 3.0f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    // Hits on the hunter's own hierarchy are ignored so it does not stand on
                    // itself.
                    if (hit.transform.root != hunter.transform.root && !hit.collider.isTrigger) nextPos.y = hit.point.y;
                }

                hunter.transform.position = nextPos;
                // Told to follow for 0.2 at the current speed, so the rigidbody tracks the moved
                // transform.
                InvokeRbFollowPosition(0.2f, speed);
                object roamState;
                if (currentStateField != null && nativeStates.TryGetValue("roam", out roamState))
                {
                    object curState = currentStateField.GetValue(hunter);
                    // Not while aiming or while the last shot's line still shows, so Aim and
                    // Shoot are not cancelled by walking.
                    bool shotShowing = (bool)(lineRendererActiveField?.GetValue(hunter) ?? false);
                    if (!curState.Equals(roamState) && !Input.GetMouseButton(1) && !shotShowing) SetHunterStateWithImpulse("Roam");
                }
            }
            else
            {
                object idleState;
                if (currentStateField != null && nativeStates.TryGetValue("idle", out idleState))
                {
                    object curState = currentStateField.GetValue(hunter);
                    object roamState;
                    // Only Roam falls back to Idle when keys are released, so Aim, Shoot or
                    // Investigate are not interrupted by standing still.
                    if (nativeStates.TryGetValue("roam", out roamState) && curState.Equals(roamState))
                    {
                        SetHunterStateWithImpulse("Idle");
                    }
                }
            }

            SyncAnimatorAndMovement(animSpeed);

            // Runs every frame while the button is held, so state, impulse and timer are
            // rewritten, and in multiplayer an RPC is sent, on each of those frames.
            if (Input.GetMouseButtonDown(1) || Input.GetMouseButton(1))
            {
                SetHunterStateWithImpulse("Aim");
            }

            // LMB fire: networked shot with local hit resolution.
            if (Input.GetMouseButtonDown(0))
            {
                TriggerHunterAttackNetworked();
            }

            // E enters Investigate and R enters LeaveStart, each only on the press frame.
            if (Input.GetKeyDown(KeyCode.E)) SetHunterStateWithImpulse("Investigate");

            if (Input.GetKeyDown(KeyCode.R)) SetHunterStateWithImpulse("LeaveStart");
        }

        public void HandleCamera()
        {
            if (hunter == null || OmniPossessionManager.MainCamera == null) return;

            // Raw axis values are scaled by CameraRadius, e.g. an axis value of 0.2 turns the view
            // by 0.7 degrees.
            float mouseX = Input.GetAxis("Mouse X") * CameraRadius;
            float mouseY = Input.GetAxis("Mouse Y") * CameraRadius;

            OmniPossessionManager.CameraYaw += mouseX;
            OmniPossessionManager.CameraPitch -= mouseY;
            // Pitch is kept within plus or minus 45 degrees; yaw is not wrapped.
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            Quaternion horizQuat = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            // The body only takes yaw; pitch goes to the vertical aim transform below.
            hunter.transform.rotation = horizQuat;

            // The yaw is also written into the hunter's own aim targets so its aiming logic
            // matches the camera.
            horizontalAimTargetField?.SetValue(hunter, horizQuat);
            investigateAimHorizontalField?.SetValue(hunter, horizQuat);

            Quaternion vertQuat = Quaternion.Euler(OmniPossessionManager.CameraPitch, 0f, 0f);
            if (hunter.verticalAimTransform != null)
            {
                hunter.verticalAimTransform.localRotation = vertQuat;
            }
            investigateAimVerticalField?.SetValue(hunter, vertQuat);

            // Falls back to 1.3 units above the root when no center transform is available.
            Vector3 center = (hunter.enemy != null && hunter.enemy.CenterTransform != null) ? hunter.enemy.CenterTransform.position : hunter.transform.position + Vector3.up * 1.3f;

            Quaternion final = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // Places the camera CameraRadius units behind the center along the view, e.g. with
            // pitch 0 and yaw 0 at center minus (0, 0, 3.5).
            OmniPossessionManager.MainCamera.transform.position = center - final * Vector3.forward * CameraRadius;
            OmniPossessionManager.MainCamera.transform.rotation = final;
        }

        public void OnExit()
        {
            if (hunter == null) return;

            if (hunter.hurtCollider != null)
            {
                // Turned off so a shot collider left active by firing does not keep hurting after
                // release.
                hunter.hurtCollider.gameObject.SetActive(false);
            }

            Rigidbody rb = hunter.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;

            Component healthBar = hunter.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo enProp = healthBar.GetType().GetProperty("enabled");
                enProp?.SetValue(healthBar, true);
            }

            UnityEngine.AI.NavMeshAgent navAgent = hunter.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (navAgent != null)
            {
                UnityEngine.AI.NavMeshHit navHit;
                // Moves the hunter to the nearest navmesh point within 5 units before the agent is
                // enabled; if none is found it stays where it is.
                if (UnityEngine.AI.NavMesh.SamplePosition(hunter.transform.position, out navHit, 5.0f, UnityEngine.AI.NavMesh.AllAreas))
                    hunter.transform.position = navHit.position;
                navAgent.enabled = true;
            }
        }

        private void InvokeRbFollowPosition(float time, float speed)
        {
            // Does nothing when OnEnter found no rigidbody component or method.
            if (enemyRbComp == null || m_rbOverrideFollowPosition == null) return;
            try
            {
                ParameterInfo[] rbParams = m_rbOverrideFollowPosition.GetParameters();
                // Two parameters take (time, speed); three take an extra 20; any other count is
                // skipped.
                if (rbParams.Length == 2) m_rbOverrideFollowPosition.Invoke(enemyRbComp, new object[] { time, speed });
                else if (rbParams.Length == 3) m_rbOverrideFollowPosition.Invoke(enemyRbComp, new object[] { time, speed, 20f });
            } catch { }
        }

        // Root transform of the possessed hunter's unit, used to skip its own colliders.
        private Transform GetHunterUnitRoot()
        {
            if (hunter == null) return null;
            // Searches inactive parents too; without an EnemyParent the scene root is used.
            Component parent = hunter.GetComponentInParent<EnemyParent>(true);
            return parent != null ? parent.transform : hunter.transform.root;
        }

        private void SyncAnimatorAndMovement(float speed)
        {
            // Looked up by type name and driven by reflection.
            Component animComp = hunter.GetComponent("UnityEngine.Animator") ?? hunter.GetComponent("Animator");
            if (animComp != null)
            {
                MethodInfo setFloat = animComp.GetType().GetMethod("SetFloat", new Type[] { typeof(string), typeof(float) });
                // Both "Speed" and "velocity" get the same value, 0 when idle.
                setFloat?.Invoke(animComp, new object[] { "Speed", speed });
                setFloat?.Invoke(animComp, new object[] { "velocity", speed });
            }
        }

        private void SetHunterStateWithImpulse(string stateName)
        {
            object stateObj;
            // Names are matched case-insensitively through the lower-case keys; an unknown name
            // changes nothing and sends nothing.
            if (nativeStates.TryGetValue(stateName.ToLower(), out stateObj))
            {
                currentStateField?.SetValue(hunter, stateObj);
                // Impulse true and timer 0 make the new state start over, even when it equals the
                // current one.
                stateImpulseField?.SetValue(hunter, true);
                stateTimerField?.SetValue(hunter, 0f);

                PhotonView photonView = hunter.GetComponent<PhotonView>();
                if (photonView != null && SemiFunc.IsMultiplayer())
                {
                    // The flag is true only for the duration of this send and is reset right
                    // after.
                    OmniPossessionManager.IsModSendingRPC = true;
                    // RpcTarget.All also delivers to this client, after the fields were already
                    // set locally.
                    photonView.RPC("UpdateStateRPC", RpcTarget.All, stateObj);
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }

        // LMB-fire handler for the Hunter. Picks a target point along the camera's aim,
        // sends it through the native ShootRPC to all clients, and applies damage and
        // knockback to the hit target locally.
        private void TriggerHunterAttackNetworked()
        {
            Transform unitRoot = GetHunterUnitRoot();

            // Aim from the free-look camera so the shot goes where the local player is looking.
            Transform aimSource = OmniPossessionManager.MainCamera != null
                ? OmniPossessionManager.MainCamera.transform
                : hunter.transform;

            // Shots start at the gun aim transform, else the center transform, else 1.2 units
            // above the root.
            Vector3 gunAim = hunter.gunAimTransform != null
                ? hunter.gunAimTransform.position
                : ((hunter.enemy != null && hunter.enemy.CenterTransform != null) ? hunter.enemy.CenterTransform.position : hunter.transform.position + Vector3.up * 1.2f);

            Vector3 aimDir = aimSource.forward;
            // Default target 50 units along the camera's view, used when none of the three
            // searches finds a collider.
            Vector3 targetPoint = gunAim + aimDir * 50f;

            Collider hitLocal = null;
            Transform targetPlayerTransform = null;
            // Mask for the forward raycast fallback.
            int combatMask = (int)SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Default", "Player", "Enemy", "PhysGrabObject");

            // First search: a 0.95-radius sphere centered 0.85 units ahead of the gun, for targets
            // too close for a cast to report.
            Collider[] nearbyColliders = Physics.OverlapSphere(gunAim + aimDir * 0.85f, 0.95f,
                LayerMask.GetMask("Player", "Enemy", "PhysGrabObject"), QueryTriggerInteraction.Ignore);
            float bestLocalSphereDist = float.MaxValue;
            foreach (Collider col in nearbyColliders)
            {
                if (col == null || col.isTrigger) continue;
                if (unitRoot != null && col.transform.IsChildOf(unitRoot)) continue;
                if (col.gameObject == OmniPossessionManager.LocalPlayerObject) continue;

                Vector3 closest = col.ClosestPoint(gunAim);
                Vector3 toClosest = closest - gunAim;
                float distToClosest = toClosest.magnitude;
                // Accepts a collider whose closest point touches the gun or lies ahead of it: the
                // unit-direction dot must exceed 0.15, about 81 degrees off aim. E.g. a point 0.5
                // ahead and 0.5 right gives about 0.71 and passes; one directly beside gives 0 and
                // fails.
                if (distToClosest < 0.05f || Vector3.Dot(aimDir, toClosest / Mathf.Max(distToClosest, 0.001f)) > 0.15f)
                {
                    if (distToClosest < bestLocalSphereDist)
                    {
                        bestLocalSphereDist = distToClosest;
                        hitLocal = col;
                        // The closest accepted collider wins and the shot aims at its bounds
                        // center.
                        targetPoint = col.bounds.center;
                    }
                }
            }

            if (hitLocal == null)
            {
                // Second search: a 0.28-radius sphere swept 60 units along the aim, only when the
                // overlap found nothing.
                RaycastHit[] spherecasts = Physics.SphereCastAll(gunAim, 0.28f, aimDir, 60f, LayerMask.GetMask("Player", "Enemy", "PhysGrabObject"), QueryTriggerInteraction.Ignore);
                float bestSphereDist = float.MaxValue;
                Vector3 bestSpherePoint = Vector3.zero;
                Collider bestSphereCol = null;
                foreach (RaycastHit sHit in spherecasts)
                {
                    if (sHit.collider == null || sHit.collider.isTrigger) continue;
                    if (unitRoot != null && sHit.collider.transform.IsChildOf(unitRoot)) continue;
                    if (sHit.collider.gameObject == OmniPossessionManager.LocalPlayerObject) continue;
                    if (sHit.distance < bestSphereDist)
                    {
                        // Unity reports a zero point for casts that start already overlapping, so
                        // the bounds center is used then.
                        Vector3 p = sHit.point != Vector3.zero ? sHit.point : sHit.collider.bounds.center;
                        // Candidates with Default-layer geometry between gun and point are
                        // rejected, so shots do not pass through walls.
                        if (!Physics.Linecast(gunAim, p, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        {
                            bestSphereDist = sHit.distance;
                            bestSpherePoint = p;
                            bestSphereCol = sHit.collider;
                        }
                    }
                }

                if (bestSphereCol != null)
                {
                    hitLocal = bestSphereCol;
                    targetPoint = bestSpherePoint;
                }
                else
                {
                    // Forward cast from the aim source as a last fallback.
                    RaycastHit[] forwardHits = Physics.RaycastAll(aimSource.position, aimSource.forward, 100f, combatMask, QueryTriggerInteraction.Ignore);
                    float bestForwardDist = float.MaxValue;
                    foreach (RaycastHit hit in forwardHits)
                    {
                        if (hit.collider == null || hit.collider.isTrigger) continue;
                        if (unitRoot != null && hit.collider.transform.IsChildOf(unitRoot)) continue;
                        if (hit.collider.gameObject == OmniPossessionManager.LocalPlayerObject) continue;
                        // The dot uses the unnormalized offset, so any hit less than 0.05 units
                        // past the gun along the aim is dropped; this removes things between the
                        // camera and the gun.
                        if (Vector3.Dot(aimDir, hit.point - gunAim) < 0.05f) continue;
                        if (hit.distance < bestForwardDist)
                        {
                            bestForwardDist = hit.distance;
                            hitLocal = hit.collider;
                            // Pulled back 0.1 toward the gun so the point sits just in front of
                            // the hit surface.
                            targetPoint = hit.point - aimDir * 0.1f;
                        }
                    }
                }
            }

            if (hitLocal != null)
            {
                // Only a hit inside a PlayerAvatar hierarchy becomes targetPlayer; other hits
                // leave that field unchanged.
                PlayerAvatar pa = hitLocal.GetComponentInParent<PlayerAvatar>();
                if (pa != null) targetPlayerTransform = pa.transform;
            }

            // Shot parameters are written before the state switch so the Shoot state reads the new
            // target, fast mode and zero shots fired.
            invPointField?.SetValue(hunter, targetPoint);
            shootFastField?.SetValue(hunter, true);
            invHasTransField?.SetValue(hunter, false);
            shotsFiredField?.SetValue(hunter, 0);
            if (targetPlayerTransform != null)
            {
                targetPlayerField?.SetValue(hunter, targetPlayerTransform);
            }

            // Keep the native hurt collider inactive.
            if (hunter.hurtCollider != null)
            {
                hunter.hurtCollider.gameObject.SetActive(false);
            }

            SetHunterStateWithImpulse("Shoot");

            // Forward the target point through the native ShootRPC so all clients replay the shot.
            PhotonView photonView = hunter.GetComponent<PhotonView>();
            if (photonView != null && SemiFunc.IsMultiplayer())
            {
                OmniPossessionManager.IsModSendingRPC = true;
                // In multiplayer every client, this one included, replays the shot through
                // ShootRPC with the chosen point.
                photonView.RPC("ShootRPC", RpcTarget.All, targetPoint);
                OmniPossessionManager.IsModSendingRPC = false;
            }
            else
            {
                // Offline the method is called directly with an empty message info, assuming a
                // (Vector3, PhotonMessageInfo) signature.
                m_shootRpc?.Invoke(hunter, new object[] { targetPoint, default(PhotonMessageInfo) });
            }

            // Place the hurt collider at the target point.
            if (hunter.hurtCollider != null)
            {
                hunter.hurtCollider.hasCustomRaycastPosition = false;
                hunter.hurtCollider.transform.position = targetPoint;
                // Rotation is skipped when the target is at the gun's aim point, to avoid a zero
                // look direction.
                if ((targetPoint - gunAim).sqrMagnitude > 0.001f)
                {
                    hunter.hurtCollider.transform.rotation = Quaternion.LookRotation((targetPoint - gunAim).normalized);
                }
            }

            // Damage and knockback to the local hit target.
            if (hitLocal != null && (unitRoot == null || !hitLocal.transform.IsChildOf(unitRoot)))
            {
                Vector3 impactDir = (targetPoint - gunAim).normalized;
                // Falls back to the aim direction when the target coincides with the gun.
                if (impactDir.sqrMagnitude < 0.01f) impactDir = aimDir;

                Enemy hitEnemy = hitLocal.GetComponentInParent<Enemy>();
                // The hunter's own Enemy is never damaged.
                if (hitEnemy != null && hitEnemy != hunter.enemy)
                {
                    // Invoke EnemyHealth.Hurt via reflection.
                    Component enemyHealth = hitEnemy.GetComponent("EnemyHealth") ?? hitEnemy.GetComponentInChildren(typeof(Enemy).Assembly.GetType("EnemyHealth"));
                    if (enemyHealth != null)
                    {
                        MethodInfo hurtMethod = enemyHealth.GetType().GetMethod("Hurt", flags);
                        // Only a two-parameter Hurt is called, with 50 damage and the impact
                        // direction; failures are swallowed.
                        if (hurtMethod != null && hurtMethod.GetParameters().Length == 2)
                        {
                            try { hurtMethod.Invoke(enemyHealth, new object[] { 50, impactDir }); } catch { }
                        }
                    }
                }

                // Uses the collider's attached body, else one found in its parents; kinematic
                // bodies get no push.
                Rigidbody targetBody = hitLocal.attachedRigidbody ?? hitLocal.GetComponentInParent<Rigidbody>();
                if (targetBody != null && !targetBody.isKinematic)
                {
                    // An impulse of 25 along the impact direction.
                    targetBody.AddForce(impactDir * 25f, ForceMode.Impulse);
                }
            }
        }
    }
}
