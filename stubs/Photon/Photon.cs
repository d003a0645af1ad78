// Stand-in for Photon PUN, Realtime, Voice and ExitGames: offline until the host creates or joins
// a room; room properties, events and RPCs are delivered on this client, and whatever goes to
// other clients is recorded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Calls complete synchronously here, whereas PUN works through a server and answers later with
    /// callbacks. The host feeds in remote activity through AddRemotePlayer,
    /// NetworkingClient.Receive and Speaker.Receive.
    /// </summary>
    public sealed class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions();
    }

    public sealed class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public sealed class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
            UserId = "user-" + actorNumber;
        }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => Pun.PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;
    }

    public sealed class Room
    {
        public Room(string name) => Name = name;
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; set; }
        public int PlayerCount => Players.Count;

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            // Values are applied at once and a null value is stored under its key. PUN instead
            // sends them to the server, applies them when it answers, and removes a property that
            // is set to null.
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player p) ? p : null;

        /// <summary>Host side: another client joins the room.</summary>
        public Player AddRemotePlayer(string nickName)
        {
            var player = new Player(Players.Keys.DefaultIfEmpty(0).Max() + 1, nickName, false);
            Players[player.ActorNumber] = player;
            return player;
        }
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        /// <summary>Host side: an event reaches this client, as from another one.</summary>
        public void Receive(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public sealed class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    }

    public static class PhotonNetwork
    {
        /// <summary>What this client sent to other clients: events (code, data) and RPCs (view, method, args).</summary>
        public static readonly List<(byte Code, object Data, ReceiverGroup Receivers)> SentEvents = new List<(byte, object, ReceiverGroup)>();
        public static readonly List<(int ViewId, string Method, RpcTarget Target, object[] Args)> SentRpcs = new List<(int, string, RpcTarget, object[])>();

        private static int _nextViewId = 1000;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static DefaultPool PrefabPool { get; } = new DefaultPool();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player(1, "Player", true);
        public static bool InRoom => CurrentRoom != null;
        public static bool OfflineMode { get; set; }
        /// <summary>
        /// Outside a room this stub counts the client as master, where PUN gives false unless
        /// offline mode is on. OfflineMode is only stored here; nothing else reads it.
        /// </summary>
        public static bool IsMasterClient => !InRoom || CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.ToArray() : new[] { LocalPlayer };

        /// <summary>Host side: creates a room and joins it as its master client.</summary>
        public static Room CreateRoom(string roomName)
        {
            CurrentRoom = new Room(roomName);
            LocalPlayer = new Player(1, LocalPlayer.NickName, true);
            CurrentRoom.Players[1] = LocalPlayer;
            CurrentRoom.MasterClientId = 1;
            return CurrentRoom;
        }

        /// <summary>Host side: joins another player's room as a client; actor 1 is that room's master.</summary>
        public static Room JoinRoom(string roomName)
        {
            CurrentRoom = new Room(roomName) { MasterClientId = 1 };
            CurrentRoom.Players[1] = new Player(1, "Host", false);
            LocalPlayer = new Player(2, LocalPlayer.NickName, true);
            CurrentRoom.Players[2] = LocalPlayer;
            return CurrentRoom;
        }

        public static bool LeaveRoom()
        {
            CurrentRoom = null;
            LocalPlayer = new Player(1, LocalPlayer.NickName, true);
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            // PUN also refuses event codes of 200 and up, but this stub records them. For All, the
            // event reaches EventReceived before this method returns.
            if (!InRoom) return false;
            ReceiverGroup receivers = options?.Receivers ?? ReceiverGroup.Others;
            SentEvents.Add((eventCode, eventContent, receivers));
            if (receivers == ReceiverGroup.All || (receivers == ReceiverGroup.MasterClient && IsMasterClient))
                NetworkingClient.Receive(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // An unknown prefab throws here, and being in a room is not checked; for
            // InstantiateRoomObject, being master client is not checked either. PUN logs an error
            // and returns null in those cases.
            if (!PrefabPool.ResourceCache.TryGetValue(prefabName, out GameObject prefab))
                throw new ArgumentException("No prefab named " + prefabName + " is registered.");
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in instance.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = ++_nextViewId;
                view.Owner = LocalPlayer;
            }
            return instance;
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Instantiate(prefabName, position, rotation, group, data);

        /// <summary>Host side: back to offline with nothing recorded.</summary>
        public static void Reset()
        {
            LeaveRoom();
            SentEvents.Clear();
            SentRpcs.Clear();
            PrefabPool.ResourceCache.Clear();
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player Owner { get; set; }
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;
        public bool IsMine => Owner == null || Owner.IsLocal;

        /// <summary>Calls the named method on this object's scripts when this client is a receiver and records the call for the others.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool master = PhotonNetwork.IsMasterClient;
            if (target != RpcTarget.MasterClient || !master) PhotonNetwork.SentRpcs.Add((ViewID, methodName, target, parameters));
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered || (target == RpcTarget.MasterClient && !master)) return;
            foreach (MonoBehaviour script in GetComponents<MonoBehaviour>())
            {
                // Any method with this name is called, even without the PunRPC attribute, and only
                // on the first script that has it. PUN requires the attribute and calls every
                // script that declares the method.
                MethodInfo method = script.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null) continue;
                method.Invoke(script, parameters);
                return;
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}

namespace Photon.Voice
{
    public sealed class VoiceInfo
    {
        public int SamplingRate { get; set; }
        public int Channels { get; set; }
    }

    public sealed class FrameOut<T>
    {
        public FrameOut(T[] buf) => Buf = buf;
        public T[] Buf { get; }
    }
}

namespace Photon.Voice.Unity
{
    public sealed class RemoteVoiceLink
    {
        public RemoteVoiceLink(VoiceInfo info, int playerId) { VoiceInfo = info; PlayerId = playerId; }
        public VoiceInfo VoiceInfo { get; }
        public int PlayerId { get; }
    }

    public class Recorder : MonoBehaviour
    {
        public bool TransmitEnabled { get; set; } = true;
    }

    /// <summary>Plays one remote voice; the host links it and hands it frames as they arrive.</summary>
    public class Speaker : MonoBehaviour
    {
        public RemoteVoiceLink RemoteVoice { get; private set; }

        public void Link(RemoteVoiceLink remoteVoice) => RemoteVoice = remoteVoice;

        /// <summary>Host side: a frame arrives; it is played after OnAudioFrame.</summary>
        public float[] Receive(float[] samples)
        {
            OnAudioFrame(new FrameOut<float>(samples));
            return samples;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnAudioFrame(FrameOut<float> frame) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unlink() => RemoteVoice = null;
    }
}
