using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    /// <summary>
    /// Unlike the other controllers, keeps the NavMeshAgent enabled and steers it by writing
    /// velocity; the Rigidbody is left untouched.
    /// </summary>
    public class TricycleController : IPossessedController
    {
        private EnemyTricycle tricycle;
        // Camera Radius = 4.5
        private const float CameraRadius = 4.5f;
        /// <summary>
        /// Values are stored as int and converted back with Enum.ToObject; SetStateRPC sends the
        /// int.
        /// </summary>
        private Dictionary<string, int> nativeStates = new Dictionary<string, int>();
        private BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private string currentModState = "idle";
        /// <summary>
        /// Seconds left in the current attack; while above zero, input is ignored and the agent is
        /// held still.
        /// </summary>
        private float attackCooldown = 0f;
        private FieldInfo currentStateField;
        // The agent's acceleration before the 9999 written while possessed, put back by OnExit.
        private float originalAcceleration;

        public void OnEnter(GameObject enemyObject)
        {
            this.tricycle = enemyObject.GetComponent<EnemyTricycle>();
            NavMeshAgent enterAgent = tricycle.GetComponent<NavMeshAgent>();
            if (enterAgent != null) originalAcceleration = enterAgent.acceleration;
            currentStateField = typeof(EnemyTricycle).GetField("currentState", flags);
            
            if (currentStateField != null)
            {
                Type enumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (string name in Enum.GetNames(enumType))
                {
                    nativeStates[name.ToLower()] = (int)Enum.Parse(enumType, name);
                }
            }

            var healthBar = tricycle.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (tricycle == null) return;

            if (attackCooldown > 0f)
            {
                attackCooldown -= Time.deltaTime;
                
                // AttackDive sets 2.0, so the dive strikes once, on the frame the timer passes 1
                // second, hitting what is in the sphere then.
                if (currentModState == "attackdive" && attackCooldown <= 1.0f && attackCooldown + Time.deltaTime > 1.0f)
                {
                    DamageMonstersInFront(3.5f, 40f, 600f);
                }

                // Input resumes in this same frame, because the check below sees the cooldown at
                // or below zero.
                if (attackCooldown <= 0f) ChangeState("Idle"); 
            }

            // Synchronize AI Path with player keyboard inputs
            var agent = tricycle.GetComponent<NavMeshAgent>();
            if (attackCooldown <= 0f)
            {
                if (agent != null)
                {
                    if (!agent.enabled) agent.enabled = true;
                    agent.updateRotation = false; // We handle rotation manual control
                    agent.acceleration = 9999f; // Override standard stops for sharp turns/drifts
                }

                // Native Bell Attack
                if (Input.GetMouseButtonDown(1)) 
                {
                    string[] bells = { "BellRing", "BellRing2", "BellRing3" };
                    // Integer Range excludes its maximum, so all three bells can be picked; forced
                    // so repeating the same bell re-triggers it.
                    ChangeState(bells[UnityEngine.Random.Range(0, bells.Length)], true);
                    // Bell attacks lock input for 1.5 seconds, the dive for 2.0.
                    attackCooldown = 1.5f;
                }
                // Native Wind-up Attack
                else if (Input.GetMouseButtonDown(0)) 
                {
                    ChangeState("AttackDive", true);
                    attackCooldown = 2.0f;
                }
                else
                {
                    // Movement Axes
                    float moveSideways = 0f; float moveForwardBackward = 0f;
                    if (Input.GetKey(KeyCode.W)) moveForwardBackward++;
                    if (Input.GetKey(KeyCode.S)) moveForwardBackward--;
                    if (Input.GetKey(KeyCode.A)) moveSideways--;
                    if (Input.GetKey(KeyCode.D)) moveSideways++;

                    Vector3 moveDir = Vector3.zero;
                    if (OmniPossessionManager.MainCamera != null)
                    {
                        Vector3 fwd = OmniPossessionManager.MainCamera.transform.forward;
                        Vector3 right = OmniPossessionManager.MainCamera.transform.right;
                        fwd.y = 0f; right.y = 0f;
                        moveDir = (fwd.normalized * moveForwardBackward + right.normalized * moveSideways).normalized;
                    }

                    if (agent != null)
                    {
                        // Clears any destination so only the velocity written below moves the
                        // agent.
                        agent.ResetPath();
                        bool isShiftHeld = Input.GetKey(KeyCode.LeftShift);
                        // Shift doubles speed from 3.5 to 7 and selects RoamAggro instead of Roam.
                        float targetSpeed = isShiftHeld ? 7.0f : 3.5f;

                        if (moveDir.magnitude > 0.1f)
                        {
                            agent.velocity = moveDir * targetSpeed;
                            tricycle.transform.rotation = Quaternion.Slerp(tricycle.transform.rotation, Quaternion.LookRotation(moveDir), 15f * Time.deltaTime);
                            // Not forced, so the state is only rewritten and broadcast when the
                            // mode changes.
                            ChangeState(isShiftHeld ? "RoamAggro" : "Roam");
                        }
                        else
                        {
                            agent.velocity = Vector3.zero;
                            ChangeState("Idle");
                        }
                    }
                }
            }
            else
            {
                // Wind-up timer freeze
                if (agent != null && agent.enabled) agent.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Hits everything in a sphere centred 2 units ahead of and 1 above the tricycle, except
        /// its own and the local player's colliders. Each unit struck calls the first parent behaviour
        /// with a public Damage or Hurt method, passing damage as the only argument.
        /// </summary>
        private void DamageMonstersInFront(float radius, float damage, float knockback)
        {
            Vector3 impactPos = tricycle.transform.position + (tricycle.transform.forward * 2.0f) + Vector3.up * 1.0f;
            Collider[] hitCols = Physics.OverlapSphere(impactPos, radius);
            HashSet<Transform> struck = new HashSet<Transform>();
            foreach (var col in hitCols)
            {
                // Ignore Tricycle and local player colliders, and a unit already struck through another collider
                if (col.transform.root == this.tricycle.transform.root) continue;
                if (OmniPossessionManager.LocalPlayerObject != null && col.transform.root == OmniPossessionManager.LocalPlayerObject.transform.root) continue;
                if (!struck.Add(col.transform.root)) continue;
                
                bool isPlayer = col.GetComponentInParent<PlayerAvatar>() != null;
                MonoBehaviour[] behaviours = col.GetComponentsInParent<MonoBehaviour>();
                foreach (var b in behaviours)
                {
                    var dmgMethod = b.GetType().GetMethod("Damage") ?? b.GetType().GetMethod("Hurt");
                    if (dmgMethod != null) { dmgMethod.Invoke(b, new object[] { damage }); break; }
                }
                if (!isPlayer)
                {
                    var rb = col.GetComponentInParent<Rigidbody>();
                    // Only non-player, non-kinematic bodies are pushed; with knockback 600 the
                    // impulse is 600 forward plus 200 up.
                    if (rb != null && !rb.isKinematic) rb.AddForce((tricycle.transform.forward * knockback) + (Vector3.up * 200f), ForceMode.Impulse);
                }
            }
        }

        private void ChangeState(string newState, bool forceImpulse = false)
        {
            if (currentModState != newState.ToLower() || forceImpulse)
            {
                currentModState = newState.ToLower();
                if (nativeStates.TryGetValue(newState.ToLower(), out int enumInt))
                {
                    object castedState = Enum.ToObject(currentStateField.FieldType, enumInt);
                    currentStateField?.SetValue(tricycle, castedState);
                    // This enemy re-arms its state through stateStart rather than stateImpulse.
                    typeof(EnemyTricycle).GetField("stateStart", flags)?.SetValue(tricycle, true);
                    typeof(EnemyTricycle).GetField("stateTimer", flags)?.SetValue(tricycle, 0f);

                    PhotonView pv = tricycle.GetComponent<PhotonView>();
                    if (pv != null && SemiFunc.IsMultiplayer())
                    {
                        OmniPossessionManager.IsModSendingRPC = true;
                        pv.RPC("SetStateRPC", RpcTarget.All, enumInt);
                        OmniPossessionManager.IsModSendingRPC = false;
                    }
                }
            }
        }

        public void HandleCamera()
        {
            if (tricycle == null || OmniPossessionManager.MainCamera == null) return;

            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * 3.5f;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * 3.5f;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            // Find Enemy.CenterTransform dynamically
            Quaternion targetRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // Falls back to 1.5 units above the pivot when no CenterTransform is found; the orbit
            // radius is 4.5.
            Vector3 finalCenter = tricycle.transform.position + Vector3.up * 1.5f;

            var enemyRoot = tricycle.GetComponent("Enemy");
            if (enemyRoot != null)
            {
                FieldInfo centerField = enemyRoot.GetType().GetField("CenterTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (centerField != null)
                {
                    Transform centerTransform = centerField.GetValue(enemyRoot) as Transform;
                    if (centerTransform != null)
                    {
                        finalCenter = centerTransform.position;
                    }
                }
            }

            OmniPossessionManager.MainCamera.transform.position = finalCenter - (targetRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = targetRot;
        }

        public void OnExit()
        {
            if (tricycle == null) return;
            
            var healthBar = tricycle.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, true);
            }
            
            // Restores rotation control to the agent; the position is not snapped and the
            // Rigidbody was never changed.
            var agent = tricycle.GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                agent.enabled = true;
                agent.updateRotation = true;
                agent.acceleration = originalAcceleration;
            }
        }
    }
}
