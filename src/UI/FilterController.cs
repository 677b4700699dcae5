/*
 * Keeps the filter overlay's editable draft in static fields and moves it between the saved-filter
 * list, the disk store and the live grid highlight. Reload fills Cached from FilterStore, and
 * LoadDraftFrom copies one saved filter into the Draft fields. BuildSnapshot turns those fields
 * back into a snapshot, which ApplyDraft pushes to the live filter only and SaveDraft writes
 * through FilterStore.Upsert. Each editing method changes one part of the draft and then calls
 * SyncLiveHighlight, so the grid follows edits only while the filter is enabled. Init loads the
 * list and picks the draft at SelectedIndex, or starts a fresh draft when nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpiritValeInventoryFilter.Filter;

namespace SpiritValeInventoryFilter.UI;

/// <summary>
/// Shared state for the filter overlay (edit draft + apply/save/delete).
/// </summary>
internal static class FilterController
{
    /// <summary>
    /// Saved filters with null entries dropped, rebuilt from disk on every Reload, so any index
    /// into it is only valid until the next Reload.
    /// </summary>
    public static readonly List<SavedFilterDto> Cached = new();
    /// <summary>
    /// Index into Cached; Reload pulls it back into range, and it stays 0 while the list is empty.
    /// </summary>
    public static int SelectedIndex;
    public static bool Loaded;

    public static string DraftId = "";
    public static string DraftName = "New filter";

    public static string DraftItemId = "";
    /// <summary>
    /// -1 means any item type; CycleItemType steps through -1 to 6 and wraps at both ends.
    /// </summary>
    public static int DraftItemType = -1;
    public static bool DraftMatchAny;

    /// <summary>
    /// AddStat stops at four entries, but LoadDraftFrom copies however many the saved snapshot
    /// holds.
    /// </summary>
    public static readonly List<DraftStat> DraftStats = new();

    /// <summary>
    /// Fixed order that CycleStatType steps through, computed once when the class is first used.
    /// </summary>
    public static readonly int[] CommonStatTypes = StatNames.GetFilterableTypeArray();

    /// <summary>
    /// A struct, so every edit reads a copy from DraftStats, changes it and must store it back at
    /// the same index.
    /// </summary>
    public struct DraftStat
    {
        public int Type;
        public float? MinValue;
        public float? MaxValue;
    }

    public static void Init()
    {
        Reload();
        if (Cached.Count > 0)
            LoadDraftFrom(Cached[Math.Clamp(SelectedIndex, 0, Cached.Count - 1)], false);
        else
            ResetDraftNew();
    }

    public static void Reload()
    {
        Cached.Clear();
        var file = FilterStore.Load();
        if (file.Filters != null)
        {
            foreach (var f in file.Filters)
            {
                if (f != null) Cached.Add(f);
            }
        }
        // Comparing b to a sorts UpdatedAt descending, so the newest filter comes first when the
        // timestamp text sorts in time order; null timestamps compare lowest and end up last.
        Cached.Sort((a, b) => string.Compare(b.UpdatedAt, a.UpdatedAt, StringComparison.Ordinal));
        // Handles a list that shrank, for example after a delete: index 5 with three filters left
        // becomes 2.
        if (SelectedIndex >= Cached.Count)
            SelectedIndex = Math.Max(0, Cached.Count - 1);
        Loaded = true;
    }

    public static void MoveSelection(int delta)
    {
        if (Cached.Count == 0) return;
        // C# % keeps the sign of the left operand: index 0, delta -1, count 3 gives -1, which the
        // next line turns into 2, the last entry.
        SelectedIndex = (SelectedIndex + delta) % Cached.Count;
        if (SelectedIndex < 0) SelectedIndex += Cached.Count;
        // Passing the current enabled state means that while the filter is on, moving the
        // selection switches the highlight to the newly selected filter at once.
        LoadDraftFrom(Cached[SelectedIndex], ActiveFilter.Enabled);
    }

    public static void LoadDraftFrom(SavedFilterDto? dto, bool applyActive)
    {
        if (dto == null)
        {
            ResetDraftNew();
            return;
        }

        DraftId = dto.Id ?? "";
        DraftName = string.IsNullOrWhiteSpace(dto.Name) ? "Untitled" : dto.Name;

        var snap = dto.Snapshot ?? new SavedFilterSnapshot();
        DraftItemId = snap.ItemId ?? "";
        // An empty or unparsable type falls back to -1, any type.
        DraftItemType = ItemTypeLabels.Parse(snap.ItemType) ?? -1;
        // Only "any", in any letter case, selects match-any; null or any other text means all
        // stats must match.
        DraftMatchAny = string.Equals(snap.StatMode, "any", StringComparison.OrdinalIgnoreCase);

        DraftStats.Clear();
        if (snap.Stats != null)
        {
            foreach (var st in snap.Stats)
            {
                if (st == null) continue;
                // Bounds are cast to float; a missing bound stays null.
                DraftStats.Add(new DraftStat
                {
                    Type = st.Type,
                    MinValue = st.MinValue.HasValue ? (float)st.MinValue.Value : null,
                    MaxValue = st.MaxValue.HasValue ? (float)st.MaxValue.Value : null,
                });
            }
        }

        // applyActive forces the draft live and on; otherwise the live filter is refreshed only if
        // it is this same filter, keeping its on/off state, so browsing other filters leaves an
        // unrelated live filter alone.
        if (applyActive)
            ApplyDraft(enable: true);
        else if (ActiveFilter.Selected != null && ActiveFilter.Selected.Id == DraftId)
            ApplyDraft(ActiveFilter.Enabled);
    }

    public static void ResetDraftNew()
    {
        DraftId = "";
        DraftName = "New filter";
        DraftItemId = "";
        // A new draft starts on Equipment, not on -1 ("Any type").
        DraftItemType = (int)InventoryItemType.Equipment;
        DraftMatchAny = false;
        DraftStats.Clear();
    }

    public static SavedFilterSnapshot BuildSnapshot()
    {
        // Location and Sort are always written as "all" and "name"; any type is stored as an empty
        // string, and invariant culture keeps the number free of locale formatting.
        var snap = new SavedFilterSnapshot
        {
            ItemId = DraftItemId?.Trim() ?? "",
            ItemType = DraftItemType < 0
                ? ""
                : DraftItemType.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Location = "all",
            Sort = "name",
            StatMode = DraftMatchAny ? "any" : "all",
            Stats = new List<SavedStatFilter>(),
        };

        foreach (var st in DraftStats)
        {
            // Name and Percent are looked up again from StatNames for each stat rather than
            // carried over from the loaded file.
            snap.Stats.Add(new SavedStatFilter
            {
                Type = st.Type,
                Name = StatNames.GetName(st.Type),
                Percent = StatNames.IsPercent(st.Type),
                MinValue = st.MinValue,
                MaxValue = st.MaxValue,
            });
        }
        return snap;
    }

    /// <summary>
    /// Apply the current edit draft to the live filter (grid highlight).
    /// Does not write to disk.
    /// </summary>
    public static void ApplyDraft(bool enable)
    {
        // An unsaved draft goes live under the id "draft", which no saved filter id is expected to
        // match, so the id checks in LoadDraftFrom and DeleteSelected pass it by.
        ActiveFilter.Select(new SavedFilterDto
        {
            Id = string.IsNullOrEmpty(DraftId) ? "draft" : DraftId,
            Name = string.IsNullOrWhiteSpace(DraftName) ? "Untitled" : DraftName.Trim(),
            Snapshot = BuildSnapshot(),
        }, enable);

        // The new selection is already in place; a failed grid refresh is only logged, and the
        // exception does not reach the caller.
        try
        {
            Patches.InventoryHighlightPatches.RefreshVisibleSlots();
        }
        catch (Exception ex)
        {
            Plugin.Logger?.LogWarning("ApplyDraft refresh: " + ex.Message);
        }
    }

    /// <summary>
    /// If the filter is currently ON, refresh the grid with the latest draft.
    /// </summary>
    public static void SyncLiveHighlight()
    {
        if (!ActiveFilter.Enabled) return;
        ApplyDraft(enable: true);
    }

    public static SavedFilterDto SaveDraft()
    {
        var snap = BuildSnapshot();
        // A null id asks Upsert to create a new entry; the returned filter carries the id used
        // below to find it.
        var saved = FilterStore.Upsert(
            string.IsNullOrEmpty(DraftId) ? null : DraftId,
            string.IsNullOrWhiteSpace(DraftName) ? "Untitled" : DraftName.Trim(),
            snap);

        // Reload re-sorts the list, so the saved filter is located by id instead of by its old
        // position.
        Reload();
        for (var i = 0; i < Cached.Count; i++)
        {
            if (Cached[i].Id == saved.Id)
            {
                SelectedIndex = i;
                break;
            }
        }

        // Sync draft + highlight with the saved filter (do NOT clear when "on").
        LoadDraftFrom(saved, ActiveFilter.Enabled);
        return saved;
    }

    public static void DeleteSelected()
    {
        // An unsaved draft has nothing on disk to delete.
        if (string.IsNullOrEmpty(DraftId)) return;
        FilterStore.Delete(DraftId);
        // Clears the live filter only when it is the one being deleted.
        if (ActiveFilter.Selected != null && ActiveFilter.Selected.Id == DraftId)
            ActiveFilter.Clear();

        Reload();
        // SelectedIndex is left as it was, so the filter that slid into the deleted slot is shown,
        // or the last one if the deleted filter was at the end.
        if (Cached.Count > 0)
            LoadDraftFrom(Cached[Math.Clamp(SelectedIndex, 0, Cached.Count - 1)], false);
        else
            ResetDraftNew();
    }

    public static void CycleItemType(int delta)
    {
        var next = DraftItemType + delta;
        // Wraps past the ends: 6 plus 1 becomes -1, and -1 minus 1 becomes 6.
        if (next < -1) next = 6;
        if (next > 6) next = -1;
        DraftItemType = next;
        // Stat caps depend on the item type, so existing bounds are clamped to the new type's
        // range.
        ReclampAllStats();
        SyncLiveHighlight();
    }

    public static void SetDraftItemId(string? id)
    {
        DraftItemId = id ?? "";
        SyncLiveHighlight();
    }

    public static void ReclampAllStats()
    {
        for (var i = 0; i < DraftStats.Count; i++)
        {
            var s = DraftStats[i];
            // Stats with no range for this item type are left as they are.
            if (!FilterStatCaps.TryGetRange(s.Type, DraftItemType, out _))
                continue;
            if (s.MinValue.HasValue)
                s.MinValue = FilterStatCaps.Clamp(s.Type, DraftItemType, s.MinValue.Value);
            if (s.MaxValue.HasValue)
                s.MaxValue = FilterStatCaps.Clamp(s.Type, DraftItemType, s.MaxValue.Value);
            // If clamping leaves the bounds crossed, max is raised to min: min 50 with max 30
            // becomes 50 and 50.
            if (s.MinValue.HasValue && s.MaxValue.HasValue && s.MinValue.Value > s.MaxValue.Value)
                s.MaxValue = s.MinValue;
            // Writes the changed copy back into the list.
            DraftStats[i] = s;
        }
    }

    public static string ItemTypeLabel()
        => DraftItemType >= 0 ? ItemTypeLabels.Get(DraftItemType) : "Any type";

    public static void AddStat()
    {
        if (DraftStats.Count >= 4) return;
        // A new stat starts as CRATE with the default bounds for the current item type.
        const int baseType = (int)StatType.CRATE;
        FilterStatCaps.ApplyDefaults(baseType, DraftItemType, out var minValue, out var maxValue);
        DraftStats.Add(new DraftStat
        {
            Type = baseType,
            MinValue = minValue,
            MaxValue = maxValue,
        });
        SyncLiveHighlight();
    }

    public static void RemoveStat(int index)
    {
        if (index < 0 || index >= DraftStats.Count) return;
        DraftStats.RemoveAt(index);
        SyncLiveHighlight();
    }

    public static void CycleStatType(int index, int delta)
    {
        if (index < 0 || index >= DraftStats.Count) return;
        var s = DraftStats[index];
        // A type missing from CommonStatTypes is treated as index 0, so delta 1 moves to the
        // second entry.
        var idx = Array.IndexOf(CommonStatTypes, s.Type);
        if (idx < 0) idx = 0;
        idx = (idx + delta) % CommonStatTypes.Length;
        if (idx < 0) idx += CommonStatTypes.Length;
        SetStatType(index, CommonStatTypes[idx]);
    }

    public static void SetStatType(int index, int type)
    {
        if (index < 0 || index >= DraftStats.Count) return;
        var s = DraftStats[index];
        s.Type = type;
        // Changing the stat type discards the old bounds and applies the new type's defaults.
        FilterStatCaps.ApplyDefaults(type, DraftItemType, out var minValue, out var maxValue);
        s.MinValue = minValue;
        s.MaxValue = maxValue;
        DraftStats[index] = s;
        SyncLiveHighlight();
    }

    public static void NudgeStatMin(int index, float delta)
    {
        if (index < 0 || index >= DraftStats.Count) return;
        var s = DraftStats[index];
        // When no range is known for this stat and item type, nudges are kept within 0 to 999.
        var min = 0f;
        var max = 999f;
        if (FilterStatCaps.TryGetRange(s.Type, DraftItemType, out var range))
        {
            min = range.MinValue;
            max = range.MaxValue;
        }

        // An unset min starts from the range minimum and is then kept at or below max: with range
        // 0 to 100, no min and max 3, a delta of 5 gives 5, which is cut to 3.
        var v = s.MinValue ?? min;
        v = FilterStatCaps.Clamp(s.Type, DraftItemType, v + delta);
        if (s.MaxValue.HasValue && v > s.MaxValue.Value)
            v = s.MaxValue.Value;
        if (v < min) v = min;
        if (v > max) v = max;
        s.MinValue = v;
        DraftStats[index] = s;
        SyncLiveHighlight();
    }

    public static void NudgeStatMax(int index, float delta)
    {
        if (index < 0 || index >= DraftStats.Count) return;
        var s = DraftStats[index];
        var min = 0f;
        var max = 999f;
        if (FilterStatCaps.TryGetRange(s.Type, DraftItemType, out var range))
        {
            min = range.MinValue;
            max = range.MaxValue;
        }

        // An unset max starts from the range top, so the first negative nudge moves down from the
        // top of the range.
        var v = s.MaxValue ?? max;
        v = FilterStatCaps.Clamp(s.Type, DraftItemType, v + delta);
        if (s.MinValue.HasValue && v < s.MinValue.Value)
            v = s.MinValue.Value;
        if (v < min) v = min;
        if (v > max) v = max;
        s.MaxValue = v;
        DraftStats[index] = s;
        SyncLiveHighlight();
    }

    public static void ClearStatMax(int index)
    {
        if (index < 0 || index >= DraftStats.Count) return;
        var s = DraftStats[index];
        // Leaves the max unset, so the next NudgeStatMax starts again from the range top.
        s.MaxValue = null;
        DraftStats[index] = s;
        SyncLiveHighlight();
    }

    public static string StatusLine()
    {
        var state = ActiveFilter.Enabled ? "ON" : "OFF";
        var name = string.IsNullOrWhiteSpace(DraftName) ? "(unnamed)" : DraftName;
        // Match counts appear only while the filter is active and come from the most recent
        // frame's check.
        var counts = ActiveFilter.IsActive
            ? $"  ·  {ActiveFilter.FrameMatched}/{ActiveFilter.FrameChecked} match"
            : "";
        return $"Filter {state}  ·  {name}{counts}";
    }
}
