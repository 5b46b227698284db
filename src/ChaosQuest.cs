using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace TaxmansOrders
{
    // ---------------------------------------------------------------
    // CHAOS
    // Every enemy type in the catalogue, several times over, and each
    // player gets a handful of weapons with endless ammo.
    // ---------------------------------------------------------------

    internal static class Chaos
    {
        internal static bool Active;
        private static float nextRefill;

        // Called from the EnemyDirector.AmountSetup postfix.
        internal static void OnEnemyAmount(EnemyDirector director)
        {
            // Active is cleared before the roll, so a level that does not roll Chaos never
            // inherits the previous level's Chaos state.
            Active = false;
            QuestSelection.Roll();
            if (QuestSelection.Pending != Plugin.QuestType.Chaos) return;

            // Collect every enemy setup already offered by the director
            // itself so the chaos spawns the enemies it has catalogued.
            List<EnemySetup> pool = new List<EnemySetup>();
            // Any difficulty list may be null. A setup listed in more than one tier is pooled
            // once, so it is not weighted double in the random pick.
            foreach (List<EnemySetup> list in new List<EnemySetup>[]
            {
                director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3
            })
            {
                if (list == null) continue;
                foreach (EnemySetup setup in list)
                {
                    if (setup != null && setup.spawnObjects != null && setup.spawnObjects.Count > 0
                        && !pool.Contains(setup)) pool.Add(setup);
                }
            }

            // Extra enemies on top of the normal amount.
            // The multiplier scales with player count (see EnemyMultiplier).
            int normal = director.totalAmount;
            float mult = EnemyMultiplier(out int players);
            // Example: 6 normal enemies at x2.5 give round(6 * 1.5) = 9 extra. A multiplier below
            // 1 would give a negative count, which is clamped to 0.
            int extra = Mathf.Max(0, Mathf.RoundToInt(normal * (mult - 1f)));
            for (int i = 0; i < extra && pool.Count > 0; i++)
            {
                EnemySetup pick = pool[UnityEngine.Random.Range(0, pool.Count)];
                // Each pick goes into both lists, so the two grow together.
                director.enemyList.Add(pick);
                director.enemyListCurrent.Add(pick);
            }
            director.totalAmount += extra;
            Plugin.Log.LogInfo($"TOTAL CHAOS: {normal} + {extra} monster (x{mult:0.#} för {players} spelare, bland {pool.Count} typer).");
        }

        // More players, more enemies, so a full lobby is not a free rest.
        private static float EnemyMultiplier(out int players)
        {
            // Single player, or no room, counts as one player. Example: base 1, per-player 0.5 and
            // 4 players give 3, unless ChaosEnemyMax is lower.
            players = SemiFunc.IsMultiplayer() && PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.PlayerCount : 1;
            return Mathf.Min(Plugin.ChaosEnemyBase.Value + Plugin.ChaosEnemyPerPlayer.Value * players,
                Plugin.ChaosEnemyMax.Value);
        }

        // Host: the modifier goes out to every client, then the
        // announcement and the weapons.
        internal static void Begin()
        {
            // Active is set locally before the modifier goes out, so the drain patches and
            // HostTick already apply when the weapons spawn.
            Apply();
            QuestNetwork.SendModifier(3);
            QuestDirector.Say("<b><color=#FF3030>TOTAL CHAOS</color></b>\nEvery monster in the catalogue is here. Several times over."
                + " Everyone gets three weapons. Ammo is on the house. <b>Survive.</b>");
            GiveWeapons();
        }

        internal static void Apply() { Active = true; Plugin.Log.LogInfo("Nivåvillkor: TOTAL CHAOS."); }
        internal static void Reset() { Active = false; }

        // ----- weapons in the truck -------------------------------

        private static void GiveWeapons()
        {
            // The actual Item objects registered by the game, never
            // hard-coded prefab names.
            List<Item> pool = new List<Item>();
            foreach (Item item in StatsManager.instance.itemDictionary.Values)
            {
                if (item == null || item.disabled || item.prefab == null || !item.prefab.IsValid()) continue;
                if (item.itemType == SemiFunc.itemType.gun || item.itemType == SemiFunc.itemType.melee
                    || item.itemType == SemiFunc.itemType.tool) pool.Add(item);
            }
            if (pool.Count == 0) { Plugin.Log.LogWarning("Hittade inga vapen att dela ut."); return; }

            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (player == null || player.isDisabled) continue;
                List<string> given = new List<string>();
                // At least one weapon per player, even if the config is zero or negative.
                for (int i = 0; i < Mathf.Max(1, Plugin.ChaosWeaponsPerPlayer.Value); i++)
                {
                    Item item = pool[UnityEngine.Random.Range(0, pool.Count)];
                    // Example: i = 0, 1, 2 sit at -0.6, 0 and +0.6 along the player's right, each
                    // 0.3 higher than the last, so the items do not spawn inside each other.
                    Vector3 spread = player.transform.right * ((i - 1) * 0.6f);
                    Vector3 at = player.transform.position + player.transform.forward * 0.9f + spread
                        + Vector3.up * (1.2f + 0.3f * i);
                    Quaternion rot = Quaternion.LookRotation(player.transform.forward) * item.spawnRotationOffset;
                    // Online, a room object belongs to the room rather than to the host's client.
                    // Offline, the prefab is instantiated directly.
                    GameObject spawned = SemiFunc.IsMultiplayer()
                        ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, at, rot)
                        : UnityEngine.Object.Instantiate(item.prefab.Prefab, at, rot);
                    // Only items that actually spawned are logged as given.
                    if (spawned != null) given.Add(item.itemName);
                }
                Plugin.Log.LogInfo($"Vapen till {player.playerName}: {string.Join(", ", given)}.");
            }
        }

        // ----- endless ammo ----------------------------------------

        // Host, once a second: every battery on the map is topped up,
        // so the guns keep their ammo for the whole level.
        internal static void HostTick()
        {
            // The scene-wide FindObjectsByType search runs at most once per second, not every
            // frame.
            if (!Active || Time.time < nextRefill) return;
            nextRefill = Time.time + 1f;

            foreach (ItemBattery battery in UnityEngine.Object.FindObjectsByType<ItemBattery>(
                FindObjectsSortMode.None))
            {
                if (battery == null || battery.itemAttributes == null) continue;
                // Only batteries below 99 or missing a bar are reset, so full ones are not
                // rewritten every second.
                if (battery.batteryLife < 99f || battery.batteryLifeInt < battery.batteryBars)
                    battery.SetBatteryLife(100);
            }
        }
    }

    // More enemies, added after the game has decided the counts.
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    internal static class ChaosAmountPatch
    {
        private static void Postfix(EnemyDirector __instance) => Chaos.OnEnemyAmount(__instance);
    }

    // Enemies that despawn during the Chaos level drop no valuable.
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    internal static class ChaosOrbPatch
    {
        private static void Prefix(EnemyParent __instance)
        {
            if (!Chaos.Active || __instance.Enemy == null || __instance.Enemy.Health == null) return;
            // A prefix runs before Despawn, so the flag is already off when Despawn runs.
            __instance.Enemy.Health.spawnValuable = false;
        }
    }

    // Endless ammo: batteries are the guns' ammunition in this game, so
    // the game's own drain never takes life out of a battery during Chaos.
    [HarmonyPatch(typeof(ItemBattery), "Drain")]
    internal static class ChaosDrainPatch
    {
        /// <summary>
        /// Returning false skips the original Drain. Outside Chaos the original runs unchanged.
        /// </summary>
        private static bool Prefix() => !Chaos.Active;
    }

    // ...and no full bar is removed either.
    [HarmonyPatch(typeof(ItemBattery), "RemoveFullBar")]
    internal static class ChaosBarPatch
    {
        private static bool Prefix() => !Chaos.Active;
    }
}
