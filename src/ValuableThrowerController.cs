/*
 * Lets the player drive an EnemyValuableThrower by writing its private fields through reflection
 * rather than by calling its AI methods. OnEnter caches the field handles and builds a lowercase
 * name-to-enum map of the state type. ChangeState uses that map to set states by name, so OnEnter
 * must run before any other member. HandleInputAndMovement returns the enemy's own pursuit states
 * to Idle, then maps right click to picking up the nearest valuable, left click to throwing it
 * along the camera view, E to a notice, and WASD to direct NavMeshAgent movement. HandleCamera
 * orbits the shared OmniPossessionManager camera around the enemy and turns the enemy to the
 * camera yaw. OnExit re-enables the health bar and puts the agent's rotation and acceleration
 * settings back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using Photon.Realtime;

namespace RepoOmniPossession
{
    public class ValuableThrowerController : IPossessedController
    {
        private EnemyValuableThrower thrower;
        /// <summary>
        /// The value 3.5 serves as the orbit distance, the pickup search radius, the walking speed
        /// and the mouse-look multiplier, so changing it changes all four.
        /// </summary>
        private const float CameraRadius = 3.5f;
        /// <summary>
        /// These handles are looked up once in OnEnter and are null if the name isn't found; every
        /// use goes through ?. so a missing field silently skips that step.
        /// </summary>
        private FieldInfo currentStateField;
        private FieldInfo playerTargetField;
        private FieldInfo valuableTargetField;
        private BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Maps lowercased enum names to boxed enum values, so ChangeState("PickUpTarget") matches
        /// PickUpTarget regardless of case; the map stays empty if currentState wasn't found, and
        /// then ChangeState writes nothing.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        /// <summary>
        /// Seconds before the next click or E action: 1 after E, 1.2 after a throw, counted down on
        /// each HandleInputAndMovement call.
        /// </summary>
        private float actionCooldown = 0f;
        /// <summary>
        /// Seconds left in PickUpTarget before Idle is forced; TryPickUpNearestValuable sets it to
        /// 3.
        /// </summary>
        private float pickupTimeout = 0f;
        // The agent's acceleration before the 9999 written while possessed, put back by OnExit.
        private float originalAcceleration;

        public void OnEnter(GameObject enemyObject)
        {
            thrower = enemyObject.GetComponent<EnemyValuableThrower>();
            NavMeshAgent enterAgent = thrower.GetComponent<NavMeshAgent>();
            // Read before HandleInputAndMovement overwrites acceleration on every call.
            if (enterAgent != null) originalAcceleration = enterAgent.acceleration;
            
            currentStateField = typeof(EnemyValuableThrower).GetField("currentState", flags);
            playerTargetField = typeof(EnemyValuableThrower).GetField("playerTarget", flags);
            valuableTargetField = typeof(EnemyValuableThrower).GetField("valuableTarget", flags);
            
            if (currentStateField != null)
            {
                Type stateEnumType = currentStateField.FieldType;
                nativeStates.Clear();
                foreach (string name in Enum.GetNames(stateEnumType))
                {
                    // For example, the enum name GetValuable is stored under the key getvaluable.
                    nativeStates[name.ToLower()] = Enum.Parse(stateEnumType, name);
                }
            }

            // нативный Health bar врага
            var hpBar = thrower.GetComponent("EnemyHealthBar");
            // The health bar is switched off through its "enabled" property, found by name, and
            // OnExit switches it back on.
            if (hpBar != null)
            {
                PropertyInfo enabledProp = hpBar.GetType().GetProperty("enabled");
                enabledProp?.SetValue(hpBar, false);
            }
            
            // Forced, so the impulse and timer reset and, in multiplayer, the state RPC happen
            // even when the enemy is already Idle.
            ChangeState("Idle", true);
        }

        public void HandleInputAndMovement()
        {
            if (thrower == null) return;
            
            // Gives an empty string when the field or its value is missing, which matches none of
            // the branches below.
            string stateLower = currentStateField?.GetValue(thrower)?.ToString().ToLower() ?? "";
            NavMeshAgent agent = thrower.GetComponent<NavMeshAgent>();
            
            // Сброс агрессии ИИ
            if (stateLower == "getvaluable" || stateLower == "gototarget" || stateLower == "leave")
            {
                // None of these three states is left in place while possessed; they are reset to
                // Idle before input is read.
                ChangeState("Idle", true);
                stateLower = "idle";
            }
            
            if (stateLower == "targetplayer" || stateLower == "throw")
            {
                // stateTimer is held at 100 on every call while in these states, whereas forced
                // state changes set it to 0.
                FieldInfo stateTimerField = typeof(EnemyValuableThrower).GetField("stateTimer", flags);
                stateTimerField?.SetValue(thrower, 100f);
            }
            
            if (actionCooldown > 0f)
            {
                actionCooldown -= Time.deltaTime;
                // Throw is left only here, once the cooldown from ExecuteThrow reaches zero; after
                // E the cooldown simply runs out.
                if (actionCooldown <= 0f && stateLower == "throw")
                {
                    ChangeState("Idle", true);
                    stateLower = "idle";
                }
            }
            
            bool pickingUp = stateLower == "pickuptarget";
            bool throwingNow = stateLower == "throw";
            
            if (pickingUp)
            {
                pickupTimeout -= Time.deltaTime;
                if (pickupTimeout <= 0f) ChangeState("Idle", true);
                // During pickup the agent is disabled and all input is ignored; after the timeout
                // forces Idle, the next call takes the else branch and re-enables the agent.
                if (agent != null && agent.enabled) agent.enabled = false;
            }
            else
            {
                if (agent != null)
                {
                    if (!agent.enabled) agent.enabled = true;
                    agent.updateRotation = false;
                    agent.acceleration = 9999f;
                    // ResetPath clears any destination, so only agent.Move below moves the enemy;
                    // OnExit restores updateRotation and the saved acceleration.
                    agent.ResetPath();
                }

                // Holding counts only when valuableTarget is set and the state is TargetPlayer.
                bool holdingValuable = valuableTargetField?.GetValue(thrower) != null && stateLower == "targetplayer";

                // The if/else chain allows one action per call: any movement stops on a frame when
                // a button fires, and everything waits while in Throw or during the cooldown.
                if (!throwingNow && actionCooldown <= 0f)
                {
                    // ПКМ - Подобрать ценность (Pick up valuable)
                    if (Input.GetMouseButtonDown(1) && !holdingValuable)
                    {
                        TryPickUpNearestValuable();
                    }
                    // ЛКМ - Бросить ценность нативно (Throw valuable)
                    else if (Input.GetMouseButtonDown(0) && holdingValuable)
                    {
                        ExecuteThrow();
                    }
                    // E - PlayerNotice (полностью нативное состояние игрока)
                    else if (Input.GetKeyDown(KeyCode.E))
                    {
                        TriggerNoticeAction();
                        actionCooldown = 1f;
                    }
                    // WASD Передвижение с нативной анимацией
                    else
                    {
                        float h = 0f;
                        float v = 0f;
                        if (Input.GetKey(KeyCode.W)) v += 1f;
                        if (Input.GetKey(KeyCode.S)) v -= 1f;
                        if (Input.GetKey(KeyCode.A)) h -= 1f;
                        if (Input.GetKey(KeyCode.D)) h += 1f;

                        Vector3 moveDir = Vector3.zero;
                        if (OmniPossessionManager.MainCamera != null)
                        {
                            Vector3 camFwd = OmniPossessionManager.MainCamera.transform.forward;
                            Vector3 camRight = OmniPossessionManager.MainCamera.transform.right;
                            camFwd.y = 0f; camRight.y = 0f;
                            // Camera axes are flattened onto the ground and the sum is normalized,
                            // so W+D moves along the unit diagonal at the same speed as W alone;
                            // without a camera moveDir stays zero.
                            moveDir = (camFwd.normalized * v + camRight.normalized * h).normalized;
                        }

                        bool isSprinting = Input.GetKey(KeyCode.LeftShift);
                        // 6.5 units per second with Shift held, otherwise 3.5.
                        float currentMoveSpeed = isSprinting ? 6.5f : CameraRadius;

                        if (agent != null)
                        {
                            if (moveDir.magnitude > 0.1f)
                            {
                                agent.Move(moveDir * currentMoveSpeed * Time.deltaTime);
                                // A Slerp at 15*deltaTime turns the enemy toward the move
                                // direction; HandleCamera overwrites the rotation with the camera
                                // yaw whenever it runs.
                                thrower.transform.rotation = Quaternion.Slerp(thrower.transform.rotation, Quaternion.LookRotation(moveDir), 15f * Time.deltaTime);
                                // Roam and Idle are set without impulse, so ChangeState writes
                                // them only on an actual change and sends no RPC.
                                if (!holdingValuable) ChangeState("Roam", false);
                            }
                            else
                            {
                                agent.velocity = Vector3.zero;
                                if (!holdingValuable) ChangeState("Idle", false);
                            }
                        }
                    }
                }
            }
        }

        private void TryPickUpNearestValuable()
        {
            PhysGrabObject closestValuable = null;
            // Starts at the search radius, so only objects closer than 3.5 can win.
            float closestDist = CameraRadius;
            Collider[] hits = Physics.OverlapSphere(thrower.transform.position, closestDist, LayerMask.GetMask("PhysGrabObject"));
            foreach (var hit in hits)
            {
                ValuableObject val = hit.GetComponentInParent<ValuableObject>();
                // Components are looked up from the hit collider upward, and a hit counts only if
                // both ValuableObject and PhysGrabObject are found.
                PhysGrabObject phys = hit.GetComponentInParent<PhysGrabObject>();
                if (val != null && phys != null)
                {
                    // Distance is measured to the object's transform rather than to the collider,
                    // so a collider inside the sphere can still lose out or be skipped.
                    float dist = Vector3.Distance(thrower.transform.position, phys.transform.position);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closestValuable = phys;
                    }
                }
            }
            
            if (closestValuable == null) return;
            
            valuableTargetField?.SetValue(thrower, closestValuable);
            EnsureTargetPlayer();
            // Sets the target and a player, then forces PickUpTarget; pickupTimeout limits that
            // state to 3 seconds.
            ChangeState("PickUpTarget", true);
            pickupTimeout = 3f;
        }

        private void ExecuteThrow()
        {
            var target = valuableTargetField?.GetValue(thrower) as PhysGrabObject;
            if (target != null)
            {
                Vector3 throwDir = OmniPossessionManager.MainCamera != null 
                    ? OmniPossessionManager.MainCamera.transform.forward 
                    : thrower.transform.forward;
                
                // ResetMass runs before the mass is read, so the force below uses the reset mass.
                target.ResetMass();
                // The impulse is 25 per unit of mass, capped at 120: a mass of 2 gets 50, and any
                // mass of 4.8 or more gets 120.
                float forceMag = Mathf.Min(25f * target.rb.mass, 120f);
                
                target.ResetIndestructible();
                
                // ЛОГИКА БРОСКА (Находим Vector3 direction)
                Vector3 direction = (throwDir + Vector3.up * 0.15f).normalized;
                // The aim is the camera forward raised by 0.15 upward and renormalized; with no
                // camera it falls back to the enemy's forward.
                target.rb.AddForce(direction * forceMag, ForceMode.Impulse);
                target.rb.AddTorque(thrower.transform.right * 3f, ForceMode.Impulse);
                
                FieldInfo impactField = target.GetType().GetField("impactDetector", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (impactField != null)
                {
                    object impactDetector = impactField.GetValue(target);
                    if (impactDetector != null)
                    {
                        MethodInfo multMethod = impactDetector.GetType().GetMethod("PlayerHurtMultiplier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // PlayerHurtMultiplier is found by name and called with 5 and 2; if any
                        // link in the chain is missing, the call is skipped without error.
                        multMethod?.Invoke(impactDetector, new object[] { 5f, 2f });
                    }
                }
                
                // Clearing valuableTarget makes holdingValuable false from the next call onward.
                valuableTargetField?.SetValue(thrower, null);
            }
            
            // Throw is forced even when nothing was held; the 1.2 s cooldown then returns the
            // enemy to Idle in HandleInputAndMovement.
            ChangeState("Throw", true);
            actionCooldown = 1.2f;
        }

        /// <summary>
        /// Keeps the current playerTarget unless it is null or its isDisabled flag is true;
        /// otherwise it takes the first PlayerAvatar whose isDisabled is false, and leaves the
        /// target unchanged if there is none.
        /// </summary>
        private void EnsureTargetPlayer()
        {
            var currentPlayer = playerTargetField?.GetValue(thrower) as PlayerAvatar;
            bool isDisabled = false;
            if (currentPlayer != null)
            {
                var dField = currentPlayer.GetType().GetField("isDisabled", flags);
                isDisabled = dField != null && (bool)dField.GetValue(currentPlayer);
            }
            
            if (currentPlayer == null || isDisabled)
            {
                // Scans the whole scene on each call.
                var players = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
                foreach (var p in players)
                {
                    FieldInfo dField = p.GetType().GetField("isDisabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (dField != null && !(bool)dField.GetValue(p))
                    {
                        playerTargetField?.SetValue(thrower, p);
                        break;
                    }
                }
            }
        }

        private void TriggerNoticeAction()
        {
            // The state is set locally first; NoticeRPC goes out only in multiplayer when a
            // PhotonView exists.
            ChangeState("PlayerNotice", true);
            
            // E: Вызываем NoticeRPC
            PhotonView tView = thrower.GetComponent<PhotonView>();
            if (tView != null && SemiFunc.IsMultiplayer())
            {
                OmniPossessionManager.IsModSendingRPC = true;
                
                var allPlayers = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
                foreach (var player in allPlayers)
                {
                    // The loop sends NoticeRPC with the first PlayerAvatar found and then breaks;
                    // IsModSendingRPC is true only while the RPC calls run.
                    tView.RPC("NoticeRPC", RpcTarget.All, player.photonView.ViewID);
                    break;
                }
                
                OmniPossessionManager.IsModSendingRPC = false;
            }
        }

        private void ChangeState(string newState, bool forceImpulse = false)
        {
            string currentStateStr = currentStateField?.GetValue(thrower)?.ToString().ToLower() ?? "";
            // Names are compared in lowercase; without forceImpulse, repeating the current state
            // does nothing.
            if (currentStateStr != newState.ToLower() || forceImpulse)
            {
                // An unknown name leaves the state untouched.
                if (nativeStates.TryGetValue(newState.ToLower(), out object stateEnumValue))
                {
                    currentStateField?.SetValue(thrower, stateEnumValue);
                    
                    if (forceImpulse)
                    {
                        // With an impulse, stateImpulse is set to true and stateTimer to 0
                        // alongside the state, then UpdateStateRPC sends the enum value to all
                        // clients.
                        FieldInfo stateImpulseField = typeof(EnemyValuableThrower).GetField("stateImpulse", flags);
                        stateImpulseField?.SetValue(thrower, true);
                        
                        FieldInfo stateTimerField = typeof(EnemyValuableThrower).GetField("stateTimer", flags);
                        stateTimerField?.SetValue(thrower, 0f);
                        
                        PhotonView view = thrower.GetComponent<PhotonView>();
                        if (view != null && SemiFunc.IsMultiplayer())
                        {
                            OmniPossessionManager.IsModSendingRPC = true;
                            view.RPC("UpdateStateRPC", RpcTarget.All, stateEnumValue);
                            OmniPossessionManager.IsModSendingRPC = false;
                        }
                    }
                }
            }
        }

        public void HandleCamera()
        {
            if (thrower == null || OmniPossessionManager.MainCamera == null) return;
            
            // Mouse deltas are scaled by 3.5, and pitch is kept within ±45 degrees.
            OmniPossessionManager.CameraYaw += Input.GetAxis("Mouse X") * CameraRadius;
            OmniPossessionManager.CameraPitch -= Input.GetAxis("Mouse Y") * CameraRadius;
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -45f, 45f);
            
            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            thrower.transform.rotation = Quaternion.Euler(0f, OmniPossessionManager.CameraYaw, 0f);
            
            // The pivot falls back to 1.5 units above the root and is replaced by
            // Enemy.CenterTransform when reflection finds it.
            Vector3 targetPos = thrower.transform.position + Vector3.up * 1.5f;
            Component enemyComp = thrower.GetComponent("Enemy");
            if (enemyComp != null)
            {
                FieldInfo centerField = enemyComp.GetType().GetField("CenterTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (centerField != null)
                {
                    if (centerField.GetValue(enemyComp) is Transform centerTransform && centerTransform != null)
                    {
                        targetPos = centerTransform.position;
                    }
                }
            }
            
            // The camera sits 3.5 units behind the pivot along its view; at pitch 0 and yaw 0 that
            // is 3.5 units toward -Z.
            OmniPossessionManager.MainCamera.transform.position = targetPos - camRot * Vector3.forward * CameraRadius;
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }

        /// <summary>
        /// The enemy's state, targets and cached fields are left as they are.
        /// </summary>
        public void OnExit()
        {
            if (thrower == null) return;
            
            var hpBar = thrower.GetComponent("EnemyHealthBar");
            if (hpBar != null)
            {
                PropertyInfo enabledProp = hpBar.GetType().GetProperty("enabled");
                enabledProp?.SetValue(hpBar, true);
            }
            
            NavMeshAgent agent = thrower.GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                agent.enabled = true;
                agent.updateRotation = true;
                agent.acceleration = originalAcceleration;
            }
        }
    }
}
