/*
 * Runs a few in-process checks of query matching and of filter serialization, logging one line per
 * failing check and a summary. Each check is a lambda passed to Check, which turns a false result
 * or an exception into a count of one, so one broken check does not stop the rest. Equip builds
 * the sample equipment item the checks share. Nothing is returned; results appear only in the log.
 */
using System;
using SpiritValeInventoryFilter.Filter;

namespace SpiritValeInventoryFilter
{
    internal static class MatcherSelfTest
    {
        public static void Run()
        {
            int failed = 0;
            // The same equipment item must match an equipment query and must not match an artifact
            // query.
            failed += Check("item type filter", () =>
            {
                ItemView item = Equip("Sword", (int)StatType.CRATE, 8f);
                InventoryQuery need = new InventoryQuery { ItemType = (int)InventoryItemType.Equipment };
                return InventoryMatcher.Matches(item, need) &&
                       !InventoryMatcher.Matches(item, new InventoryQuery { ItemType = (int)InventoryItemType.Artifact });
            });
            // Both thresholds sit below the item's numbers (CRATE value 8 and roll 70 against a
            // minimum of 5, ATK value 3 and roll 50 against 2), so the "all" query must match.
            // Raising the ATK minimum to 99, above both 3 and 50, must make the second query
            // reject the item.
            failed += Check("stat AND mode", () =>
            {
                ItemView item = Equip("Blade", (int)StatType.CRATE, 8f);
                item.Substats.Add(new SubstatView { Type = (int)StatType.ATK, Name = "ATK", Roll = 50f, Value = 3f });
                SavedFilterSnapshot snap = new SavedFilterSnapshot
                {
                    ItemType = "2",
                    StatMode = "all",
                    Stats = new System.Collections.Generic.List<SavedStatFilter>
                    {
                        new SavedStatFilter { Type = (int)StatType.CRATE, MinValue = 5 },
                        new SavedStatFilter { Type = (int)StatType.ATK, MinValue = 2 }
                    }
                };
                InventoryQuery q = InventoryMatcher.FromSnapshot(snap);
                InventoryQuery qFail = InventoryMatcher.FromSnapshot(new SavedFilterSnapshot
                {
                    ItemType = snap.ItemType,
                    StatMode = "all",
                    Stats = new System.Collections.Generic.List<SavedStatFilter>
                    {
                        new SavedStatFilter { Type = (int)StatType.CRATE, MinValue = 5 },
                        new SavedStatFilter { Type = (int)StatType.ATK, MinValue = 99 }
                    }
                });
                return InventoryMatcher.Matches(item, q) && !InventoryMatcher.Matches(item, qFail);
            });
            // The MATK substat is added after the query is built; FromSnapshot reads only the
            // snapshot, so this order does not change the result. This snapshot sets no ItemType.
            failed += Check("stat OR mode", () =>
            {
                ItemView item = Equip("Wand", (int)StatType.CRATE, 3f);
                InventoryQuery q = InventoryMatcher.FromSnapshot(new SavedFilterSnapshot
                {
                    StatMode = "any",
                    Stats = new System.Collections.Generic.List<SavedStatFilter>
                    {
                        new SavedStatFilter { Type = (int)StatType.CRATE, MinValue = 9 },
                        new SavedStatFilter { Type = (int)StatType.MATK, MinValue = 1 }
                    }
                });
                item.Substats.Add(new SubstatView { Type = (int)StatType.MATK, Name = "MATK", Roll = 40f, Value = 2f });
                return InventoryMatcher.Matches(item, q);
            });
            // The item id holds a double quote to exercise escaping in the JSON text. MinValue is
            // compared within 0.001 rather than exactly, and a null MinValue after the round trip
            // throws inside the lambda, which Check counts as a failure.
            failed += Check("json roundtrip", () =>
            {
                SavedFiltersFile file = new SavedFiltersFile
                {
                    Filters =
                    {
                        new SavedFilterDto
                        {
                            Id = "t1", Name = "Test", CreatedAt = "2026-01-01T00:00:00.000Z", UpdatedAt = "2026-01-01T00:00:00.000Z",
                            Snapshot = new SavedFilterSnapshot
                            {
                                ItemId = "Foo\"Bar",
                                ItemType = "2",
                                StatMode = "all",
                                Stats = { new SavedStatFilter { Type = (int)StatType.CRATE, Name = "Critical chance", MinValue = 5.5 } }
                            }
                        }
                    }
                };
                string json = FilterStore.Serialize(file);
                SavedFiltersFile back = FilterStore.Deserialize(json);
                return back.Filters.Count == 1 && back.Filters[0].Name == "Test" &&
                       back.Filters[0].Snapshot.ItemId == "Foo\"Bar" &&
                       back.Filters[0].Snapshot.Stats.Count == 1 &&
                       Math.Abs(back.Filters[0].Snapshot.Stats[0].MinValue.Value - 5.5) < 0.001;
            });
            if (failed == 0)
            {
                Plugin.Logger.LogInfo("MatcherSelfTest: all passed.");
            }
            else
            {
                Plugin.Logger.LogWarning("MatcherSelfTest: " + failed + " failure(s).");
            }
        }

        /// <summary>
        /// Builds an equipment item with one substat whose roll is fixed at 70, while the given
        /// value becomes its computed Value.
        /// </summary>
        private static ItemView Equip(string name, int statType, float value)
        {
            return new ItemView
            {
                Key = name,
                Location = "bag",
                ItemType = (int)InventoryItemType.Equipment,
                ItemId = name,
                DisplayName = name,
                Substats = { new SubstatView { Type = statType, Name = StatNames.GetName(statType), Roll = 70f, Value = value } }
            };
        }

        /// <summary>
        /// Returns 0 on success and 1 on a false result or an exception, so Run can add the results
        /// into a failure count.
        /// </summary>
        private static int Check(string label, Func<bool> body)
        {
            try
            {
                if (body())
                {
                    return 0;
                }
                Plugin.Logger.LogWarning("SelfTest FAIL: " + label);
                return 1;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("SelfTest ERROR: " + label + " — " + ex.Message);
                return 1;
            }
        }
    }
}
