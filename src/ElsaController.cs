/*
 * Lets the player drive an EnemyElsa directly. OnEnter caches the enum values of her state field
 * and several reflected fields, leaves her Rigidbody dynamic but weightless, and hides her health
 * bar. HandleInputAndMovement then runs each frame: it turns clicks and keys into state changes,
 * moves the body on the camera's ground plane and writes states straight into her fields.
 * HandleCamera orbits the shared camera around her, and OnExit hands her back to gravity and her
 * NavMeshAgent. OnEnter must run first, since the other methods depend on elsa and the caches it
 * fills.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Photon.Pun;

namespace RepoOmniPossession
{
    public class ElsaController : IPossessedController
    {
        /// <summary>
        /// The per-frame and exit methods return early while this is null.
        /// </summary>
        private EnemyElsa? elsa;
        /// <summary>
        /// Distance in world units from the look target back to the camera in HandleCamera.
        /// </summary>
        private const float CameraRadius = 3.5f;
        /// <summary>
        /// Maps each lowercase name of currentState's enum type to its value, so a state can be
        /// asked for in any case; e.g. "IdleSmall" is stored under "idlesmall". Names not in the
        /// enum are never found, and the setters then do nothing.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        /// <summary>
        /// Filled once by CacheFields. A field the type lacks stays null, and its writes are
        /// skipped by the ?. calls.
        /// </summary>
        private FieldInfo? cachedStateField = null;
        private FieldInfo? cachedImpulseField = null;
        private FieldInfo? cachedTimerField = null;
        private FieldInfo? cachedAngryTimerField = null;
        /// <summary>
        /// Taken from the runtime type of the first Jump object seen and reused on later jumps.
        /// </summary>
        private MethodInfo? cachedJumpMethod = null;
        
        public void OnEnter(GameObject enemyObject)
        {
            elsa = enemyObject.GetComponent<EnemyElsa>();
             
            // Cache Elsa's State Enum names and native enum values for safe setting via Reflection
            FieldInfo? curStateField = typeof(EnemyElsa).GetField("currentState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (curStateField != null)
            {
                Type enumType = curStateField.FieldType;
                // Cleared first so a repeated OnEnter does not keep values from an earlier call.
                nativeStates.Clear();
                string[] stateNames = Enum.GetNames(enumType);
                foreach (string stateName in stateNames)
                {
                    nativeStates[stateName.ToLower()] = Enum.Parse(enumType, stateName);
                }
            }

            // Cache reflection fields once
            CacheFields();

              Rigidbody? rb = elsa.GetComponent<Rigidbody>();
              if (rb != null)
              {
                 // Kept dynamic but without gravity, so her height comes only from the ground
                 // raycast in HandleInputAndMovement.
                 rb.isKinematic = false;
                 rb.useGravity = false;
              }

             // Disable Elsa's health bar UI
             Component? healthBar = elsa.GetComponent("EnemyHealthBar");
             // Found by type name and switched off through its reflected enabled property. OnExit
             // switches it back on.
             if (healthBar != null)
             {
                 var prop = healthBar.GetType().GetProperty("enabled");
                 prop?.SetValue(healthBar, false);
             }
        }

         /// <summary>
         /// Per-frame control: input first, then one-shot actions, then movement. Last comes the
         /// walk or idle state chosen from whether she moved.
         /// </summary>
         public void HandleInputAndMovement()
         {
             if (elsa == null) return;
             
             var navAgent = elsa.GetComponent<UnityEngine.AI.NavMeshAgent>();
             // Checked every frame, so the agent stays off even if it was enabled again after
             // OnEnter.
             if (navAgent != null && navAgent.enabled) navAgent.enabled = false;
             
             float moveX = 0f;
             float moveZ = 0f;
             
             // Each axis ends at -1, 0 or +1, and opposite keys cancel.
             if (Input.GetKey(KeyCode.W)) moveZ += 1f;
             if (Input.GetKey(KeyCode.S)) moveZ -= 1f;
             if (Input.GetKey(KeyCode.A)) moveX -= 1f;
             if (Input.GetKey(KeyCode.D)) moveX += 1f;
             
             // Uses the agent's own speed when it is positive, else 3. E.g. an agent speed of 2
             // gives 2 × 4.5 = 9 units per second.
             float baseSpeed = (navAgent != null && navAgent.speed > 0) ? navAgent.speed : 3f;
             float moveSpeed = baseSpeed * 4.5f; // Enhance speed for highly responsive possession control
             
             Rigidbody? rb = elsa.GetComponent<Rigidbody>();
             // Size is read from the state name: any state whose name contains "Big" counts as
             // big, except the shrink (as the camera counts it).
             bool isBig = elsa.currentState.ToString().Contains("Big") && elsa.currentState.ToString() != "TransformBigToSmall";

             // Mouse Left Click: Toggle Transformation
             if (Input.GetMouseButtonDown(0))
             {
                 // The second argument picks the angryTimer value and which transform RPC is sent.
                 if (!isBig)
                 {
                     SetElsaStateAndForceTransform("TransformSmallToBig", true);
                 }
                 else
                 {
                     SetElsaStateAndForceTransform("TransformBigToSmall", false);
                 }
                 // Flipped locally so the rest of this frame already treats the new size as
                 // current.
                 isBig = !isBig;
             }

             // Mouse Right Click: Original Bark
             if (Input.GetMouseButtonDown(1))
             {
                 PhotonView? pView = elsa.GetComponent<PhotonView>();
                 // In multiplayer the bark goes to every client through the view. Offline,
                 // SendMessage calls BarkRPC on her own components and raises no error if none has
                 // it.
                 if (pView != null && SemiFunc.IsMultiplayer())
                 {
                     pView.RPC("BarkRPC", RpcTarget.All);
                 }
                 else
                 {
                     elsa.SendMessage("BarkRPC", SendMessageOptions.DontRequireReceiver);
                 }
             }

             // Key 'E': Look Under / Investigate state
             if (Input.GetKeyDown(KeyCode.E))
             {
                  // Small Elsa heads for a player under cover, and big Elsa starts looking under.
                  if (!isBig)
                      SetElsaState("GoToPlayerUnderSmall");
                  else
                      SetElsaState("LookUnderStartBig");
             }

             // Space: Jump / stuck jump
             if (Input.GetKeyDown(KeyCode.Space))
             {
                  TriggerOriginalJump();
             }
             
              // PHYSICAL MOVEMENT: Kinematics
              if (rb != null)
              {
                  // Re-applied each frame in case the body was made kinematic after OnEnter.
                  if (rb.isKinematic)
                  {
                      rb.isKinematic = false;
                      rb.useGravity = false;
                  }
              }

             Vector3 moveDir = Vector3.zero;
             if (OmniPossessionManager.MainCamera != null)
             {
                 Vector3 forward = OmniPossessionManager.MainCamera.transform.forward;
                 Vector3 right = OmniPossessionManager.MainCamera.transform.right;
                 // Zeroing y keeps movement horizontal whatever the camera pitch. Normalizing the
                 // sum makes a diagonal as fast as a single key. With no camera, moveDir stays
                 // zero and the idle branch runs.
                 forward.y = 0f;
                 right.y = 0f;
                 moveDir = (forward.normalized * moveZ + right.normalized * moveX).normalized;
             }

             if (moveDir.magnitude > 0.1f)
             {
                 // This frame's step: e.g. at 9 units per second and 1/60 s, 0.15 units along
                 // moveDir.
                 Vector3 targetPos = elsa.transform.position + moveDir * moveSpeed * Time.deltaTime;
                 
                 // Follow ground height
                 RaycastHit hit;
                 // Casts down from 1 unit above the target for up to 2 units, so it finds ground
                 // from 1 above to 1 below. Outside that range the height is left unchanged.
                 if (Physics.Raycast(targetPos + Vector3.up * 1.0f, Vector3.down, out hit, 2.0f))
                 {
                     // Hits on her own hierarchy and on trigger colliders are ignored, so she
                     // never stands on herself or on an invisible volume.
                     if (hit.transform.root != elsa.transform.root && !hit.collider.isTrigger)
                     {
                         targetPos.y = hit.point.y;
                     }
                 }
                 
                 // Moves through the Rigidbody when there is one, and writes the transform
                 // directly only when there is none.
                 if (rb != null)
                      rb.MovePosition(targetPos);
                 else
                      elsa.transform.position = targetPos;
                      
                 // Adjust native state based on size if not already animating transform
                 if (!Input.GetKey(KeyCode.E) && !elsa.currentState.ToString().Contains("Transform"))
                 {
                      // SetElsaState returns early when the state is already set, so calling it
                      // every frame sends nothing new.
                      if (isBig) SetElsaState("GoToPlayerBig");
                      else SetElsaState("RoamSmall");
                 }
              }
              else
              {
                  // Idle animations when not moving and not holding "Look" key
                   if (!Input.GetKey(KeyCode.E) && !elsa.currentState.ToString().Contains("Transform"))
                   {
                      // These idle states match the ones the EnemyElsa Update patch sets when a
                      // transform ends.
                      if (isBig) SetElsaState("LookUnderBig");
                      else SetElsaState("IdleSmall");
                   }
              }
         }
        
        /// <summary>
        /// Adds mouse movement to the yaw and pitch kept on OmniPossessionManager and turns Elsa to
        /// the yaw. It then places the camera CameraRadius behind the look target along the same
        /// rotation.
        /// </summary>
        public void HandleCamera()
        {
            if (elsa == null || OmniPossessionManager.MainCamera == null) return;
            
            float mouseX = Input.GetAxis("Mouse X") * 3.5f;
            float mouseY = Input.GetAxis("Mouse Y") * 3.5f;
            
            OmniPossessionManager.CameraYaw += mouseX;
            OmniPossessionManager.CameraPitch -= mouseY;
            // Pitch stays within -75 to 85 degrees so the orbit cannot flip over the top or
            // bottom.
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -75f, 85f);
            
            // Only yaw reaches the body, so Elsa stays upright while the camera tilts.
            elsa.transform.rotation = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            
            Enemy? enemy = elsa.enemy;
            // Aims at the enemy's center transform when there is one, else 1 unit above her
            // position.
            Vector3 lookTarget = (enemy != null && enemy.CenterTransform != null) ? enemy.CenterTransform.position : elsa.transform.position + Vector3.up * 1f;
            
            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // Backing off along the rotated forward axis keeps the target centred. E.g. at pitch 0
            // the camera sits 3.5 units level behind it.
            OmniPossessionManager.MainCamera.transform.position = lookTarget - (camRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }
        
        /// <summary>
        /// Returns the body to the game's control: gravity on, health bar shown and the agent
        /// enabled again.
        /// </summary>
        public void OnExit()
        {
            if (elsa == null) return;
            
            Rigidbody? rb = elsa.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.useGravity = true;
            }
            
            // Enable Elsa's health bar UI
            Component? healthBar = elsa.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                var prop = healthBar.GetType().GetProperty("enabled");
                prop?.SetValue(healthBar, true);
            }

            var navAgent = elsa.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (navAgent != null)
            {
                // Restore position first
                if (UnityEngine.AI.NavMesh.SamplePosition(elsa.transform.position, out var navHit, 5f, UnityEngine.AI.NavMesh.AllAreas))
                {
                     elsa.transform.position = navHit.position;
                }
                navAgent.enabled = true;
            }
        }

        /// <summary>
        /// Calls StuckTrigger on the enemy's Jump object with her forward direction. If the field,
        /// the object or the method is missing, it falls back to SemiFunc.EnemyCartJump.
        /// </summary>
        private void TriggerOriginalJump()
        {
            if (elsa.enemy != null)
            {
                FieldInfo? jumpField = typeof(Enemy).GetField("Jump", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (jumpField != null)
                {
                    object jumpComp = jumpField.GetValue(elsa.enemy);
                    if (jumpComp != null)
                    {
                        if (cachedJumpMethod == null)
                            cachedJumpMethod = jumpComp.GetType().GetMethod("StuckTrigger", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        
                        if (cachedJumpMethod != null)
                        {
                            cachedJumpMethod.Invoke(jumpComp, new object[] { elsa.transform.forward });
                            return;
                        }
                    }
                }
            }
            SemiFunc.EnemyCartJump(elsa.enemy);
        }
        
        /// <summary>
        /// Writes the state, raises stateImpulse, zeroes stateTimer and broadcasts UpdateStateRPC
        /// in multiplayer. It does nothing for an unknown name.
        /// </summary>
        private void SetElsaState(string stateName)
        {
            if (nativeStates.TryGetValue(stateName.ToLower(), out object nativeVal))
            {
                // Skipping a state that is already set keeps per-frame calls free of writes and
                // network traffic.
                if (cachedStateField != null && nativeVal.Equals(cachedStateField.GetValue(elsa))) return;
                
                cachedStateField?.SetValue(elsa, nativeVal);
                cachedImpulseField?.SetValue(elsa, true);
                cachedTimerField?.SetValue(elsa, 0f);
                
                PhotonView? pView = elsa.GetComponent<PhotonView>();
                if (pView != null && SemiFunc.IsMultiplayer())
                {
                    pView.RPC("UpdateStateRPC", RpcTarget.All, nativeVal);
                }
            }
        }
        
        /// <summary>
        /// Like SetElsaState, but it always writes, even for an unchanged state. It also sets
        /// angryTimer (15 when growing, 0 when shrinking) and fires the matching transform method,
        /// by RPC or, offline, by SendMessage.
        /// </summary>
        private void SetElsaStateAndForceTransform(string stateName, bool toBig)
        {
            if (nativeStates.TryGetValue(stateName.ToLower(), out object nativeVal))
            {
                 cachedAngryTimerField?.SetValue(elsa, toBig ? 15f : 0f);
                 cachedStateField?.SetValue(elsa, nativeVal);
                 cachedImpulseField?.SetValue(elsa, true);
                 cachedTimerField?.SetValue(elsa, 0f);
                 
                 PhotonView? pView = elsa.GetComponent<PhotonView>();
                 if (pView != null && SemiFunc.IsMultiplayer())
                 {
                     pView.RPC("UpdateStateRPC", RpcTarget.All, nativeVal);
                     // UpdateStateRPC is sent first, so the transform RPC follows the state
                     // change.
                     if (toBig) pView.RPC("TransformSmallToBigRPC", RpcTarget.All);
                     else pView.RPC("TransformBigToSmallRPC", RpcTarget.All, true);
                 }
                 else
                 {
                     if (toBig) elsa.SendMessage("TransformSmallToBigRPC", SendMessageOptions.DontRequireReceiver);
                     else elsa.SendMessage("TransformBigToSmallRPC", true, SendMessageOptions.DontRequireReceiver);
                 }
            }
        }

        /// <summary>
        /// Looks up four EnemyElsa fields of any visibility. A null cachedStateField means the
        /// lookups have not yet run.
        /// </summary>
        private void CacheFields()
        {
            if (cachedStateField == null)
            {
                Type t = typeof(EnemyElsa);
                cachedStateField = t.GetField("currentState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                cachedImpulseField = t.GetField("stateImpulse", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                cachedTimerField = t.GetField("stateTimer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                cachedAngryTimerField = t.GetField("angryTimer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
        }
    }
}
