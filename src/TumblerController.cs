/*
 * Lets the player drive an EnemyTumbler directly in place of its own AI. OnEnter caches the
 * tumbler and reflection handles to its private state fields, builds a lookup of its state enum,
 * hides its health bar and forces Idle. Each frame, HandleInputAndMovement turns keys and mouse
 * buttons into NavMeshAgent moves and state changes, and HandleCamera turns the mouse into a yaw
 * that both the body and a third-person orbit camera follow. ChangeState is the single path for
 * writing the enemy's state, and OnExit undoes the health bar and agent changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class TumblerController : IPossessedController
    {
        private EnemyTumbler tumbler;
        private const float CameraRadius = 3.5f; // Moderately distant player camera
        /// <summary>
        /// Maps each lower-cased name of the tumbler's state enum to its enum value, so ChangeState
        /// can look states up from plain strings.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        private FieldInfo currentStateField;
        private FieldInfo lookDirectionField;
        private BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        // The agent's acceleration before the 9999 written while possessed, put back by OnExit.
        private float originalAcceleration;

        public void OnEnter(GameObject enemyObject)
        {
            tumbler = enemyObject.GetComponent<EnemyTumbler>();
            NavMeshAgent enterAgent = tumbler.GetComponent<NavMeshAgent>();
            if (enterAgent != null) originalAcceleration = enterAgent.acceleration;

            // If a field name is not found, GetField returns null and later writes through these
            // handles are skipped by the null-conditional calls.
            currentStateField = typeof(EnemyTumbler).GetField("currentState", flags);
            lookDirectionField = typeof(EnemyTumbler).GetField("lookDirection", flags);

            if (currentStateField != null)
            {
                Type stateEnum = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (string name in Enum.GetNames(stateEnum))
                {
                    // Lower-casing the keys makes lookups case-insensitive, so "MoveToPlayer" is
                    // stored under "movetoplayer".
                    nativeStates[name.ToLower()] = Enum.Parse(stateEnum, name);
                }
            }

            var healthBar = tumbler.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                var prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, false);
            }

            // Forced because currentModState already starts as "idle", and because re-entering
            // keeps the value from the last possession; without the force the Idle state would not
            // be written.
            ChangeState("Idle", true);
        }

        /// <summary>
        /// Mirrors the last requested state in lower case, so repeated per-frame requests for the
        /// same state do nothing.
        /// </summary>
        private string currentModState = "idle";
        private float attackCooldown = 0f;

        public void HandleInputAndMovement()
        {
            if (tumbler == null) return;
            
            NavMeshAgent agent = tumbler.GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                if (!agent.enabled) agent.enabled = true;
                agent.updateRotation = false;
                agent.acceleration = 9999f;
                // Clearing the path every frame means only the manual Move calls below steer the
                // agent.
                agent.ResetPath();
            }

            if (attackCooldown > 0) attackCooldown -= Time.deltaTime;

            bool isHeavyMode = Input.GetMouseButton(1);

            // Right button held plus a fresh left click fires the attack: a forced Tumble, a hit
            // of 35 damage and 500 knockback in a 3.5 radius, then a 1 second cooldown. While the
            // cooldown runs, no state changes other than this forced one happen, including Tell
            // and the movement states.
            if (isHeavyMode && Input.GetMouseButtonDown(0) && attackCooldown <= 0)
            {
                ChangeState("Tumble", true);
                DamageMonstersInFront(CameraRadius, 35f, 500f);
                attackCooldown = 1.0f;
            }
            else if (isHeavyMode && attackCooldown <= 0)
            {
                ChangeState("Tell");
            }

            float inputX = 0f, inputZ = 0f;
            if (Input.GetKey(KeyCode.W)) inputZ += 1f;
            if (Input.GetKey(KeyCode.S)) inputZ -= 1f;
            if (Input.GetKey(KeyCode.A)) inputX -= 1f;
            if (Input.GetKey(KeyCode.D)) inputX += 1f;

            Vector3 moveDir = Vector3.zero;
            if (OmniPossessionManager.MainCamera != null)
            {
                Vector3 camForwardActual = OmniPossessionManager.MainCamera.transform.forward;
                Vector3 camRightActual = OmniPossessionManager.MainCamera.transform.right;
                camForwardActual.y = 0;
                camRightActual.y = 0;
                // Flattening both axes keeps movement on the ground plane, and the final normalize
                // gives W+D a length of 1 rather than about 1.41. W and S together cancel to zero.
                moveDir = (camForwardActual.normalized * inputZ + camRightActual.normalized * inputX).normalized;
            }

            if (agent != null)
            {
                bool isRun = Input.GetKey(KeyCode.LeftShift);
                // Heavy mode takes priority over Shift, so speed is 2.5 when aiming, 6.5 when
                // running, otherwise 3.5.
                float speed = isHeavyMode ? 2.5f : (isRun ? 6.5f : CameraRadius);

                // moveDir is either zero or of length 1, so this only tests whether there is any
                // input. With no camera it stays zero and the tumbler idles.
                if (moveDir.magnitude > 0.1f)
                {
                    agent.Move(moveDir * speed * Time.deltaTime);
                    if (!isHeavyMode && attackCooldown <= 0) ChangeState(isRun ? "MoveToPlayer" : "Roam");
                }
                else
                {
                    agent.velocity = Vector3.zero;
                    if (!isHeavyMode && attackCooldown <= 0) ChangeState("Idle");
                }
            }
        }

        private void DamageMonstersInFront(float radius, float damage, float knockback)
        {
            // The hit sphere is centred 1.5 units ahead of the tumbler and 1 unit up.
            Vector3 attackPos = tumbler.transform.position + (tumbler.transform.forward * 1.5f) + (Vector3.up * 1.0f);
            Collider[] colliders = Physics.OverlapSphere(attackPos, radius);
            HashSet<Transform> struck = new HashSet<Transform>();
            foreach (Collider col in colliders)
            {
                if (col.transform.root == tumbler.transform.root) continue;
                if (OmniPossessionManager.LocalPlayerObject != null && col.transform.root == OmniPossessionManager.LocalPlayerObject.transform.root) continue; // Skip local player only
                // Hits are de-duplicated by root transform, so a body made of several colliders
                // takes damage and knockback once.
                if (!struck.Add(col.transform.root)) continue; // A unit is struck once, however many colliders it has

                bool isPlayer = col.GetComponentInParent<PlayerAvatar>() != null;
                var comps = col.GetComponentsInParent<MonoBehaviour>();
                foreach (var comp in comps)
                {
                    // The first component up the parent chain with a public method named Damage or
                    // Hurt is called with the damage as its one argument, and the search stops
                    // there.
                    var dm = comp.GetType().GetMethod("Damage") ?? comp.GetType().GetMethod("Hurt");
                    if (dm != null)
                    {
                        dm.Invoke(comp, new object[] { damage });
                        break;
                    }
                }

                // Players are damaged but not pushed. Other non-kinematic bodies get an impulse of
                // forward × 500 plus 200 upward.
                if (!isPlayer)
                {
                    Rigidbody rb = col.GetComponentInParent<Rigidbody>();
                    if (rb != null && !rb.isKinematic) rb.AddForce((tumbler.transform.forward * knockback) + (Vector3.up * 200f), ForceMode.Impulse);
                }
            }
        }

        private void ChangeState(string newState, bool forceImpulse = false)
        {
            // A forced call goes through even when the state is unchanged. currentModState updates
            // even when the name has no matching enum value, and in that case nothing is written
            // to the tumbler.
            if (currentModState != newState.ToLower() || forceImpulse)
            {
                currentModState = newState.ToLower();
                if (nativeStates.TryGetValue(newState.ToLower(), out object stateEnumValue))
                {
                    currentStateField?.SetValue(tumbler, stateEnumValue);
                    
                    // A forced change marks the state as newly entered, zeroes its timer, and in
                    // multiplayer sends UpdateStateRPC with the enum value to all clients.
                    if (forceImpulse)
                    {
                        FieldInfo impulseField = typeof(EnemyTumbler).GetField("stateImpulse", flags);
                        impulseField?.SetValue(tumbler, true);

                        FieldInfo timerField = typeof(EnemyTumbler).GetField("stateTimer", flags);
                        timerField?.SetValue(tumbler, 0f);

                        PhotonView view = tumbler.GetComponent<PhotonView>();
                        if (view != null && SemiFunc.IsMultiplayer())
                        {
                            // The manager flag is raised only for the duration of this send and is
                            // lowered right after.
                            OmniPossessionManager.IsModSendingRPC = true;
                            view.RPC("UpdateStateRPC", RpcTarget.All, stateEnumValue);
                            OmniPossessionManager.IsModSendingRPC = false;
                        }
                    }
                }
            }
        }

        public void HandleCamera()
        {
            if (tumbler == null || OmniPossessionManager.MainCamera == null) return;

            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            // Mouse deltas are scaled by 3.5 per frame. Pitch is clamped to ±45 degrees, while yaw
            // accumulates freely.
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            Quaternion bodyRot = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            
            // The body and its lookDirection follow yaw only, so tilting the camera never tips the
            // tumbler.
            tumbler.transform.rotation = bodyRot;
            lookDirectionField?.SetValue(tumbler, bodyRot);

            Vector3 targetPos = tumbler.transform.position + Vector3.up * 1.5f;
            var enemyComp = tumbler.GetComponent("Enemy");
            if (enemyComp != null)
            {
                // The Enemy component's CenterTransform is used as the orbit target when present.
                // Otherwise the camera targets a point 1.5 units above the tumbler's origin.
                var ctField = enemyComp.GetType().GetField("CenterTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (ctField != null && ctField.GetValue(enemyComp) is Transform ct && ct != null)
                {
                    targetPos = ct.position;
                }
            }

            // The camera sits 3.5 units behind the target along its own view direction. For
            // example, at pitch 0 and yaw 0 it sits at target minus (0, 0, 3.5), looking along +Z.
            OmniPossessionManager.MainCamera.transform.position = targetPos - (camRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }

        public void OnExit()
        {
            if (tumbler == null) return;
            var healthBar = tumbler.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                var prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, true);
            }
            NavMeshAgent agent = tumbler.GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                // Rotation control goes back to the agent. Acceleration is restored to the value
                // captured in OnEnter, which stays 0 if the tumbler had no agent at that time.
                agent.enabled = true;
                agent.updateRotation = true;
                agent.acceleration = originalAcceleration;
            }
        }
    }
}
