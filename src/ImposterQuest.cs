using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaxmansOrders
{
    // ---------------------------------------------------------------
    // IMPOSTER
    // One player is secretly made the imposter; nobody else is told
    // who. Once every extraction point is done, the imposter is revealed.
    // ---------------------------------------------------------------

    internal static class Imposter
    {
        /// <summary>
        /// The reveal uses this stored name, not a live avatar reference.
        /// </summary>
        private static string imposterName;
        private static int missionsDone;
        private static bool exploded;
        private static bool revealed;

        internal static void StartQuest()
        {
            List<PlayerAvatar> players = new List<PlayerAvatar>();
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                // Only enabled players who are not dead can be picked.
                if (player != null && !player.isDisabled && !player.deadSet) players.Add(player);
            }
            if (players.Count == 0) return;

            PlayerAvatar me = PlayerAvatar.instance;
            // Testing mode always makes the local player the imposter.
            PlayerAvatar chosen = Plugin.Testing(Plugin.QuestType.Imposter)
                ? me : players[UnityEngine.Random.Range(0, players.Count)];

            imposterName = chosen.playerName;
            // Every field except the name is reset here, since Reset only clears the name.
            missionsDone = 0;
            exploded = false;
            revealed = false;

            Plugin.Log.LogInfo($"Order: imposter är {imposterName}.");
            QuestDirector.Say("<b>TAXMAN'S ORDERS</b>\nThere is an <color=#FF2020><b>IMPOSTER</b></color> among you."
                + " They know who they are. You don't. Have a nice shift.");

            // The local player takes the role directly. Anyone else gets it over the network.
            if (ReferenceEquals(chosen, me)) BecomeImposter();
            else QuestNetwork.SendImposterRole(chosen);
        }

        internal static void BecomeImposter()
        {
            QuestDirector qd = QuestDirector.Instance;
            // The role component is added at most once, so repeated calls change nothing.
            if (qd != null && qd.GetComponent<ImposterRole>() == null)
                qd.gameObject.AddComponent<ImposterRole>();
        }

        // ----- host-side bookkeeping (numbers come over RPC) --------

        internal static void Report(int done, bool boom)
        {
            // Reports may arrive in any order. The highest count is kept, and once exploded is
            // true no later report clears it.
            missionsDone = Mathf.Max(missionsDone, done);
            exploded |= boom;
        }

        internal static void HostTick()
        {
            // A null name means no quest this level. revealed makes the reveal one-shot.
            if (imposterName == null || revealed) return;
            if (RoundDirector.instance == null || !RoundDirector.instance.allExtractionPointsCompleted) return;
            revealed = true;

            string verdict;
            // An explosion outranks completed missions in the verdict.
            if (exploded) verdict = "Failed the secret mission and went <b>BOOM</b>.";
            else if (missionsDone > 0) verdict = "Completed the secret mission and nobody noticed. Well played.";
            else verdict = "Never even got to do anything. Disappointing.";

            QuestDirector.Say($"<b>IMPOSTER REVEALED</b>\nIt was <color=#FF2020><b>{imposterName}</b></color> all along. {verdict}");
        }

        internal static void Reset() { imposterName = null; }

        // ----- things the imposter does ------------------------------

        internal static void Explosion(Vector3 position)
        {
            // The game's explosion prefab, set off through a temporary
            // ParticleScriptExplosion with the first preset that is loaded.
            GameObject fireball = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. The first
            // one found is used.
            ExplosionPreset preset = Resources.FindObjectsOfTypeAll<ExplosionPreset>()
                .Length > 0 ? Resources.FindObjectsOfTypeAll<ExplosionPreset>()[0] : null;
            if (fireball == null) return;

            // Prefer ParticleScriptExplosion, exactly like a real grenade, when
            // there is a preset to hang it off.
            if (preset != null)
            {
                GameObject holder = new GameObject("TaxmansOrders Explosion");
                ParticleScriptExplosion psx = holder.AddComponent<ParticleScriptExplosion>();
                psx.explosionPreset = preset;
                psx.explosionPrefab = fireball;
                psx.Spawn(position, 1f, 0, 0, 1f, true, false, 1f, 0f);
                // The holder is destroyed after one second.
                UnityEngine.Object.Destroy(holder, 1f);
                return;
            }

            // No preset loaded: play the bare prefab's effects without damage.
            ParticlePrefabExplosion bare = UnityEngine.Object.Instantiate(fireball, position, Quaternion.identity)
                .GetComponent<ParticlePrefabExplosion>();
            if (bare != null)
            {
                bare.explosionSize = 1f;
                // This path sets both damage values to zero, so it shows the effect without
                // damage.
                bare.explosionDamage = 0;
                bare.explosionDamageEnemy = 0;
                bare.particleFire.Play();
                bare.particleSmoke.Play();
                bare.light.enabled = true;
            }
            // Only the fallback path shakes the camera here, because the preset path returns
            // early.
            GameDirector.instance.CameraShake.ShakeDistance(5f, 6f, 12f, position, 0.5f);
        }

        // Whole-word or close-enough match against the forbidden words -
        // never a substring of an unrelated longer word.
        internal static bool SaysTheWord(string message)
        {
            return ForbiddenWord.Matches(message);
        }
    }

    // Fuzzier matching than raw string.Contains: accents/case/
    // punctuation/number-as-letter all fold away first, then a token within
    // a tight edit distance (length-scaled) still counts, so a casually
    // mangled spelling in any supported language still trips it.
    internal static class ForbiddenWord
    {
        private static string[] normalized;

        private static readonly string[] Words = new[]
        {
            "imposter", "impostor", "imposteur", "impostore", "impostora", "bedragare",
            "bedrager", "bedrieger", "hochstapler", "betruger", "huijari", "oszust",
            "traitor", "forradare", "forraeder", "verrater", "traidor", "traitre",
            "traditore", "zdrajca", "petturi",
            // Russian Cyrillic, written out as plain \u escapes so the source
            // itself stays ASCII regardless of how this file is later saved.
            "\u0441\u0430\u043c\u043e\u0437\u0432\u0430\u043d\u0435\u0446",
            "\u043f\u0440\u0435\u0434\u0430\u0442\u0435\u043b\u044c"
        };

        internal static bool Matches(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            // The target list is normalized once, on the first call, and cached.
            if (normalized == null)
                normalized = Array.ConvertAll(Words, word => Collapse(Normalize(word)));

            string sample = Normalize(message);
            string whole = Collapse(System.Text.RegularExpressions.Regex.Replace(sample, @"[^\p{L}]", ""));
            // The whole message with every non-letter stripped, so spaces,
            // dots, dashes and repeated letters are all gone - "I m p o s t e r",
            // "i.m.p.o.s.t.e.r", "imm posster", "---IMPOSTEUURRR..?", without
            // a new Words entry for any of them.
            if (Close(whole)) return true;

            // A leading separator produces an empty first token, which is skipped below.
            string[] tokens = System.Text.RegularExpressions.Regex.Split(sample, @"[^\p{L}]+");

            for (int i = 0; i < tokens.Length; i++)
            {
                if (tokens[i].Length == 0) continue;
                if (Close(Collapse(tokens[i]))) return true;
                // Two neighbouring tokens are also tried joined, so "impo ster" becomes
                // "imposter".
                if (i + 1 < tokens.Length && Close(Collapse(tokens[i] + tokens[i + 1]))) return true;
            }
            return false;
        }

        private static bool Close(string token)
        {
            // Tokens under five letters never match, so short everyday words cannot land within
            // edit distance of a target.
            if (token.Length < 5) return false;
            foreach (string word in normalized)
            {
                // Example: "traitor" (7 letters) allows 1 edit and "impostor" (8) allows 2. The
                // cheap length check rejects most tokens before Distance runs.
                int tolerance = word.Length >= 8 ? 2 : 1;
                if (Math.Abs(token.Length - word.Length) <= tolerance
                    && Distance(token, word) <= tolerance) return true;
            }
            return false;
        }

        // Case, stray punctuation, digit/symbol-for-letter swaps ("i$" for
        // "is") - and real diacritics (decomposed and stripped of their
        // combining marks) so any accent, typed or not, matches.
        private static string Normalize(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char raw in s.ToLowerInvariant())
            {
                switch (raw)
                {
                    // Runs after ToLowerInvariant, so only lowercase letters and these symbols
                    // reach the switch.
                    case '0': sb.Append('o'); break;
                    case '1': case '!': case '|': sb.Append('i'); break;
                    case '3': sb.Append('e'); break;
                    case '4': case '@': sb.Append('a'); break;
                    case '5': case '$': sb.Append('s'); break;
                    case '7': sb.Append('t'); break;
                    // Latin letters with no combining decomposition - the
                    // normal path below only ever strips marks.
                    case '\u00E6': sb.Append("ae"); break;
                    case '\u00F8': sb.Append('o'); break;
                    case '\u00DF': sb.Append("ss"); break;
                    default:
                        // FormD splits a letter like "é" into "e" plus a combining accent, and the
                        // accent is dropped.
                        string form = raw.ToString().Normalize(System.Text.NormalizationForm.FormD);
                        foreach (char c in form)
                            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // The other direction of the same folding trick: "impossster" or
        // any other run-of-repeated-letters spelling scores the exact same
        // as a correctly-spelled target once each letter only counts once,
        // with no separate entry needed per spelling.
        private static string Collapse(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
                if (sb.Length == 0 || sb[sb.Length - 1] != c) sb.Append(c);
            return sb.ToString();
        }

        private static int Distance(string a, string b)
        {
            // d[i, j] is the edit count between the first i letters of a and the first j letters
            // of b. An insert, delete or substitution each costs 1.
            int[,] d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            return d[a.Length, b.Length];
        }
    }
}
