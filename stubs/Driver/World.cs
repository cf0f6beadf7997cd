// The host's part, for example/ and tests/: it plays the game and the mod loader around the
// plug-in. It starts games, adds players and walls, aims the camera, presses keys, steps frames
// (Update, LateUpdate, OnGUI of every live behaviour, then the frame's destroys) and loads a
// plug-in as the mod loader does. The clock only runs forward, as in one run of the game.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Driver
{
    public enum Mode { Single, Host, Client }

    public static class World
    {
        public const float Frame = 1f / 60f;
        public const float EyeHeight = 1.6f;

        private static readonly HashSet<GameObject> _kept = new HashSet<GameObject>();
        private static readonly Dictionary<string, PlayerAvatar> _players = new Dictionary<string, PlayerAvatar>();
        private static readonly HashSet<KeyCode> _next = new HashSet<KeyCode>();

        public static PlayerAvatar Me { get; private set; }
        public static Camera Camera { get; private set; }

        /// <summary>Destroys every object, the plug-ins too, and leaves the room.</summary>
        public static void Reset()
        {
            _kept.Clear();
            Clear();
            UnityEngine.Object.Pending.Clear();
            PhotonNetwork.Reset();
            REPOConfig.ConfigMenu.hasPopupMenuOpened = false;
            REPOConfig.ConfigMenu.Calls.Clear();
        }

        private static void Clear()
        {
            foreach (GameObject g in GameObject.All.ToArray()) if (!_kept.Contains(g)) g.DestroyNow();
            _players.Clear();
            _next.Clear();
            Input.Down.Clear();
            GUI.Labels.Clear();
        }

        /// <summary>
        /// A new level: the old one's objects go, and the local player "me" stands at the origin
        /// with the main camera at its eye, menus closed, input on, in the director's Main state.
        /// </summary>
        public static PlayerAvatar StartGame(Mode mode)
        {
            Clear();
            SceneManager.Handle++;
            PhotonNetwork.Reset();
            PhotonNetwork.OfflineMode = mode == Mode.Single;
            PhotonNetwork.InRoom = mode != Mode.Single;
            PhotonNetwork.LocalPlayer = new Player(mode == Mode.Client ? 2 : 1);
            PhotonNetwork.MasterClient = mode == Mode.Client ? new Player(1) : PhotonNetwork.LocalPlayer;

            GameObject game = new GameObject("Game");
            GameDirector.instance = game.AddComponent<GameDirector>();
            GameDirector.instance.currentState = GameDirector.gameState.Main;
            MenuManager.instance = game.AddComponent<MenuManager>();
            MenuManager.instance.currentMenuState = 1;

            Me = AddPlayer("me", Vector3.zero, PhotonNetwork.LocalPlayer.ActorNumber);
            Me.isLocal = true;
            PlayerAvatar.instance = Me;
            GameObject me = Me.gameObject;
            PlayerController.instance = me.AddComponent<PlayerController>();
            PlayerController.instance.rb = me.AddComponent<Rigidbody>();
            PlayerController.instance.playerAvatarScript = Me;
            PlayerCollisionGrounded.instance = me.AddComponent<PlayerCollisionGrounded>();
            PlayerCollisionGrounded.instance.CollisionController = me.AddComponent<PlayerCollisionController>();

            Camera = new GameObject("Main Camera").AddComponent<Camera>();
            Aim(Vector3.forward * 10f + Vector3.up * EyeHeight);
            return Me;
        }

        /// <summary>A teammate; actor 0 takes the next actor number that nobody has.</summary>
        public static PlayerAvatar AddMate(string name, Vector3 at, int actor = 0)
        {
            if (_players.ContainsKey(name)) throw new ArgumentException("there is already a player " + name);
            if (actor <= 0)
                actor = _players.Values.Select(p => p.photonView.OwnerActorNr).Append(PhotonNetwork.MasterClient?.ActorNumber ?? 0).Max() + 1;
            return AddPlayer(name, at, actor);
        }

        private static PlayerAvatar AddPlayer(string name, Vector3 at, int actor)
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.9f, 0f);
            box.size = new Vector3(0.5f, 1.8f, 0.5f);
            PlayerAvatar p = go.AddComponent<PlayerAvatar>();
            p.playerName = name;
            p.playerTransform = go.transform;
            p.photonView = go.AddComponent<PhotonView>();
            p.photonView.OwnerActorNr = actor;
            p.playerHealth = go.AddComponent<PlayerHealth>();
            p.playerHealth.health = p.playerHealth.maxHealth = 100;
            p.tumble = go.AddComponent<PlayerTumble>();
            p.tumble.photonView = p.photonView;
            _players[name] = p;
            return p;
        }

        public static PlayerAvatar Player(string name) =>
            _players.TryGetValue(name, out PlayerAvatar p) ? p : throw new ArgumentException("no player " + name);

        /// <summary>A player with no health left is dead.</summary>
        public static void SetHealth(PlayerAvatar p, int health)
        {
            p.playerHealth.health = health;
            p.deadSet = health <= 0;
        }

        public static void AddWall(Vector3 center, Vector3 size)
        {
            GameObject go = new GameObject("wall");
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>Turns the camera, from the local player's eye, towards a point.</summary>
        public static void Aim(Vector3 point)
        {
            Camera.transform.position = Eye();
            Camera.transform.rotation = Quaternion.LookRotation(point - Eye());
        }

        private static Vector3 Eye() => Me.transform.position + Vector3.up * EyeHeight;

        /// <summary>The key goes down in the next frame.</summary>
        public static void Press(KeyCode key) => _next.Add(key);

        public static void Step(float dt = Frame)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            Input.Down.Clear();
            Input.Down.UnionWith(_next);
            _next.Clear();
            if (Camera) Camera.transform.position = Eye();
            Send("Update");
            Send("LateUpdate");
            GUI.Labels.Clear();
            Send("OnGUI");
            UnityEngine.Object.DestroyPending();
        }

        public static void Wait(float seconds)
        {
            for (int i = (int)Math.Round(seconds / Frame); i > 0; i--) Step();
        }

        private static void Send(string message)
        {
            MonoBehaviour[] all = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (MonoBehaviour b in all) if (b && b.isActiveAndEnabled) b.Send(message);
        }

        /// <summary>Scene handle changes; the objects stay.</summary>
        public static void NewScene() => SceneManager.Handle++;

        /// <summary>
        /// As the mod loader does: the config folder is set, and the plug-in is added to an object
        /// of its own that outlives games and scenes.
        /// </summary>
        public static T LoadPlugin<T>(string configDir) where T : BaseUnityPlugin
        {
            Paths.ConfigPath = configDir;
            GameObject go = new GameObject("BepInEx_Manager");
            _kept.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>Destroys the object now, as at the end of a frame.</summary>
        public static void Destroy(UnityEngine.Object o)
        {
            UnityEngine.Object.Destroy(o);
            UnityEngine.Object.DestroyPending();
        }

        /// <summary>The master's RPC that sets the local player's tumble.</summary>
        public static void HostTumble(bool on, int revision) =>
            Me.tumble.TumbleSetRPC(on, false, revision, new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, Me.photonView));

        /// <summary>Each text that the last frame's OnGUI drew, once, in drawing order.</summary>
        public static List<string> Hud() => GUI.Labels.Select(l => l.text).Distinct().ToList();

        public static void SetConfigMenuOpen(bool open) => REPOConfig.ConfigMenu.hasPopupMenuOpened = open;
    }
}
