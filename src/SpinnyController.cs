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
    /// Steers an EnemySpinny by writing its private fields through reflection; its own roulette
    /// sequence is left to run.
    /// </summary>
    public class SpinnyController : IPossessedController
    {
        private EnemySpinny spinny;
        private const float CameraRadius = 4.0f;
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        private BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private bool isChasing = false; // Chase mode is triggered by Right Click
        private FieldInfo currentStateField;

        public void OnEnter(GameObject enemyObject)
        {
            this.spinny = enemyObject.GetComponent<EnemySpinny>();
            // If the field is missing, nativeStates stays empty and ChangeState never changes
            // anything.
            currentStateField = typeof(EnemySpinny).GetField("currentState", flags);
            
            if (currentStateField != null)
            {
                Type enumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (string name in Enum.GetNames(enumType)) nativeStates[name.ToLower()] = Enum.Parse(enumType, name);
            }

            var rb = spinny.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            
            var healthBar = spinny.GetComponent("EnemyHealthBar");
            if (healthBar != null) healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, false);

            this.isChasing = false;
        }

        /// <summary>
        /// Keeps playerTarget on a player that is not disabled, switching to the first such player
        /// found, not the nearest. A missing isDisabled field keeps the current target but rejects
        /// every candidate.
        /// </summary>
        private void EnsureTargetPlayer()
        {
            FieldInfo targetField = typeof(EnemySpinny).GetField("playerTarget", flags);
            PlayerAvatar target = targetField?.GetValue(spinny) as PlayerAvatar;

            if (target == null || (bool)(target.GetType().GetField("isDisabled", flags)?.GetValue(target) ?? false)) 
            {
                var allPlayers = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
                foreach (var p in allPlayers)
                {
                    if (!(bool)(p.GetType().GetField("isDisabled", flags)?.GetValue(p) ?? true))
                    {
                        targetField?.SetValue(spinny, p);
                        break;
                    }
                }
            }
        }


        public void HandleInputAndMovement()
        {
            if (spinny == null) return;

            string stateStr = currentStateField?.GetValue(spinny)?.ToString().ToLower() ?? "";
            // While the roulette sequence or the cinematic runs, input, movement, state writes and
            // timer pinning are all skipped.
            bool isBusy = stateStr == "waitforroulette" || stateStr == "roulette" || 
                          stateStr == "rouletteendpause" || stateStr == "rouletteend" || 
                          stateStr == "rouletteeffect" || stateStr == "closemouth" || stateStr == "cinematic";

            if (isBusy) return;
            
            var agent = spinny.GetComponent<NavMeshAgent>();
            // The agent stays off until OnExit so it cannot move the creature against the direct
            // position writes.
            if (agent != null && agent.enabled) agent.enabled = false;

            EnsureTargetPlayer();

            // RIGHT CLICK toggles Aggro Chase Mode
            if (Input.GetMouseButtonDown(1)) isChasing = !isChasing;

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
                // Pitch is clamped to ±45 degrees, so flattened forward never shrinks to zero;
                // normalizing keeps diagonals as fast as straight moves.
                moveDir = (fwd.normalized * moveForwardBackward + right.normalized * moveSideways).normalized;
            }

            float targetSpeed = isChasing ? 5.0f : 4.0f;
            string targetState = isChasing ? "GoToPlayer" : "Roam";

            FieldInfo stateTimerField = typeof(EnemySpinny).GetField("stateTimer", flags);
            // Pinned at 100 on every steerable frame so neither timer can run down while the
            // player is in control.
            stateTimerField?.SetValue(spinny, 100f);
            FieldInfo maxTimerField = typeof(EnemySpinny).GetField("maxStateTimer", flags);
            maxTimerField?.SetValue(spinny, 100f);

            if (moveDir.magnitude > 0.1f)
            {
                Vector3 nextPos = spinny.transform.position + moveDir * targetSpeed * Time.deltaTime;
                RaycastHit hit;
                // The ray starts 1 unit above the next position and reaches 3 below it. The
                // creature's own colliders and triggers are ignored, and without a hit the height
                // is kept.
                if (Physics.Raycast(nextPos + Vector3.up * 1.0f, Vector3.down, out hit, 4.0f))
                { if (hit.transform.root != spinny.transform.root && !hit.collider.isTrigger) nextPos.y = hit.point.y; }
                
                spinny.transform.position = nextPos;
                spinny.transform.rotation = Quaternion.Slerp(spinny.transform.rotation, Quaternion.LookRotation(moveDir), 15f * Time.deltaTime);
                ChangeState(targetState);
            }
            else
            {
                ChangeState("Idle");
            }

            // LEFT CLICK: Trigger roulette on the closest player
            if (Input.GetMouseButtonDown(0))
            {
                // Runs after the movement state change, so the forced WaitForRoulette replaces the
                // Roam or Idle set this frame.
                TriggerRouletteOnClosestPlayer();
            }
        }

        private void TriggerRouletteOnClosestPlayer()
        {
            PlayerAvatar closest = null;
            float minDist = 8.0f; // Close range strike
            foreach (var p in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
            {
                if ((bool)(p.GetType().GetField("isDisabled", flags)?.GetValue(p) ?? true)) continue;
                float d = Vector3.Distance(spinny.transform.position, p.transform.position);
                if (d < minDist) { minDist = d; closest = p; }
            }

            if (closest != null)
            {
                PhotonView pv = spinny.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    pv.RPC("UpdatePlayerTargetRPC", RpcTarget.All, closest.photonView.ViewID);
                    // Integer Range excludes its maximum, so the first value is 2, 3 or 4.
                    pv.RPC("GetAndSyncRandomRotationRPC", RpcTarget.All, UnityEngine.Random.Range(2, 5), UnityEngine.Random.Range(0f, 360f));
                    OmniPossessionManager.IsModSendingRPC = false;
                }
                ChangeState("WaitForRoulette", true);
            }
        }

        /// <summary>
        /// Compares against the live field value and ignores unknown names. Only forced changes set
        /// stateImpulse, reset stateTimer and broadcast UpdateStateRPC; plain changes stay local.
        /// </summary>
        private void ChangeState(string newState, bool forceImpulse = false)
        {
            string currentStateStr = currentStateField?.GetValue(spinny)?.ToString().ToLower() ?? "";

            if (currentStateStr != newState.ToLower() || forceImpulse)
            {
                if (nativeStates.TryGetValue(newState.ToLower(), out object enumObj))
                {
                    currentStateField?.SetValue(spinny, enumObj);
                    if (forceImpulse)
                    {
                        typeof(EnemySpinny).GetField("stateImpulse", flags)?.SetValue(spinny, true);
                        typeof(EnemySpinny).GetField("stateTimer", flags)?.SetValue(spinny, 0f);
                        PhotonView pv = spinny.GetComponent<PhotonView>();
                        if (pv != null && SemiFunc.IsMultiplayer()) { OmniPossessionManager.IsModSendingRPC = true; pv.RPC("UpdateStateRPC", RpcTarget.All, enumObj); OmniPossessionManager.IsModSendingRPC = false; }
                    }
                }
            }
        }

        public void HandleCamera()
        {
            if (spinny == null || OmniPossessionManager.MainCamera == null) return;
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * 3.5f;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * 3.5f;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            Vector3 finalCenter = spinny.transform.position + Vector3.up * 1.5f;
            var enemyRoot = spinny.GetComponent("Enemy");
            
            if (enemyRoot != null)
            {
                FieldInfo centerField = enemyRoot.GetType().GetField("CenterTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (centerField != null && centerField.GetValue(enemyRoot) is Transform t && t != null) { finalCenter = t.position; }
            }

            Quaternion targetRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // Places the camera CameraRadius back along its view direction, so it always faces the
            // center. At pitch 0 and yaw 0 it sits 4 units along negative z.
            OmniPossessionManager.MainCamera.transform.position = finalCenter - (targetRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = targetRot;
        }

        public void OnExit()
        {
            if (spinny == null) return;
            spinny.GetComponent("EnemyHealthBar")?.GetType().GetProperty("enabled")?.SetValue(spinny.GetComponent("EnemyHealthBar"), true);
            var rb = spinny.GetComponent<Rigidbody>(); if (rb != null) rb.isKinematic = false;
            var agent = spinny.GetComponent<NavMeshAgent>();
            // Snaps to the NavMesh within 5 units before the agent is re-enabled; with no point
            // found the position is kept.
            if (agent != null) { if (NavMesh.SamplePosition(spinny.transform.position, out NavMeshHit hit, 5.0f, NavMesh.AllAreas)) spinny.transform.position = hit.position; agent.enabled = true; }
        }
    }
}
