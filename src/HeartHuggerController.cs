/*
 * Lets a player control an EnemyHeartHugger without any walking input. E teleports it in front of
 * the nearest player who is not disabled. Each frame the controller clears the enemy's current
 * target and holds its look-at timer at 1. Left mouse starts and stops a lure, and right mouse
 * starts a gasp that becomes a chomp one second later. HandleCamera turns the body to the camera
 * yaw, aims the head along the camera and orbits the camera. State names map to the enum's integer
 * values built in OnEnter, and each change goes to peers through StateSetRPC.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class HeartHuggerController : IPossessedController
    {
        private EnemyHeartHugger hugger;
        private const float CameraRadius = 4f;
        /// <summary>
        /// Holds integers rather than boxed enums, so the RPC sends a plain int; SetHuggerState
        /// turns it back into the enum with Enum.ToObject.
        /// </summary>
        private Dictionary<string, int> nativeStates = new Dictionary<string, int>();

        private FieldInfo currentStateField;
        private FieldInfo stateTimerField;
        private FieldInfo stateStartField;
        private BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private float chompTimer = 0f;
        private bool isChomping = false;

        public void OnEnter(GameObject enemyObject)
        {
            hugger = enemyObject.GetComponent<EnemyHeartHugger>();
            currentStateField = typeof(EnemyHeartHugger).GetField("currentState", flags);
            stateTimerField = typeof(EnemyHeartHugger).GetField("stateTimer", flags);
            stateStartField = typeof(EnemyHeartHugger).GetField("stateStart", flags);

            if (currentStateField != null)
            {
                var enumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (var name in Enum.GetNames(enumType))
                {
                    // The (int) cast needs an enum whose underlying type is int.
                    nativeStates[name.ToLower()] = (int)Enum.Parse(enumType, name);
                }
            }

            // Hidden while possessed; OnExit shows it again.
            Component healthBar = hugger.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                var prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (hugger == null) return;

            var currentTargetField = typeof(EnemyHeartHugger).GetField("currentTarget", flags);
            // Cleared every frame rather than once, so any target the enemy picks is dropped on
            // the next frame.
            currentTargetField?.SetValue(hugger, null);

            var lookAtActiveTimerField = typeof(EnemyHeartHugger).GetField("lookAtActiveTimer", flags);
            // Set to 1 every frame; it is never left to run down while possessed.
            lookAtActiveTimerField?.SetValue(hugger, 1f);

            if (Input.GetKeyDown(KeyCode.E))
            {
                TeleportToClosestPlayer();
            }

            // Lure Heart (Left Click)
            if (Input.GetMouseButtonDown(0))
            {
                // Lure is set on press and LureStop on release, so holding the button keeps Lure.
                SetHuggerState("Lure");
            }
            if (Input.GetMouseButtonUp(0))
            {
                SetHuggerState("LureStop");
            }

            // Chomp (Right Click)
            if (Input.GetMouseButtonDown(1) && !isChomping)
            {
                // isChomping blocks further right clicks until the pending Chomp has been set.
                SetHuggerState("ChompGasp");
                isChomping = true;
                chompTimer = 1f;
            }

            // The one-second countdown runs each frame. For example, at 60 frames per second Chomp
            // follows ChompGasp after about 60 frames.
            if (isChomping)
            {
                chompTimer -= Time.deltaTime;
                if (chompTimer <= 0f)
                {
                    SetHuggerState("Chomp");
                    isChomping = false;
                }
            }
        }

        private void TeleportToClosestPlayer()
        {
            PlayerAvatar closest = null;
            // No distance limit, so the nearest living player anywhere in the scene is chosen.
            float minDist = float.MaxValue;
            PlayerAvatar[] players = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
            foreach (PlayerAvatar p in players)
            {
                var dieField = p.GetType().GetField("isDisabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // If the isDisabled field does not exist, every player counts as alive.
                bool isDead = dieField != null && (bool)dieField.GetValue(p);
                if (isDead) continue;

                float d = Vector3.Distance(hugger.transform.position, p.transform.position);
                if (d < minDist)
                {
                    minDist = d;
                    closest = p;
                }
            }

            if (closest != null)
            {
                // Aims 2.5 units in front of the player, then casts from 2 units above that point
                // down up to 10 units on the Default layer. With no hit the unadjusted point is
                // used.
                Vector3 targetPos = closest.transform.position + closest.transform.forward * 2.5f;
                RaycastHit hit;
                if (Physics.Raycast(targetPos + Vector3.up * 2f, Vector3.down, out hit, 10f, LayerMask.GetMask("Default")))
                {
                    targetPos = hit.point;
                }
                hugger.transform.position = targetPos;
                SetHuggerState("AggroGrow");
            }
        }

        public void HandleCamera()
        {
            if (hugger == null || OmniPossessionManager.MainCamera == null) return;

            // A fixed mouse factor of 3.5 here, while the orbit distance is 4. The pitch is kept
            // between -45 and 45 degrees.
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * 3.5f;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * 3.5f;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);

            Quaternion targetRot = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            hugger.transform.rotation = targetRot;

            var headLookField = typeof(EnemyHeartHugger).GetField("headLook", flags);
            Transform head = headLookField?.GetValue(hugger) as Transform;
            if (head != null)
            {
                // The camera rotation is assigned only below, so the head copies the rotation from
                // the previous call, pitch included.
                head.rotation = OmniPossessionManager.MainCamera.transform.rotation;
            }

            Vector3 huggerCenter = hugger.transform.position + Vector3.up * 2f;
            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            OmniPossessionManager.MainCamera.transform.position = huggerCenter - camRot * Vector3.forward * CameraRadius;
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }

        /// <summary>
        /// Only the health bar is restored, because OnEnter changed nothing else.
        /// </summary>
        public void OnExit()
        {
            if (hugger == null) return;

            Component healthBar = hugger.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                var prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, true);
            }
        }

        private void SetHuggerState(string stateName)
        {
            if (nativeStates.TryGetValue(stateName.ToLower(), out int stateVal))
            {
                // Rebuilds the enum value from its integer so the reflected field gets the right
                // type.
                object enumVal = Enum.ToObject(currentStateField.FieldType, stateVal);
                currentStateField?.SetValue(hugger, enumVal);
                stateTimerField?.SetValue(hugger, 0f);
                stateStartField?.SetValue(hugger, true);

                PhotonView pv = hugger.GetComponent<PhotonView>();
                if (pv != null && SemiFunc.IsMultiplayer())
                {
                    OmniPossessionManager.IsModSendingRPC = true;
                    pv.RPC("StateSetRPC", RpcTarget.All, new object[] { stateVal });
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }
    }
}
