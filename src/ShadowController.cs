/*
 * Lets the player steer a possessed shadow enemy by hand. OnEnter caches the enemy's private state
 * fields by reflection and maps each state enum name, lowercased, to its value. Each frame,
 * HandleInputAndMovement moves the NavMeshAgent from WASD relative to the camera and runs a timed
 * attack cycle, and HandleCamera orbits the camera and turns the enemy to its yaw. OnEnter must
 * run first: until it fills nativeStates, no state change has any effect. OnExit turns the health
 * bar back on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class ShadowController : IPossessedController
    {
        private EnemyShadow shadow;
        /// <summary>
        /// Keys are lowercased enum names. A name that is not in the enum finds no entry and
        /// silently changes nothing.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        private BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private FieldInfo currentStateField;
        private FieldInfo stateTimerField;

        private string currentModState = "follow";
        /// <summary>
        /// Seconds left in the current attack. It is set to 2.5 when an attack starts, and the
        /// enemy returns to Follow when it reaches 0.
        /// </summary>
        private float attackCooldown = 0f;
        private bool hasDealtDamage = false;
        /// <summary>
        /// Distance the camera sits behind the pivot along its view direction.
        /// </summary>
        private const float CameraRadius = 4f;

        public void OnEnter(GameObject enemyObject)
        {
            shadow = enemyObject.GetComponent<EnemyShadow>();
            // Both fields are looked up once and reused every frame. If a field is missing it
            // stays null, and the ?. calls below skip it.
            currentStateField = typeof(EnemyShadow).GetField("currentState", flags);
            stateTimerField = typeof(EnemyShadow).GetField("stateTimer", flags);

            if (currentStateField != null)
            {
                Type enumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (string name in Enum.GetNames(enumType))
                {
                    // Lowercasing lets names such as "StuckAttack" match the enum regardless of
                    // its casing. If two enum names differ only in case, the later one overwrites
                    // the earlier.
                    nativeStates[name.ToLower()] = Enum.Parse(enumType, name);
                }
            }

            // The health bar is found by type name and switched off through its enabled property.
            // OnExit turns it back on.
            Component healthBar = shadow.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo prop = healthBar.GetType().GetProperty("enabled");
                if (prop != null) prop.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (shadow == null) return;
            EnsureTargetPlayer();

            // Each axis ends in -1, 0 or 1, and opposite keys cancel to 0.
            float h = 0f, v = 0f;
            if (Input.GetKey(KeyCode.W)) v += 1f;
            if (Input.GetKey(KeyCode.S)) v -= 1f;
            if (Input.GetKey(KeyCode.A)) h -= 1f;
            if (Input.GetKey(KeyCode.D)) h += 1f;

            Vector3 moveDir = Vector3.zero;
            if (OmniPossessionManager.MainCamera != null)
            {
                Vector3 forward = OmniPossessionManager.MainCamera.transform.forward;
                Vector3 right = OmniPossessionManager.MainCamera.transform.right;
                // Zeroing y keeps camera pitch from tilting movement, and the final normalize
                // stops diagonals being faster. For example, W+D with the camera facing +z gives
                // about (0.707, 0, 0.707).
                forward.y = 0; right.y = 0;
                moveDir = (forward.normalized * v + right.normalized * h).normalized;
            }

            NavMeshAgent agent = shadow.GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                if (!agent.enabled) agent.enabled = true;
                // Clearing the path and velocity every frame keeps the agent's own navigation from
                // adding to the manual step. Move then shifts the enemy 4 units per second along
                // moveDir.
                if (agent.hasPath) agent.ResetPath();
                agent.velocity = Vector3.zero;
                if (moveDir.magnitude > 0.1f)
                {
                    agent.Move(moveDir * 4.0f * Time.deltaTime);
                }
            }

            if (attackCooldown > 0f)
            {
                attackCooldown -= Time.deltaTime;
                // Timeline of an attack: the click sets 2.5, damage lands once when the value
                // falls to 1.5 (about one second later), and Follow is sent at 0.
                if (attackCooldown <= 1.5f && !hasDealtDamage)
                {
                    DamageMonstersInFront(3.5f, 50f, 1000f);
                    hasDealtDamage = true;
                }
                
                if (attackCooldown <= 0f)
                {
                    // Sends an RPC back to Follow, which stands for this frame unless a click here
                    // starts the next attack at once.
                    TriggerStateChange("Follow", true);
                    if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
                }
            }

            // With no attack running, a click starts one. Otherwise the state is held at Follow
            // while moving and CoolDown while standing still.
            if (attackCooldown <= 0f)
            {
                if (Input.GetMouseButtonDown(0))
                {
                    TriggerAttack("Slap");
                }
                else if (Input.GetMouseButtonDown(1))
                {
                    TriggerAttack("StuckAttack");
                }
                else
                {
                    KeepStateLocked(moveDir.magnitude > 0.1f ? "Follow" : "CoolDown");
                }
            }
        }

        /// <summary>
        /// Resetting hasDealtDamage lets the damage step fire exactly once in this new cycle.
        /// </summary>
        private void TriggerAttack(string newState)
        {
            TriggerStateChange(newState, false);
            attackCooldown = 2.5f; 
            hasDealtDamage = false;
        }

        /// <summary>
        /// Sets the state, raises stateImpulse and zeroes stateTimer on the local enemy, then in
        /// multiplayer broadcasts the same enum value to every client. IsModSendingRPC is true only
        /// for the length of that RPC call.
        /// </summary>
        private void TriggerStateChange(string stateName, bool forceImpulse)
        {
            currentModState = stateName;
            if (nativeStates.TryGetValue(stateName.ToLower(), out object nativeState))
            {
                currentStateField?.SetValue(shadow, nativeState);
                typeof(EnemyShadow).GetField("stateImpulse", flags)?.SetValue(shadow, true);
                
                stateTimerField?.SetValue(shadow, 0f);

                Photon.Pun.PhotonView pv = shadow.GetComponent<Photon.Pun.PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    pv.RPC("UpdateStateRPC", Photon.Pun.RpcTarget.All, nativeState);
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }

        /// <summary>
        /// Runs on idle frames and writes only the local fields. It uses no stateImpulse and no
        /// RPC, and sets stateTimer to 100 where TriggerStateChange sets 0.
        /// </summary>
        private void KeepStateLocked(string stateName)
        {
            currentModState = stateName;
            if (nativeStates.TryGetValue(stateName.ToLower(), out object nativeState))
            {
                currentStateField?.SetValue(shadow, nativeState);
                stateTimerField?.SetValue(shadow, 100f);
            }
        }

        private void DamageMonstersInFront(float radius, float damage, float knockback)
        {
            // The sphere centre is 2 units ahead and 1 unit up. With the 3.5 radius used by the
            // attack, it reaches about 5.5 units in front.
            Vector3 attackPoint = shadow.transform.position + shadow.transform.forward * 2.0f + Vector3.up * 1.0f;
            Collider[] hits = Physics.OverlapSphere(attackPoint, radius);
            HashSet<Transform> struck = new HashSet<Transform>();
            
            foreach (var hit in hits)
            {
                // Skips the shadow itself and the local player, and a unit already struck through
                // another of its colliders.
                if (hit.transform.root == shadow.transform.root) continue;
                if (OmniPossessionManager.LocalPlayerObject != null && hit.transform.root == OmniPossessionManager.LocalPlayerObject.transform.root) continue;
                // Struck units are tracked by root transform, so a unit with several colliders is
                // handled once.
                if (!struck.Add(hit.transform.root)) continue;
                
                bool isPlayer = hit.GetComponentInParent<PlayerAvatar>() != null;

                var monoComponents = hit.GetComponentsInParent<MonoBehaviour>();
                foreach (var c in monoComponents)
                {
                    // Only the first component on the hit or its parents with a public Damage
                    // (tried first) or Hurt method is called, with damage as its single argument.
                    var m = c.GetType().GetMethod("Damage") ?? c.GetType().GetMethod("Hurt");
                    if (m != null)
                    {
                        m.Invoke(c, new object[] { damage });
                        break;
                    }
                }

                // Players get damage but no push. Other units with a non-kinematic Rigidbody get a
                // forward impulse of knockback plus 300 upward.
                if (!isPlayer)
                {
                    Rigidbody rb = hit.GetComponentInParent<Rigidbody>();
                    if (rb != null && !rb.isKinematic)
                    {
                        rb.AddForce(shadow.transform.forward * knockback + Vector3.up * 300f, ForceMode.Impulse);
                    }
                }
            }
        }

        private void EnsureTargetPlayer()
        {
            // Keeps the shadow's playerTarget valid. If it is empty, or its isDisabled flag is
            // true, the first PlayerAvatar found with isDisabled false replaces it. If none
            // qualify, the target is left as it was.
            FieldInfo playerField = typeof(EnemyShadow).GetField("playerTarget", flags);
            PlayerAvatar target = playerField?.GetValue(shadow) as PlayerAvatar;
            bool isDisabled = false;
            if (target != null)
            {
                FieldInfo disabledField = target.GetType().GetField("isDisabled", flags);
                isDisabled = disabledField != null && (bool)disabledField.GetValue(target);
            }

            if (target == null || isDisabled)
            {
                PlayerAvatar[] allPlayers = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
                foreach (var p in allPlayers)
                {
                    FieldInfo disabledField = p.GetType().GetField("isDisabled", flags);
                    if (disabledField != null && !(bool)disabledField.GetValue(p))
                    {
                        playerField?.SetValue(shadow, p);
                        break;
                    }
                }
            }
        }

        public void HandleCamera()
        {
            if (shadow == null || OmniPossessionManager.MainCamera == null) return;
            
            // Mouse deltas are scaled by 3.5, and pitch is clamped to ±45 degrees so the orbit
            // never flips over the top.
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * 3.5f;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * 3.5f;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);
            
            Quaternion hRot = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            // The enemy faces the camera's yaw, so WASD and the attack sphere follow where the
            // player is looking.
            shadow.transform.rotation = hRot; 

            // The default pivot is 1.5 units above the feet. The Enemy component's CenterTransform
            // replaces it when that is found.
            Vector3 pivot = shadow.transform.position + Vector3.up * 1.5f;
            Component enemyComp = shadow.GetComponent("Enemy");
            Transform centerTransform = null;
            if (enemyComp != null)
            {
                FieldInfo centerField = enemyComp.GetType().GetField("CenterTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (centerField != null)
                {
                    centerTransform = centerField.GetValue(enemyComp) as Transform;
                    if (centerTransform != null) pivot = centerTransform.position;
                }
            }

            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // With pitch 0, yaw 0 and a pivot at (0, 1.5, 0), the camera lands at (0, 1.5, -4),
            // looking at the pivot.
            OmniPossessionManager.MainCamera.transform.position = pivot - (camRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }

        public void OnExit()
        {
            if (shadow == null) return;
            
            Component healthBar = shadow.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo prop = healthBar.GetType().GetProperty("enabled");
                if (prop != null) prop.SetValue(healthBar, true);
            }
            
            NavMeshAgent agent = shadow.GetComponent<NavMeshAgent>();
            // The agent is left enabled. Its path and velocity are not restored here.
            if (agent != null) agent.enabled = true;
        }
    }
}
