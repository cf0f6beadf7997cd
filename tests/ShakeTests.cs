/*
 * Tests the F-key shake that throws a rider off the local player's head, and the receiving side,
 * where a shake event ends the local ride. A helper places Ann, owned by actor 3, at a chosen
 * point above the origin and waits so the plug-in notices her. A host sends a shake event to Ann's
 * owner and also tumbles her itself. A client only sends the event. Shakes are refused while
 * riding or with nobody overhead. An incoming shake is honoured only when its sender, event code
 * and content exactly match.
 */
using System.Linq;
using Driver;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace StickHead.Tests
{
    public class ShakeTests : Rig
    {
        /// <summary>
        /// Raw events carry no method name, unlike RPCs, so this keeps only non-RPC sends with code
        /// 187.
        /// </summary>
        private static PhotonNetwork.Message[] Shakes =>
            PhotonNetwork.Sent.Where(m => m.Method == null && m.Code == 187).ToArray();

        /// <summary>Ann, owned by actor 3, stands at the point (I stand at the origin).</summary>
        private static PlayerAvatar RiderOnMyHead(Vector3 at)
        {
            PlayerAvatar ann = World.AddMate("Ann", at, 3);
            // The half-second wait gives the plug-in time to see the new player before any key is
            // pressed.
            World.Wait(0.5f);
            return ann;
        }

        /// <summary>
        /// 1.6 m straight up lies inside the rider window that the theory below probes.
        /// </summary>
        private static readonly Vector3 OnHead = new Vector3(0f, 1.6f, 0f);

        [Fact]
        public void HostShakesRiderOffByMessageToItsOwnerAndNatively()
        {
            Start(Mode.Host);
            PlayerAvatar ann = RiderOnMyHead(OnHead);
            Key(KeyCode.F);

            PhotonNetwork.Message shake = Assert.Single(Shakes);
            Assert.Equal(new[] { 3 }, shake.TargetActors);
            // The second element must be a byte; a row of the ignore theory shows an int 1 is
            // rejected.
            Assert.Equal(new object[] { 21320, (byte)1 }, (object[])shake.Content);
            Assert.True(ann.tumble.isTumbling);
            Assert.Contains("已甩人", Hud);
        }

        [Fact]
        public void ClientOnlyAsksTheRiderAndAHeldKeyDoesNotRepeat()
        {
            Start(Mode.Client);
            PlayerAvatar ann = RiderOnMyHead(OnHead);
            Key(KeyCode.F);
            // The second press comes half a second later, yet exactly one shake may be sent.
            World.Wait(0.5f);
            Key(KeyCode.F);

            Assert.Single(Shakes);
            Assert.False(ann.tumble.isTumbling);
            Assert.Contains("已通知头上的人落下（对方需装本模组）", Hud);
        }

        [Fact]
        public void ShakeIsRefusedWithNobodyOnMyHeadOrWhileRiding()
        {
            Ride(Mode.Host);
            Key(KeyCode.F);
            Assert.Contains("甩人：先按翻滚键从别人头上下来", Hud);

            // After Q the refusal text changes, so the ride no longer blocks F, and Bob at 0 0 3
            // is not overhead.
            Key(KeyCode.Q);
            Key(KeyCode.F);
            Assert.Contains("头上没人", Hud);
            Assert.Empty(Shakes);
        }

        /// <summary>
        /// Both heights, 0.85 and 3.05, fall outside. Horizontally, an offset of 1,1 (about 1.41 m)
        /// counts, while 1.1,1.1 (about 1.56 m) does not.
        /// </summary>
        [Theory]
        [InlineData(0f, 0.85f, 0f, false)]
        [InlineData(0f, 3.05f, 0f, false)]
        [InlineData(1f, 2f, 1f, true)]
        [InlineData(1.1f, 2f, 1.1f, false)]
        public void RidersAreTeammatesInAWindowAboveMyHead(float x, float y, float z, bool counts)
        {
            Start(Mode.Host);
            RiderOnMyHead(new Vector3(x, y, z));
            Assert.Equal(counts, Hud.Contains("有人踩在你头上：按 F 让他落下"));
        }

        [Fact]
        public void ShakeFromTheRiddenTeammatesOwnerEndsTheRide()
        {
            // Bob is owned by actor 2, so the event below comes from the ridden teammate's owner.
            PlayerAvatar me = Ride(Mode.Host, 2);
            PhotonNetwork.Receive(2, 187, new object[] { 21320, (byte)1 });
            World.Step();

            Assert.False(Riding);
            Assert.True(me.tumble.isTumbling);
            Assert.Contains("Bob 把你甩下来了", Hud);
            Assert.Contains(Hud, l => l.StartsWith("落下冷却 "));
        }

        /// <summary>
        /// Each row changes one thing from the accepted message: the sender, the code, the marker,
        /// the op value, or the op's type.
        /// </summary>
        [Theory]
        [InlineData(3, 187, 21320, (byte)1)]
        [InlineData(2, 186, 21320, (byte)1)]
        [InlineData(2, 187, 21321, (byte)1)]
        [InlineData(2, 187, 21320, (byte)2)]
        [InlineData(2, 187, 21320, 1)]
        public void OtherShakeMessagesAreIgnored(int actor, int code, int marker, object op)
        {
            Ride(Mode.Host, 2);
            PhotonNetwork.Receive(actor, (byte)code, new object[] { marker, op });
            World.Step();
            Assert.True(Riding);
        }
    }
}
