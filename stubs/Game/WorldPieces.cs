// Stand-in for the game's build pieces: Piece, WearNTear, CraftingStation, MapTable, Switch, Vegvisir, EffectArea.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Pieces, crafting stations and effect areas keep themselves in static lists that other code
/// searches. A crafting station opens for a player only after a cover check (under a roof with at
/// least 0.7 cover) and, when asked for, a check for a burning area nearby. A map table hooks its
/// read and write switches on Start and keeps explored cells as a semicolon-joined string in its
/// ZDO. A held switch use is refused unless a positive repeat interval has passed.
/// </summary>
public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Banner, Carpet }

    internal static readonly List<Piece> s_allPieces = new();
    public string m_name = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet;
    public MeshRenderer m_snow, m_snowWorn, m_snowBroken;
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new();
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel = 4f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public int m_useAnimation;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public Vector3 m_hoverOffset;
    public bool m_hasCraftTab;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public EffectList m_craftItemEffects = new(), m_craftItemDoneEffects = new(), m_repairItemDoneEffects = new(), m_craftItemDoneFailEffects = new();
    public Transform m_roofCheckPoint;
    public Transform m_connectionPoint;
    public Collider m_effectAreaCollider;

    public static List<CraftingStation> GetAllStations() => s_allStations;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!s_allStations.Contains(this)) s_allStations.Add(this);
    }

    private void OnDestroy() => s_allStations.Remove(this);

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Use";
        return Localization.instance.Localize(text);
    }

    // Opens crafting for the player after the station's roof and fire checks.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        Player player = user as Player;
        if (repeat || player == null || player.IsDead() || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof)
        {
            Cover.GetCoverForPoint(m_roofCheckPoint != null ? m_roofCheckPoint.position : transform.position, out float cover, out bool underRoof);
            string error = !underRoof ? "$msg_stationneedroof" : cover < 0.7f ? "$msg_stationtooexposed" : null;
            if (error != null) { if (showMessage) player.Message(MessageHud.MessageType.Center, error); return false; }
        }
        if (m_craftRequireFire && !EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, 2f))
        {
            if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        return true;
    }
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";
    public float m_holdRepeatInterval = -1f;
    public Vector3 m_hoverOffset;
    private float m_lastUseTime = -100f;

    // A held use repeats only when the switch allows it, at its interval.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        return m_onUse != null && m_onUse(this, user, null);
    }

    public string GetHoverText()
    {
        string text = m_onHover != null ? m_onHover() : m_hoverText;
        return Localization.instance.Localize(text);
    }
}

public class MapTable : MonoBehaviour
{
    public string m_name = "$piece_cartographytable";
    public Switch m_readSwitch;
    public Switch m_writeSwitch;
    public EffectList m_writeEffects = new();
    private ZNetView m_nview;
    private const string DataKey = "data";

    // Explored map cells are 64 m squares, packed into one number.
    internal static long Cell(Vector3 p) => ((long)Mathf.FloorToInt(p.x / 64f) << 32) | (uint)Mathf.FloorToInt(p.z / 64f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_readSwitch != null) { m_readSwitch.m_onUse = OnRead; m_readSwitch.m_onHover = () => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Read map"; }
        if (m_writeSwitch != null) { m_writeSwitch.m_onUse = OnWrite; m_writeSwitch.m_onHover = () => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Record discoveries"; }
    }

    private HashSet<long> Stored()
    {
        string data = m_nview.GetZDO().GetString(DataKey, "");
        return data.Length == 0 ? new HashSet<long>() : new HashSet<long>(data.Split(';').Select(long.Parse));
    }

    // Reading adds the table's explored cells to the player's own map.
    private bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        if (item != null || player == null || m_nview == null || !m_nview.IsValid()) return false;
        HashSet<long> stored = Stored();
        int added = stored.Count(c => player.m_explored.Add(c));
        player.Message(MessageHud.MessageType.Center, stored.Count == 0 ? "$msg_mapnodata" : "$msg_mapsynced " + added);
        return true;
    }

    // Writing merges the player's explored cells into the table's saved data.
    private bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        if (item != null || player == null || m_nview == null || !m_nview.IsValid()) return false;
        HashSet<long> stored = Stored();
        stored.UnionWith(player.m_explored);
        m_nview.GetZDO().Set(DataKey, string.Join(";", stored));
        player.Message(MessageHud.MessageType.Center, "$msg_mapsaved");
        return true;
    }
}

public class Vegvisir : MonoBehaviour
{
    public string m_name = "$piece_vegvisir";
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8 }

    private static readonly List<EffectArea> s_allAreas = new();
    public Type m_type = Type.None;
    public string m_statusEffect = "";
    public bool m_playerOnly;
    private Collider m_collider;

    private void Awake() { m_collider = GetComponent<Collider>(); s_allAreas.Add(this); }
    private void OnDestroy() => s_allAreas.Remove(this);

    // The first active area of the type whose collider comes within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        s_allAreas.FirstOrDefault(a => a != null && a.isActiveAndEnabled && (a.m_type & type) != 0 && a.m_collider != null && a.m_collider.enabled
            && Vector3.Distance(a.m_collider.ClosestPoint(point), point) <= radius);
}
