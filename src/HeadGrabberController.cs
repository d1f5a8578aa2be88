/*
 * Lets a player drive an EnemyHeadGrabber by hand. OnEnter looks up the enemy's private state
 * fields by reflection, builds a map from lowercase state-enum names to values, makes the
 * Rigidbody kinematic and hides the health bar. Each frame HandleInputAndMovement turns the
 * NavMeshAgent off, moves the transform with WASD relative to the camera, snaps the height to the
 * ground and picks a native state. The mouse buttons and E start an attack, an idle breaker or a
 * head grab or release, by Photon RPC in multiplayer and by SendMessage otherwise. HandleCamera
 * turns the enemy to the camera yaw and orbits the camera around it, and OnExit undoes the physics
 * and health bar changes and puts the agent back on the navmesh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class HeadGrabberController : IPossessedController
    {
        private EnemyHeadGrabber headGrabber;
        /// <summary>
        /// Used three ways in this class: as the camera orbit distance, as the mouse sensitivity
        /// factor, and as the walking speed when the agent has no positive speed.
        /// </summary>
        private const float CameraRadius = 3.5f;
        /// <summary>
        /// Keys are lowercase enum names and values are the boxed enum values, so lookups in
        /// SetHeadGrabberState ignore case. If currentState is not found the map stays empty and no
        /// state is ever set.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();

        /// <summary>
        /// Filled by name in OnEnter and null when the enemy type has no such field; every write
        /// through them uses ?. so a missing field is skipped.
        /// </summary>
        private FieldInfo currentStateField;
        private FieldInfo stateImpulseField;
        private FieldInfo stateTimerField;
        private FieldInfo rotationTargetField;
        private BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The controller's own record of holding a head. It is seeded from headTargetActive in
        /// OnEnter and flipped only by the E key, and it decides whether E grabs or releases.
        /// </summary>
        private bool isHeadGrabbed = false;
        /// <summary>
        /// Time left for the Attack, IdleBreaker, GrabHead or ReleaseHead state just set; Roam,
        /// RoamFast and Idle are not written over it until it runs out.
        /// </summary>
        private float actionTimer = 0f;

        /// <summary>
        /// Expects enemyObject to carry an EnemyHeadGrabber, because headGrabber is dereferenced
        /// further down without a null check.
        /// </summary>
        public void OnEnter(GameObject enemyObject)
        {
            headGrabber = enemyObject.GetComponent<EnemyHeadGrabber>();
            
            currentStateField = typeof(EnemyHeadGrabber).GetField("currentState", flags);
            stateImpulseField = typeof(EnemyHeadGrabber).GetField("stateImpulse", flags);
            stateTimerField = typeof(EnemyHeadGrabber).GetField("stateTimer", flags);
            rotationTargetField = typeof(EnemyHeadGrabber).GetField("horizontalRotationTarget", flags);

            if (currentStateField != null)
            {
                var enumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (var name in Enum.GetNames(enumType))
                {
                    // For example, an enum member RoamFast is stored under "roamfast".
                    nativeStates[name.ToLower()] = Enum.Parse(enumType, name);
                }
            }

            Rigidbody rb = headGrabber.GetComponent<Rigidbody>();
            // Kinematic so the physics engine doesn't move the body while its transform is written
            // directly each frame; OnExit turns this back off.
            if (rb != null) rb.isKinematic = true;

            Component healthBar = headGrabber.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                var prop = healthBar.GetType().GetProperty("enabled");
                // Found by reflection on the runtime type and set to false; OnExit sets it back to
                // true.
                prop?.SetValue(healthBar, false);
            }

            // Read if already holding head
            var headTargetActiveField = typeof(EnemyHeadGrabber).GetField("headTargetActive", flags);
            if (headTargetActiveField != null)
            {
                // The field is read once here, so isHeadGrabbed starts in step with the enemy at
                // the moment of possession.
                isHeadGrabbed = (bool)headTargetActiveField.GetValue(headGrabber);
            }
        }

        public void HandleInputAndMovement()
        {
            if (headGrabber == null) return;

            NavMeshAgent agent = headGrabber.GetComponent<NavMeshAgent>();
            // Checked every frame rather than only on entry, so the agent stays off even if it is
            // turned back on, and it can't pull the transform along a path.
            if (agent != null && agent.enabled) agent.enabled = false;

            float h = 0f, v = 0f;
            if (Input.GetKey(KeyCode.W)) v += 1f;
            if (Input.GetKey(KeyCode.S)) v -= 1f;
            if (Input.GetKey(KeyCode.A)) h -= 1f;
            if (Input.GetKey(KeyCode.D)) h += 1f;

            Vector3 moveDir = Vector3.zero;
            if (OmniPossessionManager.MainCamera != null)
            {
                Vector3 camForward = OmniPossessionManager.MainCamera.transform.forward;
                Vector3 camRight = OmniPossessionManager.MainCamera.transform.right;
                camForward.y = 0f;
                camRight.y = 0f;
                // Both axes are flattened and the sum is normalized, so W+D moves as fast as W
                // alone. With no key held the sum is zero and moveDir stays zero.
                moveDir = (camForward.normalized * v + camRight.normalized * h).normalized;
            }

            bool sprint = Input.GetKey(KeyCode.LeftShift);
            // For example, an agent speed of 2 gives 2 when walking and 5 with Shift. An agent
            // speed of 0 or no agent falls back to 3.5, or 8.75 when sprinting.
            float speed = agent != null && agent.speed > 0 ? agent.speed : CameraRadius;
            float targetSpeed = sprint ? speed * 2.5f : speed;
            // The only place actionTimer goes down, once per frame by the frame time.
            if (actionTimer > 0f) actionTimer -= Time.deltaTime;

            if (moveDir.magnitude > 0.1f)
            {
                Vector3 nextPos = headGrabber.transform.position + moveDir * targetSpeed * Time.deltaTime;
                RaycastHit hit;
                // The ray starts 1 unit above the next position and reaches 2 units down, so only
                // ground within 1 unit above or below is found. Only the first hit counts: if it
                // belongs to the enemy's own hierarchy or is a trigger, the height stays
                // unchanged.
                if (Physics.Raycast(nextPos + Vector3.up * 1f, Vector3.down, out hit, 2f))
                {
                    if (hit.transform.root != headGrabber.transform.root && !hit.collider.isTrigger) nextPos.y = hit.point.y;
                }
                headGrabber.transform.position = nextPos;
                // Movement continues during an action, but Roam and RoamFast wait until
                // actionTimer has run out so they don't cut the action short.
                if (actionTimer <= 0f) SetHeadGrabberState(sprint ? "RoamFast" : "Roam");
            }
            else if (actionTimer <= 0f)
            {
                SetHeadGrabberState("Idle");
            }

            // Jump
            if (Input.GetKeyDown(KeyCode.Space))
            {
                TriggerJump();
            }

            // Attack (Left Click)
            if (Input.GetMouseButtonDown(0))
            {
                // The upper bound of the int overload is exclusive, so the type is 0, 1 or 2.
                int type = UnityEngine.Random.Range(0, 3);
                PhotonView pv = headGrabber.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    // The flag is raised only around the RPC call and lowered right after it.
                    OmniPossessionManager.IsModSendingRPC = true;
                    pv.RPC("AttackSetRPC", RpcTarget.All, new object[] { type });
                    OmniPossessionManager.IsModSendingRPC = false;
                }
                else
                {
                    // Single-player path: calls the method by name on the enemy's GameObject, and
                    // nothing happens if no component has it.
                    headGrabber.SendMessage("AttackSetRPC", type, SendMessageOptions.DontRequireReceiver);
                }
                SetHeadGrabberState("Attack");
                // Holds Attack for about one second before Roam, RoamFast or Idle may replace it.
                actionTimer = 1f;
            }

            // Idle Breaker (Right Click)
            if (Input.GetMouseButtonDown(1))
            {
                int type = UnityEngine.Random.Range(0, 3);
                PhotonView pv = headGrabber.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    pv.RPC("IdleBreakerSetRPC", RpcTarget.All, new object[] { type });
                    OmniPossessionManager.IsModSendingRPC = false;
                }
                else
                {
                    headGrabber.SendMessage("IdleBreakerSetRPC", type, SendMessageOptions.DontRequireReceiver);
                }
                SetHeadGrabberState("IdleBreaker");
                // Same one-second hold as the attack, here for the IdleBreaker state.
                actionTimer = 1f;
            }

            // Grab / Release Head (E)
            if (Input.GetKeyDown(KeyCode.E))
            {
                // Releasing needs no search; it only clears the active flag everywhere and plays
                // ReleaseHead.
                if (isHeadGrabbed)
                {
                    isHeadGrabbed = false;
                    PhotonView pv = headGrabber.GetComponent<PhotonView>();
                    if (pv != null && SemiFunc.IsMultiplayer())
                    {
                        OmniPossessionManager.IsModSendingRPC = true;
                        pv.RPC("UpdateHeadTargetActiveRPC", RpcTarget.All, new object[] { false });
                        OmniPossessionManager.IsModSendingRPC = false;
                    }
                    else
                    {
                        headGrabber.SendMessage("UpdateHeadTargetActiveRPC", false, SendMessageOptions.DontRequireReceiver);
                    }
                    SetHeadGrabberState("ReleaseHead");
                    actionTimer = 1f;
                }
                else
                {
                    // The declared type of headTarget is the type searched for in the scene, so
                    // any object of that type can be picked.
                    var headTargetField = typeof(EnemyHeadGrabber).GetField("headTarget", flags);
                    if (headTargetField != null)
                    {
                        var type = headTargetField.FieldType;
                        UnityEngine.Object[] allTargets = UnityEngine.Object.FindObjectsOfType(type);
                        Component closest = null;
                        // Starting at 4 means only targets closer than 4 units count. For example,
                        // targets at 3 and 5 units pick the one at 3. With none in range nothing
                        // happens and isHeadGrabbed stays false.
                        float dist = 4f;
                        foreach (Component c in allTargets)
                        {
                            float d = Vector3.Distance(headGrabber.transform.position, c.transform.position);
                            if (d < dist)
                            {
                                dist = d;
                                closest = c;
                            }
                        }

                        if (closest != null)
                        {
                            // headTarget is written locally by reflection; the RPC below carries
                            // only the active flag.
                            headTargetField.SetValue(headGrabber, closest);
                            isHeadGrabbed = true;

                            PhotonView pv = headGrabber.GetComponent<PhotonView>();
                            if (pv != null && SemiFunc.IsMultiplayer())
                            {
                                OmniPossessionManager.IsModSendingRPC = true;
                                pv.RPC("UpdateHeadTargetActiveRPC", RpcTarget.All, new object[] { true });
                                OmniPossessionManager.IsModSendingRPC = false;
                            }
                            else
                            {
                                headGrabber.SendMessage("UpdateHeadTargetActiveRPC", true, SendMessageOptions.DontRequireReceiver);
                            }
                            SetHeadGrabberState("GrabHead");
                            actionTimer = 1f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The mouse deltas are scaled by 3.5, and the pitch is kept between -45 and 45 degrees.
        /// </summary>
        public void HandleCamera()
        {
            if (headGrabber == null || OmniPossessionManager.MainCamera == null) return;

            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            Quaternion targetRot = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            // The reflected rotation target and the transform get the same yaw-only rotation, so
            // the body never tilts with the camera pitch.
            rotationTargetField?.SetValue(headGrabber, targetRot);
            headGrabber.transform.rotation = targetRot;

            // The default orbit centre is 1.5 units above the origin, and the enemy's
            // CenterTransform replaces it when one is found.
            Vector3 headGrabberCenter = headGrabber.transform.position + Vector3.up * 1.5f;
            Component enemyCore = headGrabber.GetComponent("Enemy");
            if (enemyCore != null)
            {
                var centerField = enemyCore.GetType().GetField("CenterTransform", BindingFlags.Instance | BindingFlags.Public);
                if (centerField != null)
                {
                    Transform ct = centerField.GetValue(enemyCore) as Transform;
                    if (ct != null) headGrabberCenter = ct.position;
                }
            }

            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // The camera sits 3.5 units behind the centre along its view direction. For example,
            // pitch 0 and yaw 0 put it at the centre minus (0, 0, 3.5).
            OmniPossessionManager.MainCamera.transform.position = headGrabberCenter - camRot * Vector3.forward * CameraRadius;
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }

        /// <summary>
        /// Reverses OnEnter: physics back on, health bar shown, and the agent turned on again at a
        /// valid navmesh point.
        /// </summary>
        public void OnExit()
        {
            if (headGrabber == null) return;

            Rigidbody rb = headGrabber.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;

            Component healthBar = headGrabber.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                var prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, true);
            }

            NavMeshAgent agent = headGrabber.GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                NavMeshHit hit;
                // Searches within 5 units for a navmesh point before turning the agent on. If none
                // is found the position is left as it is.
                if (NavMesh.SamplePosition(headGrabber.transform.position, out hit, 5f, NavMesh.AllAreas)) headGrabber.transform.position = hit.position;
                agent.enabled = true;
            }
        }

        /// <summary>
        /// Names not in the map are ignored. A match sets the enum value, raises stateImpulse and
        /// zeroes stateTimer, then sends UpdateStateRPC in multiplayer.
        /// </summary>
        private void SetHeadGrabberState(string stateName)
        {
            if (nativeStates.TryGetValue(stateName.ToLower(), out object stateVal))
            {
                currentStateField?.SetValue(headGrabber, stateVal);
                stateImpulseField?.SetValue(headGrabber, true);
                stateTimerField?.SetValue(headGrabber, 0f);

                PhotonView pv = headGrabber.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    // Roam or Idle is set every frame outside an action's second, so this RPC
                    // goes out every frame whether the state changed or not.
                    pv.RPC("UpdateStateRPC", RpcTarget.All, new object[] { stateVal });
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }

        /// <summary>
        /// Follows the reflection chain Enemy, then Jump, then StuckTrigger with the enemy's
        /// forward direction; if any step is missing, nothing happens.
        /// </summary>
        private void TriggerJump()
        {
            if (headGrabber != null)
            {
                Component enemyCore = headGrabber.GetComponent("Enemy");
                if (enemyCore != null)
                {
                    var jumpField = enemyCore.GetType().GetField("Jump", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (jumpField != null)
                    {
                        var jump = jumpField.GetValue(enemyCore);
                        if (jump != null)
                        {
                            var method = jump.GetType().GetMethod("StuckTrigger", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            method?.Invoke(jump, new object[] { headGrabber.transform.forward });
                        }
                    }
                }
            }
        }
    }
}
