using System;
using System.Collections.Generic;
using System.IO;
using Driver;
using UnityEngine;
using Xunit;

// The plug-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StickHead.Tests
{
    /// <summary>
    /// A fresh world for each test: the game is started, the plug-in loaded with its own config
    /// folder, and what it writes to the console kept in Log.
    /// </summary>
    public abstract class Rig : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "stickhead-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Log = new StringWriter();
        protected StickHeadPlugin Plugin;
        private readonly TextWriter _out = Console.Out;

        protected PlayerAvatar Bob;

        /// <summary>
        /// The clock runs on by 10 s between tests, past every window and cooldown the plug-in
        /// keeps, as time passes between two games.
        /// </summary>
        protected Rig()
        {
            Console.SetOut(Log);
            World.Reset();
            World.Step(10f);
        }

        protected string CfgPath => Path.Combine(Dir, StickHeadPlugin.GUID + ".cfg");

        /// <summary>Starts a game and loads the plug-in; a given config text is the file it finds.</summary>
        protected PlayerAvatar Start(Mode mode = Mode.Single, string cfg = null)
        {
            PlayerAvatar me = World.StartGame(mode);
            if (cfg != null)
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(CfgPath, cfg);
            }
            Plugin = World.LoadPlugin<StickHeadPlugin>(Dir);
            return me;
        }

        /// <summary>Starts a game with Bob at 0 0 3 and rides him.</summary>
        protected PlayerAvatar Ride(Mode mode = Mode.Single, int actor = 0)
        {
            PlayerAvatar me = Start(mode);
            Bob = World.AddMate("Bob", new Vector3(0f, 0f, 3f), actor);
            AttachTo(Bob);
            return me;
        }

        /// <summary>Lets the plug-in see the players, aims at the teammate's chest and presses R.</summary>
        protected static void AttachTo(PlayerAvatar p)
        {
            World.Wait(0.5f);
            World.Aim(p.transform.position + Vector3.up * 0.9f);
            Key(KeyCode.R);
        }

        protected static void Key(KeyCode key)
        {
            World.Press(key);
            World.Step();
        }

        /// <summary>The local rigidbody is kinematic exactly while the plug-in pins it.</summary>
        protected static bool Riding => PlayerController.instance.rb.isKinematic;
        protected static List<string> Hud => World.Hud();
        protected string Cfg => File.ReadAllText(CfgPath);
        protected void Set(string section, string key, string value) => Plugin.Config[section, key].SetSerializedValue(value);

        protected static void Near(Vector3 want, Vector3 got) =>
            Assert.True((want - got).magnitude < 1e-3f, "want " + want + ", got " + got);

        public void Dispose()
        {
            World.Reset();
            Console.SetOut(_out);
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }
}
