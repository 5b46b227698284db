/*
 * Plugin entry point. It binds all configuration, registers networking and applies every Harmony
 * patch in the assembly. On the host, QuestDirector waits each level until the level is generated
 * and has a haul goal, starts whatever scenario QuestSelection left pending, and ticks host-side
 * scenario logic. It also queues Taxman messages and feeds them one at a time to the truck screen.
 * A separate patch hides the truck screen's regular chatter when configured.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TaxmansOrders
{
    // Taxmans uppdrag: var nivå kan en nugget, en imposter, ett glasnivå- eller ett
    // gumminivåvillkor, TOTAL CHAOS eller absolut ingenting komma. Samma scenario
    // kommer aldrig tillbaka förrän minst två andra har förekommit.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("obridor.core", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string Guid = "obridor.taxmansorders";
        public const string Name = "TaxmansOrders";
        public const string Version = "0.1.0";

        internal static ManualLogSource Log;

        internal static ConfigEntry<float> QuestChance;
        internal static ConfigEntry<bool> HideTaxmanChatter;

        internal static ConfigEntry<int> NuggetMinPlayers;
        internal static ConfigEntry<int> NuggetMinGrabbers;
        internal static ConfigEntry<float> NuggetRewardMultiplier;
        internal static ConfigEntry<int> NuggetMinReward;
        internal static ConfigEntry<int> NuggetMaxReward;
        internal static ConfigEntry<float> NuggetFragility;

        internal static ConfigEntry<QuestType> TestForceQuest;

        internal static ConfigEntry<bool> ChaosEnabled;
        internal static ConfigEntry<float> ChaosEnemyBase;
        internal static ConfigEntry<float> ChaosEnemyPerPlayer;
        internal static ConfigEntry<float> ChaosEnemyMax;
        internal static ConfigEntry<int> ChaosWeaponsPerPlayer;
        internal static ConfigEntry<bool> GlassEnabled;
        internal static ConfigEntry<bool> RubberEnabled;
        internal static ConfigEntry<float> GlassFragility;
        internal static ConfigEntry<float> GlassDurability;
        internal static ConfigEntry<float> RubberBounciness;
        internal static ConfigEntry<float> RubberPlayerBounce;
        internal static ConfigEntry<float> RubberMinBounceSpeed;

        internal static ConfigEntry<int> ImposterMinPlayers;
        internal static ConfigEntry<float> ImposterFirstMissionSeconds;
        internal static ConfigEntry<float> ImposterMissionSeconds;
        internal static ConfigEntry<float> ImposterMissionSecondsPerLevel;
        internal static ConfigEntry<float> ImposterMissionSecondsMax;

        internal enum QuestType { None, GoldNugget, Imposter, Glass, Rubber, Chaos }

        /// <summary>
        /// The debug setting defaults to None, so calls with a real scenario return false unless
        /// that scenario is forced.
        /// </summary>
        internal static bool Testing(QuestType quest)
        {
            return TestForceQuest.Value == quest;
        }

        private void Awake()
        {
            // Assigned first so that everything after it can log.
            Log = Logger;

            // Bind creates each entry with its default on first run and returns the saved value
            // afterwards. Section and key together identify the entry.
            QuestChance = Config.Bind("General", "ChancePerScenario", 0.1f,
                "Chans (0-1) per scenario och nivå (högst ett per nivå). Ett scenario kommer inte tillbaka förrän två andra har förekommit.");
            HideTaxmanChatter = Config.Bind("General", "HideTaxmanChatter", true,
                "Döljer Taxmans vanliga repliker på lastbilsskärmen (överallt). Orders, HowTheyDied och spelarnas meddelanden syns som vanligt.");

            NuggetMinPlayers = Config.Bind("Gold Nugget", "MinPlayers", 3,
                "Guldklumpen väljs bara när minst så här många spelare är med.");
            NuggetMinGrabbers = Config.Bind("Gold Nugget", "MinGrabbers", 3,
                "Antal spelare som måste hålla i klumpen samtidigt för att den ska gå att flytta.");
            NuggetRewardMultiplier = Config.Bind("Gold Nugget", "RewardMultiplier", 5f,
                "Belöning = nivåns kvot x detta (avrundat till hela tusental).");
            NuggetMinReward = Config.Bind("Gold Nugget", "MinReward", 25000,
                "Lägsta belöning i dollar.");
            NuggetMaxReward = Config.Bind("Gold Nugget", "MaxReward", 200000,
                "Högsta belöning i dollar.");
            NuggetFragility = Config.Bind("Gold Nugget", "Fragility", 60f,
                "Hur lätt klumpen tar skada (0-100, spelets skala). Skadan dras av från belöningen.");

            ImposterMinPlayers = Config.Bind("Imposter", "MinPlayers", 4,
                "Impostern väljs bara när minst så här många spelare är med.");
            ImposterFirstMissionSeconds = Config.Bind("Imposter", "FirstMissionSeconds", 300f,
                "Nedräkning (s) till imposterns första uppdrag.");
            ImposterMissionSeconds = Config.Bind("Imposter", "MissionSeconds", 360f,
                "Tid (s) för uppdraget på nivå 1. Misslyckas det exploderar impostern. Ett uppdrag per nivå.");
            ImposterMissionSecondsPerLevel = Config.Bind("Imposter", "MissionSecondsPerLevel", 60f,
                "Extra tid (s) per avklarad nivå (nivåerna blir större och svårare).");
            ImposterMissionSecondsMax = Config.Bind("Imposter", "MissionSecondsMax", 900f,
                "Längsta tid (s) för uppdraget.");

            ChaosEnabled = Config.Bind("Total Chaos", "Enabled", true, "TOTAL CHAOS kan väljas.");
            ChaosEnemyBase = Config.Bind("Total Chaos", "EnemyMultiplierBase", 2f,
                "Monstermultiplikator = bas + per spelare x antal spelare (alla monstertyper kan komma, oavsett nivå).");
            ChaosEnemyPerPlayer = Config.Bind("Total Chaos", "EnemyMultiplierPerPlayer", 1f,
                "Tillägg per spelare (standard: 1 spelare = x3, 2 = x4, 3 = x5).");
            ChaosEnemyMax = Config.Bind("Total Chaos", "EnemyMultiplierMax", 5f,
                "Tak för multiplikatorn.");
            ChaosWeaponsPerPlayer = Config.Bind("Total Chaos", "WeaponsPerPlayer", 3,
                "Antal slumpade vapen per spelare.");

            GlassEnabled = Config.Bind("Glass", "Enabled", true, "Glasnivån kan väljas.");
            RubberEnabled = Config.Bind("Rubber", "Enabled", true, "Gumminivån kan väljas.");
            GlassFragility = Config.Bind("Glass", "Fragility", 100f,
                "Glasnivå: hur lätt värdesaker går sönder (0-100, spelets skala).");
            GlassDurability = Config.Bind("Glass", "Durability", 15f,
                "Glasnivå: hur mycket värdesakerna tål (lägre = mer värde förloras per stöt).");
            RubberBounciness = Config.Bind("Rubber", "Bounciness", 0.95f,
                "Gumminivå: hur mycket föremål studsar (0-1).");
            RubberPlayerBounce = Config.Bind("Rubber", "PlayerBounce", 0.85f,
                "Gumminivå: hur högt spelare studsar tillbaka (andel av fallhastigheten).");
            RubberMinBounceSpeed = Config.Bind("Rubber", "MinBounceSpeed", 4f,
                "Gumminivå: lägsta fallhastighet (m/s) som ger en studs (vanliga steg studsar inte).");

            // Per its description, this forces one scenario every level, even alone, and the
            // imposter logic switches to short test timings.
            TestForceQuest = Config.Bind("Debug", "TestForceQuest", QuestType.None,
                "Endast för test: tvinga fram detta scenario varje nivå, även ensam " +
                "(guldklumpen: en spelare räcker; impostern: du, korta tider).");

            // Networking is registered before the patches are applied.
            QuestNetwork.Register();
            // Applies every HarmonyPatch class in this assembly, including those defined in the
            // other files.
            new Harmony(Guid).PatchAll();
            Log.LogInfo(Name + " " + Version + " laddad.");
        }
    }

    // Väljer nivåns scenario och köar Taxmans meddelanden till lastbilsskärmen.
    internal sealed class QuestDirector : MonoBehaviour
    {
        internal static QuestDirector Instance;

        private void Awake()
        {
            // Resets the static state of the imposter, the level condition and chaos, so each new
            // director starts with no scenario.
            Instance = this;
            QuestNetwork.Register();
            Imposter.Reset();
            LevelModifier.Reset();
            Chaos.Reset();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Taxman messages waiting for the truck screen. Say drops messages while no director
        /// exists.
        /// </summary>
        private readonly System.Collections.Generic.Queue<string> taxman = new System.Collections.Generic.Queue<string>();

        internal static void Say(string message)
        {
            if (Instance != null)
            {
                Instance.taxman.Enqueue(message);
            }
        }

        private float nextMessage;

        private void SendTaxman()
        {
            TruckScreenText screen = TruckScreenText.instance;
            // Sends at most one message per call: only when the screen has started, is not typing,
            // and at least 3 s have passed since the last one.
            if (taxman.Count == 0 || screen == null || !screen.started || screen.isTyping || Time.time < nextMessage)
            {
                return;
            }

            screen.MessageSendCustom("", taxman.Dequeue(), 0);
            nextMessage = Time.time + 3f;
        }

        /// <summary>
        /// Makes the scenario choice happen once per component lifetime.
        /// </summary>
        private bool chosen;

        private void Update()
        {
            // Only the host or singleplayer chooses and ticks. Clients do nothing here, including
            // sending queued messages.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (!chosen && Ready())
            {
                chosen = true;
                Choose();
            }

            Imposter.HostTick();
            Chaos.HostTick();
            SendTaxman();
        }

        /// <summary>
        /// Ready once in a generated level, in the main game state, with a haul goal above zero.
        /// </summary>
        private static bool Ready()
        {
            return SemiFunc.RunIsLevel()
                   && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                   && GameDirector.instance.currentState == GameDirector.gameState.Main
                   && RoundDirector.instance != null && RoundDirector.instance.haulGoal > 0;
        }

        private void Choose()
        {
            // The pending choice is consumed before it starts, so it cannot start twice. None and
            // unknown values return without calling Started.
            Plugin.QuestType type = QuestSelection.Pending;
            QuestSelection.Pending = Plugin.QuestType.None;

            switch (type)
            {
                case Plugin.QuestType.GoldNugget:
                    GoldNugget.StartQuest();
                    break;

                case Plugin.QuestType.Imposter:
                    Imposter.StartQuest();
                    break;

                case Plugin.QuestType.Glass:
                    LevelModifier.StartGlass();
                    break;

                case Plugin.QuestType.Rubber:
                    LevelModifier.StartRubber();
                    break;

                case Plugin.QuestType.Chaos:
                    Chaos.Begin();
                    break;

                default:
                    return;
            }

            QuestSelection.Started(type);
        }
    }

    // Taxmans vanliga repliker syns inte när HideTaxmanChatter är på; orders och spelarnas meddelanden går en annan väg.
    [HarmonyPatch(typeof(TruckScreenText), nameof(TruckScreenText.TaxmanChatter))]
    internal static class TaxmanChatterPatch
    {
        /// <summary>
        /// When the setting is on, returning false skips the original chatter method.
        /// </summary>
        private static bool Prefix() => !Plugin.HideTaxmanChatter.Value;
    }
}
