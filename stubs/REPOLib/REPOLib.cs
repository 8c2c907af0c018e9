// Stand-in for REPOLib's modules (NetworkedEvent, NetworkingEvents, Items): a named event over the
// Photon stand-in, and item registration into the game's item list.
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace REPOLib.Modules {
    public class NetworkedEvent {
        static readonly List<string> names = new();
        readonly byte code;
        /// <summary>The code is the event's place in the order of creation, the same on every peer that creates the same events.</summary>
        public NetworkedEvent(string name, Action<EventData> handler) {
            names.Add(name); code = (byte)(199 - names.Count);
            PhotonNetwork.EventReceived += data => { if (data.Code == code) handler(data); };
        }
        public void RaiseEvent(object content, RaiseEventOptions options, SendOptions sendOptions) => PhotonNetwork.RaiseEvent(code, content, options, sendOptions);
    }
    public static class NetworkingEvents {
        public static readonly RaiseEventOptions RaiseMasterClient = new() { Receivers = ReceiverGroup.MasterClient };
        public static readonly RaiseEventOptions RaiseOthers = new() { Receivers = ReceiverGroup.Others };
    }
    public static class Items {
        /// <summary>Points the item at the given prefab and adds it to the game's item list.</summary>
        public static PrefabRef? RegisterItem(ItemAttributes itemAttributes) {
            var item = itemAttributes.item; item.prefab = new PrefabRef { Prefab = itemAttributes.gameObject };
            StatsManager.instance.itemDictionary[item.name] = item;
            return item.prefab;
        }
    }
}
