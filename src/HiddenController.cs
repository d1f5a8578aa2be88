/*
 * Lets a player steer an EnemyHidden and carry players. Movement goes through NavMeshAgent.Move,
 * with the agent's path and velocity cleared every frame. State names are matched against a
 * lowercase enum map built in OnEnter, and GetCurrentStateName reads the live state back so
 * carrying (PlayerMove) can be told apart from walking. A grab sets PlayerPickup and starts a
 * one-second timer that ends in PlayerMove, and a release sets PlayerRelease with the same timer.
 * HandleCamera turns the enemy to the camera yaw and orbits the camera, and OnExit shows the
 * health bar again and snaps the agent onto the navmesh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class HiddenController : IPossessedController
    {
        private EnemyHidden hidden;
        private const float CameraRadius = 3.5f;
        /// <summary>
        /// Keys are lowercase enum names and values are the boxed enum values; the map stays empty
        /// if currentState is not found.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();

        private FieldInfo currentStateField;
        private FieldInfo rotationTargetField;
        private BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Counts down the one-second window after a grab or a release. While it is above zero,
        /// Roam and Idle are not written, so they can't replace PlayerPickup or PlayerRelease.
        /// </summary>
        private float grabTransitionTimer = 0f;

        /// <summary>
        /// Leaves the Rigidbody and the agent as they are, since movement runs through the agent.
        /// </summary>
        public void OnEnter(GameObject enemyObject)
        {
            hidden = enemyObject.GetComponent<EnemyHidden>();
            currentStateField = typeof(EnemyHidden).GetField("currentState", flags);
            rotationTargetField = typeof(EnemyHidden).GetField("rotationTarget", flags);

            if (currentStateField != null)
            {
                var enumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (var name in Enum.GetNames(enumType))
                {
                    nativeStates[name.ToLower()] = Enum.Parse(enumType, name);
                }
            }

            Component healthBar = hidden.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                var prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (hidden == null) return;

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
                moveDir = (camForward.normalized * v + camRight.normalized * h).normalized;
            }

            // Runs before the movement code, so on the frame the pickup window expires PlayerMove
            // is already set and the checks below see it.
            if (grabTransitionTimer > 0f)
            {
                grabTransitionTimer -= Time.deltaTime;
                // PlayerMove follows only if the state is still playerpickup. After a release the
                // timer just ends, and Roam or Idle take over in this same frame.
                if (grabTransitionTimer <= 0f && GetCurrentStateName() == "playerpickup")
                {
                    SetHiddenState("PlayerMove");
                }
            }

            NavMeshAgent agent = hidden.GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                if (!agent.enabled) agent.enabled = true;
                // Dropping any path and velocity each frame leaves Move below as the only thing
                // that moves the agent.
                if (agent.hasPath) agent.ResetPath();
                agent.velocity = Vector3.zero;

                // 5 with Shift, otherwise 3.5 from the shared constant.
                float speed = Input.GetKey(KeyCode.LeftShift) ? 5f : CameraRadius;
                if (moveDir.magnitude > 0.1f)
                {
                    // Move shifts the agent by this offset each frame, and the agent keeps it on
                    // the navmesh.
                    agent.Move(moveDir * speed * Time.deltaTime);
                    // While carrying, the state is left at playermove so walking doesn't end the
                    // carry.
                    if (grabTransitionTimer <= 0f && GetCurrentStateName() != "playermove")
                    {
                        SetHiddenState("Roam");
                    }
                }
                else
                {
                    if (grabTransitionTimer <= 0f && GetCurrentStateName() != "playermove")
                    {
                        // Same guard as for Roam: no Idle during the window or while carrying.
                        SetHiddenState("Idle");
                    }
                }
            }

            // Left Click: Grab
            if (Input.GetMouseButtonDown(0) && grabTransitionTimer <= 0f && GetCurrentStateName() != "playermove")
            {
                // Grabbing is allowed only when not carrying and outside the pickup or release
                // window.
                TryGrabPlayer();
            }

            // Right Click or Space: Release Player
            if ((Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Space)) && GetCurrentStateName() == "playermove")
            {
                // Release works only while carrying, and right click and Space do the same thing.
                // PlayerRelease then holds for the same one-second window as the pickup.
                SetHiddenState("PlayerRelease");
                // Starts the same one-second window used after a pickup.
                grabTransitionTimer = 1.0f;
            }
        }

        /// <summary>
        /// Returns the lowercase enum name, or an empty string if the field is missing or the value
        /// is null. Callers compare against lowercase literals for this reason.
        /// </summary>
        private string GetCurrentStateName()
        {
            return currentStateField?.GetValue(hidden)?.ToString().ToLower() ?? "";
        }

        private void TryGrabPlayer()
        {
            PlayerAvatar closest = null;
            // Reuses 3.5 as the grab range, so only players closer than 3.5 units can be picked.
            float minDist = CameraRadius; // Must be near
            PlayerAvatar[] players = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
            foreach (PlayerAvatar p in players)
            {
                var dieField = p.GetType().GetField("isDisabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                bool isDead = dieField != null && (bool)dieField.GetValue(p);
                if (isDead) continue;

                float d = Vector3.Distance(hidden.transform.position, p.transform.position);
                if (d < minDist)
                {
                    minDist = d;
                    closest = p;
                }
            }

            if (closest != null)
            {
                // Set the target via RPC in multiplayer
                PhotonView pv = hidden.GetComponent<PhotonView>();
                PhotonView pvPlayer = closest.GetComponent<PhotonView>();
                
                if (pv != null && pvPlayer != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    // Sends the player's ViewID so every client can resolve the same avatar.
                    pv.RPC("UpdatePlayerTargetRPC", RpcTarget.All, new object[] { pvPlayer.ViewID });
                    OmniPossessionManager.IsModSendingRPC = false;
                }
                else
                {
                    // Local fallback
                    var playerTargetField = typeof(EnemyHidden).GetField("playerTarget", flags);
                    playerTargetField?.SetValue(hidden, closest);
                }

                // Set in both branches, followed by the one-second window that ends in PlayerMove.
                SetHiddenState("PlayerPickup");
                grabTransitionTimer = 1.0f;
            }
        }

        public void HandleCamera()
        {
            if (hidden == null || OmniPossessionManager.MainCamera == null) return;

            // The mouse deltas are scaled by 3.5, and the pitch is kept between -45 and 45
            // degrees.
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            Quaternion targetRot = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            rotationTargetField?.SetValue(hidden, targetRot);
            hidden.transform.rotation = targetRot;

            // Orbits a point 1.5 units above the enemy at a distance of 3.5.
            Vector3 hiddenCenter = hidden.transform.position + Vector3.up * 1.5f;
            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            OmniPossessionManager.MainCamera.transform.position = hiddenCenter - camRot * Vector3.forward * CameraRadius;
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }

        /// <summary>
        /// Shows the health bar and snaps the agent onto the navmesh within 5 units; if no point is
        /// found, the position is left as it is.
        /// </summary>
        public void OnExit()
        {
            if (hidden == null) return;

            Component healthBar = hidden.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                var prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, true);
            }

            NavMeshAgent agent = hidden.GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                NavMeshHit hit;
                if (NavMesh.SamplePosition(hidden.transform.position, out hit, 5f, NavMesh.AllAreas)) hidden.transform.position = hit.position;
                agent.enabled = true;
            }
        }

        /// <summary>
        /// Unknown names are ignored. A match sets the enum value, raises stateImpulse, zeroes
        /// stateTimer and sends UpdateStateRPC in multiplayer.
        /// </summary>
        private void SetHiddenState(string stateName)
        {
            if (nativeStates.TryGetValue(stateName.ToLower(), out object stateVal))
            {
                currentStateField?.SetValue(hidden, stateVal);

                // These fields are looked up again on every call; they are not cached in OnEnter.
                var stateImpulseField = typeof(EnemyHidden).GetField("stateImpulse", flags);
                var stateTimerField = typeof(EnemyHidden).GetField("stateTimer", flags);
                
                stateImpulseField?.SetValue(hidden, true);
                stateTimerField?.SetValue(hidden, 0f);

                PhotonView pv = hidden.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    pv.RPC("UpdateStateRPC", RpcTarget.All, new object[] { stateVal });
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }
    }
}
