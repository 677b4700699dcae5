/*
 * Decides whether an inventory item passes a filter. FromSnapshot turns a saved snapshot into an
 * InventoryQuery, and Matches then applies that query's checks in order (location, item type, id
 * or name, stat filters, free text), rejecting the item at the first one that fails. Stat filters
 * are first merged per stat type by NormalizeStatFilters, then tested against the item's substats
 * by MatchesStatFilter. FormatSnapshot builds a one-line text summary of a snapshot for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SpiritValeInventoryFilter.Filter
{
    public static class InventoryMatcher
    {
        /// <summary>
        /// Blank strings mean no restriction: ItemId becomes null and location and stat mode become
        /// "all"; other values are trimmed, and location and mode lower-cased so Matches can
        /// compare them directly. A null snapshot yields an unrestricted query. Stat bounds are
        /// narrowed from double to float, and each stat's saved name is not carried over.
        /// </summary>
        public static InventoryQuery FromSnapshot(SavedFilterSnapshot snap)
        {
            var query = new InventoryQuery
            {
                ItemId = string.IsNullOrWhiteSpace(snap?.ItemId) ? null : snap.ItemId.Trim(),
                ItemType = ItemTypeLabels.Parse(snap?.ItemType),
                Location = string.IsNullOrWhiteSpace(snap?.Location) ? "all" : snap.Location.Trim().ToLowerInvariant(),
                StatMode = string.IsNullOrWhiteSpace(snap?.StatMode) ? "all" : snap.StatMode.Trim().ToLowerInvariant(),
                Stats = new List<StatFilter>(),
            };
            if (snap?.Stats == null)
                return query;

            foreach (var stat in snap.Stats)
            {
                if (stat == null)
                    continue;
                query.Stats.Add(new StatFilter
                {
                    Type = stat.Type,
                    MinValue = ToFloat(stat.MinValue),
                    MaxValue = ToFloat(stat.MaxValue),
                    MinRoll = ToFloat(stat.MinRoll),
                    MaxRoll = ToFloat(stat.MaxRoll),
                });
            }

            return query;
        }

        public static bool Matches(ItemView item, InventoryQuery query)
        {
            if (item == null)
                return false;
            if (query == null)
                return true;

            var location = query.Location ?? "all";
            // Case-insensitive comparison; "all" turns the check off.
            if (location != "all" && !string.Equals(item.Location, location, StringComparison.OrdinalIgnoreCase))
                return false;

            if (query.ItemType.HasValue && item.ItemType != query.ItemType.Value)
                return false;

            // Accepts an exact id, an exact display name, or a case-insensitive substring of
            // either; for example the needle sword matches an item named Iron Sword.
            if (!string.IsNullOrEmpty(query.ItemId))
            {
                var needle = query.ItemId.Trim();
                bool id = string.Equals(item.ItemId, needle, StringComparison.OrdinalIgnoreCase);
                bool name = string.Equals(item.DisplayName, needle, StringComparison.OrdinalIgnoreCase)
                            || (!string.IsNullOrEmpty(item.DisplayName) && item.DisplayName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                            || (!string.IsNullOrEmpty(item.ItemId) && item.ItemId.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!id && !name)
                    return false;
            }

            var statFilters = NormalizeStatFilters(query.Stats);
            if (statFilters.Count > 0)
            {
                var mode = query.StatMode ?? "all";
                bool anyStat = false;
                bool allStats = true;
                // In "any" mode at least one filter must be met by some substat; every other mode
                // value requires all filters to be met, each by at least one substat. An item with
                // no substats fails every filter.
                foreach (var filter in statFilters)
                {
                    bool any = false;
                    if (item.Substats != null)
                    {
                        foreach (var sb in item.Substats)
                        {
                            if (MatchesStatFilter(sb, filter))
                            {
                                any = true;
                                break;
                            }
                        }
                    }

                    if (any)
                        anyStat = true;
                    else
                        allStats = false;
                }

                if (mode == "any")
                {
                    if (!anyStat)
                        return false;
                }
                else
                {
                    if (!allStats)
                        return false;
                }
            }

            // Lower-cased once here because HaystackContains compares it against lower-cased field
            // values.
            var text = query.Text?.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                var needle = text.ToLowerInvariant();
                if (!HaystackContains(item, needle))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A filter with no bounds only requires a substat of the same type. Value bounds test
        /// Value, falling back to Roll when Value is unset, while roll bounds always test Roll; all
        /// bounds are inclusive. For example MinValue 10 against a substat with no Value and Roll
        /// 12 compares 12 and passes.
        /// </summary>
        public static bool MatchesStatFilter(SubstatView stat, StatFilter filter)
        {
            if (stat == null || filter == null)
                return false;

            if (stat.Type != filter.Type)
                return false;

            bool needRealValue = filter.MinValue.HasValue || filter.MaxValue.HasValue;
            bool needRoll = filter.MinRoll.HasValue || filter.MaxRoll.HasValue;

            if (!needRealValue && !needRoll)
                return true;

            if (needRealValue)
            {
                float v = stat.Value.HasValue ? stat.Value.Value : stat.Roll;
                if (filter.MinValue.HasValue && v < filter.MinValue.Value)
                    return false;
                if (filter.MaxValue.HasValue && v > filter.MaxValue.Value)
                    return false;
            }

            if (needRoll)
            {
                if (filter.MinRoll.HasValue && stat.Roll < filter.MinRoll.Value)
                    return false;
                if (filter.MaxRoll.HasValue && stat.Roll > filter.MaxRoll.Value)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Merges filters of the same type into one holding the intersection of their ranges: min 5
        /// and min 8 give min 8, max 20 and max 15 give max 15. The first filter of each type is
        /// copied, so the caller's objects are not changed; null entries are skipped.
        /// </summary>
        public static List<StatFilter> NormalizeStatFilters(IEnumerable<StatFilter> filters)
        {
            var byType = new Dictionary<int, StatFilter>();
            if (filters == null)
                return new List<StatFilter>();

            foreach (var f in filters)
            {
                if (f == null)
                    continue;
                if (!byType.TryGetValue(f.Type, out var existing))
                {
                    byType[f.Type] = new StatFilter
                    {
                        Type = f.Type,
                        MinValue = f.MinValue,
                        MaxValue = f.MaxValue,
                        MinRoll = f.MinRoll,
                        MaxRoll = f.MaxRoll,
                    };
                    continue;
                }

                existing.MinValue = TighterMin(existing.MinValue, f.MinValue);
                existing.MaxValue = TighterMax(existing.MaxValue, f.MaxValue);
                existing.MinRoll = TighterMin(existing.MinRoll, f.MinRoll);
                existing.MaxRoll = TighterMax(existing.MaxRoll, f.MaxRoll);
            }

            return new List<StatFilter>(byType.Values);
        }

        /// <summary>
        /// Searches display name, id, slot, instance id, each card and each substat name; the
        /// needle must already be lower-case.
        /// </summary>
        private static bool HaystackContains(ItemView item, string needle)
        {
            if (Contains(item.DisplayName, needle))
                return true;
            if (Contains(item.ItemId, needle))
                return true;
            if (Contains(item.Slot, needle))
                return true;
            if (Contains(item.InstanceId, needle))
                return true;

            if (item.Cards != null)
            {
                foreach (var card in item.Cards)
                {
                    if (Contains(card, needle))
                        return true;
                }
            }

            if (item.Substats != null)
            {
                foreach (var sb in item.Substats)
                {
                    if (Contains(sb?.Name, needle))
                        return true;
                }
            }

            return false;
        }

        private static bool Contains(string value, string needle) =>
            !string.IsNullOrEmpty(value) && value.ToLowerInvariant().IndexOf(needle, StringComparison.Ordinal) >= 0;

        /// <summary>
        /// A null bound means unbounded, so the other side wins; with both set, the larger minimum
        /// is the tighter one.
        /// </summary>
        private static float? TighterMin(float? previous, float? next)
        {
            if (!next.HasValue)
                return previous;
            if (!previous.HasValue)
                return next;
            return Math.Max(previous.Value, next.Value);
        }

        /// <summary>
        /// Mirror of TighterMin: with both set, the smaller maximum is kept.
        /// </summary>
        private static float? TighterMax(float? previous, float? next)
        {
            if (!next.HasValue)
                return previous;
            if (!previous.HasValue)
                return next;
            return Math.Min(previous.Value, next.Value);
        }

        /// <summary>
        /// Narrowing to float can lose precision for values with many significant digits.
        /// </summary>
        private static float? ToFloat(double? value) => value.HasValue ? (float)value.Value : default(float?);

        /// <summary>
        /// Joins item, type, mode and one entry per stat with a middle dot. A type that doesn't
        /// parse is shown as saved, a stat without a saved name takes its label from StatNames, and
        /// a value range shows * for an open end, as in Attack 5-*; roll bounds are not shown.
        /// </summary>
        public static string FormatSnapshot(SavedFilterSnapshot snap)
        {
            if (snap == null)
                return "(none)";

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(snap.ItemId))
                parts.Add("item=" + snap.ItemId);
            if (!string.IsNullOrWhiteSpace(snap.ItemType))
            {
                var typeId = ItemTypeLabels.Parse(snap.ItemType);
                parts.Add("type=" + (typeId.HasValue ? ItemTypeLabels.Get(typeId.Value) : snap.ItemType));
            }
            parts.Add("mode=" + (snap.StatMode ?? "all"));

            if (snap.Stats != null)
            {
                foreach (var st in snap.Stats)
                {
                    if (st == null)
                        continue;
                    var label = string.IsNullOrEmpty(st.Name) ? StatNames.GetName(st.Type) : st.Name;
                    string range = "";
                    if (st.MinValue.HasValue || st.MaxValue.HasValue)
                        range = string.Format(CultureInfo.InvariantCulture, " {0}-{1}",
                            st.MinValue.HasValue ? st.MinValue.Value.ToString(CultureInfo.InvariantCulture) : "*",
                            st.MaxValue.HasValue ? st.MaxValue.Value.ToString(CultureInfo.InvariantCulture) : "*");
                    parts.Add(label + range);
                }
            }

            return parts.Count == 0 ? "(any item)" : string.Join(" · ", parts);
        }
    }
}
