// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): views owned by
// players, RPCs delivered in this process to the [PunRPC] methods on the view's GameObject,
// instantiation of named prefabs, and the room state that the host sets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName = null)
        {
            ActorNumber = actorNumber;
            NickName = nickName ?? "Player" + actorNumber;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }

        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }
}

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a missing key throws KeyNotFoundException here, as in Dictionary; Photon's Hashtable
    /// indexer gives null for a missing key.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Pun
{
    using Player = Photon.Realtime.Player;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public static class PhotonNetwork
    {
        /// <summary>Prefabs that Instantiate and InstantiateRoomObject make, by name.</summary>
        public static readonly Dictionary<string, GameObject> PrefabPool = new Dictionary<string, GameObject>();

        public static bool InRoom { get; set; }
        public static Player LocalPlayer { get; set; }
        public static Player MasterClient { get; set; }
        /// <summary>
        /// True whenever no room is joined; PUN gives false outside a room unless offline mode is
        /// on.
        /// </summary>
        public static bool IsMasterClient => !InRoom || MasterClient == null || MasterClient == LocalPlayer;

        /// <summary>
        /// Group and data are ignored and InRoom is never checked; PUN logs an error and returns
        /// null when the client is not in a room.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            return Spawn(prefabName, position, rotation, LocalPlayer);
        }

        /// <summary>Only the master client may create a room object; any other client gets null.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient)
            {
                Debug.LogError("PhotonNetwork: only the master client may instantiate a room object");
                return null;
            }
            return Spawn(prefabName, position, rotation, null);
        }

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, Player owner)
        {
            if (!PrefabPool.TryGetValue(prefabName, out var prefab))
            {
                Debug.LogError($"PhotonNetwork: no prefab named {prefabName}");
                return null;
            }
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var view = go.GetComponent<PhotonView>();
            if (view != null) view.Owner = owner;
            return go;
        }

        public static void Destroy(GameObject target) => UnityEngine.Object.Destroy(target);

        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);

        /// <summary>The host's call: a player leaves; every callbacks object hears it.</summary>
        public static void RemovePlayer(Player player)
        {
            foreach (var cb in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsSortMode.None))
                cb.OnPlayerLeftRoom(player);
        }

        /// <summary>The host's call: leaves the room and forgets the players and prefabs.</summary>
        public static void Reset()
        {
            InRoom = false;
            LocalPlayer = null;
            MasterClient = null;
            PrefabPool.Clear();
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        private static int _nextViewId = 1;

        public int ViewID { get; private set; }
        public Player Owner { get; set; }
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;

        public bool IsMine => Owner == null
            ? PhotonNetwork.IsMasterClient
            : PhotonNetwork.LocalPlayer != null && Owner.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber;

        private void Awake()
        {
            // IDs count up from 1 in creation order in this process; PUN derives them from the
            // owner's actor number.
            ViewID = _nextViewId++;
            _views[ViewID] = this;
        }

        private void OnDestroy() => _views.Remove(ViewID);

        public static PhotonView Find(int viewID) => _views.TryGetValue(viewID, out var v) && v != null ? v : null;

        public void RefreshRpcMonoBehaviourCache() { }

        /// <summary>
        /// Whatever the target, the methods run here in this process, Others included, which PUN
        /// never runs on the sender; buffered targets keep nothing.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Player runAs = target == RpcTarget.MasterClient ? PhotonNetwork.MasterClient : null;
            Deliver(methodName, runAs, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            Deliver(methodName, targetPlayer, parameters);
        }

        /// <summary>
        /// Calls the [PunRPC] methods of that name on this GameObject. An RPC aimed at one player
        /// runs as that player: LocalPlayer is that player while it runs.
        /// </summary>
        private void Deliver(string methodName, Player runAs, object[] parameters)
        {
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer, photonView = this };
            Player local = PhotonNetwork.LocalPlayer;
            if (runAs != null) PhotonNetwork.LocalPlayer = runAs;
            try
            {
                foreach (var mb in gameObject.GetComponents<MonoBehaviour>())
                {
                    foreach (var m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (m.Name != methodName || m.GetCustomAttribute<PunRPC>() == null) continue;
                        var ps = m.GetParameters();
                        object[] args = parameters ?? new object[0];
                        if (ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                            args = args.Concat(new object[] { info }).ToArray();
                        if (ps.Length != args.Length) continue;
                        try { m.Invoke(mb, args); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    }
                }
            }
            finally
            {
                PhotonNetwork.LocalPlayer = local;
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }
}
