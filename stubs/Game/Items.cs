// Stand-in for the game's items: ItemDrop, ObjectDB, Inventory, Container, InventoryGui, EffectList.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public float m_weight = 1f;
        public PieceTable m_buildPieces;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class Inventory
{
    /// <summary>
    /// Only the slot count, w times h, is kept, and items have no grid position, unlike the game's
    /// Inventory, which puts each item in a cell of its grid.
    /// </summary>
    readonly int m_slots;
    readonly List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(int w, int h) { m_slots = w * h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float SlotsUsedPercentage() => m_slots == 0 ? 0f : (float)m_inventory.Count / m_slots * 100f;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    static bool Is(ItemDrop.ItemData i, string name) => i.m_shared.m_name == name || i.m_dropPrefab != null && i.m_dropPrefab.name == name;
    public int CountItems(string name) => m_inventory.Where(i => Is(i, name)).Sum(i => i.m_stack);

    // Tops up matching stacks, then fills free slots; false when not all of it fitted.
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        var shared = drop.m_itemData.m_shared;
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == shared.m_name))
        {
            int n = Math.Min(amount, shared.m_maxStackSize - i.m_stack);
            if (n > 0) { i.m_stack += n; amount -= n; }
        }
        while (amount > 0 && m_inventory.Count < m_slots)
        {
            var item = drop.m_itemData.Clone();
            item.m_stack = Math.Min(amount, Math.Max(1, shared.m_maxStackSize));
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
            amount -= item.m_stack;
        }
        return amount == 0;
    }

    public bool AddItem(string name, int amount) => ObjectDB.instance != null && AddItem(ObjectDB.instance.GetItemPrefab(name), amount);

    public bool RemoveItem(string name, int amount)
    {
        if (CountItems(name) < amount) return false;
        foreach (var i in m_inventory.Where(i => Is(i, name)).ToList())
        {
            int n = Math.Min(amount, i.m_stack);
            i.m_stack -= n; amount -= n;
            if (i.m_stack == 0) m_inventory.Remove(i);
            if (amount == 0) break;
        }
        return true;
    }
}

// Effects are only handed from a native piece to the wagon's copy; none play here.
[Serializable]
public class EffectList { }

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public GameObject m_open, m_closed;
    public EffectList m_openEffects = new(), m_closeEffects = new();
    ZNetView m_nview;
    Inventory m_inventory;
    bool m_inUse;

    void Awake()
    {
        // The inventory starts empty on every Awake and is never written to the ZDO, unlike the
        // game's Container, which loads and saves its items there.
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
        UpdateUseVisual();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_inUse) : m_inUse;

    public void SetInUse(bool inUse)
    {
        if (IsInUse() == inUse) return;
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
        UpdateUseVisual();
    }

    void UpdateUseVisual()
    {
        bool open = IsInUse();
        if (m_open != null) m_open.SetActive(open);
        if (m_closed != null) m_closed.SetActive(!open);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + (m_inventory == null || m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    // Opens the inventory screen for the local player unless someone else has it open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // No ward or privacy check is made, unlike the game's Container, which can refuse a
        // private or guarded chest.
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (character == null || character != Player.m_localPlayer || InventoryGui.instance == null) return false;
        if (IsInUse() && !InventoryGui.instance.IsContainerOpen(this))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_autoCloseDistance = 4f;
    Container m_currentContainer;
    bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public bool IsContainerOpen() => m_currentContainer != null;
    public bool IsContainerOpen(Container c) => c != null && m_currentContainer == c;

    /// <summary>
    /// Only the current container and its in-use flag are tracked and no panel is drawn, unlike the
    /// game's inventory screen.
    /// </summary>
    public void Show(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    public void Hide() { CloseContainer(); m_visible = false; }

    void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    void Update() { if (m_visible) UpdateContainer(Player.m_localPlayer); }

    // Closes the container when it vanished or the player walked out of reach (one Distance call).
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateContainer(Player player)
    {
        if ((object)m_currentContainer == null) return;
        if (m_currentContainer == null || player == null ||
            Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
            Hide();
    }
}
