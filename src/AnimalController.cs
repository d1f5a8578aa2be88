/*
 * Lets the player drive an EnemyAnimal directly. OnEnter caches its state enum and freezes its
 * physics, HandleInputAndMovement moves it and picks its native state each frame, HandleCamera
 * orbits the shared camera around it, and OnExit hands it back to its NavMeshAgent. States are
 * requested by lowercase name and written into the enemy's private fields through reflection, then
 * mirrored to other clients with an RPC. Two timers carried across frames decide which state wins:
 * havocTimer drives a three-second forward charge, and actionTimer holds a jump, leap or notice
 * for about a second before movement states may replace it.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class AnimalController : IPossessedController
    {
        /// <summary>
        /// Set in OnEnter. The public methods return early while it is null.
        /// </summary>
        private EnemyAnimal animal;
        /// <summary>
        /// Serves both as the camera's orbit distance and as the factor that turns mouse axis input
        /// into degrees of yaw and pitch.
        /// </summary>
        private const float CameraRadius = 3.5f;

        /// <summary>
        /// Maps each lowercase enum name of the enemy's currentState field to its boxed value, so
        /// states can be requested by name in any letter case. It stays empty if that field is not
        /// found, and SetAnimalState then does nothing.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        private FieldInfo currentStateField;
        /// <summary>
        /// Seconds left in a WreakHavoc charge. While it is above zero the animal runs straight
        /// ahead and WASD is ignored.
        /// </summary>
        private float havocTimer = 0f;
        /// <summary>
        /// Time left for the Jump/Leap or PlayerNotice state just set; WreakHavoc, Roam and Idle
        /// are not written over it until it runs out.
        /// </summary>
        private float actionTimer = 0f;

        public void OnEnter(GameObject enemyObject)
        {
            animal = enemyObject.GetComponent<EnemyAnimal>();
            havocTimer = 0f;
            // Both timers restart at zero so a charge or action from an earlier possession does
            // not carry over.
            actionTimer = 0f;
            
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            currentStateField = typeof(EnemyAnimal).GetField("currentState", flags);
            
            if (currentStateField != null)
            {
                System.Type enumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (string enumName in System.Enum.GetNames(enumType))
                {
                    // Names are lowercased here and again in SetAnimalState, so lookups ignore
                    // case. For example, WreakHavoc is stored under wreakhavoc.
                    nativeStates[enumName.ToLower()] = System.Enum.Parse(enumType, enumName);
                }
            }

            Rigidbody rb = animal.GetComponent<Rigidbody>();
            // Kinematic, so gravity and collisions do not fight the position that is written
            // directly each frame. OnExit turns this back off.
            if (rb != null) rb.isKinematic = true;
            
            // The health bar is found by type name and hidden through reflection on its enabled
            // property. OnExit shows it again.
            Component healthBar = animal.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (animal == null) return;

            // Disable NavMesh movement so our physics/translation override works
            NavMeshAgent navAgent = animal.GetComponent<NavMeshAgent>();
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
                // Zeroing y drops the camera pitch, so looking up or down does not slow movement.
                // Normalizing the sum keeps diagonals at unit length: W with D gives forward plus
                // right scaled to length 1, not about 1.41. With no camera, inputDir stays zero
                // and the animal idles.
                inputDir = (forward.normalized * moveZ + right.normalized * moveX).normalized;
            }

            float targetSpeed = 0f;
            float forwardSpeed = 6f;
            // Counts down before this frame's key presses, so a press below resets it to a full
            // second that only starts draining next frame.
            if (actionTimer > 0f) actionTimer -= Time.deltaTime;

            if (Input.GetMouseButtonDown(0)) // Wreak Havoc
            {
                havocTimer = 3f;
                SetAnimalState("WreakHavoc");
            }

            if (Input.GetKeyDown(KeyCode.Space)) // Jump / Leap
            {
                // Uses whichever of Jump or Leap the enemy's state enum defines, preferring Jump.
                // If neither exists, the press does nothing.
                if (nativeStates.ContainsKey("jump")) { SetAnimalState("Jump"); actionTimer = 1f; }
                else if (nativeStates.ContainsKey("leap")) { SetAnimalState("Leap"); actionTimer = 1f; }
            }

            if (Input.GetMouseButtonDown(1)) // Player Notice
            {
                SetAnimalState("PlayerNotice");
                actionTimer = 1f;
            }

            if (havocTimer > 0f)
            {
                havocTimer -= Time.deltaTime;
                // A charge moves at 6 × 1.8 = 10.8 units per second along the animal's own facing,
                // which HandleCamera sets from the camera yaw.
                targetSpeed = forwardSpeed * 1.8f;
                Vector3 fwd = animal.transform.forward;
                Vector3 targetPos = animal.transform.position + fwd * targetSpeed * Time.deltaTime;
                
                RaycastHit hit;
                // Probes from one unit above the next position straight down for two units, so
                // ground up to one unit above or below is found. Hits on the animal's own
                // hierarchy or on triggers are skipped, and then the height stays unchanged.
                if (Physics.Raycast(targetPos + Vector3.up * 1.0f, Vector3.down, out hit, 2.0f))
                {
                    if (hit.transform.root != animal.transform.root && !hit.collider.isTrigger)
                    {
                        targetPos.y = hit.point.y;
                    }
                }
                animal.transform.position = targetPos;
                // Re-sent every frame of the charge outside a jump's or notice's second.
                // SetAnimalState returns early when the state is already current, so no RPC goes
                // out.
                if (actionTimer <= 0f) SetAnimalState("WreakHavoc");
            }
            else if (inputDir.magnitude > 0.1f)
            {
                targetSpeed = forwardSpeed;
                Vector3 targetPos = animal.transform.position + inputDir * targetSpeed * Time.deltaTime;
                
                RaycastHit hit;
                if (Physics.Raycast(targetPos + Vector3.up * 1.0f, Vector3.down, out hit, 2.0f))
                {
                    if (hit.transform.root != animal.transform.root && !hit.collider.isTrigger)
                    {
                        targetPos.y = hit.point.y;
                    }
                }
                animal.transform.position = targetPos;
                // Roam replaces a jump, leap or notice only once actionTimer has run out.
                if (actionTimer <= 0f) SetAnimalState("Roam");
            }
            else if (actionTimer <= 0f)
            {
                SetAnimalState("Idle");
            }

            if (animal.enemyAnimalAnim != null)
            {
                // The Animator is fetched by type name and SetFloat is called through reflection.
                // Speed and velocity both get targetSpeed: 0 when standing, 6 when walking and
                // 10.8 while charging.
                var anim = animal.enemyAnimalAnim.GetComponent("UnityEngine.Animator") ?? animal.enemyAnimalAnim.GetComponent("Animator");
                if (anim != null)
                {
                    var type = anim.GetType();
                    var setFloatMethod = type.GetMethod("SetFloat", new System.Type[] { typeof(string), typeof(float) });
                    setFloatMethod?.Invoke(anim, new object[] { "Speed", targetSpeed });
                    setFloatMethod?.Invoke(anim, new object[] { "velocity", targetSpeed }); // fallback
                }
            }
        }

        public void HandleCamera()
        {
            if (animal == null || OmniPossessionManager.MainCamera == null) return;
            
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            // Pitch is held within 45 degrees up or down. Yaw is unbounded and also turns the
            // animal's body below.
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            Vector3 e = animal.transform.eulerAngles;
            e.y = OmniPossessionManager.CameraYaw;
            animal.transform.eulerAngles = e;

            Enemy enemyScript = animal.GetComponent<Enemy>();
            // Orbits the enemy's CenterTransform when there is one, otherwise a point one unit
            // above the animal's origin.
            Vector3 pivot = (enemyScript != null && enemyScript.CenterTransform != null) 
                            ? enemyScript.CenterTransform.position : animal.transform.position + Vector3.up * 1.0f;
            
            Quaternion rot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // Places the camera CameraRadius units behind the pivot along the view direction. With
            // zero pitch and yaw it sits at the pivot minus (0, 0, 3.5), looking along +Z.
            OmniPossessionManager.MainCamera.transform.position = pivot - (rot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = rot;
        }

        public void OnExit()
        {
            if (animal == null) return;
            
            Rigidbody rb = animal.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            
            Component healthBar = animal.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, true);
            }
            
            NavMeshAgent navAgent = animal.GetComponent<NavMeshAgent>();
            if (navAgent != null)
            {
                // Moves the animal onto the nearest NavMesh point within five units before
                // re-enabling the agent. If no point is found, it stays where it is.
                if (NavMesh.SamplePosition(animal.transform.position, out NavMeshHit hit, 5.0f, NavMesh.AllAreas))
                {
                    animal.transform.position = hit.position;
                }
                navAgent.enabled = true;
            }
        }

        /// <summary>
        /// Unknown names are ignored. Otherwise the method writes currentState, sets stateImpulse
        /// to true and zeroes stateTimer, with each of the last two fields looked up again on every
        /// call. In multiplayer it then sends UpdateStateRPC to all clients.
        /// </summary>
        private void SetAnimalState(string stateName)
        {
            if (nativeStates.TryGetValue(stateName.ToLower(), out object targetState))
            {
                if (currentStateField != null)
                {
                    object currentState = currentStateField.GetValue(animal);
                    // Returning when the state is already current keeps the per-frame Idle, Roam
                    // and WreakHavoc calls from setting stateImpulse and zeroing stateTimer every
                    // frame.
                    if (currentState.Equals(targetState)) return;
                }

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                currentStateField?.SetValue(animal, targetState);
                typeof(EnemyAnimal).GetField("stateImpulse", flags)?.SetValue(animal, true);
                typeof(EnemyAnimal).GetField("stateTimer", flags)?.SetValue(animal, 0f);
                
                PhotonView view = animal.GetComponent<PhotonView>();
                if (view != null && SemiFunc.IsMultiplayer())
                {
                    // IsModSendingRPC is true only for the duration of this RPC call.
                    OmniPossessionManager.IsModSendingRPC = true;
                    view.RPC("UpdateStateRPC", RpcTarget.All, targetState);
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }
    }
}
