// Stand-in for the game's own classes (Valheim's assembly), in the global namespace as the game has them.
// The game is not rebuilt: these hold what the plugin calls, patches or reflects on, and what the example
// host calls. Inventory does its real work (grid, stacks, weight, save and load); the rest stays plain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) => (this.x, this.y) = (x, y);
}

public static class Version
{
    /// <summary>The item format's version; Inventory.Save writes the current one.</summary>
    public enum Item
    {
        Current = 110
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    /// <summary>The game loads a dropped item's data from the network here; that is not stood in for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    internal override void OnCloned()
    {
        m_itemData = m_itemData.Clone();
        m_itemData.m_shared = m_itemData.m_shared.Clone();
    }

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight() => m_shared.m_weight * m_stack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showStats)
        {
            var loc = Localization.instance;
            return $"{loc.Localize(item.m_shared.m_name)}\n{loc.Localize(item.m_shared.m_description)}\nWeight: {item.GetWeight():0.0}";
        }

        internal void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? ObjectDB.StableHash(m_dropPrefab.name) : 0);
            pkg.Write(m_stack);
            pkg.Write(m_quality);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_customData.Count);
            foreach (var kv in m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }

        /// <summary>One item as Save wrote it: the prefab's hash, and the item without its shared data.</summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            var hash = pkg.ReadInt();
            var item = new ItemData { m_stack = pkg.ReadInt(), m_quality = pkg.ReadInt() };
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            for (var n = pkg.ReadInt(); n > 0; n--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            return (hash, item);
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;

            internal SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public enum ItemType
        {
            None,
            Material,
            Misc
        }
    }
}

public class Inventory
{
    private readonly string m_name;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) => (m_name, m_width, m_height) = (name, w, h);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_totalWeight;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private bool Fits(ItemDrop.ItemData onto, ItemDrop.ItemData item, int amount) =>
        onto != null && onto.m_shared.m_name == item.m_shared.m_name && onto.m_quality == item.m_quality
        && onto.m_stack + amount <= onto.m_shared.m_maxStackSize;

    /// <summary>Onto the stacks already there first, then into the first free spot, row by row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var s in m_inventory.Where(s => s != item && Fits(s, item, 1)))
        {
            var n = Math.Min(s.m_shared.m_maxStackSize - s.m_stack, item.m_stack);
            s.m_stack += n;
            item.m_stack -= n;
            if (item.m_stack > 0) continue;
            Changed();
            return true;
        }

        var free = FreeSpot();
        if (free != null) return AddItem(item, free.Value);
        Changed();
        return false;
    }

    private Vector2i? FreeSpot()
    {
        for (var y = 0; y < m_height; y++)
        for (var x = 0; x < m_width; x++)
            if (GetItemAt(x, y) == null)
                return new Vector2i(x, y);
        return null;
    }

    /// <summary>At one spot: onto a stack of the same item there, or onto the free spot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        var onto = GetItemAt(pos.x, pos.y);
        if (onto == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else if (Fits(onto, item, item.m_stack)) onto.m_stack += item.m_stack;
        else return false;
        Changed();
        return true;
    }

    /// <summary>A copy of <paramref name="amount"/> of the item at x,y; with merge it may go onto a stack there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge)
    {
        var onto = GetItemAt(x, y);
        if (onto != null && !merge) return false;
        var copy = item.Clone();
        copy.m_stack = amount;
        return AddItem(copy, new Vector2i(x, y));
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory != this)
        {
            if (AddItem(item, amount, x, y, true)) fromInventory.RemoveItem(item, amount);
            return;
        }

        // Inside one inventory the two spots trade places.
        var there = GetItemAt(x, y);
        if (there == item) return;
        if (there != null) there.m_gridPos = item.m_gridPos;
        item.m_gridPos = new Vector2i(x, y);
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount < item.m_stack)
        {
            item.m_stack -= amount;
            Changed();
            return true;
        }

        return RemoveItem(item);
    }

    /// <summary>Takes up to <paramref name="amount"/> of the item by name, smallest stacks first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in Matching(name, itemQuality).OrderBy(i => i.m_stack).ToArray())
        {
            if (amount <= 0) break;
            var take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }

        Changed();
    }

    private IEnumerable<ItemDrop.ItemData> Matching(string name, int quality) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality));

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        Matching(name, quality).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => Matching(name, -1).Any();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.All(i => i.m_shared.m_teleportable);

    private void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.GetWeight());

    private void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (var item in m_inventory) item.Save(pkg);
    }

    /// <summary>Replaces the items with those read, none stacked; an item whose prefab ObjectDB lacks is skipped.</summary>
    public void Load(ZPackage pkg)
    {
        var version = (Version.Item)pkg.ReadInt();
        int n = pkg.ReadUShort();
        m_inventory.Clear();
        for (var i = 0; i < n; i++)
        {
            var (hash, item) = ItemDrop.ItemData.Load(pkg, version);
            if (!ObjectDB.instance.TryGetItemPrefab(hash, out var prefab)) continue;
            item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            // An item whose spot is taken, or outside the grid, goes to the first free spot.
            var p = item.m_gridPos;
            AddItem(item, p.x < m_width && p.y < m_height && GetItemAt(p.x, p.y) == null ? p : FreeSpot() ?? p);
        }

        Changed();
    }
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory;

    protected virtual void Awake() => m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Takes an item lying in the world into the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (!drop || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go);
        return true;
    }

    /// <summary>Eating, equipping and the like are not stood in for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.m_shown.Add(Localization.instance.Localize(msg));
}

