/*
 * Lets the local player drive an EnemyBirthdayBoy by hand while it is possessed. OnEnter finds the
 * enemy, caches reflected members, makes its body kinematic and hides its health bar, and OnExit
 * undoes these steps and hands the enemy back to its agent. Between them, HandleCamera turns mouse
 * input into the yaw and pitch stored on OmniPossessionManager and places the camera.
 * HandleInputAndMovement then moves the enemy along the flattened camera axes and requests states,
 * all through SafeUpdateState.
 */
using UnityEngine;
using System.Reflection;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class BirthdayBoyController : IPossessedController
    {
        private EnemyBirthdayBoy boy;
        
        /// <summary>
        /// Distance from the focus point to the camera; HandleCamera also uses it as the mouse-look
        /// multiplier.
        /// </summary>
        private const float CameraRadius = 3.5f;
        
        /// <summary>
        /// Looked up in OnEnter and may each be null if no member of that name exists; every use
        /// below checks for null first.
        /// </summary>
        private FieldInfo stateField;
        private FieldInfo impulseField;
        private FieldInfo timerField;
        private MethodInfo blowMethod;

        public void OnEnter(GameObject enemyObject)
        {
            boy = enemyObject.GetComponent<EnemyBirthdayBoy>();

            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            stateField = typeof(EnemyBirthdayBoy).GetField("currentState", flags);
            impulseField = typeof(EnemyBirthdayBoy).GetField("stateImpulse", flags);
            timerField = typeof(EnemyBirthdayBoy).GetField("onScreenTimer", flags);
            blowMethod = typeof(EnemyBirthdayBoy).GetMethod("BlowBalloonAnimation", flags);

            // A kinematic body is not moved by physics, so the position writes in
            // HandleInputAndMovement are not undone by gravity or collisions.
            Rigidbody rb = boy.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            // Found by type name and switched off through its public enabled property; with no
            // such component nothing changes.
            Component healthBar = boy.GetComponent("EnemyHealthBar");
            if (healthBar != null) healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, false);
        }

        public void HandleInputAndMovement()
        {
            if (boy == null) return;
            
            // Checked every frame rather than once, since an enabled agent moves the transform
            // itself.
            var agent = boy.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null && agent.enabled) agent.enabled = false;

            float moveH = 0f, moveV = 0f;
            if (Input.GetKey(KeyCode.W)) moveV += 1f;
            if (Input.GetKey(KeyCode.S)) moveV -= 1f;
            if (Input.GetKey(KeyCode.A)) moveH -= 1f;
            if (Input.GetKey(KeyCode.D)) moveH += 1f;

            Vector3 moveDir = Vector3.zero;
            if (OmniPossessionManager.MainCamera != null)
            {
                // Both camera axes are flattened so pitch does not tilt movement; W and D together
                // give forward plus right normalized, so a diagonal is no faster than a straight
                // line. With no camera the direction stays zero.
                Vector3 forward = OmniPossessionManager.MainCamera.transform.forward; forward.y = 0f;
                Vector3 right = OmniPossessionManager.MainCamera.transform.right; right.y = 0f;
                moveDir = (forward.normalized * moveV + right.normalized * moveH).normalized;
            }

            // The agent's speed can still be read while it is disabled; a missing agent or one
            // with zero speed falls back to 3.5, which Shift raises to 5.25 units per second.
            float currentSpeed = (agent != null && agent.speed > 0) ? agent.speed : 3.5f;
            if (Input.GetKey(KeyCode.LeftShift)) currentSpeed *= 1.5f;

            if (Input.GetMouseButton(0)) SafeUpdateState(EnemyBirthdayBoy.State.Annoy); 

            if (Input.GetMouseButtonDown(1)) 
            {
                // Den is requested first and then the balloon animation is invoked with no
                // arguments, if that method was found.
                SafeUpdateState(EnemyBirthdayBoy.State.Den);
                blowMethod?.Invoke(boy, null);
            }

            if (Input.GetKeyDown(KeyCode.E)) SafeUpdateState(EnemyBirthdayBoy.State.HideScenery);

            if (moveDir.magnitude > 0.1f)
            {
                boy.transform.position += moveDir * currentSpeed * Time.deltaTime;
                // ActionTarget and IdleAway are only set while the left button, the right button and E
                // are up, so the Annoy, Den or HideScenery state set above is not overwritten.
                if (!Input.GetMouseButton(0) && !Input.GetMouseButton(1) && !Input.GetKey(KeyCode.E)) SafeUpdateState(EnemyBirthdayBoy.State.ActionTarget);
            }
            else if (!Input.GetMouseButton(0) && !Input.GetMouseButton(1) && !Input.GetKey(KeyCode.E))
            {
                SafeUpdateState(EnemyBirthdayBoy.State.IdleAway);
            }
        }

        public void HandleCamera()
        {
            if (boy == null || OmniPossessionManager.MainCamera == null) return;

            // Mouse deltas are multiplied by 3.5 and pitch is held between -45 and 60 degrees; the
            // body below turns by yaw only.
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 60f);

            boy.transform.rotation = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);

            var enemyBase = boy.GetComponent<Enemy>();
            Vector3 focusPoint = (enemyBase != null && enemyBase.CenterTransform != null) ? enemyBase.CenterTransform.position : boy.transform.position + Vector3.up * 1f;
            Quaternion targetRotation = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);

            // The camera sits CameraRadius behind the focus along its view; at pitch 0 and yaw 0
            // it is at focus minus (0, 0, 3.5).
            OmniPossessionManager.MainCamera.transform.position = focusPoint - (targetRotation * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = targetRotation;
        }

        public void OnExit()
        {
            if (boy == null) return;

            Rigidbody rb = boy.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            Component healthBar = boy.GetComponent("EnemyHealthBar");
            if (healthBar != null) healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, true);

            var agent = boy.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null)
            {
                // With no navmesh point within 5 units the enemy stays put; the agent is enabled
                // only after the snap.
                if (UnityEngine.AI.NavMesh.SamplePosition(boy.transform.position, out UnityEngine.AI.NavMeshHit hit, 5f, UnityEngine.AI.NavMesh.AllAreas))
                    boy.transform.position = hit.position;
                agent.enabled = true;
            }
        }

        /// <summary>
        /// Calls UpdateState directly, then reads the reflected field; only if it still differs is
        /// the value forced, the impulse flag set, the on-screen timer zeroed and, in multiplayer,
        /// the state sent to all clients.
        /// </summary>
        private void SafeUpdateState(EnemyBirthdayBoy.State targetState)
        {
            if (boy.currentState == targetState) return;

            boy.UpdateState(targetState);

            if (stateField != null)
            {
                var currentVal = (EnemyBirthdayBoy.State)stateField.GetValue(boy);
                if (currentVal != targetState)
                {
                    stateField.SetValue(boy, targetState);
                    impulseField?.SetValue(boy, true);
                    timerField?.SetValue(boy, 0f);

                    PhotonView pv = boy.GetComponent<PhotonView>();
                    if (pv != null && SemiFunc.IsMultiplayer())
                    {
                        OmniPossessionManager.IsModSendingRPC = true;
                        pv.RPC("UpdateStateRPC", RpcTarget.All, targetState); 
                        OmniPossessionManager.IsModSendingRPC = false;
                    }
                }
            }
        }
    }
}
