/*
 * Lets the player steer an EnemyFloater as a hovering body. OnEnter reflects its state fields and
 * enum values, makes its Rigidbody kinematic and hides its health bar. HandleInputAndMovement
 * moves it each frame relative to the camera and keeps it just above the navmesh. It also runs a
 * hold-and-release attack through two countdowns that block the ordinary roam, sneak and idle
 * states. HandleCamera orbits the shared camera, and OnExit snaps it back to the navmesh and
 * re-enables its agent and health bar. All state changes go through SendStateRPC, which skips a
 * name equal to the last one sent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class FloaterController : IPossessedController
    {
        /// <summary>
        /// The per-frame and exit methods return early while this is null.
        /// </summary>
        private EnemyFloater? floater;
        /// <summary>
        /// Lowercase enum name to enum value for currentState, filled in OnEnter.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        /// <summary>
        /// Seconds left between releasing the button and the Attack state. Zero or below means no
        /// attack is pending.
        /// </summary>
        private float attackTimer = 0f;
        /// <summary>
        /// True from mouse-down to mouse-up.
        /// </summary>
        private bool isCharging = false;
        /// <summary>
        /// Last name passed to SendStateRPC, reset in OnEnter so the first state after entry is
        /// always applied.
        /// </summary>
        private string currentFloaterState = "";
        /// <summary>
        /// Seconds the attack is held before the floater returns to Idle.
        /// </summary>
        private float postAttackTimer = 0f;
        
        /// <summary>
        /// Reflected in OnEnter. A missing field stays null and its writes are skipped.
        /// </summary>
        private FieldInfo? currentStateField;
        private FieldInfo? stateImpulseField;
        private FieldInfo? stateTimerField;
        
        private const float CameraRadius = 4f; // Small floater, tighter camera
        
        public void OnEnter(GameObject enemyObject)
        {
            floater = enemyObject.GetComponent<EnemyFloater>();
             
             // Reset state tracker
             isCharging = false;
             // Cleared on each entry so a countdown left from an earlier possession cannot fire.
             attackTimer = 0f;
             postAttackTimer = 0f;
             currentFloaterState = "";
             
             BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
             currentStateField = typeof(EnemyFloater).GetField("currentState", flags);
             stateImpulseField = typeof(EnemyFloater).GetField("stateImpulse", flags);
             stateTimerField = typeof(EnemyFloater).GetField("stateTimer", flags);
            
            // Cache Floater State Enum names and native enum values for safe setting via Reflection
            if (currentStateField != null)
            {
                Type enumType = currentStateField.FieldType;
                nativeStates.Clear();
                string[] stateNames = Enum.GetNames(enumType);
                foreach (string stateName in stateNames)
                {
                    nativeStates[stateName.ToLower()] = Enum.Parse(enumType, stateName);
                }
            }

             Rigidbody? rb = floater.GetComponent<Rigidbody>();
             // Kinematic so only the direct transform writes below move it.
             if (rb != null) rb.isKinematic = true;

             // Disable Floater's health bar UI
             Component? healthBar = floater.GetComponent("EnemyHealthBar");
             if (healthBar != null)
             {
                 var prop = healthBar.GetType().GetProperty("enabled");
                 prop?.SetValue(healthBar, false);
             }
        }
        
        public void HandleInputAndMovement()
        {
            if (floater == null) return;
            
            // Both the full and the short type name are tried. The agent is switched off every
            // frame through its reflected enabled property.
            Component? agent = floater.GetComponent("UnityEngine.AI.NavMeshAgent") ?? floater.GetComponent("NavMeshAgent");
            if (agent != null)
            {
                var prop = agent.GetType().GetProperty("enabled");
                prop?.SetValue(agent, false);
            }
            
            float moveX = 0f;
            float moveZ = 0f;
            
            // Each axis ends at -1, 0 or +1, and opposite keys cancel.
            if (Input.GetKey(KeyCode.W)) moveZ += 1f;
            if (Input.GetKey(KeyCode.S)) moveZ -= 1f;
            if (Input.GetKey(KeyCode.A)) moveX -= 1f;
            if (Input.GetKey(KeyCode.D)) moveX += 1f;
            
            Vector3 moveDir = Vector3.zero;
            if (OmniPossessionManager.MainCamera != null)
            {
                Vector3 forward = OmniPossessionManager.MainCamera.transform.forward;
                Vector3 right = OmniPossessionManager.MainCamera.transform.right;
                forward.y = 0f;
                right.y = 0f;
                moveDir = (forward.normalized * moveZ + right.normalized * moveX).normalized;
            }
            
            // 3.2 units per second normally, dropping to 1.5 while the right button is held.
            float moveSpeed = 3.2f; // Faster hover speed
            // When this countdown ends, Idle is sent and charging is cleared.
            if (postAttackTimer > 0f) {
                postAttackTimer -= Time.deltaTime;
                if (postAttackTimer <= 0f) {
                    SendStateRPC("Idle");
                    isCharging = false;
                }
                floater.SendMessage("FloatingAnimation", SendMessageOptions.DontRequireReceiver);
            }

            // Trace: releasing the button sets 1.2 s. About 1.2 s later Attack is sent and
            // postAttackTimer becomes 2. It starts counting the next frame, and Idle follows about
            // 2 s after that.
            if (attackTimer > 0f) {
                attackTimer -= Time.deltaTime;
                if (attackTimer <= 0f) {
                    SendStateRPC("Attack");
                    postAttackTimer = 2.0f;
                }
                floater.SendMessage("FloatingAnimation", SendMessageOptions.DontRequireReceiver);
            }
            
            if (Input.GetKey(KeyCode.Mouse1)) moveSpeed = 1.5f; // Slow hover when sneaking
            
            Vector3 targetPos = floater.transform.position;
            if (moveDir.magnitude > 0.1f)
            {
                targetPos += moveDir * moveSpeed * Time.deltaTime;
                
                // While charging or during either countdown, movement leaves the attack states in
                // place.
                if (!isCharging && attackTimer <= 0f && postAttackTimer <= 0f) {
                    if (!Input.GetKey(KeyCode.Mouse1))
                        SendStateRPC("Roam");
                    else
                        SendStateRPC("Sneak");
                }
            }
            else
            {
                if (!isCharging && attackTimer <= 0f && postAttackTimer <= 0f) {
                    // Holding the right button while still keeps the current state, e.g. Sneak.
                    if (!Input.GetKey(KeyCode.Mouse1))
                        SendStateRPC("Idle");
                }
            }
            
            // Dynamic Hover Height
            float targetHoverY = targetPos.y;
            // Hover height follows the nearest navmesh point within 5 units. With none, the target
            // keeps its current height.
            if (UnityEngine.AI.NavMesh.SamplePosition(targetPos, out UnityEngine.AI.NavMeshHit navHit, 5f, UnityEngine.AI.NavMesh.AllAreas))
            {
                targetHoverY = navHit.position.y + 0.3f; // Hover 0.3m above ground
            }
            // A factor of deltaTime × 12 closes a share of the gap each frame: at 60 fps about 20%
            // of the remaining distance.
            targetPos.y = Mathf.Lerp(floater.transform.position.y, targetHoverY, Time.deltaTime * 12f); // Very fast vertical response
            
            floater.transform.position = targetPos;
            
            // Trigger floating wave animation
            floater.SendMessage("FloatingAnimation", SendMessageOptions.DontRequireReceiver);
            
            // DASH ATTACK CHARGE Logic
            if (Input.GetMouseButtonDown(0) && !isCharging)
            {
                SendStateRPC("ChargeAttack");
                isCharging = true;
            }
            else if (Input.GetMouseButtonUp(0) && isCharging)
            {
                SendStateRPC("DelayAttack");
                isCharging = false;
                attackTimer = 1.2f;
            }
        }
        
        /// <summary>
        /// Same orbit as the other controllers, with pitch limited to -45 to 60 degrees and the
        /// camera 4 units back.
        /// </summary>
        public void HandleCamera()
        {
            if (floater == null || OmniPossessionManager.MainCamera == null) return;
            
            float mouseX = Input.GetAxis("Mouse X") * 3.5f;
            float mouseY = Input.GetAxis("Mouse Y") * 3.5f;
            
            OmniPossessionManager.CameraYaw += mouseX;
            OmniPossessionManager.CameraPitch -= mouseY;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 60f);
            
            floater.transform.rotation = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            
            Vector3 lookTarget = (floater.enemy != null && floater.enemy.CenterTransform != null) ? floater.enemy.CenterTransform.position : floater.transform.position + Vector3.up * 1f;
            
            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            OmniPossessionManager.MainCamera.transform.position = lookTarget - (camRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }
        
        /// <summary>
        /// Undoes OnEnter: the body is no longer kinematic and the agent is enabled again. Before
        /// that, the floater moves to the nearest navmesh point within 5 units, or stays put if
        /// there is none. The health bar is then shown.
        /// </summary>
        public void OnExit()
        {
             if (floater == null) return;
             
             Rigidbody? rb = floater.GetComponent<Rigidbody>();
             if (rb != null) rb.isKinematic = false;

            Component? agent = floater.GetComponent("UnityEngine.AI.NavMeshAgent") ?? floater.GetComponent("NavMeshAgent");
            if (agent != null)
            {
                 if (UnityEngine.AI.NavMesh.SamplePosition(floater.transform.position, out UnityEngine.AI.NavMeshHit navHit, 5f, UnityEngine.AI.NavMesh.AllAreas))
                 {
                      floater.transform.position = navHit.position;
                 }
                var prop = agent.GetType().GetProperty("enabled");
                prop?.SetValue(agent, true);
            }
            Component? healthBar = floater.GetComponent("EnemyHealthBar");
            if (healthBar != null) healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, true);
        }
        
        /// <summary>
        /// Records the name before the enum lookup, so an unknown name is still remembered and
        /// blocks a repeat of itself.
        /// </summary>
        private void SendStateRPC(string stateName)
        {
            if (currentFloaterState == stateName) return;
            currentFloaterState = stateName;
            
            if (nativeStates.TryGetValue(stateName.ToLower(), out object nativeVal))
            {
                currentStateField?.SetValue(floater, nativeVal);
                stateImpulseField?.SetValue(floater, true);
                stateTimerField?.SetValue(floater, 0f);

                PhotonView? pView = floater.GetComponent<PhotonView>();
                if (pView != null && SemiFunc.IsMultiplayer())
                {
                    // Raised only for the length of the call. While it is set, the prefix patches
                    // that check it let the enemy's own methods run.
                    OmniPossessionManager.IsModSendingRPC = true;
                    pView.RPC("UpdateStateRPC", RpcTarget.All, nativeVal);
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }
    }
}
