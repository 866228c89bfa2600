// Stand-in for the game's own types (not the game): the members the mod uses, with plain state.
// The methods the mod patches have real bodies doing the plain part of the game's work.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId, playerClientId;
        public bool isPlayerControlled, isPlayerDead, isInHangarShipRoom, isInsideFactory;
        public bool inTerminalMenu, isTypingChat, inSpecialMenu, holdingWalkieTalkie, speakingToWalkieTalkie;
        public Camera gameplayCamera;
        public VoicePlayerState voicePlayerState;
        public AudioSource currentVoiceChatAudioSource;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public PlayerControllerB playerHeldBy;
    public bool isHeld, isInShipRoom;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EquipItem() { isHeld = true; }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem()
    {
        base.EquipItem();
        // In the game, taking the docked apparatus also powers down the facility. This stub only
        // clears the docked flag, so nothing else follows from equipping it.
        isLungDocked = false;
    }
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new();
    public bool isBeingUsed, clientIsHoldingAndSpeakingIntoThis;
    private List<AudioSource> audioSourcesToReplay = new();
    [SerializeField]
    private float recordingRange = 6f;
    [SerializeField]
    private float maxVolume = 0.6f;

    private void Awake() => allWalkieTalkies.Add(this);
    private void OnDestroy() => allWalkieTalkies.Remove(this);

    // While its talk button is held, the sounds playing within recording range are replayed.
    private void Update()
    {
        audioSourcesToReplay.Clear();
        if (!isBeingUsed || !clientIsHoldingAndSpeakingIntoThis) return;
        foreach (var source in FindObjectsOfType<AudioSource>())
            if (source.isPlaying && Vector3.Distance(source.transform.position, transform.position) <= recordingRange)
                audioSourcesToReplay.Add(source);
    }
}

public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public AudioSource voiceAudio;
    public bool set2D;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (voiceAudio != null) voiceAudio.spatialBlend = set2D ? 0f : 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { voiceAudio = null; }
}

public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;

    private void Update()
    {
        var lowPass = GetComponent<AudioLowPassFilter>();
        // Without the override, this stub leaves the cutoff alone. The game's OccludeAudio lowers
        // the cutoff itself when the source is blocked from the listener.
        if (overridingLowPass && lowPass != null) lowPass.cutoffFrequency = lowPassOverride;
    }
}

public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public GameObject prefabObject;
    public bool alwaysInStock, IsPlaceable, canBeStored, spawnPrefab;
    public int maxNumber;
    public bool alreadyUnlocked, hasBeenUnlockedByPlayer, inStorage, hasBeenMoved;
    public Vector3 placedPosition, placedRotation;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new();
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText, buyUnlockable;
    public int maxCharactersToType, itemCost;
    public int shipUnlockableID = -1;
}

public class Terminal : MonoBehaviour
{
    public bool terminalInUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { terminalInUse = false; }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public DissonanceComms voiceChatModule;
    public bool inShipPhase = true, suckingFurnitureOutOfShip;
    public UnlockablesList unlockablesList;
    public Collider shipInnerRoomBounds;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new();
    public Transform elevatorTransform;

    private void Awake()
    {
        Instance = this;
        if (unlockablesList == null) unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        if (elevatorTransform == null) elevatorTransform = transform;
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    /// <summary>Marks the unlockable bought and spawns its furniture, as a purchase does.</summary>
    public void BuyShipUnlockable(int unlockableID)
    {
        unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
        SpawnUnlockable(unlockableID);
    }

    /// <summary>Instantiates, spawns and parents to the ship the furniture of an unlockable.</summary>
    public void SpawnUnlockable(int unlockableID)
    {
        var item = unlockablesList.unlockables[unlockableID];
        if (!item.spawnPrefab || item.prefabObject == null || SpawnedShipUnlockables.ContainsKey(unlockableID)) return;
        var spawned = Instantiate(item.prefabObject);
        spawned.GetComponent<NetworkObject>().Spawn();
        spawned.transform.SetParent(elevatorTransform, false);
        SpawnedShipUnlockables[unlockableID] = spawned;
    }

    /// <summary>Spawns the furniture of every unlocked item that is not in storage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadUnlockables()
    {
        for (int i = 0; i < unlockablesList.unlockables.Count; i++)
        {
            var item = unlockablesList.unlockables[i];
            if ((item.hasBeenUnlockedByPlayer || item.alreadyUnlocked) && !item.inStorage) SpawnUnlockable(i);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame() { inShipPhase = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand() { inShipPhase = true; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>Clears purchases, and the furniture flags of ship furniture; the prefab-only
    /// reset leaves items without a prefab alone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetUnlockablesListValues(bool onlyResetPrefabItems = false)
    {
        if (StartOfRound.Instance == null) return;
        foreach (var item in StartOfRound.Instance.unlockablesList.unlockables)
        {
            if (onlyResetPrefabItems && item.prefabObject == null) continue;
            item.hasBeenUnlockedByPlayer = false;
            if (item.unlockableType != 1) continue;
            item.inStorage = item.hasBeenMoved = false;
            item.placedPosition = item.placedRotation = Vector3.zero;
        }
    }
}

public class AutoParentToShip : NetworkBehaviour
{
    public bool overrideOffset, disableObject;
    public Vector3 positionOffset, rotationOffset;
    public int unlockableID;

    private void LateUpdate()
    {
        var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (!overrideOffset || ship == null) return;
        transform.position = ship.position + ship.rotation * positionOffset;
        transform.rotation = ship.rotation * Quaternion.Euler(rotationOffset);
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public MeshFilter mainMesh;
    public Transform mainTransform;
    public Collider placeObjectCollider;
    public float yOffset;
    public bool AllowPlacementOnCounters, AllowPlacementOnWalls, inUse;
    public AudioClip placeObjectSFX;
    public int unlockableID;
}

public class ShipBuildModeManager : MonoBehaviour
{
    public static ShipBuildModeManager Instance;
    public AudioClip beginPlacementSFX;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

[System.Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

[System.Serializable]
public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : NetworkBehaviour
{
    public InteractEvent onInteract, onInteractEarly, onInteractEarlyOtherClients, onStopInteract, onCancelAnimation;
    public InteractEventFloat holdingInteractEvent;
    public Sprite hoverIcon;
    public string hoverTip;
    public bool disableTriggerMesh, interactCooldown, holdInteraction, oneHandedItemAllowed, twoHandedItemAllowed;

    /// <summary>The player whose transform is given presses the trigger.</summary>
    public void Interact(Transform playerTransform) => onInteract?.Invoke(playerTransform.GetComponent<PlayerControllerB>());
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    /// <summary>The tips shown, header and body, for a run to see.</summary>
    public readonly List<(string header, string body)> tips = new();

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
        => tips.Add((headerText, bodyText));
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public Settings settings = new();

    public class Settings
    {
        public bool micEnabled = true;
    }

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    /// <summary>The noises played, for a run to see.</summary>
    public readonly List<(Vector3 position, float range, float loudness, int noiseID)> noises = new();

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>
    /// This stub only records the noise and ignores timesPlayedInSameSpot and
    /// noiseIsInsideClosedShip. The game's version finds enemies within range and makes them detect
    /// the noise.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
        => noises.Add((noisePosition, noiseRange, noiseLoudness, noiseID));
}
