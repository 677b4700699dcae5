/*
 * Decides, for each inventory slot as it is drawn, whether it matches the active filter, and
 * passes the result to SlotHighlighter. The three postfixes all lead into Apply. Apply builds an
 * ItemView, runs InventoryMatcher, counts the result in ActiveFilter and logs details for the
 * first few slots after a refresh. RefreshVisibleSlots runs Apply again over every slot object it
 * finds when the filter is toggled.
 */
using SpiritValeInventoryFilter.Filter;
using SpiritValeInventoryFilter.UI;
using UnityEngine;

namespace SpiritValeInventoryFilter.Patches;

/// <summary>
/// Active-filter highlight on the inventory grid.
/// Postfixes cover the three InventoryDraw overloads; RefreshVisibleSlots() repaints pooled slots on toggle.
/// </summary>
internal static class InventoryHighlightPatches
{
    /// <summary>
    /// How many more Apply calls get detailed logging. A refresh sets it to 8, and each logged slot
    /// that has a view lowers it by one.
    /// </summary>
    private static int _diagLeft;
    /// <summary>
    /// Text form of the selected snapshot, captured at refresh time for the summary log line.
    /// </summary>
    private static string? _diagFilterKey;

    public static void InventoryDrawAny_Postfix(UIInventoryItem __instance, IInfoDrawable data)
    {
        try
        {
            Apply(__instance, data);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Inventory highlight failed: {ex.Message}");
        }
    }

    public static void InventoryDrawEquip_Postfix(UIInventoryItem __instance, EquipData data)
    {
        try
        {
            // The null-conditional keeps a null EquipData from throwing; Apply then receives null
            // data.
            Apply(__instance, data?.TryCast<IInfoDrawable>());
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Inventory highlight (equip) failed: {ex.Message}");
        }
    }

    public static void InventoryDrawArtifact_Postfix(UIInventoryItem __instance, ArtifactData data)
    {
        try
        {
            Apply(__instance, data?.TryCast<IInfoDrawable>());
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Inventory highlight (artifact) failed: {ex.Message}");
        }
    }

    public static void RefreshVisibleSlots()
    {
        try
        {
            // Filter off or highlight disabled: restore every slot we touched.
            if (!Plugin.CfgHighlight.Value || !ActiveFilter.IsActive)
            {
                SlotHighlighter.ClearAllVisible();
                return;
            }

            UIInventoryItem[]? slots = null;
            try
            {
                // Includes inactive pooled slots. If this call throws, FindObjectsOfType is used
                // instead.
                slots = UnityEngine.Object.FindObjectsByType<UIInventoryItem>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.None);
            }
            catch
            {
                slots = UnityEngine.Object.FindObjectsOfType<UIInventoryItem>();
            }

            if (slots == null)
                return;

            // Resetting the counter here gives detailed log lines for only the first eight slots
            // with a view in this refresh.
            _diagLeft = 8;
            _diagFilterKey = InventoryMatcher.FormatSnapshot(ActiveFilter.Selected?.Snapshot);

            int n = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                UIInventoryItem inst = slots[i];
                if (inst == null)
                    continue;
                IInfoDrawable? data = null;
                try
                {
                    data = inst.Data;
                }
                catch
                {
                }
                // If a slot's Data getter throws, the slot is still passed to Apply with null
                // data, so it is repainted as well.
                Apply(inst, data);
                n++;
            }

            // The counts cover the whole current frame, so they can include draw postfix calls
            // made earlier in the same frame.
            Plugin.Logger.LogInfo(
                $"Highlight refresh: {ActiveFilter.FrameMatched}/{ActiveFilter.FrameChecked} matched across {n} slots · {_diagFilterKey}");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Highlight refresh failed: {ex.Message}");
        }
    }

    private static void Apply(UIInventoryItem inst, IInfoDrawable? data)
    {
        if (inst == null)
            return;

        // This check runs for each slot, so a postfix that fires after the filter or the highlight
        // setting is turned off restores the slot instead of highlighting it.
        if (!Plugin.CfgHighlight.Value || !ActiveFilter.IsActive)
        {
            SlotHighlighter.Clear(inst);
            return;
        }

        string? labelName = null;
        try
        {
            // Any exception while reading the label leaves labelName null.
            labelName = inst.Name != null ? inst.Name.text : null;
        }
        catch
        {
        }

        var view = ItemViewBuilder.FromDrawable(data, labelName);
        // The IsActive check above guarantees a non-null Query, which is why the null warning is
        // suppressed. A null view counts as a miss.
        bool matched = view != null && InventoryMatcher.Matches(view, ActiveFilter.Query!);
        // Every decision is counted, misses included, for the refresh summary.
        ActiveFilter.NoteResult(matched);

        // Log the first few slots of a refresh with the stat values our snapshot reads.
        if (_diagLeft > 0 && view != null)
        {
            _diagLeft--;
            try
            {
                string stats = "";
                if (view.Substats != null)
                    foreach (var s in view.Substats)
                    {
                        if (stats.Length > 0) stats += ", ";
                        // A substat without a displayed value logs its raw roll instead, such as
                        // "Name=roll42".
                        stats += $"{s.Name}={(s.Value.HasValue ? s.Value.Value.ToString("0.##") : "roll" + s.Roll)}";
                    }
                Plugin.Logger.LogInfo(
                    $"{(matched ? "MATCH " : "miss  ")}{view.DisplayName} type={view.ItemType} id={view.ItemId} [{stats}]");
            }
            catch { }
        }

        // filterActive is always true here, because the inactive case already returned through
        // Clear.
        SlotHighlighter.Apply(inst, filterActive: true, matched);
    }
}
