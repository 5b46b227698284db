/*
 * Spawns one enlarged, gold-coloured valuable at the level path point farthest from the truck and
 * gives it the quest reward as its value plus its own fragility. On the host, StartQuest spawns
 * the prefab, runs Setup and sends the view ID and reward over the network so that clients run
 * Setup too. Each frame, every peer makes the object heavy or light depending on how many distinct
 * players hold it and whether it sits in a cart. Only the host lowers the haul goal maximum,
 * watches for delivery to the truck and announces a failure when the object is destroyed. A
 * Harmony prefix keeps the nugget out of extraction hauls.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace TaxmansOrders
{
    // ---------------------------------------------------------------
    // GOLD NUGGET
    // A gold ball. Too heavy for one - you need enough people
    // grabbing it or it just sits where it is.
    // Destroyed along the way and the order is gone.
    // ---------------------------------------------------------------

    internal sealed class GoldNugget : MonoBehaviour
    {
        /// <summary>
        /// Set by every Setup call; OnDestroy clears it only while it still points at the instance
        /// being destroyed.
        /// </summary>
        internal static GoldNugget Active;

        /// <summary>
        /// The stuck pair applies while fewer than MinGrabbers distinct players hold it or it is in
        /// a cart; otherwise only CarryMass is applied.
        /// </summary>
        private const float StuckMass = 400f;    // too few hands, or in a cart
        private const float StuckDrag = 20f;
        private const float CarryMass = 3f;      // enough hands
        private const float Scale = 1.6f;

        private static Material goldMaterial;

        private ValuableObject valuable;
        private PhysGrabObject grab;
        /// <summary>
        /// Baseline for the percentage reported at delivery, and the payout value when there is no
        /// ValuableObject.
        /// </summary>
        private int reward;
        /// <summary>
        /// True only for the Setup call made by StartQuest; gates the haul-goal change, delivery
        /// and the failure announcement.
        /// </summary>
        private bool host;
        private bool delivered;
        /// <summary>
        /// Throttles the host's truck check to four times a second.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Time after which the value is taken out of haulGoalMax, set 2 s after Setup; reset to 0
        /// once applied so it happens a single time.
        /// </summary>
        private float haulGoalFixAt;

        // ----- spawning ------------------------------------------------

        internal static void StartQuest()
        {
            // With neither a diamond nor any tiny valuable, the quest ends here with just a
            // warning.
            PrefabRef diamond = FindDiamond();
            if (diamond == null) { Plugin.Log.LogWarning("Hittade ingen diamant att göra guldklump av."); return; }

            if (!FarthestFromTruck(out Vector3 at))
            { Plugin.Log.LogWarning("Hittade ingen plats för guldklumpen."); return; }

            int reward = Reward();
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            // In multiplayer the room object is created from its resource path so it exists on
            // every client; offline it is a plain local Instantiate.
            GameObject spawned = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(diamond.ResourcePath, at, rot)
                : UnityEngine.Object.Instantiate(diamond.Prefab, at, rot);
            if (spawned == null) { Plugin.Log.LogWarning($"Kunde inte spawna {diamond.ResourcePath}."); return; }

            // The reward becomes the valuable's own value.
            ValuableObject valuable = spawned.GetComponent<ValuableObject>();
            if (valuable != null)
            {
                // The override makes the reward the object's own value, which the hint and Deliver
                // later read back as dollarValueCurrent.
                valuable.dollarValueOverride = reward;
                // The durability preset is shared with other valuables,
                // so this one gets its own copy.
                if (valuable.durabilityPreset != null)
                {
                    // Copying the preset keeps the fragility change away from every other valuable
                    // that shares it.
                    Durability d = UnityEngine.Object.Instantiate(valuable.durabilityPreset);
                    d.fragility = Plugin.NuggetFragility.Value;
                    // Durability falls as fragility rises; a fragility of 40 gives a durability of
                    // 80.
                    d.durability = 100f - Plugin.NuggetFragility.Value * 0.5f;
                    valuable.durabilityPreset = d;
                }
            }

            Setup(spawned, reward, true);

            PhotonView view = spawned.GetComponent<PhotonView>();
            // A view ID of 0 is sent when the spawned object has no PhotonView.
            QuestNetwork.SendNugget(view != null ? view.ViewID : 0, reward);

            int count = MinGrabbers();
            Plugin.Log.LogInfo($"Order: guldklump värd ${reward} vid {at} ({diamond.PrefabName}).");
            // reward / 1000 is integer division, so 19,000 reads as 19K and any remainder under a
            // thousand is dropped.
            QuestDirector.Say($"<b>TAXMAN'S ORDERS:</b> pure <color=#FFC21A><b>GOLD</b></color> deep in here, worth"
                + $" <color=#FFC21A><b>${reward / 1000}K</b></color>.\n"
                + $"Takes {count} of you to drag. No cart. TRUCK only. Don't scratch it.");
        }

        // Called directly on the host and from QuestNetwork on clients.
        internal static void Setup(GameObject go, int reward, bool host)
        {
            // An existing component is reused rather than a second one being added.
            GoldNugget nugget = go.GetComponent<GoldNugget>() ?? go.AddComponent<GoldNugget>();
            nugget.reward = reward;
            nugget.host = host;
            nugget.haulGoalFixAt = Time.time + 2f;
            Active = nugget;
            nugget.MakeGold();
        }

        private static int Reward()
        {
            // haulGoal times the multiplier is rounded to whole thousands, then clamped. With
            // haulGoal 12,345 and multiplier 1.5: 18,517.5 / 1000 rounds to 19, giving 19,000. Max
            // keeps the upper bound from falling below the minimum.
            return Mathf.Clamp(Mathf.RoundToInt(RoundDirector.instance.haulGoal * Plugin.NuggetRewardMultiplier.Value / 1000f) * 1000,
                Plugin.NuggetMinReward.Value, Mathf.Max(Plugin.NuggetMinReward.Value, Plugin.NuggetMaxReward.Value));
        }

        // How many distinct players it takes to get it moving - one in
        // testing mode, otherwise from the config.
        internal static int MinGrabbers()
        {
            return Plugin.Testing(Plugin.QuestType.GoldNugget) ? 1 : Mathf.Max(1, Plugin.NuggetMinGrabbers.Value);
        }

        // A diamond if any level has one, otherwise the first tiny valuable.
        private static PrefabRef FindDiamond()
        {
            PrefabRef fallback = null;
            // The first valid valuable whose prefab name contains "diamond", in the tiny or small
            // tier of any level, is returned at once. Otherwise the first valid tiny valuable that
            // was seen is used.
            foreach (Level level in RunManager.instance.levels)
            {
                if (level == null || level.ValuablePresets == null) continue;

                foreach (LevelValuables preset in level.ValuablePresets)
                {
                    if (preset == null) continue;
                    foreach (List<PrefabRef> tier in new[] { preset.tiny, preset.small })
                    {
                        if (tier == null) continue;
                        foreach (PrefabRef valuable in tier)
                        {
                            if (valuable == null || !valuable.IsValid()) continue;
                            if (valuable.PrefabName.ToLowerInvariant().Contains("diamond")) return valuable;
                            if (fallback == null && ReferenceEquals(tier, preset.tiny)) fallback = valuable;
                        }
                    }
                }
            }
            return fallback;
        }

        // Among points away from the truck, the one farthest from it.
        private static bool FarthestFromTruck(out Vector3 position)
        {
            position = Vector3.zero;
            List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
            if (points == null || points.Count == 0) return false;

            // If no point is marked as the truck, the local player's position stands in as the
            // truck.
            Vector3 truck = PlayerAvatar.instance != null ? PlayerAvatar.instance.transform.position : Vector3.zero;
            foreach (LevelPoint point in points)
            {
                if (point != null && point.Truck) { truck = point.transform.position; break; }
            }

            float best = -1f;
            foreach (LevelPoint point in points)
            {
                // Truck points and start-room points are never candidates.
                if (point == null || point.Truck || point.inStartRoom) continue;
                float d = Vector3.Distance(point.transform.position, truck);
                // The chosen position is lifted 0.6 units above the point.
                if (d > best) { best = d; position = point.transform.position + Vector3.up * 0.6f; }
            }
            // False when no candidate point was found, or the only candidates sit exactly at the
            // truck position.
            return best > 0f;
        }

        private void MakeGold()
        {
            valuable = GetComponent<ValuableObject>();
            grab = GetComponent<PhysGrabObject>();

            // Multiplies the existing scale instead of replacing it.
            transform.localScale *= Scale;

            // One material is built once and shared by all nuggets; each property is set only if
            // the Standard shader has it.
            if (goldMaterial == null)
            {
                goldMaterial = new Material(Shader.Find("Standard"));
                goldMaterial.name = "TaxmansOrders Gold";
                goldMaterial.color = new Color(1f, 0.74f, 0.16f);
                if (goldMaterial.HasProperty("_Metallic")) goldMaterial.SetFloat("_Metallic", 1f);
                if (goldMaterial.HasProperty("_Glossiness")) goldMaterial.SetFloat("_Glossiness", 0.88f);
                if (goldMaterial.HasProperty("_EmissionColor"))
                {
                    goldMaterial.EnableKeyword("_EMISSION");
                    goldMaterial.SetColor("_EmissionColor", new Color(0.75f, 0.48f, 0.05f));
                }
            }

            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Every material slot of every child renderer, including inactive ones, is
                // replaced with the shared gold material.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) materials[i] = goldMaterial;
                renderer.sharedMaterials = materials;
            }

            // A shadowless point light parented to the nugget moves with it.
            GameObject glow = new GameObject("Gold Glow");
            glow.transform.SetParent(transform, false);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.75f, 0.25f);
            light.range = 6f;
            light.intensity = 3f;
            light.shadows = LightShadows.None;
        }

        // Heavy or not is driven through the game's own override system:
        // grab.OverrideMass(mass, seconds), renewed every frame.
        private void Update()
        {
            if (grab == null) return;

            int grabbers = Grabbers();
            int need = MinGrabbers();
            // A cart counts as stuck even with enough hands, so a cart never makes it light.
            bool inCart = grab.impactDetector != null && grab.impactDetector.currentCart != null;

            if (grabbers < need || inCart)
            {
                // Never light while it sits in a cart.
                grab.OverrideMass(StuckMass, 0.2f);
                // Drag is only overridden in this branch; the carrying branch renews mass alone.
                grab.OverrideDrag(StuckDrag, 0.2f);
            }
            else
            {
                grab.OverrideMass(CarryMass, 0.2f);
            }

            // Runs on every peer, so each player sees their own hint.
            ShowHint(grabbers, need);

            // Everything below runs only on the host.
            if (!host) return;

            // Once the value is set, take it back out of the haul goal maximum.
            if (haulGoalFixAt > 0f && Time.time >= haulGoalFixAt && valuable != null && valuable.dollarValueSet)
            {
                haulGoalFixAt = 0f;
                // Waits for the game to set the value, then subtracts the original value, floored
                // at 0. A haulGoalMax of 150,000 with a 40,000 nugget becomes 110,000.
                RoundDirector.instance.haulGoalMax = Mathf.Max(0, RoundDirector.instance.haulGoalMax
                    - (int)valuable.dollarValueOriginal);
            }

            // Delivered the moment it is inside the truck.
            if (!delivered && Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.25f;
                // Deliver sets delivered, so this check pays out a single time.
                if (valuable != null && valuable.roomVolumeCheck != null && valuable.roomVolumeCheck.inTruck)
                    Deliver();
            }
        }

        // Distinct players currently holding it, not total grips.
        private int Grabbers()
        {
            HashSet<PlayerAvatar> players = new HashSet<PlayerAvatar>();
            foreach (PhysGrabber hand in grab.playerGrabbing)
            {
                if (hand != null && hand.playerAvatar != null) players.Add(hand.playerAvatar);
            }
            return players.Count;
        }

        // Shown to the local player while they are holding it.
        private void ShowHint(int grabbers, int need)
        {
            PlayerAvatar me = PlayerAvatar.instance;
            if (me == null || me.physGrabber == null || ItemInfoUI.instance == null) return;
            // The hint appears only while the local player's own grabber is among those holding
            // the nugget.
            if (!grab.playerGrabbing.Contains(me.physGrabber)) return;

            // Rounded to thousands, so 23,600 shows as $24K.
            string worth = valuable != null ? $"${Mathf.RoundToInt(valuable.dollarValueCurrent / 1000f)}K" : "";
            string text = grabbers < need
                ? $"<color=#FFC21A>Gold</color> {worth} - too heavy! <color=#FFFFFF>{grabbers}/{need}</color> players"
                : $"<color=#FFC21A>Gold</color> {worth} - to the TRUCK!";
            ItemInfoUI.instance.ItemInfoText(null, text);
        }

        // ----- delivery / extraction -------------------------------------

        private void Deliver()
        {
            delivered = true;
            int value = valuable != null ? Mathf.RoundToInt(valuable.dollarValueCurrent) : reward;
            // Run currency counts in thousands: 18,400 pays 18, and anything under 500 still pays
            // 1.
            int payout = Mathf.Max(1, Mathf.RoundToInt(value / 1000f));

            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + payout);

            // A value of 18,400 against a 19,000 reward gives 97 %, which picks the damage remark.
            int preservedPct = Mathf.RoundToInt(100f * value / Mathf.Max(1, reward));
            Plugin.Log.LogInfo($"Guldklumpen levererad: ${value} ({preservedPct} % av ${reward}).");
            QuestDirector.Say($"<b>ORDER COMPLETE</b>\nThe gold made it! <color=#00FF00><b>+${payout}K</b></color> for the shop."
                + (preservedPct < 100 ? $" ({preservedPct}% left after you dropped it everywhere.)" : " Not a scratch. Impressive."));

            // The nugget is destroyed while still in the truck, so OnDestroy shows the teleport
            // flash instead of a failure.
            if (grab != null) grab.DestroyPhysGrabObject();
        }

        private void OnDestroy()
        {
            if (Active == this) Active = null;
            // Outside the Main game state nothing more happens: neither the flash nor the failure
            // message.
            if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) return;

            // Inside the truck the object gets a doubled-size teleport flash and no failure
            // message.
            if (valuable != null && valuable.roomVolumeCheck != null && valuable.roomVolumeCheck.inTruck)
            {
                GameObject effect = AssetManager.instance != null ? AssetManager.instance.prefabTeleportEffect : null;
                if (effect != null)
                {
                    GameObject flash = UnityEngine.Object.Instantiate(effect, transform.position, Quaternion.identity);
                    flash.transform.localScale = Vector3.one * 2f;
                }
                return;
            }

            // Any host-side destruction away from the truck before delivery counts as breaking the
            // gold.
            if (host && !delivered)
            {
                Plugin.Log.LogInfo("Guldklumpen förstördes.");
                QuestDirector.Say("<b>ORDER FAILED</b>\nYou broke the gold. Solid gold. How.");
            }
        }
    }

    // The gold is a ValuableObject, but it is never added to an extraction
    // point's haul - it only pays out once it is in the truck.
    [HarmonyPatch(typeof(ValuableObject), "AddToDollarHaulList")]
    internal static class HaulListPatch
    {
        private static float lastWarning;

        /// <summary>
        /// Returning false skips the game's method for the nugget only; every other valuable
        /// continues normally.
        /// </summary>
        private static bool Prefix(ValuableObject __instance)
        {
            if (__instance.GetComponent<GoldNugget>() == null) return true;

            // At most one reminder every 30 seconds.
            if (Time.time - lastWarning > 30f)
            {
                // lastWarning starts at 0 and is static, so the first reminder needs Time.time
                // above 30 s, and the 30 s spacing carries across levels.
                lastWarning = Time.time;
                QuestDirector.Say("The gold doesn't go in the extraction. TRUCK. Bring it to the TRUCK.");
            }
            return false;
        }
    }
}
