// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): a room of players
// in one process. Events and RPCs travel over one shared list of packets; each peer reads the
// packets addressed to it on its next frame.
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon {
    public class EventData { public byte Code; public object? CustomData; public int Sender; }
    public struct SendOptions { public static readonly SendOptions SendReliable = new(); }
}

namespace Photon.Realtime {
    public enum ReceiverGroup { Others, MasterClient }
    public class RaiseEventOptions { public ReceiverGroup Receivers; public int[]? TargetActors; }
    public class Player { public int ActorNumber { get; internal set; } }
    public class Room {
        internal readonly List<Player> Players = new();
        public Player? GetPlayer(int actorNumber) => Players.FirstOrDefault(player => player.ActorNumber == actorNumber);
    }
}

namespace Photon.Pun {
    public enum RpcTarget { All, Others }
    public static class PhotonNetwork {
        static List<object[]> packets = new();
        static int read;
        public static event Action<EventData>? EventReceived;
        public static Room? CurrentRoom { get; private set; }
        public static Player? LocalPlayer { get; private set; }
        /// <summary>The lowest actor number in the room is the master client.</summary>
        public static Player? MasterClient => CurrentRoom?.Players.MinBy(player => player.ActorNumber);
        public static bool IsMasterClient => LocalPlayer is not null && LocalPlayer == MasterClient;
        public static double Time => UnityEngine.Time.realtimeSinceStartupAsDouble;
        /// <summary>Joins a room of the given actors as one of them, sharing the list that carries the packets.</summary>
        public static void JoinRoom(int localActor, int[] actors, List<object[]> shared) {
            CurrentRoom = new Room(); foreach (var actor in actors) CurrentRoom.Players.Add(new Player { ActorNumber = actor });
            LocalPlayer = CurrentRoom.GetPlayer(localActor); packets = shared; read = shared.Count;
            new GameObject("PhotonMono").AddComponent<PhotonHandler>();
        }
        public static void RaiseEvent(byte eventCode, object content, RaiseEventOptions options, SendOptions sendOptions)
            => Send(options.TargetActors ?? Receivers(options.Receivers), "event", new[] { eventCode, content });
        internal static int[] Receivers(ReceiverGroup group) => CurrentRoom is null ? Array.Empty<int>() : group switch {
            ReceiverGroup.MasterClient => new[] { MasterClient!.ActorNumber },
            _ => CurrentRoom.Players.Where(player => player != LocalPlayer).Select(player => player.ActorNumber).ToArray() };
        internal static void Send(int[] receivers, string kind, object[] payload) {
            if (receivers.Length == 0) return;
            EngineLoop.Print("packet to " + string.Join(",", receivers) + ": " + kind + " " + Describe(payload));
            packets.Add(new object[] { LocalPlayer!.ActorNumber, receivers, kind, payload, Time });
        }
        static string Describe(object? value) => value is object[] list ? "[" + string.Join(", ", list.Select(Describe)) + "]" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "null";
        /// <summary>Delivers, in the order they were sent, the packets for this peer sent before this frame.</summary>
        internal static void Dispatch() {
            for (; read < packets.Count && (double)packets[read][4] < Time; read++) {
                var packet = packets[read];
                if (!((int[])packet[1]).Contains(LocalPlayer!.ActorNumber)) continue;
                var payload = (object[])packet[3];
                if ((string)packet[2] == "event") EventReceived?.Invoke(new EventData { Code = (byte)payload[0], CustomData = payload[1], Sender = (int)packet[0] });
                else PhotonView.Find((int)payload[0])?.Invoke((string)payload[1], (object[])payload[2]);
            }
        }
    }

    /// <summary>Reads the incoming packets once a frame.</summary>
    public class PhotonHandler : MonoBehaviour { void Update() => PhotonNetwork.Dispatch(); }

    public class PhotonView : MonoBehaviour {
        static readonly Dictionary<int, PhotonView> views = new();
        int viewId;
        public int ViewID { get => viewId; set { views.Remove(viewId); viewId = value; if (value != 0) views[value] = this; } }
        /// <summary>A view id is the owner's actor number times 1000 plus a running number.</summary>
        public int OwnerActorNr => viewId / 1000;
        public bool IsMine => !SemiFunc.IsMultiplayer() || OwnerActorNr == PhotonNetwork.LocalPlayer!.ActorNumber;
        public object[]? InstantiationData { get; internal set; }
        public static PhotonView? Find(int viewId) => views.TryGetValue(viewId, out var view) && view ? view : null;
        /// <summary>Runs the named method on this object for the targets: here at once for All, elsewhere on their next frame.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters) {
            if (target == RpcTarget.All) Invoke(methodName, parameters);
            if (SemiFunc.IsMultiplayer()) PhotonNetwork.Send(PhotonNetwork.Receivers(ReceiverGroup.Others), "rpc", new object[] { viewId, methodName, parameters });
        }
        internal void Invoke(string methodName, object[] parameters) {
            foreach (var component in gameObject.components.ToArray())
                if (component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is { } method) { method.Invoke(component, parameters); return; }
        }
    }
}
