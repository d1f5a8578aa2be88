/*
 * Lets the player control an EnemyBeamer. OnEnter caches its state, impulse, timer and moveFast
 * fields and builds a name-to-state table, HandleInputAndMovement moves it and runs the attacks,
 * HandleCamera turns its body and aim with the camera, and OnExit returns it to its NavMeshAgent.
 * The left-button attack works as a small state machine across frames: a press enters AttackStart,
 * 1.5 seconds of holding enters Attack, and a release at any point returns to Idle. While the
 * attack is winding up or in Attack, movement and the Roam or Idle updates are skipped.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class BeamerController : IPossessedController
    {
        private EnemyBeamer beamer;
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        /// <summary>
        /// These four are cached once in OnEnter. A null entry means the enemy type has no such
        /// field, and the matching read or write is skipped.
        /// </summary>
        private FieldInfo currentStateField;
        private FieldInfo stateImpulseField;
        private FieldInfo stateTimerField;
        private FieldInfo moveFastField;
        /// <summary>
        /// True from the left-button press until either 1.5 seconds of holding or the release.
        /// </summary>
        private bool isAttackingWindup = false;
        /// <summary>
        /// Seconds held since the press, used only while isAttackingWindup is true.
        /// </summary>
        private float attackWindupTimer = 0f;
        private const float CameraRadius = 3.5f;

        public void OnEnter(GameObject enemyObject)
        {
            beamer = enemyObject.GetComponent<EnemyBeamer>();
            isAttackingWindup = false;
            
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            currentStateField = typeof(EnemyBeamer).GetField("currentState", flags);
            stateImpulseField = typeof(EnemyBeamer).GetField("stateImpulse", flags);
            stateTimerField = typeof(EnemyBeamer).GetField("stateTimer", flags);
            moveFastField = typeof(EnemyBeamer).GetField("moveFast", flags);
            
            if (currentStateField != null)
            {
                System.Type enumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (string enumName in System.Enum.GetNames(enumType))
                {
                    nativeStates[enumName.ToLower()] = System.Enum.Parse(enumType, enumName);
                }
            }

            Rigidbody rb = beamer.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            
            Component healthBar = beamer.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo enabledProp = healthBar.GetType().GetProperty("enabled");
                enabledProp?.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (beamer == null) return;

            NavMeshAgent navAgent = beamer.GetComponent<NavMeshAgent>();
            if (navAgent != null && navAgent.enabled) navAgent.enabled = false;

            float moveX = 0f, moveZ = 0f;
            if (Input.GetKey(KeyCode.W)) moveZ += 1f;
            if (Input.GetKey(KeyCode.S)) moveZ -= 1f;
            if (Input.GetKey(KeyCode.A)) moveX -= 1f;
            if (Input.GetKey(KeyCode.D)) moveX += 1f;

            Vector3 inputDir = Vector3.zero;
            if (OmniPossessionManager.MainCamera != null)
            {
                Vector3 forward = OmniPossessionManager.MainCamera.transform.forward;
                Vector3 right = OmniPossessionManager.MainCamera.transform.right;
                forward.y = 0f; right.y = 0f;
                inputDir = (forward.normalized * moveZ + right.normalized * moveX).normalized;
            }

            // moveFast is read from the enemy each frame, so the E toggle below takes effect next
            // frame. Fast mode doubles speed, so the 3.5 fallback becomes 7 units per second.
            bool isFast = moveFastField != null && (bool)moveFastField.GetValue(beamer);
            float speed = (navAgent != null && navAgent.speed > 0) ? navAgent.speed : 3.5f;
            if (isFast) speed *= 2f;

            if (!isAttackingWindup)
            {
                object currentState = currentStateField != null ? currentStateField.GetValue(beamer) : null;
                // Movement and the Roam or Idle updates are skipped while the enemy's state equals
                // Attack, so it stays in place in Attack until the button is released.
                bool isActuallyAttacking = nativeStates.TryGetValue("attack", out object atkState) && currentState != null && currentState.Equals(atkState);
                
                if (!isActuallyAttacking)
                {
                    if (inputDir.magnitude > 0.1f)
                    {
                        Vector3 targetPos = beamer.transform.position + inputDir * speed * Time.deltaTime;
                        RaycastHit hit;
                        // Snaps to ground within one unit above or below the next position,
                        // ignoring the enemy's own hierarchy and triggers.
                        if (Physics.Raycast(targetPos + Vector3.up * 1.0f, Vector3.down, out hit, 2.0f))
                        {
                            if (hit.transform.root != beamer.transform.root && !hit.collider.isTrigger)
                                targetPos.y = hit.point.y;
                        }
                        beamer.transform.position = targetPos;
                        // Sent every frame while moving. SetBeamerState does not compare with the
                        // current state, so each call restarts stateTimer and, in multiplayer,
                        // sends the RPC.
                        SetBeamerState("Roam"); 
                    }
                    else
                    {
                        SetBeamerState("Idle");
                    }
                }
            }

            if (Input.GetMouseButtonDown(0))
            {
                isAttackingWindup = true;
                // Pressing again restarts the windup from zero.
                attackWindupTimer = 0f;
                SetBeamerState("AttackStart");
            }

            if (isAttackingWindup)
            {
                // The press frame's deltaTime is added at once, so at 60 frames per second Attack
                // is reached on about the 90th frame of holding.
                attackWindupTimer += Time.deltaTime;
                if (attackWindupTimer >= 1.5f)
                {
                    isAttackingWindup = false;
                    SetBeamerState("Attack");
                }
            }

            if (Input.GetMouseButtonUp(0))
            {
                // Releasing both cancels a windup and ends Attack, returning to Idle either way.
                isAttackingWindup = false;
                SetBeamerState("Idle");
            }

            if (Input.GetMouseButtonDown(1))
            {
                // In multiplayer the melee trigger goes to every client. Offline, SendMessage
                // calls it locally without requiring a receiver. MeleeStart is selected in both
                // cases.
                PhotonView pv = beamer.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                    pv.RPC("MeleeTriggerRPC", RpcTarget.All);
                else
                    beamer.SendMessage("MeleeTriggerRPC", SendMessageOptions.DontRequireReceiver);
                
                SetBeamerState("MeleeStart");
            }

            if (Input.GetKeyDown(KeyCode.E))
            {
                bool newFastState = !isFast;
                // Flips the flag locally first, then sends the new value only to the master
                // client.
                moveFastField?.SetValue(beamer, newFastState);
                
                PhotonView pv = beamer.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                    pv.RPC("MoveFastRPC", RpcTarget.MasterClient, newFastState);
            }
        }

        public void HandleCamera()
        {
            if (beamer == null || OmniPossessionManager.MainCamera == null) return;
            
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            // Pitch is allowed from 45 degrees up to 60 degrees down.
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 60f);

            // Replaces the whole rotation with yaw alone, clearing any tilt on the x and z axes.
            beamer.transform.rotation = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            
            // The vertical aim and laser ray transforms take the camera pitch as local x rotation,
            // so a pitch of 30 tilts both 30 degrees downward with the camera.
            if (beamer.aimVerticalTransform != null)
                beamer.aimVerticalTransform.localRotation = Quaternion.Euler(OmniPossessionManager.CameraPitch, 0f, 0f);
                
            if (beamer.laserRayTransform != null)
                beamer.laserRayTransform.localRotation = Quaternion.Euler(OmniPossessionManager.CameraPitch, 0f, 0f);

            Enemy enemyScript = beamer.GetComponent<Enemy>();
            // Orbits CenterTransform when there is one, otherwise a point one unit above the
            // origin.
            Vector3 pivot = (enemyScript != null && enemyScript.CenterTransform != null) 
                            ? enemyScript.CenterTransform.position 
                            : beamer.transform.position + Vector3.up * 1.0f;
            
            Quaternion rot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // The camera sits 3.5 units behind the pivot along its view direction.
            OmniPossessionManager.MainCamera.transform.position = pivot - (rot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = rot;
        }

        public void OnExit()
        {
            if (beamer == null) return;
            // Clearing the windup ensures no AttackStart countdown continues after control ends.
            isAttackingWindup = false;
            
            Rigidbody rb = beamer.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            
            Component healthBar = beamer.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo enabledProp = healthBar.GetType().GetProperty("enabled");
                enabledProp?.SetValue(healthBar, true);
            }
            
            NavMeshAgent navAgent = beamer.GetComponent<NavMeshAgent>();
            if (navAgent != null)
            {
                // Moves the enemy onto the NavMesh within five units, if possible, before
                // re-enabling the agent.
                if (NavMesh.SamplePosition(beamer.transform.position, out NavMeshHit hit, 5.0f, NavMesh.AllAreas))
                {
                    beamer.transform.position = hit.position;
                }
                navAgent.enabled = true;
            }
        }

        /// <summary>
        /// Unknown names are ignored. Otherwise the method writes state, impulse and timer through
        /// the cached fields and, in multiplayer, sends UpdateStateRPC to all clients while
        /// IsModSendingRPC is true.
        /// </summary>
        private void SetBeamerState(string stateName)
        {
            if (nativeStates.TryGetValue(stateName.ToLower(), out object targetState))
            {
                currentStateField?.SetValue(beamer, targetState);
                stateImpulseField?.SetValue(beamer, true);
                stateTimerField?.SetValue(beamer, 0f);
                
                PhotonView view = beamer.GetComponent<PhotonView>();
                if (view != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    view.RPC("UpdateStateRPC", RpcTarget.All, targetState);
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }
    }
}
