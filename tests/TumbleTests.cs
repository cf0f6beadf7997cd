/*
 * Tests how riding shields the local avatar from tumbles. While riding, tumble-on calls with false
 * as the second argument are blocked on my avatar only, while calls with true pass. On a client, a
 * tumble RPC from the master is absorbed and undone with TumbleRequestRPC requests to the master.
 * After eight unanswered requests the ride ends and the tumble is taken. A seventh host tumble
 * within three seconds also gets through. RPCs from other senders, and any tumble on the host, are
 * not absorbed.
 */
using System.Linq;
using Driver;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace StickHead.Tests
{
    public class TumbleTests : Rig
    {
        /// <summary>
        /// The force is non-zero, so a blocked call shows up as lastForce and lastTorque staying
        /// zero.
        /// </summary>
        private static readonly Vector3 Force = new Vector3(0f, 2f, 6f);

        /// <summary>
        /// Undo requests are TumbleRequestRPC calls aimed at the master client; each entry holds
        /// their arguments.
        /// </summary>
        private static object[][] UndoRequests => PhotonNetwork.Sent
            .Where(m => m.Method == "TumbleRequestRPC" && m.Target == RpcTarget.MasterClient).Select(m => m.Args).ToArray();

        [Fact]
        public void PassiveTumblesOfMyAvatarAreBlockedWhileRiding()
        {
            PlayerAvatar me = Ride();
            PlayerTumble t = me.tumble;
            // With false as the second argument, each of these calls is swallowed. The call with
            // true at the end goes through.
            t.TumbleRequest(true, false);
            t.TumbleSet(true, false);
            t.TumbleForce(Force);
            t.TumbleTorque(Force);
            World.Step();

            Assert.True(Riding);
            Assert.False(t.isTumbling);
            Assert.Equal(Vector3.zero, t.lastForce);
            Assert.Equal(Vector3.zero, t.lastTorque);

            t.TumbleRequest(true, true);
            Assert.True(t.isTumbling);
        }

        [Fact]
        public void OnlyMyAvatarsPassiveTumbleOnIsBlockedAndOnlyWhileRiding()
        {
            PlayerAvatar me = Ride();
            Bob.tumble.TumbleRequest(true, false);
            Assert.True(Bob.tumble.isTumbling);
            // Turning tumble off is not blocked: the revision still moves to 1.
            me.tumble.TumbleSet(false, false);
            Assert.Equal(1, me.tumble.tumbleStateRevision);
            me.tumble.TumbleSet(true, true);
            Assert.True(me.tumble.isTumbling);

            // The tumble accepted above ends the ride on the next step, after which forces apply
            // again.
            World.Step();
            Assert.False(Riding);
            me.tumble.TumbleForce(Force);
            Assert.Equal(Force, me.tumble.lastForce);
        }

        [Fact]
        public void HostTumbleIsAbsorbedAndTheHostAskedToUndoIt()
        {
            PlayerAvatar me = Ride(Mode.Client, 3);
            // Within half a second two requests are sent, each asking the host to set tumble off
            // at the same revision, 5.
            World.HostTumble(true, 5);
            World.Wait(0.5f);

            Assert.True(Riding);
            Assert.False(me.tumble.isTumbling);
            Assert.Equal(2, UndoRequests.Length);
            Assert.Equal(new object[] { false, false, 5 }, UndoRequests[0]);

            // The host's off at revision 6 answers the requests: no more are sent, the revision is
            // adopted and the ride continues.
            World.HostTumble(false, 6);
            World.Wait(1f);
            Assert.Equal(2, UndoRequests.Length);
            Assert.Equal(6, me.tumble.tumbleStateRevision);
            Assert.True(Riding);
        }

        [Fact]
        public void AfterEightUnansweredRequestsTheRideEndsAndTheTumbleIsTaken()
        {
            PlayerAvatar me = Ride(Mode.Client, 3);
            World.HostTumble(true, 5);
            // Unanswered, the requests repeat until eight have gone out within three seconds. Then
            // the ride ends and the host's on at revision 5 is taken.
            World.Wait(3f);

            Assert.Equal(8, UndoRequests.Length);
            Assert.False(Riding);
            Assert.True(me.tumble.isTumbling);
            Assert.Equal(5, me.tumble.tumbleStateRevision);
            Assert.Contains("黏人：被强制翻滚，已落下", Hud);
        }

        [Fact]
        public void TheSeventhHostTumbleWithinThreeSecondsGoesThrough()
        {
            PlayerAvatar me = Ride(Mode.Client, 3);
            // Six quick host tumbles are absorbed; the seventh is applied, and the next step ends
            // the ride.
            for (int rev = 1; rev <= 6; rev++) World.HostTumble(true, rev);
            Assert.False(me.tumble.isTumbling);
            World.HostTumble(true, 7);
            Assert.True(me.tumble.isTumbling);
            World.Step();
            Assert.False(Riding);
        }

        [Fact]
        public void TumbleRpcsFromOthersThanTheMasterAreNotAbsorbed()
        {
            PlayerAvatar me = Ride(Mode.Client, 3);
            // Actor 3, Bob's owner, is not the master, so this tumble applies directly.
            me.tumble.TumbleSetRPC(true, false, 5, new PhotonMessageInfo(new Player(3), 0, me.photonView));
            Assert.True(me.tumble.isTumbling);
        }

        [Fact]
        public void TheHostDoesNotAbsorbTumbleRpcs()
        {
            PlayerAvatar me = Ride(Mode.Host);
            World.HostTumble(true, 5);
            Assert.True(me.tumble.isTumbling);
        }
    }
}
