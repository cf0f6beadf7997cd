// Stand-in for the network library (Photon: Photon.Pun, Photon.Realtime, ExitGames.Client.Photon).
// There is no server: a room is a list of actors (offline, or with this client as the host or not),
// whatever is sent (events, RPCs) is kept in PhotonNetwork.Sent, and an event can be handed in as
// if it had come from a given actor.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
    }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; }
        public Player Sender { get; }
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.Sent.Add(new PhotonNetwork.Message { Method = methodName, Target = target, Args = parameters, ViewOwner = OwnerActorNr });
    }

    public static class PhotonNetwork
    {
        /// <summary>One thing that was sent: an event (Method null) or an RPC.</summary>
        public class Message
        {
            public byte Code;
            public object Content;
            public int[] TargetActors;
            public string Method;
            public RpcTarget Target;
            public object[] Args;
            public int ViewOwner;

            public override string ToString() => Method == null
                ? "event " + Code + " " + Show(Content) + " to actors " + (TargetActors == null ? "all" : string.Join(",", TargetActors))
                : "rpc " + Method + "(" + string.Join(", ", Args.Select(Show)) + ") to " + Target + " on the view of actor " + ViewOwner;

            private static string Show(object o) => o is object[] a ? "[" + string.Join(", ", a.Select(Show)) + "]"
                : o is byte b ? "b" + b : o is bool f ? (f ? "true" : "false") : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static readonly List<Message> Sent = new List<Message>();
        private static readonly List<object> _targets = new List<object>();

        public static bool OfflineMode { get; internal set; } = true;
        public static bool InRoom { get; internal set; }
        public static Player LocalPlayer { get; internal set; }
        public static Player MasterClient { get; internal set; }
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer == MasterClient;
        public static int ServerTimestamp => (int)(Time.time * 1000f);

        public static void AddCallbackTarget(object target) { if (!_targets.Contains(target)) _targets.Add(target); }
        public static void RemoveCallbackTarget(object target) { _targets.Remove(target); }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Sent.Add(new Message { Code = eventCode, Content = eventContent, TargetActors = raiseEventOptions?.TargetActors });
            return true;
        }

        /// <summary>Hands an event to every callback target, as if it came from that actor.</summary>
        public static void Receive(int senderActor, byte code, object content)
        {
            var e = new EventData { Code = code, CustomData = content, Sender = senderActor };
            foreach (IOnEventCallback cb in _targets.OfType<IOnEventCallback>().ToArray()) cb.OnEvent(e);
        }

        /// <summary>Leaves the room: offline, with nothing sent yet.</summary>
        internal static void Reset()
        {
            OfflineMode = true; InRoom = false; LocalPlayer = null; MasterClient = null;
            Sent.Clear();
        }
    }
}
