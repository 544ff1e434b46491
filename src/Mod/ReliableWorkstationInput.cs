using System;
using HarmonyLib;
using UnityEngine;

namespace ReliableStationSafety
{
    // Client-local validation marker for one remote food input RPC.
    public sealed class PendingFood : MonoBehaviour
    {
        internal bool Waiting;
        internal string Input, Output;
        internal long Owner;
        internal string[] Before;
        internal float Started;
        internal int AcceptedSlot = -1;
        internal void Observe(long sender, int slot, string item)
        {
            // Only visual updates from the owner recorded in Begin, and within the snapshot's slot
            // range, are counted.
            if (!Waiting || sender != Owner || slot < 0 || slot >= Before.Length) return;
            // Remember the slot this input landed in, then wait for that slot to become empty again.
            if (Before[slot] == "" && (item == Input || item == Output)) AcceptedSlot = slot;
            if (slot == AcceptedSlot && item == "") Waiting = false;
        }
        internal bool Confirmed(ZDO state)
        {
            // A cleared marker never blocks. Otherwise only a slot that was empty in the snapshot
            // and now shows the input or its output resolves it.
            if (!Waiting) return true;
            // Resolved once a previously empty slot shows this input or its output.
            for (int i = 0; i < Before.Length; i++)
            {
                string current = state.GetString("slot" + i, "");
                if (Before[i] == "" && (current == Input || current == Output))
                {
                    Waiting = false;
                    return true;
                }
            }
            return false;
        }
    }
    // Client-local record of one remote food input, checked once CookItem has finished.
    internal sealed class FoodAttempt
    {
        internal PendingFood Pending;
        internal Inventory Inventory;
        internal string Name;
        internal int Count;
    }
    // Validates food inputs to stations owned by another peer before the native path sends them.
    internal static class RemoteFoodInput
    {
        const string CapacityKey = "reliable_workstations_food_capacity";
        /// <summary>
        /// The owner id published beside the capacity lets clients ignore a value left behind by a
        /// previous owner.
        /// </summary>
        const string OwnerKey = "reliable_workstations_food_capacity_owner";
        internal static int NativeCapacity(string name)
        {
            name = (name ?? "").Replace("(Clone)", "").Trim();
            // These values are the fallback when no valid capacity is published. A result of 0
            // makes Publish skip the station.
            if (name == "piece_oven") return 4;
            if (name == "piece_cookingstation_iron") return 5;
            if (name == "piece_cookingstation") return 2;
            return 0;
        }

        // The owner publishes its effective capacity and its own id into the station ZDO.
        internal static void Publish(CookingStation station)
        {
            if (NativeCapacity(station.name) == 0 || station.m_slots == null) return;
            var view = station.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            zdo.Set(CapacityKey, station.m_slots.Length);
            zdo.Set(OwnerKey, zdo.GetOwner());
        }

        // Clears a pending input once the station state shows it.
        internal static void ObserveSnapshot(CookingStation station)
        {
            var pending = station.GetComponent<PendingFood>();
            if (pending == null || !pending.Waiting) return;
            var view = station.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) pending.Confirmed(view.GetZDO());
        }

