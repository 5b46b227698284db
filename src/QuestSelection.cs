using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaxmansOrders
{
    // Väljer nivåns scenario: högst ett per nivå, och samma scenario kommer inte tillbaka
    // förrän två andra har förekommit.
    internal static class QuestSelection
    {
        internal static Plugin.QuestType Pending;

        /// <summary>
        /// The scenarios of the last two levels that started one, oldest first.
        /// </summary>
        internal static readonly List<Plugin.QuestType> Recent = new List<Plugin.QuestType>();

        // Host, when the level's enemies are set up.
        internal static void Roll()
        {
            Pending = Plugin.TestForceQuest.Value;
            if (Pending != Plugin.QuestType.None) return;

            int players = SemiFunc.IsMultiplayer() && PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.PlayerCount : 1;
            List<Plugin.QuestType> allowed = new List<Plugin.QuestType>();
            if (players >= Plugin.NuggetMinPlayers.Value) allowed.Add(Plugin.QuestType.GoldNugget);
            if (players >= Plugin.ImposterMinPlayers.Value) allowed.Add(Plugin.QuestType.Imposter);
            if (Plugin.GlassEnabled.Value) allowed.Add(Plugin.QuestType.Glass);
            if (Plugin.RubberEnabled.Value) allowed.Add(Plugin.QuestType.Rubber);
            if (Plugin.ChaosEnabled.Value) allowed.Add(Plugin.QuestType.Chaos);
            allowed.RemoveAll(Recent.Contains);

            // Each allowed scenario gets its own chance, tried in random order.
            while (allowed.Count > 0)
            {
                int i = Random.Range(0, allowed.Count);
                if (Random.Range(0f, 1f) < Plugin.QuestChance.Value)
                {
                    Pending = allowed[i];
                    return;
                }
                allowed.RemoveAt(i);
            }
        }

        internal static void Started(Plugin.QuestType type)
        {
            Recent.Add(type);
            if (Recent.Count > 2) Recent.RemoveAt(0);
        }
    }

    // En QuestDirector per nivå, hos värden och hos varje klient; den förstörs med nivån.
    [HarmonyPatch(typeof(LevelGenerator), "Start")]
    internal static class DirectorPatch
    {
        private static void Postfix() => new GameObject("TaxmansOrders Director").AddComponent<QuestDirector>();
    }
}
