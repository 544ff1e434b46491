// Stand-in for Valheim, the game whose CookingStation the plug-in patches: stations whose native members do
// their work on the station's ZDO, the player and inventory, wards, RPCs between peers, the game's prefabs and
// the passing of time. Written here from the plug-in's calls; no rendering, physics, saving or network.
// All peers share this one process: an RPC for a station that another peer owns waits until the host next lets
// time pass, and is then handled as that peer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Humanoid : MonoBehaviour
{
    readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
    public void Message(MessageHud.MessageType type, string message) => Console.WriteLine("[Told] " + message);
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_dead, m_teleporting;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
}

public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);
    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
    }
    // Tells the game's inventory listeners (UI, saving) of a change; none listen in this stand-in.
    void Changed(bool changed, bool save) { }
}

public sealed class ItemDrop : MonoBehaviour
{
    // The items lying in the world.
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    void Awake() { m_itemData = m_itemData.Clone(); s_instances.Add(this); }
    void OnDestroy() => s_instances.Remove(this);

    public sealed class ItemData
    {
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_cheated;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public sealed class SharedData { public string m_name; }
    }
}

// A ward. The wards placed here belong to other players; the local player is permitted on none of them.
public sealed class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !m_allAreas.Any(area => Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
}

public sealed class ZDO
{
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    long m_owner;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
}

public static class ZDOMan
{
    public const long LocalPeer = 1;
    // This peer's id; while another peer's RPC or update is handled, that peer's.
    internal static long s_sessionID = LocalPeer;
    public static long GetSessionID() => s_sessionID;
}

public sealed class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    internal static readonly List<ZNetView> s_views = new List<ZNetView>();
    ZDO m_zdo;
    void Awake() { m_zdo = new ZDO(); m_zdo.SetOwner(ZDOMan.GetSessionID()); s_views.Add(this); }
    void OnDestroy() { m_zdo = null; s_views.Remove(this); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool HasOwner() => IsValid() && m_zdo.GetOwner() != 0;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID();

    // To the owner: handled at once when that is this peer, else when time next passes, as the owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        long sender = ZDOMan.GetSessionID();
        if (IsOwner()) Handle(sender, method, parameters);
        else ZNetScene.s_waiting.Add(() => { if (IsValid()) ZNetScene.As(m_zdo.GetOwner(), () => Handle(sender, method, parameters)); });
    }
    // To everybody: every peer's view of the station is this one, so it is handled at once.
    public void InvokeRPC(long target, string method, params object[] parameters) => Handle(ZDOMan.GetSessionID(), method, parameters);

    // A component's handler for RPC "X" is its method RPC_X(long sender, ...).
    void Handle(long sender, string method, object[] parameters)
    {
        var arguments = new object[] { sender }.Concat(parameters).ToArray();
        foreach (var component in gameObject.components.ToList())
            component.GetType().GetMethod("RPC_" + method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, arguments);
    }
}

public sealed class CookingStation : MonoBehaviour
{
    public sealed class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }
    public sealed class ItemMessage
    {
        public ItemDrop m_item;
        public string m_message;
    }
    public Transform[] m_slots;
    public ParticleSystem[] m_donePS, m_burntPS;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public List<ItemMessage> m_incompatibleItems = new List<ItemMessage>();
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true, m_recordCrafter, m_moveObjectWhileCooking;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        foreach (var incompatible in m_incompatibleItems)
            if (incompatible.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                user.Message(MessageHud.MessageType.Center, incompatible.m_message);
                return true;
            }
        if (!IsItemAllowed(item)) return false;
        if (GetFreeSlot() < 0)
        {
            user.Message(MessageHud.MessageType.Center, "No room to cook more.");
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("AddItem", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        int slot = GetFreeSlot();
        if (m_nview.IsOwner() && slot >= 0 && m_conversion.Any(conversion => conversion.m_from.name == itemName))
            SetSlot(slot, itemName, 0);
    }

    // Empties the first done slot, dropping its item at the user's point.
    void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int slot = 0; slot < m_slots.Length; slot++)
            if (IsItemDone(Slot(slot)))
            {
                Object.Instantiate(ZNetScene.GetPrefab(Slot(slot))).transform.position = userPoint;
                SetSlot(slot, "", 0);
                return;
            }
    }

    void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        bool burnt = m_overCookedItem && item == m_overCookedItem.name;
        m_donePS[slot].gameObject.SetActive(IsItemDone(item) && !burnt);
        m_burntPS[slot].gameObject.SetActive(burnt);
    }

    // The game calls it once a second; each filled slot cooks for that second on the owner.
    internal void UpdateCooking()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            string item = Slot(slot);
            if (item == "") continue;
            int time = m_nview.GetZDO().GetInt("slot" + slot + "_time") + 1;
            m_nview.GetZDO().Set("slot" + slot + "_time", time);
            var raw = m_conversion.Find(conversion => conversion.m_from.name == item);
            var cooked = m_conversion.Find(conversion => conversion.m_to.name == item);
            if (raw != null && time >= raw.m_cookTime) SetSlot(slot, raw.m_to.name, time);
            else if (cooked != null && m_canOvercookItems && m_overCookedItem && time >= 2 * cooked.m_cookTime) SetSlot(slot, m_overCookedItem.name, time);
        }
    }

    string Slot(int slot) => m_nview.GetZDO().GetString("slot" + slot);
    void SetSlot(int slot, string item, int time)
    {
        m_nview.GetZDO().Set("slot" + slot, item);
        m_nview.GetZDO().Set("slot" + slot + "_time", time);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSlotVisual", slot, item);
    }
    int GetFreeSlot()
    {
        for (int slot = 0; slot < m_slots.Length; slot++)
            if (Slot(slot) == "") return slot;
        return -1;
    }
    bool IsItemAllowed(ItemDrop.ItemData item) => m_conversion.Any(conversion => conversion.m_from.name == item.m_dropPrefab.name);
    bool HaveDoneItem() => Enumerable.Range(0, m_slots.Length).Any(slot => IsItemDone(Slot(slot)));
    bool IsItemDone(string itemName) =>
        m_conversion.Any(conversion => conversion.m_to.name == itemName) || (m_overCookedItem && m_overCookedItem.name == itemName);
}

