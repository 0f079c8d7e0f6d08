// Stands in for the game: its map (Minimap), HUD (MessageHud, Hud, Chat), UI panels (InventoryGui,
// Menu, Console, TextInput, StoreGui), music (MusicMan) and text (Localization). Global namespace.
// Not the game: plain state the host can set (every panel closed by default); messages are
// printed and kept so they can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// The map: its pins, the explored spots and its mode. The large map shows the world around
/// m_mapCenter (set to the local player's position when it opens) at m_largeZoom metres per
/// screen pixel, the screen's centre being the map's.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { Small, Large }
    public enum PinType { Icon1, Icon2, Icon3, Icon4, Boss }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public List<PinData> m_pins = new List<PinData>();
    /// <summary>The explored circles: centre and radius.</summary>
    public List<KeyValuePair<Vector3, float>> m_explored = new List<KeyValuePair<Vector3, float>>();
    public Vector3 m_mapCenter;
    public float m_largeZoom = 5f;
    /// <summary>Whether the map's drawing is saved for this world; else it is drawn at start.</summary>
    public bool m_textureSaved;
    public int m_mapDraws;

    // The map's drag and click state, which the mod clears (by reflection) after a map click.
#pragma warning disable CS0169, CS0414
    private bool m_dragView;
    private float m_leftDownTime;
#pragma warning restore CS0169, CS0414

    private void Awake() { instance = this; }

    private void Start()
    {
        if (TryLoadMinimapTextureData()) return;
        m_mapDraws++;
        m_textureSaved = true;
    }

    // The map key opens and closes the large map.
    private void Update()
    {
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        if (mode == MapMode.Large && Player.m_localPlayer != null) m_mapCenter = Player.m_localPlayer.transform.position;
        m_mode = mode;
        m_dragView = false;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    /// <summary>A pin of the same kind, name and saving within 1 m.</summary>
    private bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save)
        => m_pins.Any(p => p.m_type == type && p.m_name == name && p.m_save == save && Utils.DistanceXZ(p.m_pos, pos) < 1f);

    private bool Explore(Vector3 p, float radius)
    {
        m_explored.Add(new KeyValuePair<Vector3, float>(p, radius));
        return true;
    }

    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        float x = (mousePos.x - Screen.width / 2f) * m_largeZoom, z = (mousePos.y - Screen.height / 2f) * m_largeZoom;
        return new Vector3(m_mapCenter.x + x, 0f, m_mapCenter.z + z);
    }

    private bool TryLoadMinimapTextureData() => m_textureSaved;
}

/// <summary>The messages shown on screen: printed, and the latest kept in m_messages.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public const int MaxKept = 50;

    public static MessageHud instance;

    public List<string> m_messages = new List<string>();

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        Keep(amount > 0 ? text + " x" + amount : text);
    }

    /// <summary>The banner for a newly found place.</summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger) { Keep(text); }

    private void Keep(string text)
    {
        System.Console.WriteLine(text);
        m_messages.Add(text);
        if (m_messages.Count > MaxKept) m_messages.RemoveAt(0);
    }
}

/// <summary>The chat: whether its input has focus, and the lines said over characters' heads.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_hasFocus;
    public List<string> m_npcTexts = new List<string>();

    private void Awake() { instance = this; }

    public bool HasFocus() => m_hasFocus;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        string line = string.IsNullOrEmpty(topic) ? text : topic + ": " + text;
        System.Console.WriteLine(line);
        m_npcTexts.Add(line);
    }
}

/// <summary>The HUD: the building menu, the radial menu and whether the player hid the HUD.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    public bool m_pieceSelectionVisible;
    public bool m_radialOpen;
    public bool m_userHidden;

    private void Awake() { instance = this; }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance != null && instance.m_radialOpen;
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class InventoryGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

/// <summary>The game's console panel (the .NET one is System.Console).</summary>
public class Console : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class StoreGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

/// <summary>
/// The music: the tracks by name, and what plays: a triggered track, else the location's.
/// </summary>
public class MusicMan : MonoBehaviour
{
    public class Track
    {
        public string m_name = "";
        public bool m_enabled = true;
        public AudioClip[] m_clips = new AudioClip[0];
    }

    public static MusicMan instance;

    public List<Track> m_music = new List<Track>();
    public string m_triggeredMusic;
    public string m_locationMusic;

    private void Awake() { instance = this; }

    public void TriggerMusic(string name) { m_triggeredMusic = name; }
    public void LocationMusic(string name) { m_locationMusic = name; }
    public void Reset() { m_triggeredMusic = null; m_locationMusic = null; }

    public string GetCurrentMusic() => !string.IsNullOrEmpty(m_triggeredMusic) ? m_triggeredMusic : m_locationMusic;
    public bool IsPlaying() => !string.IsNullOrEmpty(GetCurrentMusic());
}

/// <summary>Text in the player's language: "$token"s found in m_translations are replaced.</summary>
public class Localization
{
    public static Localization instance = new Localization();

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
    }
}
