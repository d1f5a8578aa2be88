/*
 * Lets the player drive an EnemySlowWalker directly. OnEnter reads the enemy's state enum by
 * reflection into a lowercase-name table and freezes its rigidbody and health bar.
 * HandleInputAndMovement then moves the enemy relative to the camera each frame and maps keys to
 * native states sent over Photon. HandleCamera orbits the shared main camera around it, and OnExit
 * restores physics, health bar and navigation. OnEnter must run first, since the other methods
 * rely on walker and the table it fills. While isAttacking is set, new actions are blocked until
 * attackTimer runs out and the state goes back to Roam.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace RepoOmniPossession
{
    public class SlowWalkerController : IPossessedController
    {
        private EnemySlowWalker walker;
        /// <summary>
        /// Maps lowercase enum names to boxed enum values; OnEnter fills it and SendStateRPCByName
        /// reads it.
        /// </summary>
        private Dictionary<string, object> nativeStates = new Dictionary<string, object>();
        /// <summary>
        /// Stays null if no currentState field is found, and then SendStateRPCByName sends nothing.
        /// </summary>
        private Type stateEnumType = null;

        // Стейт-машина спецударов
        private bool isAttacking = false;
        /// <summary>
        /// Seconds left before the state reverts to Roam; it only counts down while isAttacking is
        /// true.
        /// </summary>
        private float attackTimer = 0f;

        // Расстояние камеры от центра врага
        private const float CameraRadius = 3.2f;

        public void OnEnter(GameObject enemyObject)
        {
            this.walker = enemyObject.GetComponent<EnemySlowWalker>();
            // Resetting here keeps an earlier possession's attack timer from carrying over.
            this.isAttacking = false;
            this.attackTimer = 0f;

            // Магия рефлексии: Считываем Enum состояний прямо из SlowWalker игры
            FieldInfo stateField = typeof(EnemySlowWalker).GetField("currentState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (stateField != null)
            {
                this.stateEnumType = stateField.FieldType;
                this.nativeStates.Clear();
                foreach (string stateName in Enum.GetNames(this.stateEnumType))
                {
                    // Lowercase keys make lookups case-insensitive, so "Attack" and "attack" reach
                    // the same entry.
                    this.nativeStates[stateName.ToLower()] = Enum.Parse(this.stateEnumType, stateName);
                }
            }

            // Отключаем физику и полоску здоровья
            Rigidbody rb = this.walker.GetComponent<Rigidbody>();
            // Kinematic, so physics does not fight the direct transform writes in
            // HandleInputAndMovement.
            if (rb != null) rb.isKinematic = true;

            Component healthBar = this.walker.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                // Set via the reflected "enabled" property; the null-conditional skips the call if
                // that property is absent.
                healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, false);
            }
        }

        public void HandleInputAndMovement()
        {
            if (this.walker == null) return;

            // 1. ФИЗИКА: Убиваем NavMesh
            Component navAgent = this.walker.GetComponent("UnityEngine.AI.NavMeshAgent") ?? this.walker.GetComponent("NavMeshAgent");
            if (navAgent != null)
            {
                navAgent.GetType().GetProperty("enabled")?.SetValue(navAgent, false);
            }

            // 2. ДВИЖЕНИЕ ОТ КАМЕРЫ
            float moveZ = 0f, moveX = 0f;
            if (Input.GetKey(KeyCode.W)) moveZ += 1f;
            if (Input.GetKey(KeyCode.S)) moveZ -= 1f;
            if (Input.GetKey(KeyCode.A)) moveX -= 1f;
            if (Input.GetKey(KeyCode.D)) moveX += 1f;

            Vector3 moveDirWorld = Vector3.zero;
            if (OmniPossessionManager.MainCamera != null)
            {
                Vector3 camForward = OmniPossessionManager.MainCamera.transform.forward;
                Vector3 camRight = OmniPossessionManager.MainCamera.transform.right;
                camForward.y = 0f; camRight.y = 0f;
                // Zeroing y keeps movement horizontal at any camera pitch. Normalizing the sum
                // gives W+D the same speed as one key: (1,0,1) becomes length 1. With no camera
                // the direction stays zero and nothing moves.
                moveDirWorld = (camForward.normalized * moveZ + camRight.normalized * moveX).normalized;
            }

            // Скорость: шаг или Shift бег
            float moveSpeed = Input.GetKey(KeyCode.LeftShift) ? 4f : 1.5f;
            float currentSpeed = 0f;

            // Opposite keys such as W+S cancel out, so the enemy stays still and the animator
            // speed stays 0.
            if (moveDirWorld.magnitude > 0.1f)
            {
                currentSpeed = moveSpeed;
                // At 4 units per second and 60 fps, one step is about 0.067 units.
                Vector3 nextPos = this.walker.transform.position + (moveDirWorld * moveSpeed * Time.deltaTime);

                // Поиск опоры под следующей позицией
                RaycastHit hit;
                // The ray starts 1 unit above the next position and reaches 2 units down, so it
                // finds ground from 1 unit above to 1 unit below; on a miss y stays unchanged.
                if (Physics.Raycast(nextPos + Vector3.up * 1.0f, Vector3.down, out hit, 2.0f))
                {
                    // Skips the enemy's own colliders (same root) and triggers, so the enemy does
                    // not snap onto itself.
                    if (hit.transform.root != this.walker.transform.root && !hit.collider.isTrigger)
                    {
                        nextPos.y = hit.point.y;
                    }
                }

                this.walker.transform.position = nextPos;
                // A factor of deltaTime*15 at 60 fps is 0.25, turning the enemy about a quarter of
                // the remaining angle each frame.
                this.walker.transform.rotation = Quaternion.Slerp(this.walker.transform.rotation, Quaternion.LookRotation(moveDirWorld), Time.deltaTime * 15f);
            }

            // Аниматоры
            Component animator = this.walker.GetComponent("UnityEngine.Animator") ?? this.walker.GetComponent("Animator");
            if (animator != null)
            {
                MethodInfo setFloat = animator.GetType().GetMethod("SetFloat", new Type[] { typeof(string), typeof(float) });
                // Both parameter names get the same value; 0 when there is no movement this frame.
                setFloat?.Invoke(animator, new object[] { "Speed", currentSpeed });
                setFloat?.Invoke(animator, new object[] { "velocity", currentSpeed });
            }

            // 3. ПЕРЕКЛЮЧЕНИЕ СОСТОЯНИЙ (НАСТОЯЩИЕ СОСТОЯНИЯ)
            // КЛАВИША ЛКМ: Attack
            if (Input.GetMouseButtonDown(0) && !this.isAttacking)
            {
                this.SendStateRPCByName("Attack");
                this.isAttacking = true;
                // Attack blocks input for 0.8 s and StuckAttack for 2.5 s. LookUnder and Sneak set
                // no timer, so they neither block input nor revert on their own.
                this.attackTimer = 0.8f;
            }
            // КЛАВИША E: LookUnder
            if (Input.GetKeyDown(KeyCode.E) && !this.isAttacking) this.SendStateRPCByName("LookUnder");

            // КЛАВИША Q: Sneak
            if (Input.GetKeyDown(KeyCode.Q) && !this.isAttacking) this.SendStateRPCByName("Sneak");

            // КЛАВИША R: StuckAttack
            if (Input.GetKeyDown(KeyCode.R) && !this.isAttacking)
            {
                this.SendStateRPCByName("StuckAttack");
                this.isAttacking = true;
                this.attackTimer = 2.5f;
            }

            // Таймер атаки
            if (this.isAttacking)
            {
                // This check runs in the same frame an attack starts, so the first decrement
                // happens at once.
                this.attackTimer -= Time.deltaTime;
                if (this.attackTimer <= 0f)
                {
                    this.SendStateRPCByName("Roam"); // Возвращаем в обычную ходьбу!
                    this.isAttacking = false;
                }
            }
        }

        public void HandleCamera()
        {
            if (this.walker == null || OmniPossessionManager.MainCamera == null) return;

            float mouseX = Input.GetAxis("Mouse X") * 3.5f;
            float mouseY = Input.GetAxis("Mouse Y") * 3.5f;
            OmniPossessionManager.CameraYaw += mouseX;
            OmniPossessionManager.CameraPitch -= mouseY;
            // Pitch is kept between -15 and 65 degrees, so the orbit never flips over the top.
            OmniPossessionManager.CameraPitch = Mathf.Clamp(OmniPossessionManager.CameraPitch, -15f, 65f);

            // Якорь камеры: CenterTransform врага или точка над его позицией
            Vector3 centerPos = (this.walker.enemy != null && this.walker.enemy.CenterTransform != null)
                                ? this.walker.enemy.CenterTransform.position
                                : this.walker.transform.position + Vector3.up * 1.3f;

            Quaternion camRot = Quaternion.Euler(OmniPossessionManager.CameraPitch, OmniPossessionManager.CameraYaw, 0f);
            // Places the camera CameraRadius units behind the anchor along the view direction; at
            // pitch 0 and yaw 0 that is the anchor minus (0, 0, 3.2).
            OmniPossessionManager.MainCamera.transform.position = centerPos - (camRot * Vector3.forward * CameraRadius);
            OmniPossessionManager.MainCamera.transform.rotation = camRot;
        }

        public void OnExit()
        {
            if (this.walker == null) return;

            Rigidbody rb = this.walker.GetComponent<Rigidbody>();
            // Undoes the kinematic setting from OnEnter.
            if (rb != null) rb.isKinematic = false;

            Component healthBar = this.walker.GetComponent("EnemyHealthBar");
            if (healthBar != null)
            {
                healthBar.GetType().GetProperty("enabled")?.SetValue(healthBar, true);
            }

            // Возвращаем навигацию, поставив врага на NavMesh
            Component navAgent = this.walker.GetComponent("UnityEngine.AI.NavMeshAgent") ?? this.walker.GetComponent("NavMeshAgent");
            if (navAgent != null)
            {
                UnityEngine.AI.NavMeshHit hit;
                // Looks within 5 units for the nearest NavMesh point and moves the enemy there
                // before turning the agent back on; if no point is found the position is left as
                // is.
                if (UnityEngine.AI.NavMesh.SamplePosition(this.walker.transform.position, out hit, 5.0f, UnityEngine.AI.NavMesh.AllAreas))
                {
                    this.walker.transform.position = hit.position;
                }

                navAgent.GetType().GetProperty("enabled")?.SetValue(navAgent, true);
            }
        }

        // Находим значение Enum состояния по имени и шлем RPC смены состояния
        private void SendStateRPCByName(string stateName)
        {
            object enumVal;
            // Names that are not in the game's enum are ignored without sending anything.
            if (this.nativeStates.TryGetValue(stateName.ToLower(), out enumVal))
            {
                Component photonView = this.walker.GetComponent("PhotonView");
                if (photonView != null && this.stateEnumType != null)
                {
                    MethodInfo rpcMethod = photonView.GetType().GetMethod("RPC", new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
                    // The flag is true only around this Invoke, so code that reads it sees true
                    // just for this mod-sent RPC.
                    OmniPossessionManager.IsModSendingRPC = true;
                    // Uses PhotonView.RPC(string, RpcTarget, object[]); the enum value is the
                    // single argument of UpdateStateRPC on all clients, this one included.
                    rpcMethod?.Invoke(photonView, new object[]
                    {
                        "UpdateStateRPC",
                        RpcTarget.All,
                        new object[] { enumVal }
                    });
                    OmniPossessionManager.IsModSendingRPC = false;
                }
            }
        }
    }
}
