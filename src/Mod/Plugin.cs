/*
 * Customizes Valheim cooking stations and the Frost Foundry through Harmony patches, configured by
 * BepInEx settings read in Awake. Each station gets a one-time Awake setup that copies its
 * conversions with scaled times and can add cloned food slots and effects. A CookItem prefix
 * handles the local player's input itself: food for a station owned by another peer goes to
 * RemoteFoodInput, and food for a locally owned station is deducted and written through the native
 * add RPC, with a rollback if that fails. An UpdateCooking postfix drops completed items through
 * the native output RPC. Two plugin-wide fault flags turn input handling and automatic output off
 * until restart after any exception.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ReliableStationSafety;
using UnityEngine;
namespace ReliableCooking
{
    [BepInIncompatibility("aedenthorn.CookingStationTweaks")]
    [BepInPlugin(Id, "Reliable Cooking", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll(Id) removes only this plugin's patches.
        /// </summary>
        public const string Id = "au.quarazo.reliablecooking";
        public const string Version = "0.1.2";
        /// <summary>
        /// Static patch classes reach the plugin through this field; it is null before Awake and
        /// after OnDestroy, so each patch checks it first.
        /// </summary>
        internal static Plugin Instance;
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<bool> PreventBurning, AutoPop, AutoPopCasts;
        internal ConfigEntry<float> SlotMultiplier, CookTimeMultiplier, CastTimeMultiplier;
        Harmony harmony;
        /// <summary>
        /// Set once an exception is caught and never cleared here, so input interception or
        /// automatic output stays off until restart.
        /// </summary>
        bool inputFaulted, outputFaulted;
        float nextInputMessage;

        /// <summary>
        /// Throttles player feedback to one message per 1.5 seconds of unscaled time; messages
        /// inside the window are dropped, not queued or logged. For example, calls at 10.0 s and
        /// 11.0 s show only the first, and a call at 11.6 s shows again.
        /// </summary>
        void InputMessage(Player player, string message)
        {
            if (Time.unscaledTime < nextInputMessage)
                return;
            nextInputMessage = Time.unscaledTime + 1.5f;
            Logger.LogInfo("[Input] " + message);
            player.Message(MessageHud.MessageType.TopLeft, "Reliable Cooking: " + message);
        }
        /// <summary>
        /// True only for a valid view owned by this client, a living player who is not teleporting,
        /// and a position the ward check allows; InputPatch calls it again before each station
        /// write because ownership can change in between.
        /// </summary>
        static bool CanWrite(CookingStation station, ZNetView view, Player player)
        {
            // A client merely waiting for chunk ownership keeps local inventory and shows a message/log.
            return view != null && view.IsValid() && view.IsOwner() && !player.IsDead() && !player.IsTeleporting()
                && PrivateArea.CheckAccess(station.transform.position, 0f, false, true);
        }

        void Awake()
        {
            Instance = this;
            Enabled = Config.Bind("General", "Enabled", true, "Enable at startup. Restart after changes; empty extra cooking slots before reducing capacity/removing the mod.");
            PreventBurning = Config.Bind("Food", "PreventBurning", true, "Keep cooked food from burning on supported food stations.");
            AutoPop = Config.Bind("Food", "AutoPop", true, "Drop all completed food beside locally owned stations in the same update using Valheim's native output handler.");
            // The range validator keeps the value within 1 to 8; Rules.Slots clamps it again to 32
            // total slots.
            SlotMultiplier = Config.Bind("Food", "SlotMultiplier", 1f,
                new ConfigDescription("Default keeps vanilla capacity for mixed-mod groups. Opt-in extra food slots require matching settings on every potential owner, including server. Never resize the Frost Foundry. Empty extra slots before reducing; restart required.",
                    new AcceptableValueRange<float>(1f, 8f)));
            CookTimeMultiplier = Config.Bind("Food", "CookTimeMultiplier", 1f,
                new ConfigDescription("Food cooking-time multiplier. Restart required.", new AcceptableValueRange<float>(0.05f, 10f)));
            CastTimeMultiplier = Config.Bind("Foundry", "CastTimeMultiplier", 1f,
                new ConfigDescription("Frost Foundry processing-time multiplier. 1 preserves native timing and fuel cost; changing time changes fuel consumed. Restart required.", new AcceptableValueRange<float>(0.05f, 10f)));
            // Off by default: casts are expensive one-of-a-kind gear, so by default they stay on the
            // foundry for the crafter to collect. Opt in to have them drop like completed food.
            AutoPopCasts = Config.Bind("Foundry", "AutoPopCasts", false,
                "Opt in to dropping completed casts beside the locally owned foundry. Requires a living local player for native crafter attribution. Default leaves gear on the foundry.");
            try
            {
                // All seven reflected members must resolve; throwing here skips patching entirely
                // and the catch undoes anything already applied.
                if (Done == null || Remove == null || ItemDone == null || AddInput == null || FreeSlot == null || AllowedInput == null || InventoryChanged == null)
                    throw new MissingMethodException("CookingStation output API unavailable");
                // PatchAll with no argument applies every HarmonyPatch class in the calling
                // assembly.
                harmony = new Harmony(Id); harmony.PatchAll();
                Logger.LogInfo("Reliable Cooking " + Version + " loaded. Food slots are expandable; Frost Foundry keeps its native slot and switches. Inspired by modauthor's Cooking Station Tweaks.");
            }
            catch (Exception exc) { if (harmony != null) harmony.UnpatchAll(Id); Logger.LogError(exc); }
        }

        void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchAll(Id);
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Changes the station's fields only after every clone has been created, so a failure
        /// leaves the original arrays and conversions in place; clones made before the failure are
        /// destroyed and the exception rethrown to SetupPatch.
        /// </summary>
        internal static void Configure(CookingStation station, float slots, float foodTime, float castTime, bool noBurn)
        {
            // The Configured marker keeps a second call from scaling times or adding slots again.
            if (station.GetComponent<Configured>() != null) return;
            bool food = Rules.Food(station.name);
            bool foundry = station.name.Replace("(Clone)", "").Trim() == "piece_FrostFoundry";
            if (!food && !foundry) return;
            // Copy conversion records so the multiplier never compounds across stations.
            var conversions = new List<CookingStation.ItemConversion>();
            foreach (var conversion in station.m_conversion)
                conversions.Add(new CookingStation.ItemConversion { m_from = conversion.m_from, m_to = conversion.m_to, m_cookTime = Rules.Duration(conversion.m_cookTime, food ? foodTime : castTime) });
            // Missing slot arrays count as zero, which Rules.Slots leaves unchanged.
            int old = station.m_slots == null ? 0 : station.m_slots.Length;
            // Crafter-recording stations never expand: a second input slot could then let "take all"
            // move an unbounded material stack instantly beside the station.
            int count = Rules.Slots(old, slots, food && !station.m_recordCrafter && !station.m_moveObjectWhileCooking);
            // These default to the current arrays so the assignments below rewrite the same values
            // when no slots are added.
            var slotsNow = station.m_slots; var done = station.m_donePS; var burnt = station.m_burntPS;
            var created = new List<GameObject>();
            try
            {
                if (count > old)
                {
                    // Keep original objects/references and append only new mounting points.
                    Transform[] expanded = new Transform[count];
                    // Original transforms keep their indices, so existing slot keys "slot0" onward
                    // still refer to the same mounting points.
                    Array.Copy(station.m_slots, expanded, old);
                    for (int i = old; i < count; i++)
                    {
                        // Sources cycle through the originals: with old 2 and count 5, new slots
                        // 2, 3 and 4 clone slots 0, 1 and 0. Rules.Slots only grows stations with
                        // at least two slots, so old is never zero here.
                        Transform source = station.m_slots[(i - old) % old];
                        Transform clone = UnityEngine.Object.Instantiate(source.gameObject, source.parent, false).transform;
                        created.Add(clone.gameObject); clone.name = "ReliableCooking_slot_" + i;
                        // New slots are spaced between the first and last original slot, never
                        // beyond them: with old 2 and count 5, part is 1/4, 2/4 and 3/4.
                        float part = (i - old + 1f) / (count - old + 1f);
                        clone.position = Vector3.Lerp(station.m_slots[0].position, station.m_slots[old - 1].position, part);
                        expanded[i] = clone;
                    }
                    slotsNow = expanded;
                    // Effect arrays are grown to the new slot count so each slot index has
                    // matching done and burnt effects.
                    done = Expand(station.m_donePS, slotsNow, created);
                    burnt = Expand(station.m_burntPS, slotsNow, created);
                }
                station.gameObject.AddComponent<Configured>();
                station.m_slots = slotsNow; station.m_donePS = done; station.m_burntPS = burnt;
                station.m_conversion = conversions;
                // Only food stations lose overcooking; the foundry keeps its setting.
                if (food && noBurn) station.m_canOvercookItems = false;
            }
            catch
            {
                // Destroy is deferred by Unity, so each clone is deactivated first to hide it at
                // once.
                foreach (var clone in created) if (clone) { clone.SetActive(false); UnityEngine.Object.Destroy(clone); }
                throw;
            }
        }

        /// <summary>
        /// Returns a null or empty array unchanged. Existing entries are reused; each extra entry
        /// clones effect i modulo the original count and keeps that effect's offset from its own
        /// slot, so an effect 0.1 above slot 0 ends up 0.1 above its new slot.
        /// </summary>
        static ParticleSystem[] Expand(ParticleSystem[] source, Transform[] slots, List<GameObject> created)
        {
            if (source == null || source.Length == 0) return source;
            var expanded = new ParticleSystem[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                if (i < source.Length) { expanded[i] = source[i]; continue; }
                int from = i % source.Length;
                var clone = UnityEngine.Object.Instantiate(source[from].gameObject, source[from].transform.parent, false);
                created.Add(clone);
                clone.name = "ReliableCooking_effect_" + i;
                clone.transform.position = slots[i].position + source[from].transform.position - slots[from].position;
                expanded[i] = clone.GetComponent<ParticleSystem>();
            }
            return expanded;
        }

        /// <summary>
        /// Private native members are resolved by name and are null when absent, which Awake turns
        /// into a skipped patch.
        /// </summary>
        static readonly System.Reflection.MethodInfo AddInput =
            AccessTools.Method(typeof(CookingStation), "RPC_AddItem");
        static readonly System.Reflection.MethodInfo FreeSlot =
            AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
        static readonly System.Reflection.MethodInfo AllowedInput =
            AccessTools.Method(typeof(CookingStation), "IsItemAllowed", new[] { typeof(ItemDrop.ItemData) });
        static readonly System.Reflection.MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        // Intercepts the local player's input on food stations and the Frost Foundry.
        [HarmonyPatch(typeof(CookingStation), "CookItem")]
        internal static class InputPatch
        {
            /// <summary>
            /// Runs after other prefixes; if one of them already cancelled the original, this
            /// prefix does nothing and keeps it cancelled.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(CookingStation __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result, bool __runOriginal, out FoodAttempt __state)
            {
                __state = null;
                if (!__runOriginal) return false;
                var mod = Plugin.Instance;
                var player = __0 as Player;
                // Non-local players, disabled mode and other station types fall through to native
                // CookItem.
                if (mod == null || !mod.Enabled.Value || player == null || player != Player.m_localPlayer || (!Rules.Food(__instance.name) && __instance.name.Replace("(Clone)", "").Trim() != "piece_FrostFoundry"))
                    return true;
                // Every path that returns false below reports that nothing was cooked unless
                // success is set at the end.
                __result = false;
                var view = __instance.GetComponent<ZNetView>();
                // After a fault, input is refused without touching the inventory or the station.
                if (mod.inputFaulted)
                {
                    mod.InputMessage(player, "Inputs paused after an error; restart before retrying. No new input consumed.");
                    return false;
                }
                try
                {
                    // Food for a station owned by another peer is validated before the native path sends it.
                    if (Rules.Food(__instance.name) && view != null && view.IsValid() && view.HasOwner() && !view.IsOwner())
                    {
                        // The return value decides whether native CookItem runs; __state carries
                        // the attempt to the Finalizer.
                        bool sent = RemoteFoodInput.Begin(
                            __instance, player, __1, out __state, out string response);
                        if (response != null) mod.InputMessage(player, response);
                        return sent;
                    }
                    if (!CanWrite(__instance, view, player))
                    {
                        mod.InputMessage(player, "Station is remote-owned, loading or protected. Food kept in your inventory; cooking settings apply when this client owns it.");
                        return false;
                    }
                    // Mirror the native cook preconditions and RPC mutation.
                    if (__1 == null || __1.m_dropPrefab == null) return false;
                    // Incompatible items go to the native path, and nothing is deducted here.
                    foreach (var incompatible in __instance.m_incompatibleItems)
                        if (incompatible.m_item && incompatible.m_item.m_itemData.m_shared.m_name == __1.m_shared.m_name) return true;
                    if (!(bool)AllowedInput.Invoke(__instance, new object[] { __1 })) return true;
                    int slot = (int)FreeSlot.Invoke(__instance, null);
                    var inventory = player.GetInventory();
                    // No free slot, an item no longer held, or an empty stack means nothing is
                    // consumed.
                    if (slot < 0 || !inventory.ContainsItem(__1) || __1.m_stack <= 0) return false;
                    var zdo = view.GetZDO(); string key = "slot" + slot;
                    // The slot is reread and ownership rechecked just before the deduction.
                    if (zdo.GetString(key, "") != "" || !CanWrite(__instance, view, player)) return false;
                    // The index and original stack are saved so a failed write can put the item
                    // back in the same place.
                    var items = inventory.GetAllItems(); int i = items.IndexOf(__1), was = __1.m_stack;
                    __1.m_stack--; if (__1.m_stack == 0) items.Remove(__1);
                    try
                    {
                        // Restore the deducted item if the station write fails or is rejected.
                        if (!CanWrite(__instance, view, player)) throw new InvalidOperationException("Ownership changed before station input.");
                        // Success is judged by the slot key becoming non-empty, not by the invoke
                        // returning.
                        AddInput.Invoke(__instance, new object[] { ZDOMan.GetSessionID(), __1.m_dropPrefab.name, __1.m_cheated });
                        if (zdo.GetString(key, "") == "") throw new InvalidOperationException("Station did not accept its input.");
                    }
                    catch
                    {
                        // The item is restored only while the slot is still empty; if the station
                        // recorded it, the deduction stands so the item is not returned twice.
                        if (zdo.GetString(key, "") == "")
                        {
                            __1.m_stack = was;
                            if (!items.Contains(__1)) items.Insert(Math.Min(i, items.Count), __1);
                        }
                        // The inventory change notification is sent on both the failure and
                        // success paths.
                        InventoryChanged.Invoke(inventory, new object[] { false, false });
                        throw;
                    }
                    InventoryChanged.Invoke(inventory, new object[] { false, false }); __result = true;
                }
                catch (Exception exception)
                {
                    // Any exception here, including the rethrow from the rollback, stops further
                    // input handling until restart.
                    mod.inputFaulted = true; mod.Logger.LogError("Station inputs paused until restart after error; inspect inventory and station before retrying. " + exception);
                }
                // Native CookItem is always skipped once this prefix has handled the input itself.
                return false;
            }

            /// <summary>
            /// Runs even when the prefix or CookItem throws, passes any exception on unchanged, and
            /// Finish ignores a null state.
            /// </summary>
            static Exception Finalizer(Exception __exception, FoodAttempt __state)
            {
                RemoteFoodInput.Finish(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(CookingStation), "Awake")]
        internal static class SetupPatch
        {
            /// <summary>
            /// Runs ahead of other Awake prefixes so the arrays are already changed before the
            /// native Awake body.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(CookingStation __instance)
            {
                var mod = Instance;
                if (mod == null || !mod.Enabled.Value) return;
                try { Configure(__instance, mod.SlotMultiplier.Value, mod.CookTimeMultiplier.Value, mod.CastTimeMultiplier.Value, mod.PreventBurning.Value); }
                catch (Exception exception)
                {
                    // Keep the original slot arrays/conversions intact rather than leaving a partial
                    // customization, and never throw into native initialization.
                    __instance.gameObject.AddComponent<ConfigurationFailed>();
                    // The marker above makes CompletePatch skip this station.
                    mod.Logger.LogError("Station customization skipped; original station arrays retained and native initialization continues. Station=" + __instance.name + "; " + exception);
                }
            }
        }

        // Resolved once; a missing native member keeps the mod from patching at startup.
        static readonly System.Reflection.MethodInfo Done =
            AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        /// <summary>
        /// Checked in Awake together with the other reflected members.
        /// </summary>
        static readonly System.Reflection.MethodInfo ItemDone =
            AccessTools.Method(typeof(CookingStation), "IsItemDone");
        static readonly System.Reflection.MethodInfo Remove =
            AccessTools.Method(typeof(CookingStation), "RPC_RemoveDoneItem");

        // Drops completed items through the native output handler after each cooking update.
        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        internal static class CompletePatch
        {
            /// <summary>
            /// Acts only on the owning client, after every cooking update, and never on a station
            /// whose setup failed.
            /// </summary>
            static void Postfix(CookingStation __instance, ZNetView ___m_nview)
            {
                var mod = Plugin.Instance;
                if (mod == null || mod.outputFaulted || !mod.Enabled.Value || __instance.GetComponent<ConfigurationFailed>() != null || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
                bool food = Rules.Food(__instance.name);
                bool foundry = __instance.name.Replace("(Clone)", "").Trim() == "piece_FrostFoundry";
                // Food needs AutoPop and the foundry needs AutoPopCasts; any other station returns
                // here.
                if (!(food && mod.AutoPop.Value) && !(foundry && mod.AutoPopCasts.Value)) return;
                // Crafter-recording stations attribute their output to the local player, so they
                // need a living one.
                if (__instance.m_recordCrafter && (!Player.m_localPlayer || Player.m_localPlayer.IsDead()))
                    return;
                try
                {
                    // HaveDoneItem gates each pass; IsItemDone finds the completed slot.
                    for (int popped = 0; popped < __instance.m_slots.Length; popped++)
                    {
                        // At most one pass per slot per update; each pass rechecks HaveDoneItem
                        // and ownership, so the loop ends once nothing is done.
                        if (!(bool)Done.Invoke(__instance, null) || !___m_nview.IsValid() || !___m_nview.IsOwner()) break;
                        var zdo = ___m_nview.GetZDO(); int output = -1;
                        // Finds the first non-empty slot the native check reports as done.
                        for (int i = 0; i < __instance.m_slots.Length; i++)
                        {
                            string item = zdo.GetString("slot" + i, "");
                            if (item != "" && (bool)ItemDone.Invoke(__instance, new object[] { item })) { output = i; break; }
                        }
                        if (output < 0 || !___m_nview.IsValid() || !___m_nview.IsOwner()) break;
                        // Called with sender 0 and a point one unit in front of the station; the
                        // found slot is used afterwards only to confirm it was cleared.
                        Remove.Invoke(__instance, new object[] { 0L, __instance.transform.position + __instance.transform.forward, 1 });
                        // Stop rather than loop if native output leaves its slot set.
                        if (zdo.GetString("slot" + output, "") != "") throw new InvalidOperationException("Native output did not clear the completed slot; automatic output will not retry.");
                    }
                }
                catch (Exception exception) { mod.outputFaulted = true; mod.Logger.LogError("Automatic output paused until restart after exception; inspect station before retrying. Configuration was not changed. " + exception); }
            }
        }
    }

    /// <summary>
    /// Marker components: Configured blocks a repeat setup, and ConfigurationFailed turns off
    /// automatic output for that station.
    /// </summary>
    public sealed class Configured : MonoBehaviour { }
    public sealed class ConfigurationFailed : MonoBehaviour { }
    internal static class Rules
    {
        /// <summary>
        /// Exact names after stripping "(Clone)" and surrounding whitespace; null counts as empty
        /// and is not food.
        /// </summary>
        internal static bool Food(string name)
        {
            name = (name ?? "").Replace("(Clone)", "").Trim();
            return name == "piece_cookingstation" || name == "piece_cookingstation_iron" || name == "piece_oven";
        }
        /// <summary>
        /// Non-food stations, stations with fewer than two slots and non-finite multipliers keep
        /// their count. Otherwise the result is at least the original and at most 32: an oven with
        /// 4 slots at 1.5 gets 6, and an iron station with 5 slots at 8 gets 40, clamped to 32.
        /// </summary>
        internal static int Slots(int original, float multiplier, bool food)
        {
            if (!food || original < 2 || float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return original;
            return Math.Max(original, Math.Min(32, (int)Math.Round(original * Math.Max(1f, multiplier))));
        }
        /// <summary>
        /// Non-positive or non-finite times and non-finite multipliers return the original time.
        /// Otherwise the multiplier is clamped to 0.05–10 and the result is at least 1 second: 30 ×
        /// 0.05 gives 1.5, while 10 × 0.05 gives 0.5, raised to 1.
        /// </summary>
        internal static float Duration(float original, float multiplier)
        {
            if (original <= 0 || float.IsNaN(original) || float.IsInfinity(original)) return original;
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return original;
            return Math.Max(1f, original * Math.Max(0.05f, Math.Min(10f, multiplier)));
        }
    }
}
