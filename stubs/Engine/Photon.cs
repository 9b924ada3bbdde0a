// Stand-in for the Photon network library (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon).
// There is no server: a run is offline or in a room of named players, each outgoing event is printed
// as the host's `recv` command that feeds it into another run, and received events go to the targets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a missing key throws KeyNotFoundException as in Dictionary; Photon's Hashtable
    /// indexer gives null instead.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }

    public sealed class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public int ActorNumber { get; }
        public string NickName { get; }
    }

    public sealed class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
    }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public int[] TargetActors { get; set; }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }
}

namespace Photon.Pun
{
    public struct PhotonMessageInfo
    {
        /// <summary>
        /// The timestamp and view arguments are dropped, so only the sender is kept; Photon's
        /// struct also keeps them.
        /// </summary>
        public PhotonMessageInfo(Player sender, int timestamp, PhotonView view) { Sender = sender; }
        public Player Sender { get; }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private int viewId;

        public int ViewID
        {
            get => viewId;
            set { views.Remove(viewId); viewId = value; views[value] = this; }
        }

        public Player Owner { get; set; }
        public bool IsMine => PhotonNetwork.OfflineMode || Owner == PhotonNetwork.LocalPlayer;
        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView view) && view ? view : null;
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new List<object>();
        public static bool OfflineMode { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer == MasterClient;

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        /// <summary>Host: a single-player session in Photon's offline room.</summary>
        public static void StartOffline(string playerName)
        {
            LeaveRoom();
            OfflineMode = true;
            CurrentRoom = new Room();
            LocalPlayer = MasterClient = AddPlayer(1, playerName);
        }

        /// <summary>Host: joins a room with these players (actor numbers 1, 2, ...; the first is master).</summary>
        public static void JoinRoom(IList<string> playerNames, int localActor)
        {
            LeaveRoom();
            OfflineMode = false;
            CurrentRoom = new Room();
            for (int i = 0; i < playerNames.Count; i++) AddPlayer(i + 1, playerNames[i]);
            LocalPlayer = CurrentRoom.Players[localActor];
            MasterClient = CurrentRoom.Players[1];
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            LocalPlayer = MasterClient = null;
            OfflineMode = false;
        }

        /// <summary>Host: adds a player to the current room and tells the callback targets.</summary>
        public static Player AddPlayer(int actorNumber, string playerName)
        {
            var player = new Player(actorNumber, playerName);
            bool joinsLater = CurrentRoom.Players.Count > 0 && MasterClient != null;
            CurrentRoom.Players[actorNumber] = player;
            if (joinsLater) Notify<IInRoomCallbacks>(callbacks => callbacks.OnPlayerEnteredRoom(player));
            return player;
        }

        public static void RemovePlayer(Player player)
        {
            CurrentRoom.Players.Remove(player.ActorNumber);
            Notify<IInRoomCallbacks>(callbacks => callbacks.OnPlayerLeftRoom(player));
        }

        public static void SetMasterClient(Player player)
        {
            // Switches at once and returns nothing; Photon's SetMasterClient returns a bool and
            // only sends a request, with the switch and its callback arriving later from the
            // server.
            MasterClient = player;
            Notify<IInRoomCallbacks>(callbacks => callbacks.OnMasterClientSwitched(player));
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            string to = raiseEventOptions?.TargetActors != null
                ? "actors:" + string.Join(",", raiseEventOptions.TargetActors)
                : (raiseEventOptions?.Receivers ?? ReceiverGroup.Others).ToString();
            // Format accepts only null, int, float, bool, byte, string and arrays of those, so any
            // other payload throws here; Photon also serializes types such as long, double, short
            // and Hashtable.
            Console.WriteLine("[Photon] RaiseEvent: recv " + eventCode + " " + LocalPlayer.ActorNumber + " " + to + " " + PhotonWire.Format(eventContent));
            bool toSelf = raiseEventOptions?.TargetActors != null
                ? raiseEventOptions.TargetActors.Contains(LocalPlayer.ActorNumber)
                : raiseEventOptions?.Receivers == ReceiverGroup.All || raiseEventOptions?.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            // The sender's own copy is delivered synchronously inside this call; when online,
            // Photon hands events to OnEvent later, as its incoming messages are dispatched.
            if (toSelf) Receive(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            return true;
        }

        /// <summary>Host: delivers an event from another run to every event target.</summary>
        public static void Receive(EventData photonEvent) => Notify<IOnEventCallback>(callbacks => callbacks.OnEvent(photonEvent));

        private static void Notify<T>(Action<T> call)
        {
            foreach (T target in targets.OfType<T>().ToList()) call(target);
        }
    }

    /// <summary>The readable typed form of event payloads: i:1 f:1.5 b:true y:7 s:"text" null i[]:[1,2] o[]:[i:1,s:"a"].</summary>
    public static class PhotonWire
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string Format(object value) => value switch
        {
            null => "null",
            int number => "i:" + number.ToString(CultureInfo.InvariantCulture),
            float number => "f:" + number.ToString("R", CultureInfo.InvariantCulture),
            bool flag => "b:" + (flag ? "true" : "false"),
            byte number => "y:" + number.ToString(CultureInfo.InvariantCulture),
            string text => "s:" + JsonSerializer.Serialize(text, Json),
            Array array => ArrayTag(array.GetType().GetElementType()) + "[]:[" + string.Join(",", array.Cast<object>().Select(item => Format(item).Substring(array.GetType() == typeof(object[]) ? 0 : 2))) + "]",
            _ => throw new NotSupportedException("Photon cannot send " + value.GetType())
        };

        private static string ArrayTag(Type element) => element == typeof(int) ? "i" : element == typeof(float) ? "f" : element == typeof(bool) ? "b"
            : element == typeof(byte) ? "y" : element == typeof(string) ? "s" : element == typeof(object) ? "o" : throw new NotSupportedException("Photon cannot send " + element + "[]");

        public static object Parse(string text)
        {
            int position = 0;
            object value = ParseValue(text, ref position, null);
            if (position != text.Length) throw new FormatException("Unexpected text after the payload at " + position);
            return value;
        }

        private static object ParseValue(string text, ref int position, string tag)
        {
            if (tag == null)
            {
                if (string.CompareOrdinal(text, position, "null", 0, 4) == 0) { position += 4; return null; }
                int colon = text.IndexOf(':', position);
                if (colon < 0) throw new FormatException("A payload needs a type tag at " + position);
                tag = text.Substring(position, colon - position);
                position = colon + 1;
            }
            if (tag.EndsWith("[]"))
            {
                string element = tag.Substring(0, tag.Length - 2);
                var items = new List<object>();
                Expect(text, ref position, '[');
                while (text[position] != ']')
                {
                    items.Add(ParseValue(text, ref position, element == "o" ? null : element));
                    if (text[position] == ',') position++;
                }
                position++;
                Array array = Array.CreateInstance(element switch { "i" => typeof(int), "f" => typeof(float), "b" => typeof(bool), "y" => typeof(byte), "s" => typeof(string), "o" => typeof(object), _ => throw new FormatException("Unknown array type " + tag) }, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            if (tag == "s")
            {
                if (string.CompareOrdinal(text, position, "null", 0, 4) == 0) { position += 4; return null; }
                int end = position + 1;
                while (text[end] != '"') end += text[end] == '\\' ? 2 : 1;
                string literal = text.Substring(position, end + 1 - position);
                position = end + 1;
                return JsonSerializer.Deserialize<string>(literal);
            }
            int start = position;
            while (position < text.Length && text[position] != ',' && text[position] != ']') position++;
            string token = text.Substring(start, position - start);
            return tag switch
            {
                "i" => int.Parse(token, CultureInfo.InvariantCulture),
                "f" => float.Parse(token, CultureInfo.InvariantCulture),
                "b" => bool.Parse(token),
                "y" => byte.Parse(token, CultureInfo.InvariantCulture),
                _ => throw new FormatException("Unknown type " + tag)
            };
        }

        private static void Expect(string text, ref int position, char expected)
        {
            if (text[position] != expected) throw new FormatException("Expected '" + expected + "' at " + position);
            position++;
        }
    }
}
