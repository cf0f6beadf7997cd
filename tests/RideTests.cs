/*
 * Drives the ride from the local player's side: aiming at a teammate and pressing R puts the
 * player on that teammate's head, where each frame keeps it, and the tumble key or a bound extra
 * key drops it with a cooldown. Teammates that are too far, off the aim, dead or behind a wall are
 * skipped, keys do nothing while gameplay input is off, and a death, a disable, a forced tumble, a
 * scene change or the plug-in's destruction ends the ride.
 */
using Driver;
using UnityEngine;
using Xunit;

namespace StickHead.Tests
{
    public class RideTests : Rig
    {
        private const string NoTarget = "挂载：准星上没瞄到队友";

        [Fact]
        public void AttachPinsMeOnTheAimedTeammatesHead()
        {
            PlayerAvatar me = Ride();

            Assert.True(Riding);
            Assert.False(PlayerController.instance.rb.useGravity);
            // Head top 1.8, height offset -0.2, half a metre back from where Bob faces.
            Near(new Vector3(0f, 1.6f, 2.5f), me.transform.position);
            Assert.True(PlayerCollisionGrounded.instance.Grounded);
            Assert.Contains("黏人：Bob（翻滚键落下）", Hud);
        }

        [Fact]
        public void RideKeepsMeOnTheStandPointEveryFrame()
        {
            PlayerAvatar me = Ride();
            Bob.transform.position = new Vector3(4f, 1f, -2f);
            World.Step();
            // With Bob at (4, 1, -2), his head top is 2.8, less 0.2 gives y 2.6, and half a metre
            // back gives z -2.5.
            Near(new Vector3(4f, 2.6f, -2.5f), me.transform.position);

            // Moving the rider away is undone on the very next frame.
            me.transform.position = Vector3.zero;
            World.Step();
            Near(new Vector3(4f, 2.6f, -2.5f), me.transform.position);
        }

        [Fact]
        public void StandPointFollowsHeightFacingAndCrouchSettings()
        {
            PlayerAvatar me = Ride();
            Set("2.头顶", "高度偏移", "0.3");
            Set("2.头顶", "前后偏移", "0.5");
            Set("2.头顶", "蹲下额外补偿", "0.4");
            // Yaw 90 turns Bob's forward to +x, so the forward offset 0.5 puts the point at x 0.5,
            // and y is 1.8 + 0.3 - 0.4 = 1.7.
            Bob.transform.rotation = Quaternion.Euler(30f, 90f, 0f);
            Bob.isCrouching = true;
            World.Step();
            // Forward is taken flat, whatever Bob's pitch; crouching lowers by the crouch offset.
            Near(new Vector3(0.5f, 1.8f + 0.3f - 0.4f, 3f), me.transform.position);
        }

        [Fact]
        public void TumbleKeyDropsWithTumbleAndCooldown()
        {
            PlayerAvatar me = Ride();
            // Q is the game's tumble input here, so this presses the tumble key.
            Key(KeyCode.Q);

            Assert.False(Riding);
            Assert.True(PlayerController.instance.rb.useGravity);
            Assert.True(me.tumble.isTumbling);
            Assert.Contains("黏人：落下（冷却 3 秒）", Hud);
            Assert.Contains(Hud, l => l.StartsWith("落下冷却 "));
        }

        [Fact]
        public void ExtraDetachKeyDropsOnlyOnceBound()
        {
            Ride();
            // G does nothing while the extra drop key is unbound.
            Key(KeyCode.G);
            Assert.True(Riding);

            Set("1.热键", "额外落下按键", "G");
            Key(KeyCode.G);
            Assert.False(Riding);
        }

        [Fact]
        public void SmallestAngleWins()
        {
            PlayerAvatar me = Start();
            // Cat is about 3.1 m away and Bob 3 m, yet Cat is picked: the angle to the aim
            // decides, not the distance.
            PlayerAvatar cat = World.AddMate("Cat", new Vector3(0.8f, 0f, 3f));
            World.AddMate("Bob", new Vector3(0f, 0f, 3f));
            AttachTo(cat);
            Near(new Vector3(0.8f, 1.6f, 2.5f), me.transform.position);
        }

