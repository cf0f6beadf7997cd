// The start: the host's part and no more. It starts a stand-in game, loads the plug-in as the mod
// loader does, and runs the typed commands of standard input, one a line (README.md lists them).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Driver;
using Photon.Pun;
using StickHead;
using UnityEngine;

/// <summary>
/// Each input line becomes one call into World or into the plug-in's config. After each line,
/// whatever was sent over the network or asked of the config menu is echoed.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Set by Main once the plug-in is loaded, and used by the set, cfg and final destroy steps.
    /// </summary>
    private static StickHeadPlugin _plugin;
    /// <summary>
    /// These are the indexes of the first entries not yet printed in PhotonNetwork.Sent and in
    /// ConfigMenu.Calls.
    /// </summary>
    private static int _sent, _menu;

    private static int Main(string[] args)
    {
        // If --config is the last argument, with no folder after it, the ./config default is used.
        int at = Array.IndexOf(args, "--config");
        string dir = at >= 0 && at + 1 < args.Length ? args[at + 1] : Path.Combine(Directory.GetCurrentDirectory(), "config");
        // Reset comes first so that nothing from an earlier run is kept. The plug-in is loaded
        // after the game starts, so its config path is set just before its constructor builds the
        // config file from Paths.ConfigPath.
        World.Reset();
        World.StartGame(Mode.Single);
        _plugin = World.LoadPlugin<StickHeadPlugin>(dir);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // A failing command only prints its message, and the loop goes on. PrintCalls still
            // runs, so anything sent before the failure is shown.
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("error: " + line + ": " + e.Message); }
            PrintCalls();
        }
        World.Destroy(_plugin.gameObject);
        return 0;
    }

    /// <summary>What went over the network, and what the config menu was asked, since the last call.</summary>
    private static void PrintCalls()
    {
        if (PhotonNetwork.Sent.Count < _sent) _sent = 0;
        for (; _sent < PhotonNetwork.Sent.Count; _sent++) Console.WriteLine("sent: " + PhotonNetwork.Sent[_sent]);
        for (; _menu < REPOConfig.ConfigMenu.Calls.Count; _menu++) Console.WriteLine("config menu: " + REPOConfig.ConfigMenu.Calls[_menu]);
    }

    private static void Run(string line)
    {
        // The line is non-empty after trimming, so w[0] always exists. A missing argument further
        // on throws IndexOutOfRange, which Main reports.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (w[0])
        {
            case "game":
                World.StartGame(Enum.Parse<Mode>(w[1], true));
                Console.WriteLine("game " + w[1] + ": me is actor " + PhotonNetwork.LocalPlayer.ActorNumber + ", the master actor " + PhotonNetwork.MasterClient.ActorNumber);
                break;
            case "mate":
                // The form is mate NAME X Y Z [ACTOR]. A missing actor gives 0, and AddMate then
                // picks the next free actor number.
                PlayerAvatar mate = World.AddMate(w[1], Vec(w, 2), w.Length > 5 ? int.Parse(w[5]) : 0);
                Console.WriteLine("mate " + w[1] + " is actor " + mate.photonView.OwnerActorNr);
                break;
            // wall takes the centre from w[1..3] and the size from w[4..6].
            case "wall": World.AddWall(Vec(w, 1), Vec(w, 4)); break;
            case "move": World.Player(w[1]).transform.position = Vec(w, 2); break;
            case "hp": World.SetHealth(World.Player(w[1]), int.Parse(w[2])); break;
            case "crouch": World.Player(w[1]).isCrouching = OnOff(w[2]); break;
            case "aim": World.Aim(Vec(w, 1)); break;
            case "key":
                // The key is only queued here; the single Step that follows is the frame in which
                // it reads as down.
                World.Press(Enum.Parse<KeyCode>(w[1], true));
                World.Step();
                break;
            case "wait": World.Wait(Num(w[1])); break;
            case "tumble": World.Player(w[1]).tumble.TumbleRequest(OnOff(w[2]), false); break;
            case "push":
                PlayerTumble t = World.Player(w[1]).tumble;
                // Both values are zeroed first, because the stub methods store the vector they are
                // given. If a call never reaches them, the value stays zero and Taken prints
                // "blocked".
                t.lastForce = t.lastTorque = Vector3.zero;
                t.TumbleForce(new Vector3(0f, 2f, 6f));
                t.TumbleTorque(new Vector3(4f, 0f, 0f));
                Console.WriteLine("push " + w[1] + ": force " + Taken(t.lastForce) + ", torque " + Taken(t.lastTorque));
                break;
            case "hosttumble": World.HostTumble(OnOff(w[1]), int.Parse(w[2])); break;
            case "event":
                // event SENDER CODE VALUES… delivers an array built from w[3] on. For example,
                // "event 2 170 7 b3 hi" comes from actor 2 with code 170 and content [7, byte 3,
                // "hi"].
                object[] values = w.Skip(3).Select(Value).ToArray();
                PhotonNetwork.Receive(int.Parse(w[1]), byte.Parse(w[2]), values);
                break;
            case "set":
                // Substring(3) drops "set". For "set [General] Lang = en", close is 8 and eq is
                // 15, which gives section "General", key "Lang" and value "en". An '=' before the
                // ']' is rejected, and a key that is not bound throws KeyNotFoundException from
                // the indexer.
                string rest = line.Substring(3).Trim();
                int close = rest.IndexOf(']'), eq = rest.IndexOf('=');
                if (!rest.StartsWith("[") || close < 0 || eq < close) throw new FormatException("use: set [SECTION] KEY = VALUE");
                _plugin.Config[rest.Substring(1, close - 1), rest.Substring(close + 1, eq - close - 1).Trim()].SetSerializedValue(rest.Substring(eq + 1).Trim());
                break;
            case "configmenu": World.SetConfigMenuOpen(w[1] == "open"); break;
            case "scene": World.NewScene(); break;
            case "hud":
                var lines = World.Hud();
                if (lines.Count == 0) Console.WriteLine("hud: (nothing)");
                foreach (string l in lines) Console.WriteLine("hud: " + l);
                break;
            case "where":
                PlayerAvatar p = World.Player(w[1]);
                // Only the local player has a PlayerController with a rigidbody, so kinematic is
                // reported only for "me".
                string body = p == World.Me ? ", kinematic " + YesNo(PlayerController.instance.rb.isKinematic) : "";
                Console.WriteLine(w[1] + " stands at " + p.transform.position + ", tumbling " + YesNo(p.tumble.isTumbling) + body);
                break;
            // This prints the file as last saved, not the values held in memory.
            case "cfg": Console.Write(File.ReadAllText(_plugin.Config.ConfigFilePath)); break;
            default: throw new FormatException("unknown command " + w[0]);
        }
    }

    /// <summary>
    /// Invariant culture means "1.5" parses the same way under any locale.
    /// </summary>
    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 Vec(string[] w, int i) => new Vector3(Num(w[i]), Num(w[i + 1]), Num(w[i + 2]));
    private static string YesNo(bool b) => b ? "yes" : "no";
    private static string Taken(Vector3 v) => v.sqrMagnitude > 0f ? "taken" : "blocked";

    private static bool OnOff(string s) => s == "on" ? true : s == "off" ? false : throw new FormatException("on or off, not " + s);

    /// <summary>An int, bN for a byte N, or else a string.</summary>
    private static object Value(string s)
    {
        // An int is tried first, so "5" stays an int. "b5" becomes a byte, while "b" alone or
        // "b300" stays a string.
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
        if (s.Length > 1 && s[0] == 'b' && byte.TryParse(s.Substring(1), out byte b)) return b;
        return s;
    }
}
