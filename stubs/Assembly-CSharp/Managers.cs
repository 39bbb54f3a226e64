// Stand-in for the game's managers and helper functions, as the plug-in reads them.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Holds the game-wide singletons, each of which sets its static instance in Awake, so that field
/// reads null until the object has woken. SemiFunc's static helpers read those singletons and
/// Photon's room state. InputManager maps each key through a fixed table of Unity key codes, and
/// MenuManager flips its state between 0 and 1 whenever the Menu key goes down. Sound only counts
/// and logs its plays.
/// </summary>
public class GameManager : MonoBehaviour {
    public static GameManager instance;
    void Awake() { instance = this; }
}

public class RunManager : MonoBehaviour {
    public static RunManager instance;
    /// <summary>The run is in a level (not the lobby, shop or menus).</summary>
    public bool inLevel = true;
    public bool inMenu;
    void Awake() { instance = this; }
}

public class LevelGenerator : MonoBehaviour {
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() { Instance = this; }
}

public class AssetManager : MonoBehaviour {
    public static AssetManager instance;
    /// <summary>The off-map parking spot for disabled physics objects.</summary>
    public Vector3 physDisabledPosition = new Vector3(0f, -1000f, 0f);
    void Awake() { instance = this; }
}

public class GameDirector : MonoBehaviour {
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Death }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public bool DisableInput;
    void Awake() { instance = this; }
}

public class ChatManager : MonoBehaviour {
    public static ChatManager instance;
    bool chatActive;
    void Awake() { instance = this; }
}

/// <summary>Escape opens and closes the game's menu; state 0 is an open menu.</summary>
public class MenuManager : MonoBehaviour {
    public static MenuManager instance;
    int currentMenuState = 1;
    void Awake() { instance = this; }
    void Update() { if (InputManager.instance && InputManager.instance.KeyDown(InputKey.Menu)) currentMenuState = currentMenuState == 0 ? 1 : 0; }
}

public enum InputKey { Jump, Crouch, Tumble, Interact, Grab, Menu, Expression1, Expression2, Expression3, Expression4, Expression5, Expression6 }

public class InputManager : MonoBehaviour {
    public static InputManager instance;
    /// <summary>The game's setting that makes expression keys toggle instead of hold.</summary>
    public bool expressionToggle;
    static readonly Dictionary<InputKey, KeyCode> keys = new Dictionary<InputKey, KeyCode> {
        { InputKey.Jump, KeyCode.Space }, { InputKey.Crouch, KeyCode.LeftControl }, { InputKey.Tumble, KeyCode.Q }, { InputKey.Interact, KeyCode.E },
        { InputKey.Grab, KeyCode.Mouse0 }, { InputKey.Menu, KeyCode.Escape }, { InputKey.Expression1, KeyCode.Alpha1 }, { InputKey.Expression2, KeyCode.Alpha2 },
        { InputKey.Expression3, KeyCode.Alpha3 }, { InputKey.Expression4, KeyCode.Alpha4 }, { InputKey.Expression5, KeyCode.Alpha5 }, { InputKey.Expression6, KeyCode.Alpha6 },
    };
    void Awake() { instance = this; }
    public bool KeyDown(InputKey key) => Input.GetKeyDown(keys[key]);
    public bool KeyHold(InputKey key) => Input.GetKey(keys[key]);
    public bool InputToggleGet(InputKey key) => expressionToggle;
}

public class StatsManager : MonoBehaviour {
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public List<Item> items = new List<Item>();
    void Awake() { instance = this; }
}

public static class SemiFunc {
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool MenuLevel() => RunManager.instance && RunManager.instance.inMenu;
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.inLevel;
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static List<PlayerAvatar> PlayerGetAll() => PlayerGetList();
    public static string PlayerGetSteamID(PlayerAvatar player) => player ? player.steamID : null;
    public static float InputMovementX() => (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
    public static float InputMovementY() => (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject");
}

/// <summary>A sound the game plays at a place; each play is printed.</summary>
[System.Serializable]
public class Sound {
    public string name = "sound";
    public int plays;
    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) {
        plays++;
        Debug.Log("Sound " + name + " plays at " + position);
    }
}