        [Theory]
        [InlineData("far")]
        [InlineData("cone")]
        [InlineData("dead")]
        [InlineData("wall")]
        public void CrosshairSkipsTeammatesThatDoNotCount(string why)
        {
            Start();
            // At 11 m Bob is out of reach, while at 3 m he is within it; the cone case aims about
            // 44 degrees to the side of Bob's middle.
            Vector3 at = why == "far" ? new Vector3(0f, 0f, 11f) : new Vector3(0f, 0f, 3f);
            Bob = World.AddMate("Bob", at);
            if (why == "dead") World.SetHealth(Bob, 0);
            // A 3 by 3 by 0.2 wall at z 1.5 stands between the eye and Bob.
            if (why == "wall") World.AddWall(new Vector3(0f, 1.5f, 1.5f), new Vector3(3f, 3f, 0.2f));
            World.Wait(0.5f);
            World.Aim(why == "cone" ? new Vector3(3f, 0.9f, 3f) : at + Vector3.up * 0.9f);
            Key(KeyCode.R);

            Assert.False(Riding);
            Assert.Contains(NoTarget, Hud);
        }

        [Fact]
        public void AttachIsRefusedWhileAttachedCoolingOrTumbling()
        {
            PlayerAvatar me = Ride();
            // R is the attach key; pressed while riding, it only shows a message.
            Key(KeyCode.R);
            Assert.Contains("已经挂着了，先按翻滚键落下", Hud);

            // Dropped, landed back on the ground and up again: no physics here to do it.
            Key(KeyCode.Q);
            // On the host or in single-player the request applies at once, which ends the tumble
            // that the drop began.
            me.tumble.TumbleRequest(false, false);
            me.transform.position = Vector3.zero;
            Key(KeyCode.R);
            Assert.False(Riding);
            Assert.Contains(Hud, l => l.StartsWith("黏人：冷却中 "));

            // Three seconds clear the drop cooldown, but a tumble still blocks the attach.
            World.Wait(3f);
            me.tumble.TumbleRequest(true, false);
            Key(KeyCode.R);
            Assert.False(Riding);
            Assert.Contains("先从翻滚状态起身，再挂载队友", Hud);

            me.tumble.TumbleRequest(false, false);
            Key(KeyCode.R);
            Assert.True(Riding);
        }

        [Theory]
        [InlineData("menu")]
        [InlineData("input off")]
        [InlineData("input timer")]
        [InlineData("not in match")]
        public void KeysAreIgnoredWhenGameplayInputIsNot(string why)
        {
            Start();
            Bob = World.AddMate("Bob", new Vector3(0f, 0f, 3f));
            World.Wait(0.5f);
            World.Aim(new Vector3(0f, 0.9f, 3f));
            if (why == "menu") MenuManager.instance.currentMenuState = 0;
            if (why == "input off") GameDirector.instance.DisableInput = true;
            if (why == "input timer") PlayerController.instance.InputDisableTimer = 1f;
            if (why == "not in match") GameDirector.instance.currentState = GameDirector.gameState.Outro;
            Key(KeyCode.R);

            Assert.False(Riding);
            // Not even the no-target message appears, because the key is not handled at all.
            Assert.Empty(Hud);
        }

        [Theory]
        [InlineData("teammate died", "黏人：队友倒了，自动落下")]
        [InlineData("I died", null)]
        [InlineData("I am disabled", null)]
        [InlineData("forced tumble", "黏人：被强制翻滚，已落下")]
        public void RideEnds(string why, string message)
        {
            PlayerAvatar me = Ride();
            if (why == "teammate died") World.SetHealth(Bob, 0);
            if (why == "I died") World.SetHealth(me, 0);
            if (why == "I am disabled") me.isDisabled = true;
            // Set directly, not by request, as a tumble forced from outside would be.
            if (why == "forced tumble") me.tumble.isTumbling = true;
            World.Step();

            Assert.False(Riding);
            if (message != null) Assert.Contains(message, Hud);
            // No drop cooldown: a new ride may start at once.
            me.isDisabled = false;
            me.tumble.isTumbling = false;
            me.transform.position = Vector3.zero;
            World.SetHealth(me, 100);
            World.SetHealth(Bob, 100);
            Key(KeyCode.R);
            Assert.True(Riding);
        }

        [Fact]
        public void DestroyingThePluginEndsTheRide()
        {
            Ride();
            // The destroy runs at once, and gravity is given back to the body.
            World.Destroy(Plugin.gameObject);
            Assert.False(Riding);
            Assert.True(PlayerController.instance.rb.useGravity);
        }

        [Fact]
        public void SceneChangeResetsTheRideAndCooldown()
        {
            PlayerAvatar me = Ride();
            World.NewScene();
            // The changed scene handle is noticed on the next frame, and the ride ends without a
            // tumble.
            World.Step();
            Assert.False(Riding);
            Assert.False(me.tumble.isTumbling);

            AttachTo(Bob);
            Key(KeyCode.Q);
            me.tumble.TumbleRequest(false, false);
            me.transform.position = Vector3.zero;
            // The drop's cooldown is still running here, yet after the scene change the attach
            // succeeds at once.
            World.NewScene();
            AttachTo(Bob);
            Assert.True(Riding);
        }
    }
}
