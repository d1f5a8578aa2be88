/*
 * Holds static state for moving local control from the player to an enemy object and back again.
 * EnterPossession saves the camera, audio listener and player pose, detaches or hides them, turns
 * off matching player behaviours, and claims the enemy's PhotonView where allowed. It then hands
 * the object to the controller's OnEnter. ExitPossession calls OnExit first and then puts back
 * each saved item. Calls must alternate enter, exit: enter does not check IsPossessed, so a second
 * enter would overwrite the saved originals with already-altered values.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using ExitGames.Client.Photon;

namespace RepoOmniPossession
{
    public static class OmniPossessionManager
    {
        /// <summary>
        /// Set at the start of EnterPossession and cleared only at the very end of ExitPossession,
        /// which returns early while it is false.
        /// </summary>
        public static bool IsPossessed = false;
        public static bool IsModSendingRPC = false;

        // Current possessed target and controller interface
        public static GameObject CurrentEnemyObject = null;
        public static IPossessedController CurrentController = null;

        // Last possessed target and controller type
        public static GameObject LastEnemyObject = null;
        /// <summary>
        /// Recorded only when both the object and the controller were still set at exit, so an exit
        /// with either missing keeps the previous values.
        /// </summary>
        public static Type LastControllerType = null;

        // Caching local player components for perfect restoration
        public static GameObject LocalPlayerObject = null;
        /// <summary>
        /// Holds only the behaviours that enter itself switched off, so exit turns back on just
        /// those and leaves ones that were already off alone.
        /// </summary>
        public static List<Behaviour> DisabledPlayerBehaviours = new List<Behaviour>();
        public static List<Renderer> HiddenPlayerRenderers = new List<Renderer>();
        public static Camera MainCamera = null;
        public static Transform OriginalCamParent = null;

        public static AudioListener CurrentAudioListener = null;
        public static Transform OriginalAudioListenerParent = null;

        // Mouse Orbit camera angles
        public static float CameraYaw = 0f;
        /// <summary>
        /// Degrees; enter resets it to 20 on each possession, while yaw starts from the enemy's
        /// current heading.
        /// </summary>
        public static float CameraPitch = 20f;

        // Cached local player state for perfect restoration
        public static Vector3 OriginalPlayerPos;
        public static Quaternion OriginalPlayerRot;
        
        // Cached camera transform for perfect restoration
        public static Vector3 OriginalCamLocalPos;
        public static Quaternion OriginalCamLocalRot;
        
        // Cached AudioListener transform for perfect restoration
        public static Vector3 OriginalAudioListenerLocalPos;
        public static Quaternion OriginalAudioListenerLocalRot;

        public static Dictionary<int, Vector3> OriginalVoiceLocalPos = new Dictionary<int, Vector3>();

        // Player state flags
        public static bool IsGodmodeEnabled = false;
        public static bool IsNoTumbleEnabled = false;

        // Unified ownership check
        public static bool HasEffectiveControl
        {
            // In single player this is true whenever possessed; in multiplayer a possessed client
            // that is not master client still gets false.
            get
            {
                if (!IsPossessed) return false;
                if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient) return false;
                return true;
            }
        }

        /// <summary>
        /// Stores the flag so TickCheats keeps forcing it; SetGodmode(false) clears the flag and
        /// writes false once.
        /// </summary>
        public static void SetGodmode(bool enable)
        {
            IsGodmodeEnabled = enable;
            ApplyGodmode(enable);
        }

        public static void SetNoTumble(bool enable)
        {
            IsNoTumbleEnabled = enable;
            ApplyNoTumble(enable);
        }

        /// <summary>
        /// Only ever writes true, so values reset by game code are pushed back on each call;
        /// turning a cheat off has to go through the Set methods.
        /// </summary>
        public static void TickCheats()
        {
            if (IsGodmodeEnabled)
            {
                ApplyGodmode(true);
            }
            if (IsNoTumbleEnabled)
            {
                ApplyNoTumble(true);
            }
        }

        /// <summary>
        /// Looks up a field named godMode on the runtime type, public or not; a missing avatar,
        /// health component or field, or any exception, ends silently with no change.
        /// </summary>
        private static void ApplyGodmode(bool enable)
        {
            try
            {
                var health = PlayerAvatar.instance?.playerHealth;
                if (health != null)
                {
                    var field = health.GetType().GetField("godMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    field?.SetValue(health, enable);
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries a field first and falls back to a property of the same name; all exceptions are
        /// swallowed.
        /// </summary>
        private static void ApplyNoTumble(bool enable)
        {
            try
            {
                if (PlayerController.instance != null)
                {
                    var field = PlayerController.instance.GetType().GetField("DebugNoTumble", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        field.SetValue(PlayerController.instance, enable);
                    }
                    else
                    {
                        var prop = PlayerController.instance.GetType().GetProperty("DebugNoTumble", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        prop?.SetValue(PlayerController.instance, enable);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Steps run in this order: godmode, camera, audio listener, player, network ownership, and
        /// finally the controller's OnEnter, so the controller starts with the camera already free.
        /// </summary>
        public static void EnterPossession(GameObject enemyObj, IPossessedController controller)
        {
            IsPossessed = true;
            CurrentEnemyObject = enemyObj;
            CurrentController = controller;

            // 第一步：防止碰撞体切换玩家模型瞬间被伤害判定强杀
            SetGodmode(true);

            // 2. 劫持相机
            MainCamera = Camera.main;
            if (MainCamera != null)
            {
                OriginalCamParent = MainCamera.transform.parent;
                OriginalCamLocalPos = MainCamera.transform.localPosition;
                OriginalCamLocalRot = MainCamera.transform.localRotation;
                
                // The default SetParent keeps the world pose, so the camera stays where it was
                // until the controller moves it.
                MainCamera.transform.SetParent(null);
                // The orbit yaw starts at the enemy's facing direction, e.g. an enemy turned 90
                // degrees gives CameraYaw 90.
                CameraYaw = enemyObj.transform.eulerAngles.y;
                CameraPitch = 20f;
            }

            // 3. 劫持全局听觉监听器
            CurrentAudioListener = UnityEngine.Object.FindObjectOfType<AudioListener>();
            // The listener is reparented to the camera, so it is only taken when a main camera was
            // found.
            if (CurrentAudioListener != null && MainCamera != null)
            {
                OriginalAudioListenerParent = CurrentAudioListener.transform.parent;
                OriginalAudioListenerLocalPos = CurrentAudioListener.transform.localPosition;
                OriginalAudioListenerLocalRot = CurrentAudioListener.transform.localRotation;
                
                // With false, the old local offset and rotation are reused relative to the camera,
                // so the listener follows the camera rather than the player.
                CurrentAudioListener.transform.SetParent(MainCamera.transform, false);
            }

            // 4. 隐藏并冻结玩家实体:
            LocalPlayerObject = GameObject.FindGameObjectWithTag("Player");
            if (LocalPlayerObject != null)
            {
                // Saved so exit can move the player back to the exact spot, whatever moved the
                // object meanwhile.
                OriginalPlayerPos = LocalPlayerObject.transform.position;
                OriginalPlayerRot = LocalPlayerObject.transform.rotation;

                // Passing true also includes inactive children. Only the renderers that were on
                // are recorded, so exit switches on just those.
                HiddenPlayerRenderers.Clear();
                foreach (var r in LocalPlayerObject.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.enabled) HiddenPlayerRenderers.Add(r);
                    r.enabled = false;
                }

                var rb = LocalPlayerObject.GetComponent<Rigidbody>();
                // Kinematic keeps physics from moving the hidden body while control is elsewhere.
                if (rb != null) rb.isKinematic = true;

                DisabledPlayerBehaviours.Clear();
                foreach (var b in LocalPlayerObject.GetComponentsInChildren<Behaviour>(true))
                {
                    if (b == null) continue;
                    // The match is a lowercase substring test on the type name, so any type whose
                    // name contains "Grab", "Controller" and so on is caught, not only exact
                    // names.
                    string n = b.GetType().Name.ToLower();
                    bool isControl = n.Contains("playernamechecker") || 
                                     n.Contains("move") || 
                                     n.Contains("controller") || 
                                     n.Contains("look") || 
                                     n.Contains("fall") || 
                                     n.Contains("interact") || 
                                     n.Contains("grab") || 
                                     n.Contains("action");
                    if (isControl && b.enabled)
                    {
                        b.enabled = false;
                        DisabledPlayerBehaviours.Add(b);
                    }
                }
            }

            // 5. 夺取怪物网络所有权
            var photonView = enemyObj.GetComponent<PhotonView>();
            if (photonView != null)
            {
                // Ownership is requested only by the master client in multiplayer when it does not
                // already own the view; other clients still publish the property below.
                if (SemiFunc.IsMultiplayer() && !photonView.IsMine)
                {
                    if (PhotonNetwork.IsMasterClient)
                    {
                        photonView.RequestOwnership();
                    }
                }

                if (SemiFunc.IsMultiplayer())
                {
                    var ht = new ExitGames.Client.Photon.Hashtable();
                    // Photon syncs player custom properties, so other clients can read which view
                    // this player holds; exit writes -1 to the same key.
                    ht["OmniPossess"] = photonView.ViewID;
                    PhotonNetwork.LocalPlayer.SetCustomProperties(ht);
                }
            }

            CurrentController.OnEnter(enemyObj);
            UnityEngine.Debug.Log("[RepoOmni] 成功夺舍实体: " + enemyObj.name);
        }

        public static void ExitPossession()
        {
            if (!IsPossessed) return;

            // Clears the godmode flag, so TickCheats stops forcing it after exit.
            SetGodmode(false);

            // Remember the last possessed target and controller type
            if (CurrentEnemyObject != null && CurrentController != null)
            {
                LastEnemyObject = CurrentEnemyObject;
                LastControllerType = CurrentController.GetType();
            }

            // 还原前核心流程
            if (CurrentController != null)
            {
                // OnExit runs before any restore, while the camera is still detached and the
                // player still hidden.
                CurrentController.OnExit();
            }

            // 1. 玩家听觉分离释放
            if (CurrentAudioListener != null)
            {
                CurrentAudioListener.transform.SetParent(OriginalAudioListenerParent);
                CurrentAudioListener.transform.localPosition = OriginalAudioListenerLocalPos;
                CurrentAudioListener.transform.localRotation = OriginalAudioListenerLocalRot;
                CurrentAudioListener = null;
            }

            // 2. 恢复原版玩家位置、可见性及物理引擎
            if (LocalPlayerObject != null)
            {
                // Moves the player back to the pose saved at enter, undoing any drift while the
                // body was frozen.
                LocalPlayerObject.transform.position = OriginalPlayerPos;
                LocalPlayerObject.transform.rotation = OriginalPlayerRot;

                foreach (var r in HiddenPlayerRenderers)
                {
                    if (r != null) r.enabled = true;
                }
                HiddenPlayerRenderers.Clear();

                var rb = LocalPlayerObject.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Zeroing both velocities after turning kinematic off stops the body from
                    // starting with leftover motion.
                    rb.isKinematic = false;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }

            // 3. 相机复位
            if (MainCamera != null)
            {
                MainCamera.transform.SetParent(OriginalCamParent);
                MainCamera.transform.localPosition = OriginalCamLocalPos;
                MainCamera.transform.localRotation = OriginalCamLocalRot;

                // Clearing the reference means a later pass skips the camera block instead of
                // reparenting again.
                MainCamera = null;
                OriginalCamParent = null;
            }

            // 恢复玩家原版控制脚本
            foreach (var b in DisabledPlayerBehaviours)
            {
                // The null check skips behaviours destroyed while possessed, since Unity reports
                // destroyed objects as null.
                if (b != null) b.enabled = true;
            }
            DisabledPlayerBehaviours.Clear();

            // 清除联机广播信号
            if (SemiFunc.IsMultiplayer())
            {
                var ht = new ExitGames.Client.Photon.Hashtable();
                // -1 marks this player as possessing nothing, unlike the ViewID written by enter.
                ht["OmniPossess"] = -1;
                PhotonNetwork.LocalPlayer.SetCustomProperties(ht);
            }

            // The flags are cleared last, so IsPossessed stays true while OnExit and the restore
            // steps run.
            IsPossessed = false;
            CurrentEnemyObject = null;
            CurrentController = null;

            UnityEngine.Debug.Log("[RepoOmni] 退出夺舍，原版控制完全恢复。");
        }
    }
}
