/*
 * A BepInEx plugin entry point that, on load, hides its own GameObject and keeps it across scene
 * loads, applies the assembly's Harmony patches, then attaches the possession loop and the UI
 * manager to that same object. The two steps are wrapped separately, so a patching failure is
 * logged and the components are still added.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RepoOmniPossession
{
    // 定义 mod GUID、名称、版本
    [BepInPlugin("com.modder.repo.omnipossession", "Repo Omni Possession", "1.0.1")]
    public class Plugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            // 隐藏根对象，切换场景时保留
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(gameObject);

            // 1. 注入全局 Harmony 属性拦截补丁
            try
            {
                // The Harmony id matches the plugin GUID, and PatchAll scans this assembly for
                // patch classes.
                harmony = new Harmony("com.modder.repo.omnipossession");
                harmony.PatchAll();
                Logger.LogInfo("【Repo Omni】所有怪物 Harmony 拦截补丁注入成功！");
            }
            catch (System.Exception ex)
            {
                Logger.LogError("【Repo Omni】Harmony 注入失败！请检查 GlobalPatch.cs: " + ex.Message);
            }

            // 2. 挂载管理组件
            try
            {
                // 挂载控制循环
                gameObject.AddComponent<PossessionUpdater>();
                // 挂载完全独立的 UI 面板处理脚本
                gameObject.AddComponent<OmniUIManager>();
                
                Logger.LogInfo("【Repo Omni】UI控制台与核心循环组件已成功挂载！");
            }
            catch (System.Exception ex)
            {
                Logger.LogError("【Repo Omni】挂载 UI 组件时发生致命错误: " + ex.Message);
            }
        }
    }
}
