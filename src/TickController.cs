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
    /// Like the Spinny controller, but compares state changes against currentModState rather than
    /// the live field. Every accepted change re-arms the state and is broadcast.
    /// </summary>
    public class TickController : IPossessedController
    {
        private EnemyTick tick;
        private const float CameraRadius = 3.0f;
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        private BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Holds the last state this controller requested; changes made by the creature's own logic
        /// do not update it.
        /// </summary>
        private string currentModState = "idle";
        private FieldInfo currentStateField;

        public void OnEnter(GameObject enemyObject)
        {
            this.tick = enemyObject.GetComponent<EnemyTick>();
            currentStateField = typeof(EnemyTick).GetField("currentState", flags);
            
            if (currentStateField != null)
            {
                Type enumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (string name in Enum.GetNames(enumType)) nativeStates[name.ToLower()] = Enum.Parse(enumType, name);
            }

            var rb = tick.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            
            var healthBar = tick.GetComponent("EnemyHealthBar");
            if (healthBar != null) healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, false);

            // Forced because currentModState may already read "idle", which would otherwise skip
            // the write and broadcast.
            ChangeState("Idle", true);
        }

        public void HandleInputAndMovement()
        {
            if (tick == null) return;

            string stateStr = currentStateField?.GetValue(tick)?.ToString().ToLower() ?? "";
            // In Bite and RunAway only Q is read; the agent is still switched off.
            bool isBusy = (stateStr == "bite" || stateStr == "runaway");
            
            var agent = tick.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled) agent.enabled = false;

            if (!isBusy)
            {
                // A click uses up the frame: no movement or Idle/Roam change happens alongside it.
                if (Input.GetMouseButtonDown(0)) AttachToClosestPlayer();
                else
                {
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

                    if (moveDir.magnitude > 0.1f)
                    {
                        Vector3 nextPos = tick.transform.position + moveDir * 5.0f * Time.deltaTime;
                        RaycastHit hit;
                        // Snaps to ground between 1 unit above and 3 below the next position,
                        // ignoring the tick's own colliders and triggers.
                        if (Physics.Raycast(nextPos + Vector3.up * 1.0f, Vector3.down, out hit, 4.0f))
                        { if (hit.transform.root != tick.transform.root && !hit.collider.isTrigger) nextPos.y = hit.point.y; }
                        
                        tick.transform.position = nextPos;
                        tick.transform.rotation = Quaternion.Slerp(tick.transform.rotation, Quaternion.LookRotation(moveDir), 15f * Time.deltaTime);
                        ChangeState("Roam");
                    }
                    else
                    {
                        ChangeState("Idle");
                    }
                }
            }
            else
            {
                // Forced, so each press restarts RunAway and rebroadcasts it even when already
                // running away.
                if (Input.GetKeyDown(KeyCode.Q)) ChangeState("RunAway", true);
            }
        }

        private void AttachToClosestPlayer()
        {
            PlayerAvatar closest = null;
            // Only players strictly nearer than 5 units count and the nearest wins; a missing
            // isDisabled field skips a player.
            float minDist = 5.0f;
            foreach (var p in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
            {
                if ((bool)(p.GetType().GetField("isDisabled", flags)?.GetValue(p) ?? true)) continue;
                float d = Vector3.Distance(tick.transform.position, p.transform.position);
                if (d < minDist) { minDist = d; closest = p; }
            }

            if (closest != null)
            {
                PhotonView pv = tick.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    pv.RPC("UpdatePlayerTargetRPC", RpcTarget.All, closest.photonView.ViewID);
                    OmniPossessionManager.IsModSendingRPC = false;
                }
                // In single player no target RPC is sent; only the state changes.
                ChangeState("Bite", true);
            }
        }

        /// <summary>
        /// Unknown names still update currentModState but write nothing. Every accepted change sets
        /// stateImpulse, resets stateTimer and broadcasts UpdateStateRPC, so Roam and Idle are sent
        /// only on a switch, not every frame.
        /// </summary>
        private void ChangeState(string newState, bool forceImpulse = false)
        {
            if (currentModState != newState.ToLower() || forceImpulse)
            {
                currentModState = newState.ToLower();
                if (nativeStates.TryGetValue(newState.ToLower(), out object enumObj))
                {
                    currentStateField?.SetValue(tick, enumObj);
                    typeof(EnemyTick).GetField("stateImpulse", flags)?.SetValue(tick, true);
                    typeof(EnemyTick).GetField("stateTimer", flags)?.SetValue(tick, 0f);
                    PhotonView pv = tick.GetComponent<PhotonView>();
                    if (pv != null && SemiFunc.IsMultiplayer()) { OmniPossessionManager.IsModSendingRPC = true; pv.RPC("UpdateStateRPC", RpcTarget.All, enumObj); OmniPossessionManager.IsModSendingRPC = false; }
                }
            }
        }

        public void HandleCamera()
        {
            if (tick == null || OmniPossessionManager.MainCamera == null) return;
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * 3.5f;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * 3.5f;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);
            Quaternion targetRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // Falls back to 1 unit above the pivot when no CenterTransform is found; the orbit
            // radius is 3.
            Vector3 finalCenter = tick.transform.position + Vector3.up * 1.0f;
            var enemyRoot = tick.GetComponent("Enemy");
            if (enemyRoot != null)
            {
                FieldInfo centerField = enemyRoot.GetType().GetField("CenterTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (centerField != null && centerField.GetValue(enemyRoot) is Transform t && t != null) { finalCenter = t.position; }
            }
            OmniPossessionManager.MainCamera.transform.position = finalCenter - (targetRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = targetRot;
        }

        public void OnExit()
        {
            if (tick == null) return;
            tick.GetComponent("EnemyHealthBar")?.GetType().GetProperty("enabled")?.SetValue(tick.GetComponent("EnemyHealthBar"), true);
            var rb = tick.GetComponent<Rigidbody>(); if (rb != null) rb.isKinematic = false;
            var agent = tick.GetComponent<NavMeshAgent>();
            // Snaps to the NavMesh within 5 units before the agent is re-enabled; with no point
            // found the position is kept.
            if (agent != null) { if (NavMesh.SamplePosition(tick.transform.position, out NavMeshHit hit, 5.0f, NavMesh.AllAreas)) tick.transform.position = hit.position; agent.enabled = true; }
        }
    }
}
