/*
 * Carries the shake-off request between players over Photon. Init registers one callback object
 * for incoming events and Shutdown removes it. SendShake raises a custom event aimed only at the
 * rider's owning client. On that client, the callback checks the payload before passing the
 * sender's actor number to Stick.OnShakeReceived. Errors from Photon calls are swallowed.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace StickHead
{
    internal static class Net
    {
        public const byte EvCode = 187;
        /// <summary>
        /// Payload marker: events with this code but without this int first are ignored.
        /// </summary>
        private const int Magic = 21320;
        private const byte OpShake = 1;

        private static Callback _cb;
        private static bool _registered;

        public static void Init()
        {
            // Prevents double registration on repeated Init; the same Callback instance is reused
            // after Shutdown.
            if (_registered) return;
            try
            {
                _cb = _cb ?? new Callback();
                PhotonNetwork.AddCallbackTarget(_cb);
                _registered = true;
            }
            catch { }
        }

        public static void Shutdown()
        {
            if (_cb != null && _registered)
            {
                try { PhotonNetwork.RemoveCallbackTarget(_cb); }
                catch { }
            }
            _registered = false;
        }

        public static void SendShake(PlayerAvatar rider)
        {
            if (rider == null || rider.photonView == null || !GameManager.Multiplayer() || !PhotonNetwork.InRoom)
                return;
            try
            {
                var actor = rider.photonView.OwnerActorNr;
                // Without a positive owner actor number there is no client to target, so nothing
                // is sent.
                if (actor <= 0) return;
                var opt = new RaiseEventOptions();
                opt.TargetActors = new[] { actor };
                PhotonNetwork.RaiseEvent(EvCode, new object[] { Magic, OpShake },
                    opt, SendOptions.SendReliable);
            }
            catch { }
        }

        private sealed class Callback : IOnEventCallback
        {
            public void OnEvent(EventData e)
            {
                if (e == null || e.Code != EvCode) return;
                var arr = e.CustomData as object[];
                if (arr == null || arr.Length < 2
                    || !(arr[0] is int) || (int)arr[0] != Magic
                    || !(arr[1] is byte) || (byte)arr[1] != OpShake) return;
                Stick.OnShakeReceived(e.Sender);
            }
        }
    }
}
