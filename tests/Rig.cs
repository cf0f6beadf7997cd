using System;
using System.IO;
using Driver;
using StickHead;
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

        protected Rig()
        {
            Console.SetOut(Log);
            World.Reset();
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

        public void Dispose()
        {
            World.Reset();
            Console.SetOut(_out);
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }
}
