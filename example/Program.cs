// The example host: plays the part of BepInEx and Valheim around the plug-in, through the stand-ins in stubs/.
// It loads the plug-in, places stations, plays the player's typed actions and lets time pass; nothing more.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

// The plug-in's config path is built from this root when its object is constructed, so the root
// must be set before the plug-ins are added below.
Paths.GameRootPath = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
// BepInEx adds each plug-in class of the plug-in's assembly to its manager object.
var manager = new GameObject("BepInEx_Manager");
// Only classes marked with BepInPlugin qualify, because the BaseUnityPlugin constructor reads that
// attribute. The manager is active, so each plug-in's Awake runs inside AddComponent.
foreach (var type in typeof(ReliableCooking.Plugin).Assembly.GetTypes())
    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin), false)) manager.AddComponent(type);
var player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
var stations = new List<CookingStation>();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "build" when words.Length is 2 or 3:
                var prefab = ZNetScene.GetPrefab(words[1]).GetComponent<CookingStation>() ?? throw new FormatException();
                var placed = Object.Instantiate(prefab.gameObject);
                var station = placed.GetComponent<CookingStation>();
                // Stations lie 100 units apart along x, the first at 0 and the second at 100. That
                // is far beyond a ward's radius of 10, so a ward covers only one station.
                placed.transform.position = new Vector3(100f * stations.Count, 0f, 0f);
                // A new view is owned by the local peer 1. An owner such as 2 makes this station
                // another peer's, and its RPCs then wait for the next wait command.
                if (words.Length == 3) placed.GetComponent<ZNetView>().GetZDO().SetOwner(long.Parse(words[2]));
                stations.Add(station);
                break;
            case "give" when words.Length == 3:
                var item = (ZNetScene.GetPrefab(words[1]).GetComponent<ItemDrop>() ?? throw new FormatException()).m_itemData.Clone();
                // Only positive counts pass. Each give adds a separate stack, so giving RawMeat
                // twice lists it twice.
                item.m_stack = int.Parse(words[2]) is var count and > 0 ? count : throw new FormatException();
                player.GetInventory().GetAllItems().Add(item);
                break;
            case "use" when words.Length == 3:
                // Stations are numbered from 1. A bad number or an item not held ends in one of
                // the caught exceptions; otherwise the first stack whose prefab has that name is
                // used.
                stations[int.Parse(words[1]) - 1].CookItem(player, player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == words[2]));
                break;
            case "wait" when words.Length == 2:
                for (int second = int.Parse(words[1]); second > 0; second--) ZNetScene.PassSecond();
                break;
            case "ward" when words.Length == 2:
                var ward = new GameObject("guard_stone");
                ward.transform.position = stations[int.Parse(words[1]) - 1].transform.position;
                ward.AddComponent<PrivateArea>();
                break;
            default: throw new FormatException();
        }
    }
    catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException or KeyNotFoundException or InvalidOperationException)
    {
        Console.WriteLine("usage: build <prefab> [owner] | give <item> <count> | use <station> <item> | wait <seconds> | ward <station>");
        continue;
    }
    for (int i = 0; i < stations.Count; i++)
    {
        var zdo = stations[i].GetComponent<ZNetView>().GetZDO();
        // An empty slot string is shown as a dash.
        var slots = Enumerable.Range(0, stations[i].m_slots.Length).Select(slot => zdo.GetString("slot" + slot) is var s && s != "" ? s : "-");
        Console.WriteLine($"  station {i + 1} {stations[i].name} owner {zdo.GetOwner()}: {stations[i].m_slots.Length} slots [{string.Join(", ", slots)}]");
    }
    Console.WriteLine("  inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)));
    Console.WriteLine("  dropped: " + string.Join(", ", ItemDrop.s_instances.Select(d => d.m_itemData.m_dropPrefab.name + " at " + d.transform.position)));
}
Object.Destroy(manager);
