// The host's part: plays the loader (finds the [BepInPlugin] class and adds it to a new object) and the
// game's level (a floor, the local player, the main camera, the named enemies), then runs frames from a
// script. Not part of the plug-in; written for the tests and the README's try-out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Host
{
    public sealed partial class Level : IDisposable
    {
        public const string PluginAssembly = "RepoOmniPossession";
        public GameObject Floor, Player, Camera, PluginObject;
        public PlayerAvatar Avatar, OtherAvatar;
        public readonly Dictionary<string, GameObject> Enemies = new Dictionary<string, GameObject>();
        public readonly TextWriter Output;
        private readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private float mouseX, mouseY;
        private Harmony traceHarmony;

        public Level(IEnumerable<string> enemies, bool multiplayer = false, bool trace = false, TextWriter output = null)
        {
            Output = output ?? TextWriter.Null;
            EngineHost.Reset();
            PhotonNetwork.HostReset();
            if (multiplayer) PhotonNetwork.HostStartRoom(1);
            PhotonNetwork.RpcSent += Print;

            Floor = new GameObject("Floor");
            Floor.transform.position = new Vector3(0f, -0.5f, 0f);
            Floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

            Avatar = MakePlayer("Player", Vector3.zero, 1, true);
            Player = Avatar.gameObject;
            Camera = new GameObject("Main Camera") { tag = "MainCamera" };
            Camera.AddComponent<Camera>();
            Camera.AddComponent<AudioListener>();
            Camera.transform.SetParent(Player.transform, false);
            Camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            if (multiplayer) OtherAvatar = MakePlayer("Player2", new Vector3(3f, 0f, 2f), 2, false);
            PlayerAvatar.instance = Avatar;

            int i = 0;
            foreach (string name in enemies)
            {
                string key = Enemies.ContainsKey(name) ? name + (i + 1) : name;
                Enemies[key] = MakeEnemy(name, key, new Vector3(4f * i - 2f * (enemies.Count() - 1), 0f, 6f));
                i++;
            }

            if (trace) StartTrace();
            LoadPlugin();
        }

        private PlayerAvatar MakePlayer(string name, Vector3 at, int actor, bool local)
        {
            var go = new GameObject(name) { tag = "Player", layer = LayerMask.NameToLayer("Player") };
            go.transform.position = at;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.height = 1.8f;
            capsule.radius = 0.35f;
            go.AddComponent<PlayerTumble>().rb = go.AddComponent<Rigidbody>();
            go.AddComponent<PhotonView>().OwnerActorNr = actor;
            var avatar = go.AddComponent<PlayerAvatar>();
            avatar.isLocal = local;
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            if (local) go.AddComponent<PlayerController>();
            var body = new GameObject("Body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<MeshRenderer>();
            avatar.playerAvatarVisuals = body.AddComponent<PlayerAvatarVisuals>();
            var voice = new GameObject("Voice Speaker");
            voice.transform.SetParent(go.transform, false);
            voice.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            voice.AddComponent<AudioSource>();
            return avatar;
        }

        // Generic unit: an EnemyParent at the root; the object carrying Enemy, the enemy class, PhotonView,
        // Rigidbody, NavMeshAgent and EnemyHealthBar; a centre point and a renderer. Layouts.<Name> (if any)
        // then arranges the parts its controller expects elsewhere.
        private GameObject MakeEnemy(string name, string key, Vector3 at)
        {
            Type type = typeof(Enemy).Assembly.GetType("Enemy" + name) ?? throw new ArgumentException("no enemy class Enemy" + name);
            var root = new GameObject(key + " Unit");
            root.transform.position = at;
            root.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            root.AddComponent<EnemyParent>();
            var go = new GameObject(key) { layer = LayerMask.NameToLayer("Enemy") };
            go.transform.SetParent(root.transform, false);
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.height = 1.8f;
            capsule.radius = 0.4f;
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<NavMeshAgent>().speed = 3.5f;
            var center = new GameObject("Center");
            center.transform.SetParent(go.transform, false);
            center.transform.localPosition = new Vector3(0f, 1f, 0f);
            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(go.transform, false);
            mesh.AddComponent<MeshRenderer>();
            var enemy = go.AddComponent<Enemy>();
            enemy.CenterTransform = center.transform;
            enemy.EnemyParent = root.GetComponent<EnemyParent>();
            go.AddComponent<EnemyHealthBar>();
            go.AddComponent(type);
            typeof(Level).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, new object[] { go });
            return go;
        }

        // The loader's part: find the [BepInPlugin] class in the plug-in's assembly and add it to a new object.
        private void LoadPlugin()
        {
            // Only the first [BepInPlugin] class is added, from an assembly loaded by name, while
            // BepInEx's own loader scans its plugins folder and adds every plugin it finds there.
            Assembly plugin = Assembly.Load(PluginAssembly);
            Type type = plugin.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            PluginObject = new GameObject("BepInEx_Manager");
            PluginObject.AddComponent(type);
        }

        // --trace: a prefix on every method of the game's classes prints the call and its arguments.
        private void StartTrace()
        {
            traceOut = Output;
            traceHarmony = new Harmony("host.trace");
            var prefix = new HarmonyMethod(typeof(Level).GetMethod(nameof(TracePrefix), BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.First };
            var postfix = new HarmonyMethod(typeof(Level).GetMethod(nameof(TraceSkipped), BindingFlags.NonPublic | BindingFlags.Static));
            string[] messages = { "Awake", "Start", "Update", "FixedUpdate", "LateUpdate", "OnGUI", "OnDestroy" };
            foreach (Type t in typeof(Enemy).Assembly.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.IsAbstract || m.IsGenericMethodDefinition || m.IsSpecialName || messages.Contains(m.Name) || m.GetMethodBody() == null) continue;
                    try { traceHarmony.Patch(m, prefix: prefix, postfix: postfix); } catch { }
                }
        }

        private static TextWriter traceOut;
        private static void TracePrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            string target = __instance is Component c ? " on " + c.name : "";
            traceOut?.WriteLine("call " + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name + "(" + string.Join(", ", __args.Select(Format)) + ")" + target);
        }

        // A patch of the plug-in's that skipped the original is told after the call.
        private static void TraceSkipped(MethodBase __originalMethod, bool __runOriginal)
        {
            if (!__runOriginal) traceOut?.WriteLine("  skipped by a patch: " + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name);
        }

        private void Print(string line) => Output.WriteLine(line);

        public static string Format(object o) => o switch
        {
            null => "null",
            float f => f.ToString("0.##", CultureInfo.InvariantCulture),
            Vector3 v => "(" + Format(v.x) + ", " + Format(v.y) + ", " + Format(v.z) + ")",
            Quaternion q => "yaw " + Format(q.eulerAngles.y),
            UnityEngine.Object u => u == null ? "destroyed" : u.name,
            _ => Convert.ToString(o, CultureInfo.InvariantCulture),
        };

        public void Dispose()
        {
            // Ends the level as the game would: the enemies die (the plug-in leaves the possession by itself),
            // the cheats are switched off, then everything goes and the patches are taken back.
            foreach (var e in Enemies.Values) if (e != null) UnityEngine.Object.Destroy(e.transform.root.gameObject);
            EngineHost.Frame();
            RepoOmniPossession.OmniPossessionManager.SetGodmode(false);
            RepoOmniPossession.OmniPossessionManager.SetNoTumble(false);
            PhotonNetwork.RpcSent -= Print;
            traceOut = null;
            traceHarmony?.UnpatchAll("host.trace");
            new Harmony("unpatch").UnpatchAll("com.modder.repo.omnipossession");
            EngineHost.Reset();
            PhotonNetwork.HostReset();
        }
    }
}