// The game's world: its prefabs, and the seconds that the host lets pass.
public static class ZNetScene
{
    internal static readonly List<Action> s_waiting = new List<Action>();
    static Dictionary<string, GameObject> s_prefabs;

    /// <summary>
    /// An unknown name throws KeyNotFoundException here; Valheim's ZNetScene returns null for it.
    /// </summary>
    public static GameObject GetPrefab(string name) => (s_prefabs ?? (s_prefabs = CreatePrefabs()))[name];

    // One second passes: waiting RPCs are handled, then every station cooks, each as its owner.
    public static void PassSecond()
    {
        Time.unscaledTime += 1f;
        var waiting = s_waiting.ToList();
        s_waiting.Clear();
        foreach (var rpc in waiting) rpc();
        foreach (var view in ZNetView.s_views.ToList())
        {
            var station = view.GetComponent<CookingStation>();
            if (station && view.IsValid()) As(view.GetZDO().GetOwner(), station.UpdateCooking);
        }
    }

    internal static void As(long peer, Action action)
    {
        long self = ZDOMan.s_sessionID;
        ZDOMan.s_sessionID = peer;
        try { action(); }
        finally { ZDOMan.s_sessionID = self; }
    }

    // Prefabs are inactive, so they never wake; their copies do.
    static Dictionary<string, GameObject> CreatePrefabs()
    {
        var prefabs = new Dictionary<string, GameObject>();
        GameObject Create(string name) { var prefab = new GameObject(name); prefab.SetActive(false); return prefabs[name] = prefab; }
        ItemDrop Item(string name) => prefabs[name].GetComponent<ItemDrop>();
        foreach (var name in new[] { "RawMeat", "CookedMeat", "NeckTail", "NeckTailGrilled", "SerpentMeat", "SerpentMeatCooked", "BreadDough", "Bread", "MoltenFrost", "FrostCast", "Coal" })
        {
            var drop = Create(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        }
        CookingStation Station(string name, int slots, params (string from, string to, float time)[] conversions)
        {
            var prefab = Create(name);
            prefab.AddComponent<ZNetView>();
            var station = prefab.AddComponent<CookingStation>();
            station.m_slots = new Transform[slots];
            station.m_donePS = new ParticleSystem[slots];
            station.m_burntPS = new ParticleSystem[slots];
            for (int i = 0; i < slots; i++)
            {
                station.m_slots[i] = new GameObject("slot" + i).transform;
                station.m_slots[i].parent = prefab.transform;
                station.m_slots[i].localPosition = new Vector3(0.5f * i, 1f, 0f);
                station.m_donePS[i] = Effect("done", station.m_slots[i]);
                station.m_burntPS[i] = Effect("burnt", station.m_slots[i]);
            }
            station.m_conversion = conversions.Select(c => new CookingStation.ItemConversion { m_from = Item(c.from), m_to = Item(c.to), m_cookTime = c.time }).ToList();
            station.m_overCookedItem = Item("Coal");
            return station;
        }
        ParticleSystem Effect(string name, Transform slot)
        {
            var effect = new GameObject(name);
            effect.SetActive(false);
            effect.transform.parent = slot;
            return effect.AddComponent<ParticleSystem>();
        }
        Station("piece_cookingstation", 2, ("RawMeat", "CookedMeat", 25f), ("NeckTail", "NeckTailGrilled", 20f)).m_incompatibleItems
            .Add(new CookingStation.ItemMessage { m_item = Item("SerpentMeat"), m_message = "This needs an iron cooking station." });
        Station("piece_cookingstation_iron", 5, ("RawMeat", "CookedMeat", 25f), ("NeckTail", "NeckTailGrilled", 20f), ("SerpentMeat", "SerpentMeatCooked", 40f));
        Station("piece_oven", 4, ("BreadDough", "Bread", 50f));
        var foundry = Station("piece_FrostFoundry", 1, ("MoltenFrost", "FrostCast", 60f));
        foundry.m_recordCrafter = true;
        foundry.m_canOvercookItems = false;
        foundry.m_overCookedItem = null;
        return prefabs;
    }
}