public static class MessageHud
{
    /// <summary>What was shown on screen, oldest first; the host prints and clears it.</summary>
    public static readonly List<string> m_shown = new();

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;

    /// <summary>Opens when there is no key to have, or the character has it.</summary>
    public bool Interact(Humanoid character) =>
        !m_keyItem || character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name);
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    private Inventory m_inventory;
    private bool m_inUse;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Network ownership is not stood in for: a container in the world owns itself while active.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => gameObject.activeInHierarchy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>Puts every bag item that the container already holds into it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        var bag = Player.m_localPlayer.GetInventory();
        foreach (var item in bag.GetAllItems().ToArray())
            if (m_inventory.HaveItem(item.m_shared.m_name)) m_inventory.MoveItemToThis(bag, item);
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory) => m_inventory = inventory;

    /// <summary>An item dragged from <paramref name="fromInventory"/> let go on a spot of this grid; a different item there swaps back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var there = m_inventory.GetItemAt(pos.x, pos.y);
        if (fromInventory == m_inventory || there == null || there.m_shared.m_name == item.m_shared.m_name)
        {
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            return true;
        }

        var back = item.m_gridPos;
        m_inventory.RemoveItem(there);
        if (!m_inventory.AddItem(item, pos))
        {
            m_inventory.AddItem(there, pos);
            return false;
        }

        fromInventory.RemoveItem(item);
        fromInventory.AddItem(there, back);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;

    private void Awake()
    {
        instance = this;
        m_playerGrid = gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = gameObject.AddComponent<InventoryGrid>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_currentContainer && !m_currentContainer.IsOwner()) CloseContainer();
        m_playerGrid.UpdateInventory(Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null);
        m_containerGrid.UpdateInventory(m_currentContainer ? m_currentContainer.GetInventory() : null);
    }

    public bool IsContainerOpen() => m_currentContainer;

    public void Show(Container container)
    {
        m_currentContainer = container;
        container.SetInUse(true);
        m_containerGrid.UpdateInventory(container.GetInventory());
    }

    private void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    private void Awake()
    {
        instance = this;
        foreach (var go in m_items) go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
        Jotunn.Managers.PrefabManager.ObjectDBReady();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(g => g && g.name == name);

    public bool TryGetItemPrefab(int hash, out GameObject prefab)
    {
        prefab = m_items.Find(g => g && StableHash(g.name) == hash);
        return prefab;
    }

    /// <summary>A hash of the name that stays the same from run to run (string.GetHashCode does not).</summary>
    internal static int StableHash(string s)
    {
        unchecked
        {
            var h = (int)2166136261;
            foreach (var c in s) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>What a crafting station turns resources into.</summary>
public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    /// <summary>The station's prefab name.</summary>
    public string m_craftingStation;
    public int m_minStationLevel = 1;
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }
}

/// <summary>Little-endian like BinaryWriter; strings as BinaryWriter writes them.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64))
    {
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);

    public void Write(byte[] v)
    {
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());

    public byte[] GetArray() => m_stream.ToArray();
    public int GetPos() => (int)m_stream.Position;
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public class Localization
{
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, string> m_translations = new();

    public string GetSelectedLanguage() => "English";

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Each $token with a translation is replaced by it; the rest stays as written.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}
