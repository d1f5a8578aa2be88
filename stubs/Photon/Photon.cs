// Replacement of Photon PUN / Realtime / ExitGames Hashtable that works in one process, written from the
// plug-in's calls: a room is only a list of players; an RPC whose target includes this client calls the
// named method on the view's object at once, as PUN does for the sender.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public Hashtable CustomProperties = new Hashtable();
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => this == Pun.PhotonNetwork.MasterClient;
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            Pun.PhotonNetwork.RpcSent?.Invoke("SetCustomProperties " + this + " (" + string.Join(", ", propertiesToSet.Select(kv => kv.Key + " = " + kv.Value)) + ")");
            return true;
        }
        public override string ToString() => "#" + ActorNumber + " " + NickName;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; private set; }
        public static bool OfflineMode => !InRoom;
        public static Player LocalPlayer { get; private set; } = new Player(1, "Local");
        public static Player MasterClient { get; private set; } = LocalPlayer;
        public static Player[] PlayerList { get; private set; } = { LocalPlayer };
        public static bool IsMasterClient => LocalPlayer == MasterClient;
        // Every RPC sent: view ID, method, target, arguments; and for the host's trace a line for each RPC sent
        // and each player's properties set.
        public static readonly List<(int viewId, string method, RpcTarget target, object[] args)> SentRpcs = new();
        public static Action<string> RpcSent;

        // Host hook (not part of PUN): a room with this client (actor 1) as master and `others` more players.
        public static void HostStartRoom(int others)
        {
            HostReset();
            InRoom = true;
            PlayerList = new[] { LocalPlayer }.Concat(Enumerable.Range(2, others).Select(n => new Player(n, "Player" + n))).ToArray();
        }

        // Host hook (not part of PUN): back offline, views forgotten.
        public static void HostReset()
        {
            InRoom = false;
            LocalPlayer = MasterClient = new Player(1, "Local");
            PlayerList = new[] { LocalPlayer };
            SentRpcs.Clear();
            PhotonView.Views.Clear();
            PhotonView.NextViewId = 1;
        }

        public static Player GetPlayer(int actorNumber) => PlayerList.FirstOrDefault(p => p.ActorNumber == actorNumber);
    }

    public class PhotonView : MonoBehaviour
    {
        internal static readonly Dictionary<int, PhotonView> Views = new();
        internal static int NextViewId = 1;
        public int ViewID;
        // Actor that owns the view; 0 = a scene object, owned by the master client.
        public int OwnerActorNr;

        public Player Owner => PhotonNetwork.GetPlayer(OwnerActorNr) ?? PhotonNetwork.MasterClient;
        public bool IsMine => !PhotonNetwork.InRoom || Owner == PhotonNetwork.LocalPlayer;

        private void Awake()
        {
            if (ViewID == 0) ViewID = NextViewId++;
            Views[ViewID] = this;
        }

        private void OnDestroy()
        {
            if (Views.TryGetValue(ViewID, out var v) && v == this) Views.Remove(ViewID);
        }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var v) && v != null ? v : null;

        public void RequestOwnership() => OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            PhotonNetwork.SentRpcs.Add((ViewID, methodName, target, parameters));
            PhotonNetwork.RpcSent?.Invoke("RPC " + methodName + " -> " + target + " (" + string.Join(", ", parameters) + ") on " + name);
            bool reachesMe = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient);
            if (!reachesMe) return;
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer, photonView = this };
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == methodName && Fits(x.GetParameters(), parameters.Length));
                    if (m == null) continue;
                    m.Invoke(mb, Arguments(m.GetParameters(), parameters, info));
                    break;
                }
            }
        }

        private static bool Fits(ParameterInfo[] ps, int count) =>
            ps.Length == count || (ps.Length == count + 1 && ps[count].ParameterType == typeof(PhotonMessageInfo));

        // PUN sends enums as their numbers: an int reaches an enum parameter and back.
        private static object[] Arguments(ParameterInfo[] ps, object[] given, PhotonMessageInfo info)
        {
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (i >= given.Length) { args[i] = info; continue; }
                Type pt = ps[i].ParameterType;
                object a = given[i];
                if (a != null && pt.IsEnum && !pt.IsInstanceOfType(a)) a = Enum.ToObject(pt, Convert.ToInt32(a));
                else if (a != null && a.GetType().IsEnum && !pt.IsInstanceOfType(a)) a = Convert.ChangeType(a, pt);
                args[i] = a;
            }
            return args;
        }
    }
}
