/*
 * Turns one inventory entry from the game into an ItemView, a flat record of keys, type code,
 * name, refine, count, cards and substats that InventoryMatcher can test. FromDrawable tries each
 * concrete data type in a fixed order and hands the entry to a builder for that type. Equipment
 * and artifacts also pair each stored substat roll with its computed value through BuildSubstats
 * and TryGetActualValue. Display names come from the UI label with highlight markers stripped,
 * falling back to the item id, and any failure yields null plus a warning instead of an exception.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using SpiritValeInventoryFilter.Filter;
using SpiritValeInventoryFilter.UI;

namespace SpiritValeInventoryFilter
{
    /// <summary>Converts Il2Cpp inventory data into plain ItemView for InventoryMatcher.</summary>
    internal static class ItemViewBuilder
    {
        /// <summary>
        /// Returns null both for null input and when reading the entry throws, so callers must
        /// treat null as "cannot judge this slot". The first TryCast that succeeds picks the
        /// builder, so the order of the checks below decides the result for an object that casts to
        /// more than one type.
        /// </summary>
        public static ItemView FromDrawable(IInfoDrawable data, string uiName)
        {
            if (data == null)
            {
                return null;
            }
            try
            {
                EquipData equip = data.TryCast<EquipData>();
                if (equip != null)
                {
                    return FromEquip(equip, uiName);
                }

                ArtifactData art = data.TryCast<ArtifactData>();
                if (art != null)
                {
                    return FromArtifact(art, uiName);
                }

                CardData card = data.TryCast<CardData>();
                if (card != null)
                {
                    return FromStackable(card, uiName, (int)InventoryItemType.Cards);
                }

                GemData gem = data.TryCast<GemData>();
                if (gem != null)
                {
                    return FromRefinable(gem, uiName, (int)InventoryItemType.Gems);
                }

                ConsumableData cons = data.TryCast<ConsumableData>();
                if (cons != null)
                {
                    return FromStackable(cons, uiName, (int)InventoryItemType.Consumables);
                }

                JunkData junk = data.TryCast<JunkData>();
                if (junk != null)
                {
                    return FromStackable(junk, uiName, (int)InventoryItemType.Junk);
                }

                CosmeticData cosm = data.TryCast<CosmeticData>();
                if (cosm != null)
                {
                    return FromRefinable(cosm, uiName, (int)InventoryItemType.Cosmetic);
                }

                // No known type matched, so the marker-stripped UI label stands in for key, id and
                // name, and ItemType -1 marks the type as unknown; a null label gives empty
                // strings for all three.
                string key = uiName ?? "";
                return new ItemView
                {
                    Key = SlotHighlighter.StripAllMarkers(key),
                    Location = "bag",
                    ItemType = -1,
                    ItemId = SlotHighlighter.StripAllMarkers(key),
                    DisplayName = SlotHighlighter.StripAllMarkers(key)
                };
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("ItemViewBuilder failed: " + ex.Message);
                return null;
            }
        }

        private static ItemView FromEquip(EquipData data, string uiName)
        {
            // Key uses the per-instance UID when present and the shared Id otherwise, so two
            // copies of the same equipment stay distinct when their UIDs are set.
            ItemView view = new ItemView
            {
                Key = string.IsNullOrEmpty(data.UID) ? data.Id : data.UID,
                Location = "bag",
                ItemType = (int)InventoryItemType.Equipment,
                ItemId = data.Id ?? "",
                DisplayName = PreferName(uiName, data.Id),
                InstanceId = data.UID,
                Refine = data.Refine
            };
            // Cards are read under their own try, so a failure there keeps the cards gathered so
            // far and still lets the substats be built; null or empty card ids are skipped.
            try
            {
                if (data.Cards != null)
                {
                    for (int i = 0; i < data.Cards.Count; i++)
                    {
                        string c = data.Cards[i];
                        if (!string.IsNullOrEmpty(c))
                        {
                            view.Cards.Add(c);
                        }
                    }
                }
            }
            catch { }
            // Rolls stored on the item are paired with the values the game's formula computes for
            // the same item, matched by stat type in BuildSubstats.
            Il2CppSystem.Collections.Generic.List<StatValue> actual = Formula.GetSubstats(data);
            view.Substats = BuildSubstats(data.Substats, actual);
            return view;
        }

        private static ItemView FromArtifact(ArtifactData data, string uiName)
        {
            // Keyed like equipment; artifacts add their slot in string form and carry no cards.
            ItemView view = new ItemView
            {
                Key = string.IsNullOrEmpty(data.UID) ? data.Id : data.UID,
                Location = "bag",
                ItemType = (int)InventoryItemType.Artifact,
                ItemId = data.Id ?? "",
                DisplayName = PreferName(uiName, data.Id),
                InstanceId = data.UID,
                Refine = data.Refine,
                Slot = data.Slot.ToString()
            };
            Il2CppSystem.Collections.Generic.List<StatValue> actual = Formula.GetSubstats(data);
            view.Substats = BuildSubstats(data.Substats, actual);
            return view;
        }

        /// <summary>
        /// Used for gems and cosmetics, which get an instance key and refine only, with no cards or
        /// substats.
        /// </summary>
        private static ItemView FromRefinable(RefinableItemData data, string uiName, int itemType)
        {
            return new ItemView
            {
                Key = string.IsNullOrEmpty(data.UID) ? data.Id : data.UID,
                Location = "bag",
                ItemType = itemType,
                ItemId = data.Id ?? "",
                DisplayName = PreferName(uiName, data.Id),
                InstanceId = data.UID,
                Refine = data.Refine
            };
        }

        private static ItemView FromStackable(StackableItemData data, string uiName, int itemType)
        {
            // Stackable entries have no UID, so the key is the shared Id, or the UI label when Id
            // is null; stacks of the same item therefore share a key, and Count carries the
            // quantity.
            string key = data.Id ?? PreferName(uiName, "");
            return new ItemView
            {
                Key = key,
                Location = "bag",
                ItemType = itemType,
                ItemId = data.Id ?? "",
                DisplayName = PreferName(uiName, data.Id),
                Count = data.Count
            };
        }

        /// <summary>
        /// Returns an empty list, never null, when rolls is null, and skips null roll entries.
        /// Value stays null when no computed entry exists for the stat: rolls [CRATE 70, ATK 50]
        /// with computed [ATK 3] give CRATE with Value null and ATK with Value 3.
        /// </summary>
        private static List<SubstatView> BuildSubstats(
            Il2CppSystem.Collections.Generic.List<StatData> rolls,
            Il2CppSystem.Collections.Generic.List<StatValue> actual)
        {
            List<SubstatView> list = new List<SubstatView>();
            if (rolls == null)
            {
                return list;
            }
            for (int i = 0; i < rolls.Count; i++)
            {
                StatData r = rolls[i];
                if (r == null)
                {
                    continue;
                }
                int tid = (int)r.Type;
                float? av = null;
                if (actual != null && TryGetActualValue(actual, r.Type, out float scaled))
                {
                    av = scaled;
                }
                list.Add(new SubstatView
                {
                    Type = tid,
                    Name = StatNames.GetName(tid),
                    Roll = r.Value,
                    Value = av,
                    Percent = StatNames.IsPercent(tid)
                });
            }
            return list;
        }

        /// <summary>
        /// Linear scan that returns the first entry of the requested type whose value is set,
        /// passing over entries of that type with no value. When a type appears twice in the rolls,
        /// both rolls get this same first value.
        /// </summary>
        private static bool TryGetActualValue(Il2CppSystem.Collections.Generic.List<StatValue> list, StatType type, out float val)
        {
            val = 0f;
            if (list == null)
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                StatValue sv = list[i];
                if (sv != null && sv.Type == type && sv.Value != null)
                {
                    val = sv.Value.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Strips highlight markers from the UI label and trims it. A null, empty or
        /// whitespace-only result falls back to the given id, and a null id to "": a label of "   "
        /// with a null fallback gives "".
        /// </summary>
        private static string PreferName(string uiName, string fallback)
        {
            string stripped = SlotHighlighter.StripAllMarkers(uiName ?? "");
            if (!string.IsNullOrWhiteSpace(stripped))
            {
                return stripped.Trim();
            }
            return fallback ?? "";
        }
    }
}
