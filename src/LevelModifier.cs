/*
 * Applies a level-wide condition. Glass makes valuables easier to damage; Rubber gives objects a
 * bouncy physics material, keeps refreshing an indestructible override and bounces the local
 * player on hard landings. Apply sets the static Active kind and attaches this component to the
 * quest director's object; StartGlass and StartRubber also broadcast the kind and queue a Taxman
 * message. Update prepares each new grab object once in a scan every two seconds, and FixedUpdate
 * handles the player bounce. Active returns to None on Reset or when the component is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TaxmansOrders
{
    // Nivåvillkor som gäller alla spelare för hela nivån: glas (allt är skört) eller
    // gummi (allt studsar).
    internal sealed class LevelModifier : MonoBehaviour
    {
        /// <summary>
        /// Sent over the network as its integer value.
        /// </summary>
        internal enum Kind { None, Glass, Rubber }

        internal static LevelModifier Instance;
        /// <summary>
        /// Static so the tumble patch can read it without an instance.
        /// </summary>
        internal static Kind Active { get; private set; }

        internal static void StartGlass()
        {
            Begin(Kind.Glass);
            QuestDirector.Say("<b>TAXMAN'S ORDERS</b>\nEverything here is made of <color=#9FE8FF><b>GLASS</b></color> today. Breathe on it and it breaks. Good luck.");
        }

        internal static void StartRubber()
        {
            Begin(Kind.Rubber);
            QuestDirector.Say("<b>TAXMAN'S ORDERS</b>\nEverything is <color=#FF5FD2><b>RUBBER</b></color> today. Nothing breaks. Everything bounces. <b>Including you.</b>");
        }

        private static void Begin(Kind kind)
        {
            Apply(kind);
            QuestNetwork.SendModifier((int)kind);
        }

        /// <summary>
        /// Without a quest director, only Active changes and nothing is prepared. The GetComponent
        /// check keeps one component per object.
        /// </summary>
        internal static void Apply(Kind kind)
        {
            Active = kind;
            Plugin.Log.LogInfo("Nivåvillkor: " + kind + ".");

            if (QuestDirector.Instance != null && QuestDirector.Instance.GetComponent<LevelModifier>() == null)
            {
                QuestDirector.Instance.gameObject.AddComponent<LevelModifier>();
            }
        }

        internal static void Reset()
        {
            Active = Kind.None;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            // Clearing Active here stops the tumble patch from suppressing impacts after the
            // component is gone.
            Active = Kind.None;
        }

        /// <summary>
        /// Each object is prepared only once. Destroyed entries stay in the set and are skipped by
        /// null checks.
        /// </summary>
        private readonly HashSet<PhysGrabObject> done = new HashSet<PhysGrabObject>();
        private float nextScan;

        private void Update()
        {
            if (Active == Kind.None)
            {
                return;
            }

            if (Time.time >= nextScan)
            {
                // Objects spawned between scans are picked up by the next scan, at most two
                // seconds later.
                nextScan = Time.time + 2f;
                foreach (PhysGrabObject obj in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
                {
                    if (obj != null && done.Add(obj))
                    {
                        Prepare(obj);
                    }
                }
            }

            if (Active == Kind.Rubber)
            {
                // In Rubber mode, the override is reapplied every frame for every prepared object,
                // along with the local fall-damage reset.
                foreach (PhysGrabObject obj in done)
                {
                    if (obj != null)
                    {
                        obj.OverrideIndestructible(0.5f);
                    }
                }

                PlayerAvatar player = PlayerAvatar.instance;
                if (player != null)
                {
                    player.FallDamageResetSet(0.5f);
                }
            }
        }

        // Glas: allt värdefullt blir lättare att slå sönder.
        // Gummi: alla kolliderare får ett studsigt fysikmaterial.
        private static void Prepare(PhysGrabObject obj)
        {
            // Prefers the cached detector and falls back to GetComponent.
            PhysGrabObjectImpactDetector detector = obj.impactDetector != null
                ? obj.impactDetector
                : obj.GetComponent<PhysGrabObjectImpactDetector>();

            if (Active == Kind.Glass)
            {
                // Glass only changes valuables, using the configured fragility and durability.
                if (detector != null && detector.isValuable)
                {
                    detector.fragility = Plugin.GlassFragility.Value;
                    detector.durability = Plugin.GlassDurability.Value;
                }

                return;
            }

            if (Active == Kind.Rubber)
            {
                MakeBouncy(obj.gameObject);
            }
        }

        /// <summary>
        /// A single shared material is created on first use. Bounciness is read from config only
        /// then, so later config changes do not affect it.
        /// </summary>
        private static PhysicsMaterial rubber;

        private static void MakeBouncy(GameObject go)
        {
            if (rubber == null)
            {
                // Clamp01 keeps bounciness within 0–1. Maximum bounce combine and minimum friction
                // combine let rubber dominate whatever surface it touches.
                rubber = new PhysicsMaterial("TaxmansOrders Rubber")
                {
                    bounciness = Mathf.Clamp01(Plugin.RubberBounciness.Value),
                    bounceCombine = PhysicsMaterialCombine.Maximum,
                    dynamicFriction = 0.25f,
                    staticFriction = 0.3f,
                    frictionCombine = PhysicsMaterialCombine.Minimum
                };
            }

            // Includes inactive children and skips triggers.
            foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null && !collider.isTrigger)
                {
                    collider.sharedMaterial = rubber;
                }
            }
        }

        // Spelarfysiken: registrera fallhastigheten och studsa när spelaren landar.
        private float fallVelocity;
        /// <summary>
        /// fallVelocity holds the most negative vertical speed since leaving the ground.
        /// wasGrounded starts true so the first frame never bounces.
        /// </summary>
        private bool wasGrounded = true;

        private void FixedUpdate()
        {
            if (Active != Kind.Rubber)
            {
                return;
            }

            PlayerController controller = PlayerController.instance;
            PlayerAvatar player = PlayerAvatar.instance;
            if (controller == null || controller.rb == null || player == null || player.isDisabled || player.deadSet || controller.CollisionController == null)
            {
                return;
            }

            bool grounded = controller.CollisionController.Grounded;
            float velocityY = controller.rb.linearVelocity.y;

            if (!grounded)
            {
                // Min keeps the fastest downward speed seen during the fall.
                fallVelocity = Mathf.Min(fallVelocity, velocityY);
            }
            else if (!wasGrounded && fallVelocity < -Plugin.RubberMinBounceSpeed.Value)
            {
                // Applied only on the landing frame and only if the fall was faster than the
                // minimum speed. For example, -10 m/s with PlayerBounce 0.85 gives 8.5, capped at
                // 30. The impulse also subtracts the current vertical velocity.
                float bounce = Mathf.Min(-fallVelocity * Plugin.RubberPlayerBounce.Value, 30f);
                controller.rb.AddForce(Vector3.up * bounce - new Vector3(0f, velocityY, 0f), ForceMode.Impulse);
                // Forces the player airborne, briefly disables grounding and clears the fall
                // distance, so the bounce starts a fresh fall.
                controller.CollisionGrounded.Grounded = false;
                controller.CollisionController.GroundedDisableTimer = 0.1f;
                controller.CollisionController.fallDistance = 0f;
                // The local flag is cleared so that wasGrounded stays false and the bounce is not
                // treated as standing.
                grounded = false;
                fallVelocity = 0f;
            }

            if (grounded)
            {
                fallVelocity = 0f;
            }

            wasGrounded = grounded;
        }
    }

    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.BreakImpact))]
    internal static class RubberTumblePatch
    {
        /// <summary>
        /// Returning false skips BreakImpact entirely while Rubber is active.
        /// </summary>
        private static bool Prefix()
        {
            return LevelModifier.Active != LevelModifier.Kind.Rubber;
        }
    }
}
