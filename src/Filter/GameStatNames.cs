/*
 * Fills StatNames with display names taken from the game's localization, one per stat type from 0
 * to 219. Warm can be called repeatedly: it does nothing until localization is ready, then
 * resolves every type once and latches, and it subscribes once to language changes, which clear
 * the names, resolve them again and tell the filter editor to refresh. Each name comes from the
 * first source that gives a usable result: a dynamic label key, a snake-case stat key, the game's
 * own StatValue naming, then a spaced-out enum name.
 */
using System;
using System.Text;

namespace SpiritValeInventoryFilter.Filter
{
    /// <summary>
    /// Replaces enum-derived stat labels with the game's own localized stat names.
    /// Names are resolved lazily once Loc is ready and pushed into StatNames.
    /// </summary>
    internal static class GameStatNames
    {
        private static bool _warmed;
        private static bool _hookedLanguage;

        /// <summary>Returns true when names were applied by this call.</summary>
        public static bool Warm()
        {
            // Once latched, further calls do nothing; ForceRewarm resets the latch.
            if (_warmed)
                return false;

            try
            {
                // Resolving before localization loads would fall through to humanized enum names
                // and latch them, so Warm returns false and lets the caller retry later.
                if (!IsLocReady())
                    return false;

                int applied = 0;
                for (int t = 0; t <= 219; t++)
                {
                    var resolved = Resolve((StatType)t);
                    if (string.IsNullOrEmpty(resolved))
                        continue;
                    StatNames.SetRuntimeName(t, resolved);
                    applied++;
                }

                // With nothing applied the latch stays open, so a later call tries again.
                if (applied == 0)
                    return false;

                _warmed = true;
                HookLanguageChanges();
                Plugin.Logger.LogInfo("Resolved " + applied + " in-game stat name(s) via Loc/CalibrateName.");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("GameStatNames.Warm failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears the previous names first, so if localization is not ready at this moment
        /// StatNames holds no runtime names until a later Warm succeeds.
        /// </summary>
        public static void ForceRewarm()
        {
            _warmed = false;
            StatNames.ClearRuntimeNames();
            Warm();
        }

        /// <summary>
        /// Subscribes only once; the delegate is converted to the game runtime's Action type. A
        /// failed subscription is swallowed and leaves the flag false, so a later call can try
        /// again.
        /// </summary>
        private static void HookLanguageChanges()
        {
            if (_hookedLanguage)
                return;
            try
            {
                Loc.OnLanguageChanged += (Il2CppSystem.Action)new Action(() =>
                {
                    try
                    {
                        ForceRewarm();
                        UI.FilterEditorUi.OnStatNamesChanged();
                    }
                    catch (Exception ex)
                    {
                        Plugin.Logger.LogWarning("Stat rename on language change failed: " + ex.Message);
                    }
                });
                _hookedLanguage = true;
            }
            catch
            {
            }
        }

        /// <summary>True once the game's Loc config is loaded or CalibrateName yields a name.</summary>
        private static bool IsLocReady()
        {
            try
            {
                if (Loc.Config != null)
                    return true;
            }
            catch
            {
            }

            // Fallback: CalibrateName only returns a real string with Loc available.
            try
            {
                var probe = new StatValue(StatType.Attack, 1f, "");
                probe.CalibrateName();
                return !string.IsNullOrEmpty(probe.Name);
            }
            catch
            {
            }

            return false;
        }

        private static string Resolve(StatType type)
        {
            // Negative values and the None member get no name, so Warm skips them.
            if ((int)type < 0)
                return null;

            string pascal = type.ToString();
            if (string.IsNullOrEmpty(pascal) || pascal == "None")
                return null;

            // 1) Stat label key.
            if (TryLoc("dyn.stat_label_" + pascal, out var dynLabel))
                return dynLabel;

            // 2) Snake-case stat key.
            var snake = ToSnake(pascal);
            if (TryLoc("stat." + snake, out var catLabel))
                return catLabel;

            // 3) Game's own label resolver.
            try
            {
                var sv = new StatValue(type, 1f, "");
                sv.CalibrateName();
                if (!string.IsNullOrEmpty(sv.Name) && IsUsable(sv.Name, pascal))
                    return sv.Name;
            }
            catch
            {
            }

            // 4) Last resort: humanize enum name.
            return HumanizeEnum(pascal);
        }

        /// <summary>
        /// Tries the current language first, then English; either result must pass IsUsable, and
        /// any exception from the lookup counts as not found.
        /// </summary>
        private static bool TryLoc(string key, out string value)
        {
            value = null;
            try
            {
                if (Loc.TryGet(key, out var loc) && IsUsable(loc, key))
                {
                    value = loc;
                    return true;
                }
                if (Loc.TryGetEnglish(key, out var en) && IsUsable(en, key))
                {
                    value = en;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Rejects values that look like an unresolved lookup: blank text, the key echoed back, or
        /// text still shaped like a key, such as "stat.attack" with no space.
        /// </summary>
        private static bool IsUsable(string value, string key)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            if (string.Equals(value, key, StringComparison.OrdinalIgnoreCase))
                return false;
            if (value.StartsWith("dyn.", StringComparison.OrdinalIgnoreCase))
                return false;
            if (value.StartsWith("stat.", StringComparison.OrdinalIgnoreCase) && value.IndexOf(' ') < 0)
                return false;
            return true;
        }

        /// <summary>ActionAttackRate -> action_attack_rate (Loc key segment).</summary>
        private static string ToSnake(string pascal)
        {
            if (string.IsNullOrEmpty(pascal))
                return "";
            var sb = new StringBuilder(pascal.Length + 8);
            for (int i = 0; i < pascal.Length; i++)
            {
                char c = pascal[i];
                if (i > 0 && char.IsUpper(c))
                {
                    // An underscore goes before an uppercase letter that ends a lowercase run or
                    // starts a new word, so an acronym stays together: HPRegen gives hp_regen.
                    if (char.IsLower(pascal[i - 1]) || (i + 1 < pascal.Length && char.IsLower(pascal[i + 1])))
                        sb.Append('_');
                }
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>ActionAttackRate -> Action Attack Rate.</summary>
        private static string HumanizeEnum(string pascal)
        {
            if (string.IsNullOrEmpty(pascal))
                return pascal;
            var sb = new StringBuilder(pascal.Length + 8);
            for (int i = 0; i < pascal.Length; i++)
            {
                char c = pascal[i];
                if (i > 0 && char.IsUpper(c))
                {
                    // Same word-split rule as ToSnake but keeping case, so HPRegen gives HP Regen.
                    if (char.IsLower(pascal[i - 1]) || (i + 1 < pascal.Length && char.IsLower(pascal[i + 1])))
                        sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
