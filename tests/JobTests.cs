/*
 * Tests the plug-in by loading it from a cfg written for each test, building stations from prefabs
 * with a chosen ZDO owner, giving items to one local player and advancing simulated seconds.
 * Assertions read captured console text, Harmony patch owners, station arrays and the ZDO slot
 * strings. Parallel runs are disabled because the tests share static state: Console output,
 * Player.m_localPlayer, ItemDrop.s_instances, Paths.GameRootPath and Plugin.Instance. The
 * constructor must run before Load, and Build only after Load so the plug-in can act on new
 * stations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ReliableCooking;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the plug-in as the host does, from a cfg written for it, and unloads it afterwards.
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Receives everything written to Console once the constructor redirects it, so log lines and
    /// "[Told]" messages can be asserted by substring.
    /// </summary>
    readonly StringWriter output = new StringWriter();
    /// <summary>
    /// Every built station and the ward object, destroyed in Dispose so none of them is left for
    /// the next test.
    /// </summary>
    readonly List<GameObject> placed = new List<GameObject>();
    readonly Player player = new GameObject("Player").AddComponent<Player>();
    /// <summary>
    /// Plugin is attached to this object, so destroying it is how UnloadRemovesPatches unloads the
    /// plug-in.
    /// </summary>
    readonly GameObject manager = new GameObject("BepInEx_Manager");

    public JobTests()
    {
        Console.SetOut(output);
        Player.m_localPlayer = player;
        // Drops left by earlier tests would otherwise be counted by the drop assertions.
        ItemDrop.s_instances.Clear();
    }

    public void Dispose()
    {
        foreach (var gameObject in placed) Object.Destroy(gameObject);
        Object.Destroy(manager);
    }

    void Load(string cfg)
    {
        // A fresh temp root on each call keeps cfg files from earlier tests out; the cfg must be
        // written before AddComponent.
        Paths.GameRootPath = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), cfg);
        manager.AddComponent<Plugin>();
    }

    /// <summary>
    /// The default owner makes the station locally owned; any other id, such as 2, sends inputs
    /// through the remote path.
    /// </summary>
    CookingStation Build(string prefab, long owner = ZDOMan.LocalPeer)
    {
        var placed = Object.Instantiate(ZNetScene.GetPrefab(prefab));
        placed.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
        this.placed.Add(placed);
        return placed.GetComponent<CookingStation>();
    }

    ItemDrop.ItemData Give(string item, int count)
    {
        // Works on a clone so setting the stack leaves the prefab's own item data unchanged.
        var data = ZNetScene.GetPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = count;
        // The returned object stays in the inventory, so tests watch its m_stack fall as inputs
        // are taken.
        player.GetInventory().GetAllItems().Add(data);
        return data;
    }

    static ZDO Zdo(CookingStation station) => station.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// One "slotN" string per slot, where an empty string means an empty slot.
    /// </summary>
    static string[] Slots(CookingStation station) => Enumerable.Range(0, station.m_slots.Length).Select(i => Zdo(station).GetString("slot" + i)).ToArray();
    /// <summary>
    /// Each PassSecond is one simulated second of station updates.
    /// </summary>
    static void Wait(int seconds) { for (int i = 0; i < seconds; i++) ZNetScene.PassSecond(); }

    [Fact]
    public void LoadReadsClampedSettingsAndPatches()
    {
        Load("[Food]\n# more slots\nSlotMultiplier = 20\n");
        Assert.Contains("[Info   :Reliable Cooking] Reliable Cooking 0.1.2 loaded.", output.ToString());
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(CookingStation), "CookItem")).Owners);
        // A multiplier of 20 gives the two-slot station 16 slots, the same as a multiplier of 8.
        Assert.Equal(16, Build("piece_cookingstation").m_slots.Length);
    }

    [Fact]
    public void SetupExpandsFoodStationsAndScalesTimes()
    {
        Load("[Food]\nSlotMultiplier = 2\nCookTimeMultiplier = 0.5\n[Foundry]\nCastTimeMultiplier = 2\n");
        var station = Build("piece_cookingstation_iron");
        // The iron station's five slots are doubled to ten.
        Assert.Equal(10, station.m_slots.Length);
        // Done and burnt effects are pooled and the living distinct ones counted, so ten means
        // every slot got its own pair.
        Assert.Equal(10, station.m_donePS.Concat(station.m_burntPS).Distinct().Count(effect => effect) / 2);
        Assert.Equal("ReliableCooking_slot_5", station.m_slots[5].name);
        // The added slot 9 lies within the x span of the original slots 0 to 4.
        Assert.InRange(station.m_slots[9].position.x, station.m_slots[0].position.x, station.m_slots[4].position.x);
        // 25 seconds times 0.5 gives 12.5.
        Assert.Equal(12.5f, station.m_conversion[0].m_cookTime);
        Assert.False(station.m_canOvercookItems);
        var foundry = Build("piece_FrostFoundry");
        Assert.Single(foundry.m_slots);
        // The foundry keeps one slot while its 60 second cast is doubled to 120.
        Assert.Equal(120f, foundry.m_conversion[0].m_cookTime);
    }

    [Fact]
    public void SetupFailureKeepsOriginalArraysAndStopsOutput()
    {
        Load("[Food]\nSlotMultiplier = 2\n");
        var prefab = ZNetScene.GetPrefab("piece_cookingstation").GetComponent<CookingStation>();
        var effects = prefab.m_burntPS;
        // A null burnt effect makes setup fail partway; the finally restores the prefab for later
        // tests.
        prefab.m_burntPS = new[] { effects[0], null };
        CookingStation station;
        try { station = Build("piece_cookingstation"); }
        finally { prefab.m_burntPS = effects; }
        // After the failure the station keeps two slots and its native 25 second cook time.
        Assert.Equal(2, station.m_slots.Length);
        Assert.Equal(2, station.m_donePS.Length);
        Assert.Equal(25f, station.m_conversion[0].m_cookTime);
        Assert.NotNull(station.GetComponent<ConfigurationFailed>());
        Assert.Contains("Station customization skipped", output.ToString());
        station.CookItem(player, Give("RawMeat", 1));
        Wait(25);
        Assert.Equal("CookedMeat", Slots(station)[0]);
        // The meat still cooks natively, yet nothing is dropped.
        Assert.Empty(ItemDrop.s_instances);
    }

    [Fact]
    public void LocalInputFillsAddedSlotsAndKeepsFoodWhenFull()
    {
        Load("[Food]\nSlotMultiplier = 2\n");
        var station = Build("piece_cookingstation");
        var meat = Give("RawMeat", 5);
        // Five attempts on four slots: four are taken, so the stack falls from 5 to 1.
        for (int i = 0; i < 5; i++) station.CookItem(player, meat);
        Assert.Equal(new[] { "RawMeat", "RawMeat", "RawMeat", "RawMeat" }, Slots(station));
        Assert.Equal(1, meat.m_stack);
    }

    [Fact]
    public void LocalInputRefusalsKeepTheItem()
    {
        Load("");
        var station = Build("piece_cookingstation");
        var serpent = Give("SerpentMeat", 1);
        var dough = Give("BreadDough", 1);
        // Serpent meat returns true on the plain station while the player is told it needs an iron
        // one.
        Assert.True(station.CookItem(player, serpent));
        Assert.Contains("[Told] This needs an iron cooking station.", output.ToString());
        Assert.False(station.CookItem(player, dough));
        Wait(2);
        var foundry = Build("piece_FrostFoundry", 2);
        Assert.False(foundry.CookItem(player, Give("MoltenFrost", 1)));
        Assert.Contains("[Told] Reliable Cooking: Station is remote-owned, loading or protected.", output.ToString());
        // A guard_stone with a PrivateArea counts as protection, so the following meat input is
        // refused.
        var ward = new GameObject("guard_stone");
        ward.AddComponent<PrivateArea>();
        placed.Add(ward);
        var meat = Give("RawMeat", 1);
        Assert.False(station.CookItem(player, meat));
        // All four given items still hold one each and both slots stay empty.
        Assert.Equal(new[] { 1, 1, 1, 1 }, player.GetInventory().GetAllItems().Select(item => item.m_stack));
        Assert.Equal(new[] { "", "" }, Slots(station));
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips RPC_AddItem, so the station never takes the
    /// input.
    /// </summary>
    static bool Refuse() => false;

    [Fact]
    public void InputErrorPutsTheItemBackAndPausesInputs()
    {
        Load("");
        var station = Build("piece_cookingstation");
        var meat = Give("RawMeat", 2);
        var fault = new Harmony("tests.fault");
        fault.Patch(AccessTools.Method(typeof(CookingStation), "RPC_AddItem"), new HarmonyMethod(typeof(JobTests), nameof(Refuse)));
        try { Assert.False(station.CookItem(player, meat)); }
        finally { fault.UnpatchAll("tests.fault"); }
        Assert.Equal(2, meat.m_stack);
        Assert.Contains("Station did not accept its input.", output.ToString());
        // Refused again although the fault is gone, because inputs stay paused after the error.
        Assert.False(station.CookItem(player, meat));
        Assert.Contains("Inputs paused after an error", output.ToString());
        Assert.Equal(2, meat.m_stack);
    }

    [Fact]
    public void RemoteInputWaitsForEachInputUntilConfirmedSlotsAreFull()
    {
        Load("");
        var station = Build("piece_cookingstation", 2);
        var meat = Give("RawMeat", 5);
        Assert.True(station.CookItem(player, meat));
        // A second input right away is refused while the first awaits confirmation; the stack
        // falls only from 5 to 4.
        Assert.False(station.CookItem(player, meat));
        Assert.Equal(4, meat.m_stack);
        Wait(1);
        Assert.True(station.CookItem(player, meat));
        Wait(1);
        // Both confirmed slots now hold meat, so the third input is refused and three remain.
        Assert.False(station.CookItem(player, meat));
        Assert.Equal(new[] { "RawMeat", "RawMeat" }, Slots(station));
        Assert.Equal(3, meat.m_stack);
        Assert.Contains("confirmed cooking slots are full", output.ToString());
    }

    [Fact]
    public void RemoteInputTrustsOnlyTheCurrentOwnersCapacityAndReportsALostInput()
    {
        Load("[Food]\nSlotMultiplier = 2\n");
        var station = Build("piece_cookingstation", 2);
        var zdo = Zdo(station);
        zdo.Set("slot0", "RawMeat"); zdo.Set("slot1", "RawMeat");
        zdo.Set("reliable_workstations_food_capacity", 4);
        // Capacity published by owner 3 is ignored while the ZDO owner is 2, so only the two base
        // slots count and both are full.
        zdo.Set("reliable_workstations_food_capacity_owner", 3L);
        var meat = Give("RawMeat", 3);
        Assert.False(station.CookItem(player, meat));
        Assert.Contains("confirmed cooking slots are full", output.ToString());
        // Once the publisher matches the owner, capacity 4 leaves room for one more.
        zdo.Set("reliable_workstations_food_capacity_owner", 2L);
        Assert.True(station.CookItem(player, meat));
        // Filling the spare slots with other food means the sent meat never appears, so after four
        // seconds the next input is refused and the stack falls only from 3 to 2.
        zdo.Set("slot2", "NeckTail"); zdo.Set("slot3", "NeckTail");
        Wait(4);
        Assert.False(station.CookItem(player, meat));
        Assert.Contains("Waiting for the station's previous food input to appear.", output.ToString());
        Assert.Equal(2, meat.m_stack);
    }

    [Fact]
    public void OwnerPublishesCapacity()
    {
        Load("[Food]\nSlotMultiplier = 2\n");
        var zdo = Zdo(Build("piece_oven", 2));
        Wait(1);
        // The four-slot oven doubled to eight, stored with the owner id 2.
        Assert.Equal(8, zdo.GetInt("reliable_workstations_food_capacity"));
        Assert.Equal(2L, zdo.GetLong("reliable_workstations_food_capacity_owner"));
    }

    [Fact]
    public void CompletedFoodDropsBesideTheStation()
    {
        Load("[Food]\nPreventBurning = false\n");
        var station = Build("piece_cookingstation");
        station.transform.position = new Vector3(5f, 0f, 0f);
        var meat = Give("RawMeat", 2);
        station.CookItem(player, meat);
        station.CookItem(player, meat);
        Wait(25);
        Assert.Equal(new[] { "", "" }, Slots(station));
        Assert.Equal(new[] { "CookedMeat", "CookedMeat" }, ItemDrop.s_instances.Select(drop => drop.m_itemData.m_dropPrefab.name));
        // The station stands at x 5, and the first drop lands one unit away along z.
        Assert.Equal("(5, 0, 1)", ItemDrop.s_instances[0].transform.position.ToString());
    }

    [Fact]
    public void CastsDropOnlyWithAutoPopCastsAndALivingPlayer()
    {
        Load("[Foundry]\nAutoPopCasts = false\n");
        var foundry = Build("piece_FrostFoundry");
        foundry.CookItem(player, Give("MoltenFrost", 1));
        Wait(60);
        // With AutoPopCasts off the finished cast stays in its slot.
        Assert.Equal("FrostCast", Slots(foundry)[0]);
        // Changing the config value takes effect without reloading.
        Plugin.Instance.AutoPopCasts.Value = true;
        player.m_dead = true;
        Wait(1);
        // A dead local player keeps the cast in its slot.
        Assert.Equal("FrostCast", Slots(foundry)[0]);
        player.m_dead = false;
        Wait(1);
        Assert.Equal("FrostCast", ItemDrop.s_instances.Single().m_itemData.m_dropPrefab.name);
    }

    [Fact]
    public void UnloadRemovesPatches()
    {
        Load("[Food]\nSlotMultiplier = 2\n");
        Object.Destroy(manager);
        Assert.Null(Plugin.Instance);
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(CookingStation), "CookItem")).Owners);
        // A station built after unloading keeps its native two slots.
        Assert.Equal(2, Build("piece_cookingstation").m_slots.Length);
    }

    [Fact]
    public void DisabledPluginLeavesStationsNative()
    {
        // Enabled = false overrides the Food settings that follow.
        Load("[General]\nEnabled = false\n[Food]\nSlotMultiplier = 2\nCookTimeMultiplier = 2\n");
        var station = Build("piece_cookingstation");
        Assert.Equal(2, station.m_slots.Length);
        Assert.Equal(25f, station.m_conversion[0].m_cookTime);
        Assert.True(station.m_canOvercookItems);
    }

    [Fact]
    public void RulesHoldAtTheirEdges()
    {
        // Slots keeps the base count for a one-slot station, a NaN, infinite or below-one
        // multiplier, or false; 5 times 8 is capped at 32.
        Assert.Equal(1, Rules.Slots(1, 8f, true));
        Assert.Equal(2, Rules.Slots(2, float.NaN, true));
        Assert.Equal(2, Rules.Slots(2, float.PositiveInfinity, true));
        Assert.Equal(2, Rules.Slots(2, 0.5f, true));
        Assert.Equal(2, Rules.Slots(2, 8f, false));
        Assert.Equal(32, Rules.Slots(5, 8f, true));
        // Duration limits the multiplier to 0.1 to 10, so 10 times 0.01 gives 1 and 10 times 50
        // gives 100; a NaN multiplier keeps 10, and a base of 0 or NaN comes back unchanged.
        Assert.Equal(1f, Rules.Duration(10f, 0.01f));
        Assert.Equal(100f, Rules.Duration(10f, 50f));
        Assert.Equal(10f, Rules.Duration(10f, float.NaN));
        Assert.Equal(0f, Rules.Duration(0f, 2f));
        Assert.True(float.IsNaN(Rules.Duration(float.NaN, 2f)));
        // Food accepts names carrying the "(Clone)" suffix, and rejects null and the foundry.
        Assert.True(Rules.Food("piece_oven(Clone)"));
        Assert.False(Rules.Food(null));
        Assert.False(Rules.Food("piece_FrostFoundry"));
    }
}
