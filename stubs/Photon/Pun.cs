// Stand-in for the networking library's PUN layer (Photon.Pun): an offline room with one local player; RPCs and raised events reach the local receivers their targets include.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            SentServerTimestamp = timestamp;
            photonView = view;
        }

        public Player Sender { get; }
        public int SentServerTimestamp { get; }
        public PhotonView photonView { get; }
    }

    public class PhotonStream
    {
        public PhotonStream(bool write) => IsWriting = write;

        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    /// <summary>A behaviour with a cached lookup of the PhotonView on its GameObject.</summary>
    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView _view;

        public PhotonView photonView
        {
            get
            {
                if (_view == null) _view = GetComponent<PhotonView>();
                return _view;
            }
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }
    }

    /// <summary>
    /// A networked identity. ViewID registers the view for Find; a view with a sceneViewId and no
    /// ViewID takes it in Awake. Without an owner (room object) the master client controls it.
    /// </summary>
    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        int _viewId;
        List<MonoBehaviour> _rpcCache;

        public int sceneViewId;

        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId == value) return;
                if (_viewId != 0 && Views.TryGetValue(_viewId, out var registered) && ReferenceEquals(registered, this)) Views.Remove(_viewId);
                _viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        public int OwnerActorNr { get; internal set; }
        public object[] InstantiationData { get; internal set; }

        public Player Owner => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(OwnerActorNr, out var player) ? player : null;

        /// <summary>Outside a room everything is local; in a room the owner, or for room objects the master client, controls the view.</summary>
        public bool IsMine => !PhotonNetwork.InRoom
            || (OwnerActorNr != 0 ? OwnerActorNr : PhotonNetwork.CurrentRoom.MasterClientId) == PhotonNetwork.LocalPlayer.ActorNumber;

        public bool AmController => IsMine;

        public static PhotonView Find(int viewID)
        {
            if (!Views.TryGetValue(viewID, out var view)) return null;
            if (view != null) return view;
            Views.Remove(viewID);
            return null;
        }

        /// <summary>Takes the scene id; a copy whose id a live view already holds keeps the number but not the registration.</summary>
        void Awake()
        {
            if (_viewId == 0 && sceneViewId != 0) _viewId = sceneViewId;
            if (_viewId != 0 && Find(_viewId) == null) Views[_viewId] = this;
        }

        void OnDestroy()
        {
            if (_viewId != 0 && Views.TryGetValue(_viewId, out var registered) && ReferenceEquals(registered, this)) Views.Remove(_viewId);
        }

        public void RefreshRpcMonoBehaviourCache() => _rpcCache = new List<MonoBehaviour>(GetComponents<MonoBehaviour>());

        /// <summary>
        /// Nothing goes over a network: the method runs at once on this client when the target
        /// includes the local player. Buffered targets are not kept for players who join later,
        /// unlike PUN, which stores them on the server.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!CanSend(methodName)) return;
            bool local = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
                _ => true,
            };
            if (local) Execute(methodName, parameters);
        }

        /// <summary>
        /// Only a target that is the local player gets the call, and any other player receives
        /// nothing, unlike PUN, which sends the call to that player.
        /// </summary>
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (!CanSend(methodName)) return;
            if (targetPlayer != null && targetPlayer.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber) Execute(methodName, parameters);
        }

        bool CanSend(string methodName)
        {
            if (!PhotonNetwork.InRoom) { Debug.LogError("RPC " + methodName + " not sent: the client is not in a room"); return false; }
            if (_viewId == 0) { Debug.LogError("RPC " + methodName + " not sent: " + name + " has no ViewID"); return false; }
            return true;
        }

        /// <summary>
        /// Calls the [PunRPC] method of that name on each behaviour of this GameObject whose
        /// parameters take the arguments; a trailing PhotonMessageInfo parameter receives the sender.
        /// </summary>
        void Execute(string methodName, object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, this);
            var receivers = PhotonNetwork.UseRpcMonoBehaviourCache
                ? _rpcCache ??= new List<MonoBehaviour>(GetComponents<MonoBehaviour>())
                : new List<MonoBehaviour>(GetComponents<MonoBehaviour>());
            int calls = 0;
            foreach (var behaviour in receivers)
            {
                if (behaviour == null) continue;
                var method = FindRpc(behaviour.GetType(), methodName, parameters, out bool withInfo);
                if (method == null) continue;
                object[] arguments = parameters;
                if (withInfo)
                {
                    arguments = new object[parameters.Length + 1];
                    parameters.CopyTo(arguments, 0);
                    arguments[parameters.Length] = info;
                }
                calls++;
                try { method.Invoke(behaviour, arguments); }
                catch (TargetInvocationException exception) when (exception.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
            }
            if (calls == 0) Debug.LogError("RPC method '" + methodName + "' taking " + parameters.Length + " argument(s) not found on " + name);
        }

        static MethodInfo FindRpc(Type type, string methodName, object[] parameters, out bool withInfo)
        {
            for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true)) continue;
                    var declared = method.GetParameters();
                    withInfo = declared.Length > 0 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    if (declared.Length - (withInfo ? 1 : 0) != parameters.Length) continue;
                    bool fits = true;
                    for (int i = 0; i < parameters.Length && fits; i++)
                    {
                        var expected = declared[i].ParameterType;
                        fits = parameters[i] == null
                            ? !expected.IsValueType || Nullable.GetUnderlyingType(expected) != null
                            : expected.IsInstanceOfType(parameters[i]);
                    }
                    if (fits) return method;
                }
            withInfo = false;
            return null;
        }
    }

    /// <summary>
    /// The library's static face. Setting OfflineMode = true makes an offline room with the local
    /// player as actor 1 and master client; setting it false leaves that room.
    /// </summary>
    public static class PhotonNetwork
    {
        const int MaxViewIds = 1000;
        static bool _offlineMode;
        static readonly Dictionary<int, int> LastViewIndex = new Dictionary<int, int>();

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static ClientState NetworkClientState => NetworkingClient.State;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static bool InRoom => CurrentRoom != null && NetworkingClient.State == ClientState.Joined;
        public static Player MasterClient => CurrentRoom != null && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out var master) ? master : null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static bool UseRpcMonoBehaviourCache { get; set; }
        /// <summary>This stand-in has no lobby (no server), so the client is never in one.</summary>
        public static bool InLobby => false;

        /// <summary>Milliseconds of the engine's real time, as a wrapping int.</summary>
        public static int ServerTimestamp => unchecked((int)(long)(UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0));
        public static double Time => (uint)ServerTimestamp / 1000.0;

        public static bool OfflineMode
        {
            get => _offlineMode;
            set
            {
                if (value == _offlineMode) return;
                _offlineMode = value;
                var client = NetworkingClient;
                if (value)
                {
                    var room = new Room("offline room");
                    client.LocalPlayer.ActorNumber = 1;
                    room.Players.Add(1, client.LocalPlayer);
                    room.MasterClientId = 1;
                    client.CurrentRoom = room;
                    client.State = ClientState.Joined;
                }
                else
                {
                    client.CurrentRoom = null;
                    client.LocalPlayer.ActorNumber = -1;
                    client.State = ClientState.Disconnected;
                }
            }
        }

        /// <summary>
        /// sendOptions and the options' caching option and interest group are ignored here. An
        /// event that reaches the local player is handed over within this call, while PUN passes
        /// events through the server, which can also cache them.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            int local = LocalPlayer.ActorNumber;
            bool reachesLocal = raiseEventOptions?.TargetActors != null
                ? Array.IndexOf(raiseEventOptions.TargetActors, local) >= 0
                : (raiseEventOptions?.Receivers ?? ReceiverGroup.Others) switch
                {
                    ReceiverGroup.All => true,
                    ReceiverGroup.MasterClient => IsMasterClient,
                    _ => false,
                };
            if (reachesLocal) NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = local });
            return true;
        }

        /// <summary>Gives a view without an id the next id of the local player's range and makes the local player its owner.</summary>
        public static bool AllocateViewID(PhotonView view)
        {
            if (view == null || !InRoom) return false;
            if (view.ViewID != 0) { Debug.LogError("AllocateViewID: " + view.name + " already has ViewID " + view.ViewID); return false; }
            view.ViewID = NextViewId(LocalPlayer.ActorNumber);
            view.OwnerActorNr = LocalPlayer.ActorNumber;
            return true;
        }

        /// <summary>
        /// The group argument is ignored, and the new object is not announced to other players as
        /// PUN does.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient) { Debug.LogError("InstantiateRoomObject " + prefabName + ": only the master client makes room objects"); return null; }
            return Spawn(prefabName, position, rotation, data, 0);
        }

        /// <summary>Makes the item prefab of that name (under the items' resource folder "0_Items/") as a room object.</summary>
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool option)
            => InstantiateRoomObject("0_Items/" + itemName, position, rotation);

        /// <summary>Unregisters the object's views at once and destroys it.</summary>
        public static void Destroy(GameObject targetGo)
        {
            // This stub destroys the object whatever its owner, even when it has no PhotonView.
            // PUN refuses, with an error, a network destroy from a client that is neither the
            // owner nor the master client.
            if (targetGo == null) return;
            foreach (var view in targetGo.GetComponentsInChildren<PhotonView>(true)) view.ViewID = 0;
            UnityEngine.Object.Destroy(targetGo);
        }

        /// <summary>
        /// Loads the prefab from Resources and clones it inactive, so its views have their ids,
        /// owner and data before the clone's Awake runs.
        /// </summary>
        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            if (!InRoom) { Debug.LogError("Instantiate " + prefabName + ": the client is not in a room"); return null; }
            var prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) { Debug.LogError("Instantiate " + prefabName + ": no such prefab in Resources"); return null; }
            bool active = prefab.activeSelf;
            if (active) prefab.SetActive(false);
            GameObject clone;
            try { clone = UnityEngine.Object.Instantiate(prefab, position, rotation); }
            finally { if (active) prefab.SetActive(true); }
            foreach (var view in clone.GetComponentsInChildren<PhotonView>(true))
            {
                view.sceneViewId = 0;
                view.ViewID = NextViewId(owner);
                view.OwnerActorNr = owner;
                view.InstantiationData = data;
            }
            if (active) clone.SetActive(true);
            return clone;
        }

        /// <summary>Ids of actor n are n*1000+1 .. n*1000+999 (room objects use actor 0's range), skipping ids in use.</summary>
        static int NextViewId(int actor)
        {
            LastViewIndex.TryGetValue(actor, out int last);
            for (int step = 1; step < MaxViewIds; step++)
            {
                int index = (last + step - 1) % (MaxViewIds - 1) + 1;
                int id = actor * MaxViewIds + index;
                if (PhotonView.Find(id) != null) continue;
                LastViewIndex[actor] = index;
                return id;
            }
            throw new InvalidOperationException("No free view id left for actor " + actor);
        }
    }
}
