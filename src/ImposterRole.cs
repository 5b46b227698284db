/*
 * Runs the hidden imposter role on the local client. After a countdown it assigns one timed
 * mission, shows its progress each frame in a text line at the top of the screen, and either
 * completes it or blows up the local player. Update drives the flow through the private mission
 * state: the mission is None during the countdown, Assign sets the mission, its deadline and its
 * target, and Complete or Explode ends it. The finished and dead flags stay set once set, so
 * neither ending runs twice. Two Harmony prefixes feed the role from outside: chat that says the
 * word triggers Explode, and broken valuables feed ValueLost.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TaxmansOrders
{
    // Impostern: imposterns egen client sköter sitt uppdrag och sin explosion.
    internal sealed class ImposterRole : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component. Both
        /// patches reach the role through it and do nothing while it is null.
        /// </summary>
        internal static ImposterRole Instance;

        /// <summary>
        /// None means no active mission. It holds both before the first assignment and after a
        /// completed one.
        /// </summary>
        private enum Mission { None, Kill, Destroy, Stall, Monsters }

        /// <summary>
        /// Seconds from Awake to the first mission. Forcing the imposter scenario for testing
        /// shortens this to 15.
        /// </summary>
        private float Delay => Plugin.Testing(Plugin.QuestType.Imposter)
            ? 15f
            : Plugin.ImposterFirstMissionSeconds.Value;

        /// <summary>
        /// Grows with completed levels and is capped at the larger of the base and the configured
        /// maximum, so a maximum below the base never shortens it. With the defaults (360 + 60 per
        /// level, max 900), 3 completed levels give 540 s, and 10 give 960, capped to 900.
        /// </summary>
        private float MissionTime
        {
            get
            {
                if (Plugin.Testing(Plugin.QuestType.Imposter))
                {
                    return 60f;
                }

                // Without a run manager this counts as level zero, which gives the base time.
                int level = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
                return Mathf.Min(
                    Plugin.ImposterMissionSeconds.Value + (Plugin.ImposterMissionSecondsPerLevel.Value * level),
                    Mathf.Max(Plugin.ImposterMissionSeconds.Value, Plugin.ImposterMissionSecondsMax.Value));
            }
        }

        private Mission mission;
        /// <summary>
        /// The last assigned mission. It is removed from the next draw when another option exists.
        /// </summary>
        private Mission previous;
        private float countdownEnd;
        private float missionEnd;
        /// <summary>
        /// Sent with every status message, on success and on explosion.
        /// </summary>
        private int missionsDone;
        /// <summary>
        /// Stays set once the player dies or explodes. After that, Update only hides the HUD.
        /// </summary>
        private bool dead;
        /// <summary>
        /// Set by Complete. Update checks it before the None branch, because Complete also resets
        /// the mission to None and would otherwise start a new countdown assignment.
        /// </summary>
        private bool finished;

        // Döda teammedlemmar när uppdraget startade (alla som finns efter det räknas).
        private readonly HashSet<PlayerAvatar> deadAtStart = new HashSet<PlayerAvatar>();

        /// <summary>
        /// Dollar target for the Destroy mission. ValueLost adds to destroyed until it reaches this
        /// target.
        /// </summary>
        private int destroyTarget;
        private float destroyed;

        /// <summary>
        /// Filled by Assign for the Monsters mission. monsterSeconds only accumulates while enough
        /// monsters are near the team.
        /// </summary>
        private int monstersNeeded;
        private float monsterSecondsNeeded;
        private float monsterSeconds;

        private ImposterHud hud;

        private void Awake()
        {
            Instance = this;
            hud = new ImposterHud();
            // The countdown starts when the component is created.
            countdownEnd = Time.time + Delay;
            Plugin.Log.LogInfo("Du är impostern.");
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            // Removes the overlay canvas together with the role.
            hud.Destroy();
        }

        private void Update()
        {
            PlayerAvatar player = PlayerAvatar.instance;
            if (dead || player == null)
            {
                hud.Hide();
                return;
            }

            // A dead or disabled avatar sets dead permanently, so this component stays inert for
            // the rest of its life.
            if (player.deadSet || player.isDisabled)
            {
                dead = true;
                hud.Hide();
                return;
            }

            // True once every extraction point is done. It ends the countdown with no mission and
            // makes a running Stall mission fail.
            bool finishedQuotas = RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted;

            if (finished)
            {
                hud.Show("<color=#FF2020><b>IMPOSTER</b></color>", "Mission complete. You're safe. Act natural.");
                return;
            }

            if (mission == Mission.None)
            {
                if (finishedQuotas)
                {
                    hud.Show("<color=#FF2020><b>IMPOSTER</b></color>", "No more missions. Act natural.");
                    return;
                }

                // Clock rounds up and clamps at zero, so the display never shows a negative time.
                float until = countdownEnd - Time.time;
                hud.Show("<color=#FF2020><b>IMPOSTER</b></color>", "Mission received in <b>" + Clock(until) + "</b>\nNever say the word. Not even in chat.");

                if (until <= 0f)
                {
                    // Assign runs on the first frame the countdown reaches zero. From the next
                    // frame, mission is no longer None.
                    Assign();
                }

                return;
            }

            // Also used by the shared timeout check after the switch.
            float remaining = missionEnd - Time.time;

            switch (mission)
            {
                case Mission.Kill:
                    // Any teammate who died after assignment counts, whatever the cause. Players
                    // already dead at the start are ignored.
                    if (OtherDied())
                    {
                        Complete();
                        return;
                    }

                    hud.Show(Title(remaining), "Kill a teammate. Any way you can.");
                    break;

                case Mission.Destroy:
                    if (destroyed >= destroyTarget)
                    {
                        Complete();
                        return;
                    }

                    // The headline uses integer division, so a target of 3000 reads "$3K". The
                    // progress figures use Money with one decimal.
                    hud.Show(Title(remaining), "Break valuables worth <b>$" + (destroyTarget / 1000) + "K</b>  (" + Money(destroyed) + " / " + Money(destroyTarget) + ")\nOnly things you held count.");
                    break;

                // Stall inverts the timer: running out is success. The case returns instead of
                // breaking, so the timeout explosion below never applies to it.
                case Mission.Stall:
                    if (finishedQuotas)
                    {
                        Explode("they finished too early");
                        return;
                    }

                    if (remaining <= 0f)
                    {
                        Complete();
                        return;
                    }

                    hud.Show(Title(remaining), "Stall them. The last extraction must NOT be done before the timer runs out.");
                    return;

                case Mission.Monsters:
                    // Time only adds up on frames with enough monsters nearby and is never reset.
                    // For example, 30 s can be collected in several separate stretches.
                    if (MonstersNearTeam() >= monstersNeeded)
                    {
                        monsterSeconds += Time.deltaTime;
                    }

                    if (monsterSeconds >= monsterSecondsNeeded)
                    {
                        Complete();
                        return;
                    }

                    hud.Show(Title(remaining), "Keep " + monstersNeeded + " monster" + (monstersNeeded > 1 ? "s" : "") + " close to the team  (" + monsterSeconds.ToString("0") + "/" + monsterSecondsNeeded.ToString("0") + " s)");
                    break;
            }

            // Only Kill, Destroy and Monsters reach this, so only they fail on timeout.
            if (remaining <= 0f)
            {
                Explode("ran out of time");
            }
        }

        private void Assign()
        {
            bool finishedQuotas = RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted;

            List<Mission> options = new List<Mission>();

            // Kill is offered only if at least one other teammate is alive. Destroy is always
            // offered, so the list is never empty.
            if (OthersAlive() > 0)
            {
                options.Add(Mission.Kill);
            }

            options.Add(Mission.Destroy);

            if (!finishedQuotas)
            {
                options.Add(Mission.Stall);
            }

            if (EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null && EnemyDirector.instance.enemiesSpawned.Count > 0)
            {
                options.Add(Mission.Monsters);
            }

            // Prevents an immediate repeat. If previous is not in the list, Remove changes
            // nothing.
            if (options.Count > 1)
            {
                options.Remove(previous);
            }

            // The integer Random.Range excludes its upper bound, so each option has equal odds.
            mission = options[Random.Range(0, options.Count)];
            previous = mission;
            missionEnd = Time.time + MissionTime;

            // Current level number starting at 1 (completed + 1). MissionTime uses the completed
            // count instead.
            int level = RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 1;

            switch (mission)
            {
                case Mission.Kill:
                    // Snapshot of players already dead, so that only deaths after assignment
                    // complete the mission.
                    deadAtStart.Clear();
                    foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
                    {
                        if (other != null && other.deadSet)
                        {
                            deadAtStart.Add(other);
                        }
                    }
                    break;

                case Mission.Destroy:
                    // $1000 per level, clamped: level 1 gives 1000, level 3 gives 3000, and level
                    // 5 or higher gives 5000.
                    destroyTarget = Mathf.Clamp(level, 1, 5) * 1000;
                    destroyed = 0f;
                    break;

                case Mission.Monsters:
                    // Two monsters are required from level 5 on. The test setting shortens the
                    // needed time to 10 s.
                    monstersNeeded = level >= 5 ? 2 : 1;
                    monsterSecondsNeeded = Plugin.Testing(Plugin.QuestType.Imposter) ? 10f : 30f;
                    monsterSeconds = 0f;
                    break;
            }

            Plugin.Log.LogInfo("Imposter-uppdrag: " + mission + ".");
            // Plays the impact sound only if the scare component exists.
            AudioScare.instance?.PlayImpact();
        }

        private void Complete()
        {
            // Counts the mission, clears it, sets finished and reports success; false means the
            // imposter did not explode.
            missionsDone++;
            Plugin.Log.LogInfo("Imposter-uppdrag klart: " + mission + " (" + missionsDone + " totalt).");
            mission = Mission.None;
            finished = true;
            QuestNetwork.SendImposterStatus(missionsDone, false);
        }

        internal void Explode(string reason)
        {
            // Explosion happens at most once and never after a completed mission, for example when
            // the word is said afterwards.
            if (dead || finished)
            {
                return;
            }

            dead = true;
            hud.Hide();

            PlayerAvatar player = PlayerAvatar.instance;
            Plugin.Log.LogInfo("Impostern exploderar: " + reason + ".");
            QuestNetwork.SendImposterStatus(missionsDone, true);

            // The blast is centred on the vision transform if there is one, else one unit above
            // the avatar's origin.
            Vector3 center = player.PlayerVisionTarget != null
                ? player.PlayerVisionTarget.VisionTransform.position
                : player.transform.position + Vector3.up;

            // The explosion is broadcast to the others and also played locally. The player is then
            // hurt by their full current health.
            QuestNetwork.SendExplosion(center);
            Imposter.Explosion(center);
            player.playerHealth.Hurt(player.playerHealth.health, false, -1, false);
        }

        /// <summary>
        /// Counts only during Destroy, and only for objects whose last grabbing player is the local
        /// avatar.
        /// </summary>
        internal void ValueLost(PhysGrabObjectImpactDetector impact, float valueLost)
        {
            if (mission != Mission.Destroy || impact == null || impact.physGrabObject == null)
            {
                return;
            }

            if (impact.physGrabObject.lastPlayerGrabbing == PlayerAvatar.instance)
            {
                destroyed += valueLost;
            }
        }

        /// <summary>
        /// Returns true at the first other player who is dead now but missing from the start
        /// snapshot.
        /// </summary>
        private bool OtherDied()
        {
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (player != null && player != PlayerAvatar.instance && player.deadSet && !deadAtStart.Contains(player))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts teammates other than the local avatar that are neither disabled nor dead.
        /// </summary>
        private static int OthersAlive()
        {
            int alive = 0;
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (player != null && player != PlayerAvatar.instance && !player.isDisabled && !player.deadSet)
                {
                    alive++;
                }
            }

            return alive;
        }

        /// <summary>
        /// Counts each spawned enemy once if any living, enabled player is within 10 m. The inner
        /// break stops double counting: one monster near three players counts 1. The local avatar
        /// is not excluded.
        /// </summary>
        private static int MonstersNearTeam()
        {
            int near = 0;
            foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned)
            {
                if (enemy == null || !enemy.Spawned || enemy.Enemy == null)
                {
                    continue;
                }

                Vector3 position = enemy.Enemy.transform.position;

                foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
                {
                    if (player != null && !player.isDisabled && !player.deadSet && Vector3.Distance(player.transform.position, position) <= 10f)
                    {
                        near++;
                        break;
                    }
                }
            }

            return near;
        }

        private static string Title(float remaining)
        {
            return "<color=#FF2020><b>IMPOSTER MISSION</b></color>  <b>" + Clock(remaining) + "</b>";
        }

        /// <summary>
        /// Rounds up to whole seconds. For example, 125.2 becomes 126, shown as "02:06". Negative
        /// input shows "00:00".
        /// </summary>
        private static string Clock(float seconds)
        {
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        /// <summary>
        /// One decimal in thousands. For example, 2500 becomes "$2.5K".
        /// </summary>
        private static string Money(float dollars)
        {
            return "$" + (dollars / 1000f).ToString("0.0") + "K";
        }
    }

    // Patchen reagerar bara på den lokala spelarens egna chattmeddelanden.
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ChatMessageSend))]
    internal static class ImposterChatPatch
    {
        /// <summary>
        /// Runs before the message is sent and does not block it. Only the local avatar's own
        /// messages are checked, and only while a role exists.
        /// </summary>
        private static void Prefix(PlayerAvatar __instance, string _message)
        {
            if (__instance == PlayerAvatar.instance && ImposterRole.Instance != null && Imposter.SaysTheWord(_message))
            {
                ImposterRole.Instance.Explode("said the word");
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.BreakRPC))]
    internal static class ImposterBreakPatch
    {
        /// <summary>
        /// Only valuables are forwarded. ValueLost then filters by mission and by the last grabber.
        /// </summary>
        private static void Prefix(PhysGrabObjectImpactDetector __instance, float valueLost)
        {
            if (ImposterRole.Instance != null && __instance.isValuable)
            {
                ImposterRole.Instance.ValueLost(__instance, valueLost);
            }
        }
    }

    // Uppdragsraden längst upp på skärmen (enkel text, ingen animation).
    internal sealed class ImposterHud
    {
        /// <summary>
        /// Created on the first Show. Before that, Hide and Destroy do nothing.
        /// </summary>
        private GameObject canvas;
        private TextMeshProUGUI text;

        internal void Show(string title, string body)
        {
            if (canvas == null && !Create())
            {
                return;
            }

            canvas.SetActive(true);
            // The body goes on a second line at 80% size below the title.
            text.text = title + "\n<size=80%>" + body + "</size>";
        }

        internal void Hide()
        {
            if (canvas != null)
            {
                canvas.SetActive(false);
            }
        }

        internal void Destroy()
        {
            if (canvas != null)
            {
                // Destroying the canvas also destroys its child label.
                Object.Destroy(canvas);
            }
        }

        private bool Create()
        {
            // Builds a screen-space overlay canvas that scales with screen size against a
            // 1920x1080 reference, weighting width and height equally.
            canvas = new GameObject("TaxmansOrders Imposter HUD");
            Canvas overlay = canvas.AddComponent<Canvas>();
            overlay.renderMode = RenderMode.ScreenSpaceOverlay;
            overlay.sortingOrder = 60;

            CanvasScaler scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(canvas.transform, false);
            text = label.AddComponent<TextMeshProUGUI>();

            // Borrows the font of any existing TextMeshPro label. The label just created is
            // excluded.
            TextMeshProUGUI reference = Object.FindAnyObjectByType<TextMeshProUGUI>();
            if (reference != null && reference != text && reference.font != null)
            {
                text.font = reference.font;
            }

            text.fontSize = 30f;
            text.alignment = TextAlignmentOptions.Top;
            text.color = Color.white;
            text.outlineWidth = 0.2f;
            text.outlineColor = Color.black;
            text.raycastTarget = false;

            RectTransform rect = text.rectTransform;
            // Anchored at the top centre, 110 units below the top edge, in a 1000x200 box.
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -110f);
            rect.sizeDelta = new Vector2(1000f, 200f);
            return true;
        }
    }
}
