// Does what BepInEx and the host game do for the plugin, no more: creates the BootstrapPlugin
// component, runs the game's lifecycle methods that the runtime patch targets, lays out a round
// (local player, TV, boombox, cruiser radio near each other) and starts Netcode.
using System.Reflection;
using GameNetcodeStuff;
using LethalTubeTV;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace Example
{
    public sealed class GameWorld
    {
        public BootstrapPlugin Bootstrap;
        public GameNetworkManager GameNetwork;
        public NetworkManager Network;
        public StartOfRound Round;
        public PlayerControllerB Player;
        public TVScript Tv;
        public BoomboxItem Boombox;
        public VehicleController Cruiser;
        public QuickMenuManager QuickMenu;
        public IngamePlayerSettings Settings;

        /// <summary>Loads the plugin and lays out a round; the network starts as host (on the transport, if given) or as client.</summary>
        public static GameWorld Start(Transport transport = null, bool asClient = false)
        {
            var world = new GameWorld();
            // BepInEx: one manager object holding each plugin component; Awake applies the patches.
            world.Bootstrap = new GameObject("BepInEx_Manager").AddComponent<BootstrapPlugin>();

            world.Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            world.GameNetwork = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            world.QuickMenu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            world.Settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
            // The game's first frame runs GameNetworkManager.Start.
            EngineLoop.Tick();

            if (asClient) world.Network.StartClient(transport);
            else world.Network.StartHost(transport);

            world.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();

            world.Player = new GameObject("Player").AddComponent<PlayerControllerB>();
            world.GameNetwork.localPlayerController = world.Player;
            world.Player.ConnectClientToPlayerObject();

            var tvObject = new GameObject("TelevisionContainer");
            tvObject.transform.position = new Vector3(2f, 0f, 0f);
            world.Tv = tvObject.AddComponent<TVScript>();
            world.Tv.video = tvObject.AddComponent<VideoPlayer>();
            world.Tv.video.targetTexture = new RenderTexture(640, 360, 0, RenderTextureFormat.ARGB32);
            world.Tv.video.audioOutputMode = VideoAudioOutputMode.AudioSource;
            world.Tv.tvSFX = tvObject.AddComponent<AudioSource>();
            world.Tv.tvSFX.name = "TVAudio";

            var boomboxObject = new GameObject("Boombox");
            boomboxObject.transform.position = new Vector3(1f, 0f, 2f);
            world.Boombox = boomboxObject.AddComponent<BoomboxItem>();
            world.Boombox.boomboxAudio = boomboxObject.AddComponent<AudioSource>();
            world.Boombox.insertedBattery = new Battery();
            world.Boombox.itemProperties = ScriptableObject.CreateInstance<Item>();
            world.Boombox.itemProperties.weight = 1.19f;

            var cruiserObject = new GameObject("CompanyCruiser");
            cruiserObject.transform.position = new Vector3(-3f, 0f, 1f);
            world.Cruiser = cruiserObject.AddComponent<VehicleController>();
            world.Cruiser.radioAudio = cruiserObject.AddComponent<AudioSource>();
            world.Cruiser.radioInterference = cruiserObject.AddComponent<AudioSource>();
            EngineLoop.Tick();
            return world;
        }

        /// <summary>The game's crouch key, through its input callback.</summary>
        public void Crouch()
        {
            typeof(PlayerControllerB).GetMethod("Crouch_performed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Player, new object[] { null });
        }
    }
}