        // Returns whether the native input may proceed; only one input per station is pending at a time.
        internal static bool Begin(CookingStation station, Player player, ItemDrop.ItemData item, out FoodAttempt attempt, out string message)
        {
            attempt = null; message = null;
            var view = station.GetComponent<ZNetView>();
            // An item no longer in the inventory or with an empty stack is not offered.
            if (item == null || item.m_dropPrefab == null || !player.GetInventory().ContainsItem(item) || item.m_stack <= 0
                || view == null || !view.IsValid() || !view.HasOwner() || player.IsDead() || player.IsTeleporting()
                || !PrivateArea.CheckAccess(station.transform.position, 0f, false, true)) return false;
            var zdo = view.GetZDO();
            var pending = station.GetComponent<PendingFood>();
            // A new marker starts out not waiting, so the first input is never blocked.
            if (pending == null) pending = station.gameObject.AddComponent<PendingFood>();
            if (!pending.Confirmed(zdo))
            {
                // The message appears only after 3 s of waiting. Before that, the input is refused
                // silently.
                if (Time.unscaledTime - pending.Started > 3f)
                    message = "Waiting for the station's previous food input to appear. Remaining food is still in your inventory.";
                return false;
            }
            int configured = NativeCapacity(station.name);
            // The published value is accepted only between the native capacity and the 32-slot cap
            // that Rules.Slots also uses.
            int published = zdo.GetInt(CapacityKey, 0);
            // Only a value published by the current owner may widen the native capacity.
            if (zdo.GetLong(OwnerKey, 0) == zdo.GetOwner() && published >= configured && published <= 32) configured = published;
            // Never count more slots than this station exposes.
            configured = Math.Min(configured, station.m_slots.Length);
            // Exact raw ZDO representation of each existing entry.
            var before = new string[configured];
            // Raw slot strings are snapshotted here so Confirmed and Observe can later find the
            // slot where the input landed.
            bool free = false;
            for (int index = 0; index < configured; index++)
            {
                before[index] = zdo.GetString("slot" + index, "");
                if (before[index] == "") free = true;
            }
            if (!free)
            {
                message = "The station's confirmed cooking slots are full. Remaining food is still in your inventory.";
                return false;
            }
            // A non-cookable input is left to the native path.
            string output = null;
            foreach (var recipe in station.m_conversion)
                if (recipe.m_from != null && recipe.m_from.name == item.m_dropPrefab.name) { output = recipe.m_to != null ? recipe.m_to.name : null; break; }
            // No pending marker is set for such an input, so it never blocks later inputs.
            if (output == null) return true;
            var inventory = player.GetInventory();
            pending.Input = item.m_dropPrefab.name; pending.Output = output; pending.Before = before;
            pending.Owner = zdo.GetOwner(); pending.Started = Time.unscaledTime; pending.AcceptedSlot = -1; pending.Waiting = true;
            // Count is the total of items with this name, which Finish compares against after
            // CookItem.
            attempt = new FoodAttempt { Pending = pending, Inventory = inventory, Name = item.m_shared.m_name, Count = inventory.CountItems(item.m_shared.m_name) };
            return true;
        }

        internal static void Finish(FoodAttempt attempt)
        {
            // If the total did not drop, nothing was consumed, so the marker is cleared rather
            // than left blocking the station.
            if (attempt != null && attempt.Pending != null && attempt.Inventory.CountItems(attempt.Name) >= attempt.Count)
                attempt.Pending.Waiting = false;
        }
    }

    // Refresh any pending input before each cooking attempt.
    [HarmonyPatch(typeof(CookingStation), "CookItem")]
    internal static class FoodInputObservation
    {
        /// <summary>
        /// A priority above First runs this before InputPatch, so Begin sees a refreshed marker.
        /// </summary>
        [HarmonyPriority(Priority.First + 1)]
        internal static void Prefix(CookingStation __instance)
        {
            RemoteFoodInput.ObserveSnapshot(__instance);
        }
    }

    // Slot visual updates show where a pending input landed and when that slot empties.
    [HarmonyPatch(typeof(CookingStation), "RPC_SetSlotVisual")]
    internal static class FoodVisualObservation
    {
        static void Postfix(CookingStation __instance, long __0, int __1, string __2)
        {
            var pending = __instance.GetComponent<PendingFood>();
            if (pending != null) pending.Observe(__0, __1, __2);
        }
    }

    // Publish effective capacity for remote clients — after the optional owner-only expansion.
    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class FoodCapacityAdvertisement
    {
        /// <summary>
        /// Each cooking update also refreshes a pending input from the current station state.
        /// </summary>
        static void Prefix(CookingStation __instance)
        {
            RemoteFoodInput.ObserveSnapshot(__instance);
        }
        static void Postfix(CookingStation __instance)
        {
            RemoteFoodInput.Publish(__instance);
        }
    }
}
