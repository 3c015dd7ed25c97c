// Stand-in for the game's own types: the network scene and item database, pieces and their wear,
// the player, the camera, the HUD, the title screen and the world start. Written from what the
// plugin calls (src/); not the game's code. Saving and the network are not rebuilt: those calls do nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same name in every run.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) hash = (hash ^ c) * 16777619;
        return unchecked((int)hash);
    }
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

// The networked prefabs, looked up by name hash.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = [];
    private Dictionary<int, GameObject> m_namedPrefabs = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name.GetStableHashCode());

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

// The items, and the piece menu read from the hammer's table.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = [];
    private List<Piece> m_buildPieces = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);

    // The menu fills its cache only when it is empty, so a change to the table shows once the cache is cleared.
    public List<Piece> GetBuildPieces()
    {
        if (m_buildPieces.Count == 0)
            foreach (var go in GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces)
                if (go != null && go.GetComponent<Piece>() is { } piece) m_buildPieces.Add(piece);
        return m_buildPieces;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
    }

    public class SharedData
    {
        public string m_name;
        public PieceTable m_buildPieces;
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = [];
}

public class Piece : MonoBehaviour
{
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = [];
    public EffectList m_placeEffect = new();

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

// Effects are not rebuilt: nothing is spawned.
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID sourceID) => [];
}

public struct ZDOID;

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

// A networked object's data; here only kept in memory.
public class ZDO
{
    private readonly Dictionary<int, float> _floats = [];
    public void Set(int hash, float value) => _floats[hash] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => _floats.GetValueOrDefault(hash, defaultValue);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO();
    private void OnDestroy() => m_zdo = null;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

// A piece's health look and its structural support.
public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet;
    public GameObject[] m_fragmentRoots;
    public Vector3 m_comOffset;
    public float m_health = 400f;
    public bool m_noSupportWear = true;

    // One support pass a frame: each piece's support is worked out once and shared by the pieces above it.
    private static readonly Dictionary<WearNTear, float> Supports = [];
    private static float _passTime = -1f;

    /// <summary>
    /// Every piece gets fixed wood values here, whatever it is made of, while the game's own method
    /// picks them by the piece's material type.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        // Wood.
        maxSupport = 80f;
        minSupport = 8f;
        horizontalLoss = 0.3f;
        verticalLoss = 0.3f;
    }

    private void Update()
    {
        if (Time.time != _passTime) { _passTime = Time.time; Supports.Clear(); }
        GetMaterialProperties(out _, out float minSupport, out _, out _);
        if (m_noSupportWear && Support() < minSupport) Destroy(gameObject);
    }

    // Full on the ground; else the best piece it rests on, less this piece's vertical loss; nothing in the air.
    private float Support()
    {
        if (Supports.TryGetValue(this, out float known)) return known;
        Supports[this] = 0f;  // pieces that only hold each other up hold nothing
        GetMaterialProperties(out float max, out _, out _, out float verticalLoss);
        var own = GetComponentsInChildren<Collider>();
        if (own.Length == 0) return 0f;
        var box = own[0].bounds;
        foreach (var c in own) box.Encapsulate(c.bounds);
        var mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        float best = 0f;
        // Down from its middle to just under its bottom, at the centre and near the four corners.
        foreach (var (x, z) in new[] { (0f, 0f), (-.4f, -.4f), (.4f, -.4f), (-.4f, .4f), (.4f, .4f) })
        {
            var from = box.center + new Vector3(box.size.x * x, 0f, box.size.z * z);
            foreach (var hit in Physics.RaycastAll(from, Vector3.down, box.extents.y + 0.1f, mask, QueryTriggerInteraction.Ignore))
            {
                var under = hit.collider.GetComponentInParent<WearNTear>();
                if (under == this) continue;
                best = Mathf.Max(best, under == null ? max : Mathf.Min(max, under.Support() * (1f - verticalLoss)));
            }
        }
        return Supports[this] = best;
    }

    private void UpdateVisual(bool triggerEffects)
    {
        var view = GetComponent<ZNetView>();
        var zdo = view != null ? view.GetZDO() : null;
        float health = zdo != null ? zdo.GetFloat(ZDOVars.s_health, m_health) : m_health;
        float ratio = health / m_health;
        var state = ratio > 0.75f ? m_new : ratio > 0.25f ? m_worn : m_broken;
        foreach (var look in new[] { m_new, m_worn, m_broken })
            if (look != null) look.SetActive(look == state);
    }
}

