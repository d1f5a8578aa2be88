/*
 * Lets the player drive an EnemyBang by hand. OnEnter builds a name-to-state table from its
 * currentState enum and freezes its physics. HandleInputAndMovement moves it and triggers the
 * fuse, a talk RPC or an explosion, HandleCamera orbits the shared camera and turns the enemy
 * toward the camera yaw, and OnExit returns it to its NavMeshAgent. Every state change goes
 * through SetBangState, which writes the enemy's private fields by reflection and mirrors the
 * state to other clients. Once the enemy's fuseActive field is true, movement no longer changes
 * the state.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class BangController : IPossessedController
    {
        private EnemyBang bang;
        /// <summary>
        /// Lowercase enum name to boxed state value, filled in OnEnter. It stays empty when
        /// currentState is missing, and SetBangState then does nothing.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        /// <summary>
        /// Shared by every reflection lookup in this class except rotationTransform, so private as
        /// well as public instance fields are found.
        /// </summary>
        private BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const float CameraRadius = 3.5f;

        public void OnEnter(GameObject enemyObject)
        {
            bang = enemyObject.GetComponent<EnemyBang>();
            
            FieldInfo stateField = typeof(EnemyBang).GetField("currentState", flags);
            if (stateField != null)
            {
                System.Type enumType = stateField.FieldType;
                nativeStates.Clear();
                foreach (string enumName in System.Enum.GetNames(enumType))
                {
                    nativeStates[enumName.ToLower()] = System.Enum.Parse(enumType, enumName);
                }
            }

            Rigidbody rb = bang.GetComponent<Rigidbody>();
            // Kinematic so physics does not fight the position written each frame. OnExit restores
            // it.
            if (rb != null) rb.isKinematic = true;
            
            // Hidden through reflection on its enabled property and shown again in OnExit.
            Component healthBar = bang.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo enabledProp = healthBar.GetType().GetProperty("enabled");
                enabledProp?.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (bang == null) return;

            NavMeshAgent navAgent = bang.GetComponent<NavMeshAgent>();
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
                // Flattened camera axes keep speed independent of pitch, and the normalized sum
                // keeps diagonals at unit length.
                inputDir = (forward.normalized * moveZ + right.normalized * moveX).normalized;
            }

            // Speed comes from the agent's configured value, read even though the agent was just
            // disabled. It falls back to 3.5 units per second when there is no agent or its speed
            // is zero.
            float speed = (navAgent != null && navAgent.speed > 0) ? navAgent.speed : 3.5f;
            // Once the fuse is lit, Move and Idle no longer replace the Fuse state.
            bool fuseLit = (bool)(typeof(EnemyBang).GetField("fuseActive", flags)?.GetValue(bang) ?? false);
            
            if (inputDir.magnitude > 0.1f)
            {
                Vector3 targetPos = bang.transform.position + inputDir * speed * Time.deltaTime;
                RaycastHit hit;
                // Snaps to ground within one unit above or below the next position, ignoring the
                // enemy's own hierarchy and triggers.
                if (Physics.Raycast(targetPos + Vector3.up * 1.0f, Vector3.down, out hit, 2.0f))
                {
                    if (hit.transform.root != bang.transform.root && !hit.collider.isTrigger)
                        targetPos.y = hit.point.y;
                }
                bang.transform.position = targetPos;
                if (!fuseLit) SetBangState("Move");
            }
            else if (!fuseLit)
            {
                SetBangState("Idle");
            }

            if (Input.GetMouseButtonDown(0))
            {
                // Lights the fuse at lerp 0.1, then selects Fuse. The Move or Idle call above
                // already ran this frame, so Fuse is the state left at the end. fuseLit was read
                // earlier, so it blocks Move and Idle only from the next frame on.
                InvokeFuse(true, 0.1f);
                SetBangState("Fuse");
            }

            if (Input.GetMouseButtonDown(1))
            {
                // In multiplayer the talk call goes to every client through Photon. Offline,
                // SendMessage calls the same method locally and raises no error if no component
                // has it.
                PhotonView pv = bang.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                    pv.RPC("TalkBreakerRPC", RpcTarget.All, true);
                else
                    bang.SendMessage("TalkBreakerRPC", true, SendMessageOptions.DontRequireReceiver);
            }

            if (Input.GetKeyDown(KeyCode.E)) 
            {
                PhotonView pv = bang.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                    pv.RPC("ExplodeRPC", RpcTarget.All);
                else
                    bang.SendMessage("ExplodeRPC", SendMessageOptions.DontRequireReceiver);
                
                // Possession ends in the same frame that the explosion is requested.
                OmniPossessionManager.ExitPossession();
            }
        }

        public void HandleCamera()
        {
            if (bang == null || OmniPossessionManager.MainCamera == null) return;
            
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            Vector3 e = bang.transform.eulerAngles;
            e.y = OmniPossessionManager.CameraYaw;
            bang.transform.eulerAngles = e;

            Quaternion horizontalRotation = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            // Besides the root, the stored horizontalRotationTarget and the rotationTransform also
            // take the camera yaw. rotationTransform is looked up among public fields only.
            typeof(EnemyBang).GetField("horizontalRotationTarget", flags)?.SetValue(bang, horizontalRotation);
            FieldInfo rotField = typeof(EnemyBang).GetField("rotationTransform", BindingFlags.Instance | BindingFlags.Public);
            if (rotField != null && rotField.GetValue(bang) is Transform rotTransform)
            {
                rotTransform.rotation = horizontalRotation;
            }

            Enemy enemyScript = bang.GetComponent<Enemy>();
            // Pivot is CenterTransform when present, otherwise one unit above the origin.
            Vector3 pivot = (enemyScript != null && enemyScript.CenterTransform != null) 
                            ? enemyScript.CenterTransform.position 
                            : bang.transform.position + Vector3.up * 1.0f;
            
            Quaternion rot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // Camera sits 3.5 units behind the pivot along its view direction. Pitch is clamped to
            // ±45 degrees.
            OmniPossessionManager.MainCamera.transform.position = pivot - (rot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = rot;
        }

        public void OnExit()
        {
            if (bang == null) return;
            Rigidbody rb = bang.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            
            Component healthBar = bang.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo enabledProp = healthBar.GetType().GetProperty("enabled");
                enabledProp?.SetValue(healthBar, true);
            }
            
            NavMeshAgent navAgent = bang.GetComponent<NavMeshAgent>();
            if (navAgent != null)
            {
                // Snaps onto the NavMesh within five units, if possible, before the agent is
                // re-enabled.
                if (NavMesh.SamplePosition(bang.transform.position, out NavMeshHit hit, 5.0f, NavMesh.AllAreas))
                {
                    bang.transform.position = hit.position;
                }
                navAgent.enabled = true;
            }
        }

        /// <summary>
        /// Unknown names are ignored. There is no comparison with the current state, so the
        /// per-frame Move and Idle calls rewrite it, restart stateTimer at zero and, in
        /// multiplayer, send UpdateStateRPC every frame.
        /// </summary>
        private void SetBangState(string stateName)
        {
            if (nativeStates.TryGetValue(stateName.ToLower(), out object targetState))
            {
                typeof(EnemyBang).GetField("currentState", flags)?.SetValue(bang, targetState);
                typeof(EnemyBang).GetField("stateImpulse", flags)?.SetValue(bang, true);
                typeof(EnemyBang).GetField("stateTimer", flags)?.SetValue(bang, 0f);
                
                PhotonView view = bang.GetComponent<PhotonView>();
                if (view != null && SemiFunc.IsMultiplayer())
                {
                    // The flag is true only while this RPC call runs.
                    OmniPossessionManager.IsModSendingRPC = true;
                    view.RPC("UpdateStateRPC", RpcTarget.All, targetState);
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }

        /// <summary>
        /// Writes fuseActive and fuseLerp on the local enemy, then in multiplayer sends FuseRPC
        /// with the same two values to all clients. It is called only with true and 0.1.
        /// </summary>
        private void InvokeFuse(bool active, float lerp)
        {
            typeof(EnemyBang).GetField("fuseActive", flags)?.SetValue(bang, active);
            typeof(EnemyBang).GetField("fuseLerp", flags)?.SetValue(bang, lerp);
            
            PhotonView view = bang.GetComponent<PhotonView>();
            if (view != null && SemiFunc.IsMultiplayer())
            {
                OmniPossessionManager.IsModSendingRPC = true;
                view.RPC("FuseRPC", RpcTarget.All, active, lerp);
                OmniPossessionManager.IsModSendingRPC = false;
            }
        }
    }
}
