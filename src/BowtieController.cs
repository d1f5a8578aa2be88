/*
 * Lets the local player steer an EnemyBowtie while it is possessed, with a Leave mode toggled by E
 * and a LockAndLoad mode held on the left button. OnEnter resolves reflected members, finds a
 * collider to act as the hurt collider, makes the body kinematic and hides the health bar. Each
 * frame, HandleInputAndMovement keeps the agent off and fills in a target. It then picks the
 * state, speed and direction, enabling the hurt collider in Leave and disabling it in LockAndLoad.
 * HandleCamera orbits the shared camera, and OnExit disables the collider and restores physics,
 * the health bar and the agent.
 */
using UnityEngine;
using System;
using System.Reflection;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class BowtieController : IPossessedController
    {
        private EnemyBowtie bowtie;
        
        private const float CameraRadius = 4.5f;
        
        private MethodInfo updateStateMethod;
        private FieldInfo playerTargetField;
        /// <summary>
        /// Two field names are tried; if neither exists, or the value is not a positive float,
        /// Leave moves at four times the base speed.
        /// </summary>
        private FieldInfo leaveSpeedField;
        
        /// <summary>
        /// Enabled in Leave and disabled in LockAndLoad and on exit; cleared in OnEnter so a
        /// collider from an earlier possession is not kept.
        /// </summary>
        private Collider cachedHurtCollider;

        public void OnEnter(GameObject enemyObject)
        {
            bowtie = enemyObject.GetComponent<EnemyBowtie>();
            
            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            updateStateMethod = typeof(EnemyBowtie).GetMethod("UpdateState", flags);
            playerTargetField = typeof(EnemyBowtie).GetField("playerTarget", flags);
            leaveSpeedField = typeof(EnemyBowtie).GetField("leaveSpeed", flags) ?? typeof(EnemyBowtie).GetField("speedLeave", flags);
            
            cachedHurtCollider = null;
            // Two field names are tried, and only a non-null Collider value is taken.
            FieldInfo hurtField = typeof(EnemyBowtie).GetField("hurtColliderLeave", flags) ?? typeof(EnemyBowtie).GetField("leaveCollider", flags);

            if (hurtField != null)
            {
                var colObj = hurtField.GetValue(bowtie) as Collider;
                if (colObj != null)
                {
                    cachedHurtCollider = colObj;
                }
            }

            if (cachedHurtCollider == null)
            {
                // Fallback: the first child collider, inactive ones included, whose lower-cased
                // object name contains leave, hurt or damage, so an object named HurtBox would
                // match. If nothing matches, every collider step below is skipped.
                Collider[] childCols = bowtie.GetComponentsInChildren<Collider>(true);
                foreach (var col in childCols)
                {
                    string name = col.gameObject.name.ToLower();
                    if (name.Contains("leave") || name.Contains("hurt") || name.Contains("damage"))
                    {
                        cachedHurtCollider = col;
                        break;
                    }
                }
            }

            Rigidbody rb = bowtie.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            Component healthBar = bowtie.GetComponent("EnemyHealthBar");
            if (healthBar != null) healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, false);
        }

        public void HandleInputAndMovement()
        {
            if (bowtie == null) return;

            var agent = bowtie.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null && agent.enabled) agent.enabled = false;

            // An empty target is filled with the local player's PlayerAvatar, which is null if the
            // object has none.
            if (playerTargetField != null && playerTargetField.GetValue(bowtie) == null)
            {
                if (OmniPossessionManager.LocalPlayerObject != null)
                    playerTargetField.SetValue(bowtie, OmniPossessionManager.LocalPlayerObject.GetComponent<PlayerAvatar>());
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

            // Base speed of 3, or 4.5 with Shift.
            float currentSpeed = 3f;
            if (Input.GetKey(KeyCode.LeftShift)) currentSpeed *= 1.5f;

            // While the left button is held, the enemy only enters LockAndLoad and drops the hurt
            // collider; all movement lies in the else branch, so it does not move that frame.
            if (Input.GetMouseButton(0))
            {
                SafeUpdateState(EnemyBowtie.State.LockAndLoad);
                if (cachedHurtCollider != null) cachedHurtCollider.enabled = false;
            }
            else
            {
                // On the frame the button is released, LockAndLoad falls back to Idle.
                if (Input.GetMouseButtonUp(0) && bowtie.currentState == EnemyBowtie.State.LockAndLoad)
                {
                    SafeUpdateState(EnemyBowtie.State.Idle);
                }

                // E toggles between Leave and Idle and sets the hurt collider to match.
                if (Input.GetKeyDown(KeyCode.E))
                {
                    if (bowtie.currentState == EnemyBowtie.State.Leave)
                    {
                        SafeUpdateState(EnemyBowtie.State.Idle);
                        if (cachedHurtCollider != null) cachedHurtCollider.enabled = false;
                    }
                    else
                    {
                        SafeUpdateState(EnemyBowtie.State.Leave);
                        if (cachedHurtCollider != null) cachedHurtCollider.enabled = true;
                    }
                }

                float finalSpeed = currentSpeed;
                Vector3 finalMoveDir = moveDir;

                // In Leave the collider is re-enabled every frame and the speed comes from the
                // reflected field when it holds a positive float; otherwise it is the base times
                // 4, which is 12, or 18 with Shift. With no key held, the enemy keeps moving along
                // its own forward, which follows the camera yaw.
                if (bowtie.currentState == EnemyBowtie.State.Leave)
                {
                    if (cachedHurtCollider != null) cachedHurtCollider.enabled = true;
                    finalSpeed = (leaveSpeedField != null && leaveSpeedField.GetValue(bowtie) is float f && f > 0f) ? f : currentSpeed * 4f;
                    
                    if (finalMoveDir.magnitude < 0.1f) finalMoveDir = bowtie.transform.forward;
                }
                else if (bowtie.currentState == EnemyBowtie.State.LockAndLoad)
                {
                    // Zero speed makes the move step below skip, so the enemy stands still.
                    finalSpeed = 0f;
                    if (cachedHurtCollider != null) cachedHurtCollider.enabled = false;
                }

                if (finalMoveDir.magnitude > 0.1f && finalSpeed > 0f)
                {
                    Vector3 moveVec = finalMoveDir.normalized * finalSpeed * Time.deltaTime;
                    Vector3 targetPos = bowtie.transform.position + moveVec;

                    RaycastHit hit;
                    // Ray from one unit above the target, two units down; the height follows
                    // ground within one unit either way, ignoring the enemy's own hierarchy and
                    // triggers, and stays as it is on no hit.
                    if (Physics.Raycast(targetPos + (Vector3.up * 1f), Vector3.down, out hit, 2f))
                    {
                        if (hit.transform.root != bowtie.transform.root && !hit.collider.isTrigger)
                        {
                            targetPos.y = hit.point.y;
                        }
                    }
                
                    bowtie.transform.position = targetPos;

                    // Move and Idle are requested only outside Leave and LockAndLoad, so those
                    // modes last until E or the button release ends them.
                    if (bowtie.currentState != EnemyBowtie.State.Leave && bowtie.currentState != EnemyBowtie.State.LockAndLoad)
                        SafeUpdateState(EnemyBowtie.State.Move);
                }
                else
                {
                    if (bowtie.currentState != EnemyBowtie.State.Leave && bowtie.currentState != EnemyBowtie.State.LockAndLoad)
                        SafeUpdateState(EnemyBowtie.State.Idle);
                }
            }
        }

        public void HandleCamera()
        {
            if (bowtie == null || OmniPossessionManager.MainCamera == null) return;

            // Mouse deltas are multiplied by 3.5 and pitch is held between -45 and 60 degrees.
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * 3.5f;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * 3.5f;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 60f);

            bowtie.transform.rotation = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);

            var enemyBase = bowtie.GetComponent<Enemy>();
            // Falls back to 1.2 units above the root; the camera then sits 4.5 units behind this
            // point along its view.
            Vector3 focusPoint = (enemyBase != null && enemyBase.CenterTransform != null) ? enemyBase.CenterTransform.position : bowtie.transform.position + Vector3.up * 1.2f;
            Quaternion targetRotation = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);

            OmniPossessionManager.MainCamera.transform.position = focusPoint - (targetRotation * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = targetRotation;
        }

        public void OnExit()
        {
            if (bowtie == null) return;

            Rigidbody rb = bowtie.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            // The hurt collider is turned off before control returns, whatever mode the enemy was
            // in.
            if (cachedHurtCollider != null) cachedHurtCollider.enabled = false;
            
            Component healthBar = bowtie.GetComponent("EnemyHealthBar");
            if (healthBar != null) healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, true);

            var agent = bowtie.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null)
            {
                // Snaps to the navmesh only if a point lies within 5 units, and enables the agent
                // afterwards.
                if (UnityEngine.AI.NavMesh.SamplePosition(bowtie.transform.position, out UnityEngine.AI.NavMeshHit hit, 5f, UnityEngine.AI.NavMesh.AllAreas))
                    bowtie.transform.position = hit.position;
                agent.enabled = true;
            }
        }

        /// <summary>
        /// Compares the public currentState and does nothing on a match. In multiplayer the RPC
        /// goes to all clients, this one included, and then UpdateState is invoked locally if it
        /// was found. IsModSendingRPC is true across both calls.
        /// </summary>
        private void SafeUpdateState(EnemyBowtie.State targetState)
        {
            if (bowtie.currentState != targetState)
            {
                OmniPossessionManager.IsModSendingRPC = true;
                PhotonView pv = bowtie.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    pv.RPC("UpdateStateRPC", RpcTarget.All, targetState);
                }
                updateStateMethod?.Invoke(bowtie, new object[] { targetState });
                OmniPossessionManager.IsModSendingRPC = false;
            }
        }
    }
}