public class Character : MonoBehaviour
{
    public float m_maxAirAltitude;
    private Vector3 m_lookDir;

    /// <summary>
    /// All three always give false here, while the game's character reports whether it is attached,
    /// in a cutscene or teleporting.
    /// </summary>
    public bool IsAttached() => false;
    public bool InCutscene() => false;
    public bool IsTeleporting() => false;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else Console.Out.WriteLine($"MESSAGE: {msg}");
    }

    public Vector3 GetLookDir() => m_lookDir == Vector3.zero ? transform.forward : m_lookDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir.normalized;
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new();
    public readonly List<ItemDrop.ItemData> m_equipped = [];

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Equipping here only adds the item to the list: nothing is unequipped from the same slot and
    /// the effects flag is ignored, unlike the game's humanoid.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (!m_equipped.Contains(item)) m_equipped.Add(item);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_godMode, m_ghostMode;

    private void Awake() => m_localPlayer = this;
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = [];

    // A new item of the named prefab, or null when the database has no such item.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp, bool fromOtherWorld)
    {
        // Stack, quality, variant and the crafter are ignored here, and the inventory has no size
        // limit, while the game's inventory uses them and can refuse an item.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() : null;
        if (prefab == null) return null;
        var item = new ItemDrop.ItemData { m_shared = prefab.m_itemData.m_shared };
        m_inventory.Add(item);
        return item;
    }
}

public class Localization
{
    private static Localization _instance;
    public static Localization instance => _instance ??= new Localization();

    /// <summary>
    /// Only the use key's token is swapped here; every other $ token passes through unchanged,
    /// while the game's localizer translates them.
    /// </summary>
    public string Localize(string text) => text.Replace("$KEY_Use", "E");
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    // Behind and above the player, looking at the head.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var head = player.transform.position + Vector3.up * 1.7f;
        var at = player.transform.position - player.transform.forward * 4f + Vector3.up * 2f;
        transform.SetPositionAndRotation(at, Quaternion.LookRotation(head - at));
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft, Center }

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => Console.Out.WriteLine($"MESSAGE: {text}");
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime;
    public string m_forceEnv = "";
    public Light m_dirLight;

    private void Awake() => instance = this;
    public void SetForceEnvironment(string env) => m_forceEnv = env;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    private void Awake() => instance = this;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;

    // The terrain's height under the point, or 0 where there is none.
    public float GetGroundHeight(Vector3 p) =>
        Physics.Raycast(new Vector3(p.x, 1000f, p.z), Vector3.down, out var hit, 2000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)
            ? hit.point.y : 0f;
}

public class CameraEffects : MonoBehaviour
{
    private static CameraEffects m_instance;
    public bool m_motionBlur = true, m_dof = true;

    private void Awake() => m_instance = this;
    private void SetMotionBlur(bool enabled) => m_motionBlur = enabled;
    private void SetDof(bool enabled) => m_dof = enabled;
}

// The title screen. The host presses "start" through OnStartGame.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private bool m_startingWorld;

    private void Awake() => instance = this;

    /// <summary>
    /// Start is empty here, while the game's title screen does its setup there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    public void OnStartGame()
    {
        m_startingWorld = true;
        TransitionToMainScene();
    }

    private void TransitionToMainScene()
    {
        if (m_startingWorld) SceneManager.LoadScene("main");
    }
}

public static class FileHelpers
{
    public enum FileSource { Legacy, Local, Cloud }
}

public enum SaveDataType { World, Character }

public class PlayerProfile(string filename, FileHelpers.FileSource fileSource)
{
    public string m_filename = filename, m_playerName = filename;
    public FileHelpers.FileSource m_fileSource = fileSource;
    public bool m_firstSpawn = true;

    public bool Load() => false;
    public void SetName(string name) => m_playerName = name;
    public void Save() { }
}

public static class Game
{
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) { }
}

public class World(string name, string seed)
{
    public string m_name = name, m_seedName = seed;
    public FileHelpers.FileSource m_fileSource;
    public bool m_needsDB = true;

    public static void RemoveWorld(string name, FileHelpers.FileSource fileSource) { }
    public void SaveWorldFWLData(DateTime backupTimestamp) { }
}

public static class SaveSystem
{
    public static void InvalidateCache(SaveDataType dataType) { }
    public static void SetSaveNumber(int number) { }
}

public static class ZNet
{
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { }
    public static void ResetServerHost() { }
}
