/*
 * Polls the configured shortcuts on each tick and sends them to the filter editor, the
 * saved-filter list and the active filter. Loading happens lazily on the first tick. While the
 * editor is open, it receives the tick and every shortcut except the toggle is ignored. Most
 * handled keys log the resulting status, and any exception is logged as a warning.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP.Configuration;
using SpiritValeInventoryFilter.Filter;
using UnityEngine;

namespace SpiritValeInventoryFilter.UI;

internal static class FilterHotkeys
{
    public static void Init() => FilterController.Init();

    public static void Tick()
    {
        try
        {
            // Init is tried again on every tick until FilterController reports Loaded.
            if (!FilterController.Loaded)
                Init();

            if (GameStatNames.Warm())
                FilterEditorUi.OnStatNamesChanged();

            if (HotkeyDown(Plugin.CfgHotkey))
            {
                // Returning here stops the toggle key from also reaching the editor or the other
                // shortcuts in the same tick.
                FilterEditorUi.Toggle();
                return;
            }

            if (FilterEditorUi.Visible)
            {
                FilterEditorUi.Tick();
                return;
            }

            if (HotkeyDown(Plugin.CfgPrevKey))
            {
                FilterController.MoveSelection(-1);
                LogStatus();
            }

            if (HotkeyDown(Plugin.CfgNextKey))
            {
                FilterController.MoveSelection(1);
                LogStatus();
            }

            if (HotkeyDown(Plugin.CfgReloadKey))
            {
                FilterController.Reload();
                // The selected index is clamped because a reload can shrink the list. For example,
                // index 4 with 3 filters loads the filter at index 2 into the draft.
                if (FilterController.Cached.Count > 0)
                    FilterController.LoadDraftFrom(
                        FilterController.Cached[
                            Math.Clamp(FilterController.SelectedIndex, 0, FilterController.Cached.Count - 1)],
                        false);
                Plugin.Logger.LogInfo($"Reloaded {FilterController.Cached.Count} saved filter(s).");
                LogStatus();
            }

            if (HotkeyDown(Plugin.CfgImportKey))
            {
                var imported = FilterStore.ImportFromOverlay();
                FilterController.Reload();
                Plugin.Logger.LogInfo($"Imported {imported} overlay filter(s).");
                LogStatus();
            }

            if (HotkeyDown(Plugin.CfgClearKey))
            {
                ActiveFilter.Clear();
                Plugin.Logger.LogInfo("Active filter cleared.");
            }

            if (HotkeyDown(Plugin.CfgApplyDraftKey))
            {
                FilterController.ApplyDraft(!ActiveFilter.Enabled);
                LogStatus();
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"FilterHotkeys: {ex.Message}");
        }
    }

    private static bool HotkeyDown(ConfigEntry<KeyboardShortcut>? entry)
    {
        if (entry == null)
            return false;
        var shortcut = entry.Value;
        // A shortcut with no main key never fires, so an unbound entry does nothing.
        return shortcut.MainKey != KeyCode.None && shortcut.IsDown();
    }

    private static void LogStatus() =>
        Plugin.Logger.LogInfo(
            $"{FilterController.StatusLine()} — {InventoryMatcher.FormatSnapshot(FilterController.BuildSnapshot())}");
}
