// Stand-ins for the host game's classes (the game can't be had here): only the members the
// plugin reads, writes, reflects on or patches, with their plain behaviour, so Harmony patches
// apply to real methods at run time.
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool isCrouching;
        public bool disableLookInput;
        public bool disableMoveInput;

        public void ConnectClientToPlayerObject() { }

        /// <summary>The crouch key's input callback: toggles crouching.</summary>
        private void Crouch_performed(object context) { isCrouching = !isCrouching; }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }
    private void Start() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    private void Awake() { Instance = this; }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public void OpenQuickMenu() { isMenuOpen = true; }
}

public class Item : ScriptableObject
{
    public float weight = 1f;
}

public class Battery
{
    public float charge = 1f;
    public bool empty;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public bool isPocketed;

    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void PocketItem() { isPocketed = true; }
}

public class BoomboxItem : GrabbableObject
{
    public AudioSource boomboxAudio;
    public bool isPlayingMusic;

    public override void Start() { base.Start(); }

    /// <summary>Drains the battery while music plays and stops the music once it is empty.</summary>
    public override void Update()
    {
        base.Update();
        if (!isPlayingMusic || insertedBattery == null) return;
        insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / 350f);
        if (insertedBattery.charge <= 0f) { insertedBattery.empty = true; StartMusic(false); }
    }

    public void StartMusic(bool startMusic, bool pitchDown = false)
    {
        isPlayingMusic = startMusic;
        if (boomboxAudio == null) return;
        if (startMusic) boomboxAudio.Play(); else boomboxAudio.Stop();
    }

    /// <summary>Pocketing a boombox stops its music.</summary>
    public override void PocketItem()
    {
        if (isPlayingMusic) StartMusic(false);
        base.PocketItem();
    }
}

public class TVScript : NetworkBehaviour
{
    public bool tvOn;
    public AudioSource tvSFX;
    public VideoPlayer video;

    public void TurnTVOnOff(bool on)
    {
        tvOn = on;
        SetTVScreenMaterial(on);
        if (on) video?.Play(); else video?.Pause();
    }

    private void SetTVScreenMaterial(bool on) { }
}

public class VehicleController : NetworkBehaviour
{
    public AudioSource radioAudio;
    public AudioSource radioInterference;
    public bool radioOn;
}

/// <summary>The game's settings holder; the plugin reaches its player input by reflection.</summary>
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public UnityEngine.InputSystem.PlayerInput playerInput = new UnityEngine.InputSystem.PlayerInput();
    private void Awake() { Instance = this; }
}

namespace UnityEngine.InputSystem
{
    /// <summary>Stand-in for the input system's PlayerInput: gameplay input can be switched off and on.</summary>
    public class PlayerInput
    {
        public bool inputIsActive { get; private set; } = true;
        public void DeactivateInput() { inputIsActive = false; }
        public void ActivateInput() { inputIsActive = true; }
    }
}
