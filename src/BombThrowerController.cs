/*
 * Lets the local player control an EnemyBombThrower directly while it is possessed. OnEnter
 * resolves the enemy and several non-public members by reflection, makes its body kinematic and
 * hides its health bar. Each frame, HandleInputAndMovement keeps the agent off and gives the enemy
 * the local player as a target when it has none. It then moves the enemy over the ground and
 * requests states, while HandleCamera orbits the shared camera around it. OnExit restores the body
 * and health bar and returns control to the agent.
 */
using System.Reflection;
using UnityEngine;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class BombThrowerController : IPossessedController
    {
        private EnemyBombThrower bombEnemy;
        
        /// <summary>
        /// Camera distance only; mouse sensitivity in HandleCamera is a separate fixed 3.5.
        /// </summary>
        private const float CameraRadius = 4f;
        
        /// <summary>
        /// SafeUpdateState does nothing unless both the state field and UpdateState were found, and
        /// E does nothing unless both head members were.
        /// </summary>
        private MethodInfo updateStateMethod;
        private MethodInfo headGrownSetMethod;
        
        private FieldInfo currentStateField;
        private FieldInfo headGrownField;
        private FieldInfo playerTargetField;

        public void OnEnter(GameObject enemyObject)
        {
            bombEnemy = enemyObject.GetComponent<EnemyBombThrower>();
            
            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            updateStateMethod = typeof(EnemyBombThrower).GetMethod("UpdateState", flags);
            headGrownSetMethod = typeof(EnemyBombThrower).GetMethod("HeadGrownSet", flags);
            currentStateField = typeof(EnemyBombThrower).GetField("currentState", flags);
            headGrownField = typeof(EnemyBombThrower).GetField("headGrown", flags);
            playerTargetField = typeof(EnemyBombThrower).GetField("playerTarget", flags);

            // Kinematic so physics does not move the body while positions are written by hand;
            // OnExit switches this back.
            Rigidbody rb = bombEnemy.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            Component healthBar = bombEnemy.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo prop = healthBar.GetType().GetProperty("enabled"); 
                prop?.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (bombEnemy == null) return;

            var agent = bombEnemy.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null && agent.enabled) agent.enabled = false;

            // An empty target is filled with the local player's avatar; an existing target is left
            // as it is.
            if (playerTargetField != null && playerTargetField.GetValue(bombEnemy) == null)
            {
                if (OmniPossessionManager.LocalPlayerObject != null)
                {
                    var avatar = OmniPossessionManager.LocalPlayerObject.GetComponent<PlayerAvatar>();
                    if (avatar != null) playerTargetField.SetValue(bombEnemy, avatar);
                }
            }

            float moveH = 0f, moveV = 0f;
            if (Input.GetKey(KeyCode.W)) moveV += 1f;
            if (Input.GetKey(KeyCode.S)) moveV -= 1f;
            if (Input.GetKey(KeyCode.A)) moveH -= 1f;
            if (Input.GetKey(KeyCode.D)) moveH += 1f;

            Vector3 moveDir = Vector3.zero;
            if (OmniPossessionManager.MainCamera != null)
            {
                Vector3 forward = OmniPossessionManager.MainCamera.transform.forward; forward.y = 0f;
                Vector3 right = OmniPossessionManager.MainCamera.transform.right; right.y = 0f;
                moveDir = (forward.normalized * moveV + right.normalized * moveH).normalized;
            }

            // A fixed base of 3 units per second, 4.5 with Shift, independent of any agent speed.
            float currentSpeed = 3f;
            if (Input.GetKey(KeyCode.LeftShift)) currentSpeed *= 1.5f;

            // Holding the left button requests Chase every frame; pressing the right button
            // requests Dig once.
            if (Input.GetMouseButton(0)) SafeUpdateState(EnemyBombThrower.State.Chase); 
            if (Input.GetMouseButtonDown(1)) SafeUpdateState(EnemyBombThrower.State.Dig);

            // Passes the negation of the current headGrown value to HeadGrownSet, so each press
            // toggles it.
            if (Input.GetKeyDown(KeyCode.E) && headGrownField != null && headGrownSetMethod != null)
            {
                bool currentHeadState = (bool)headGrownField.GetValue(bombEnemy);
                headGrownSetMethod.Invoke(bombEnemy, new object[] { !currentHeadState });
            }

            if (moveDir.magnitude > 0.1f)
            {
                Vector3 moveVec = moveDir * currentSpeed * Time.deltaTime;
                Vector3 targetPos = bombEnemy.transform.position + moveVec;

                RaycastHit hit;
                // The ray starts one unit above the target and is two units long, so ground within
                // one unit above or below is followed. For example, a target at y 0 over a floor
                // at 0.3 gives a hit 0.7 down, and y becomes 0.3. Hits on the enemy's own
                // hierarchy or on triggers are ignored, and with no hit the height is unchanged.
                if (Physics.Raycast(targetPos + (Vector3.up * 1f), Vector3.down, out hit, 2f))
                {
                    if (hit.transform.root != bombEnemy.transform.root && !hit.collider.isTrigger)
                    {
                        targetPos.y = hit.point.y;
                    }
                }
            
                bombEnemy.transform.position = targetPos;
            
                // Hunt while moving and Idle while still, but only when neither mouse button is
                // held, so Chase and Dig are not replaced; E does not block either.
                if (!Input.GetMouseButton(0) && !Input.GetMouseButton(1)) SafeUpdateState(EnemyBombThrower.State.Hunt);
            }
            else if (!Input.GetMouseButton(0) && !Input.GetMouseButton(1))
            {
                SafeUpdateState(EnemyBombThrower.State.Idle);
            }
        }

        public void HandleCamera()
        {
            if (bombEnemy == null || OmniPossessionManager.MainCamera == null) return;

            // Pitch is held between -45 and 60 degrees, and the body follows the yaw only.
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * 3.5f;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * 3.5f;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 60f);
            bombEnemy.transform.rotation = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);

            var enemyBase = bombEnemy.GetComponent<Enemy>();
            // Without an Enemy center the focus is 1.2 units above the root; the camera then sits
            // 4 units behind it along the view direction.
            Vector3 focusPoint = (enemyBase != null && enemyBase.CenterTransform != null) ? enemyBase.CenterTransform.position : bombEnemy.transform.position + Vector3.up * 1.2f;
            Quaternion targetRotation = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);

            OmniPossessionManager.MainCamera.transform.position = focusPoint - (targetRotation * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = targetRotation;
        }

        public void OnExit()
        {
            if (bombEnemy == null) return;

            Rigidbody rb = bombEnemy.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            Component healthBar = bombEnemy.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                PropertyInfo prop = healthBar.GetType().GetProperty("enabled"); 
                prop?.SetValue(healthBar, true);
            }

            var agent = bombEnemy.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null)
            {
                // Hands turning back to the agent. The navmesh snap that follows only moves the
                // enemy if a point lies within 5 units; the agent is enabled after it.
                agent.updateRotation = true;
                if (UnityEngine.AI.NavMesh.SamplePosition(bombEnemy.transform.position, out UnityEngine.AI.NavMeshHit hit, 5f, UnityEngine.AI.NavMesh.AllAreas))
                    bombEnemy.transform.position = hit.position;
                agent.enabled = true;
            }
        }

        /// <summary>
        /// Does nothing when the state already matches. In multiplayer the RPC goes to all clients,
        /// which under Photon includes this one, and then UpdateState is also invoked locally.
        /// IsModSendingRPC stays true across both calls and is cleared afterwards.
        /// </summary>
        private void SafeUpdateState(EnemyBombThrower.State targetState)
        {
            if (currentStateField != null && updateStateMethod != null)
            {
                var current = (EnemyBombThrower.State)currentStateField.GetValue(bombEnemy);
                if (current != targetState)
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    PhotonView pv = bombEnemy.GetComponent<PhotonView>();
                    if (pv != null && SemiFunc.IsMultiplayer())
                    {
                        pv.RPC("UpdateStateRPC", RpcTarget.All, targetState);
                    }
                    updateStateMethod.Invoke(bombEnemy, new object[] { targetState });
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }
    }
}
