/*
 * Drives each feature end to end through the shared Host, which loaded the plug-in once before any
 * test ran. Each test starts from an empty Reset, writes its own saved filters through Host.Reset,
 * plays frames with chosen keys, and checks slot text, colours, the filters on disk and the
 * captured log. Checks on Host.LoadLog and Host.CfgAtLoad see that single load, so they hold
 * whatever order the tests run in. All state is static and shared, so the tests rely on Host
 * turning off parallel runs.
 */
using SpiritVale.ModConfig;
using SpiritValeInventoryFilter.Filter;
using SpiritValeInventoryFilter.UI;
using UnityEngine;
using Xunit;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Configuration;

namespace SpiritValeInventoryFilter.Tests;

/// <summary>One test for each feature of the plug-in, run through the plug-in as Load wires it up.</summary>
public class FeatureTests
{
    /// <summary>
    /// Assert.Equal compares this field by field, because the stub Color keeps the struct's default
    /// equality, so a matched name must take exactly these components.
    /// </summary>
    private static readonly Color Gold = new(1f, 0.85f, 0.25f, 1f);

    /// <summary>
    /// Every test starts with no saved filters, the editor closed and no active filter.
    /// </summary>
    public FeatureTests() => Host.Reset();

    [Fact]
    public void Load_BindsSettingsWithDefaultsAndLogsLoaded()
    {
        Assert.Contains("SpiritVale Inventory Filter v1.3.7 loaded.", Host.LoadLog);
        // These are the defaults written to the cfg at load. The apply-draft shortcut is F9 with
        // LeftAlt held.
        foreach (var line in new[]
                 {
                     "HighlightInventory = true", "ToggleEditor = F8", "PreviousFilter = F7", "NextFilter = F9",
                     "ReloadFilters = F6", "ImportOverlayFilters = F10", "ClearFilter = F11",
                     "ApplyDraft = F9 + LeftAlt", "AutoImportOverlayOnFirstRun = true", "WindowPosX = 520", "WindowPosY = 0",
                 })
            Assert.Contains(line, Host.CfgAtLoad);
        // A value the user set before start is read, not overwritten with the default.
        Assert.Contains("RunMatcherSelfTest = true", Host.CfgAtLoad);
    }

    [Fact]
    public void Highlight_MarksMatchingSlotGoldAndDimsTheRest()
    {
        // CritSnapshot(8) asks for equipment (item type "2") with Crit of at least 8. The sword
        // shows Crit 9, so it matches. The staff has only MATK and the potion is a consumable, so
        // both miss.
        Host.Reset(Host.Filter("crit", "Crit gear", "2026-02-01", Host.CritSnapshot(8)));
        // With no filter on, the game's own highlight of a slot stays through a redraw.
        Host.StaffSlot.SetHighlight(true);
        // With no filter active, a redraw must keep the game's own highlight on the staff.
        Host.Frame();
        Assert.True(Host.StaffSlot.Highlighted);

        FilterController.LoadDraftFrom(FilterController.Cached[0], applyActive: true);
        Host.Frame();

        Assert.Equal("[+] Iron Sword", Host.SwordSlot.Name.text);
        Assert.Equal(Gold, Host.SwordSlot.Name.color);
        Assert.True(Host.SwordSlot.Highlighted);
        Assert.Equal("Oak Staff", Host.StaffSlot.Name.text);
        // Slots that miss are dimmed below half alpha, and the staff loses the highlight it had.
        Assert.True(Host.StaffSlot.Name.color.a < 0.5f && Host.PotionSlot.Sprite.color.a < 0.5f);
        Assert.False(Host.StaffSlot.Highlighted);
    }

    [Fact]
    public void PreviousAndNextKeys_SelectSavedFiltersWrappingAtBothEnds()
    {
        // The filters are saved as Newest, Middle, Oldest, and the selection starts at index 0.
        Host.Reset(Host.Filter("a", "Newest", "2026-03-03"), Host.Filter("b", "Middle", "2026-03-02"),
            Host.Filter("c", "Oldest", "2026-03-01"));

        // F7 from index 0 wraps to the last filter (index 2, Oldest). F9 from there wraps back to
        // 0. Two more F9 frames reach 2, and one more wraps to 0. Each frame in Frames counts as a
        // fresh press.
        Host.Frame(KeyCode.F7);
        Assert.Equal("Oldest", FilterController.DraftName);
        Host.Frame(KeyCode.F9);
        Assert.Equal("Newest", FilterController.DraftName);
        Host.Frames(2, KeyCode.F9);
        Assert.Equal(2, FilterController.SelectedIndex);
        Host.Frame(KeyCode.F9);
        Assert.Equal(0, FilterController.SelectedIndex);
    }

    [Fact]
    public void ReloadKey_PicksUpFilterWrittenAfterLoad()
    {
        Host.Reset(Host.Filter("a", "First", "2026-03-01"));
        // Upsert writes straight to the store, so the controller's cache still holds only the
        // filter from Reset until F6 reloads it.
        FilterStore.Upsert(null!, "Written later", new SavedFilterSnapshot());
        Assert.Single(FilterController.Cached);

        string log = Host.Logged(() => Host.Frame(KeyCode.F6));

        Assert.Contains("Reloaded 2 saved filter(s).", log);
        Assert.Contains(FilterController.Cached, f => f.Name == "Written later");
    }

    [Fact]
    public void ImportKey_MergesOverlayById_AndFirstRunImportedAtLoad()
    {
        // At load, the two overlay filters Host wrote were imported because this was the first
        // run.
        Assert.Contains("Auto-imported 2 filter(s) from overlay.", Host.LoadLog);

        // The import merges by Id. ov-1 keeps its place but takes the overlay's name, "own" stays,
        // and ov-2 is appended, so two filters are counted as imported.
        Host.Reset(Host.Filter("ov-1", "Old name", "2026-01-01"), Host.Filter("own", "Mine", "2026-01-05"));
        string log = Host.Logged(() => Host.Frame(KeyCode.F10));

        Assert.Contains("Imported 2 overlay filter(s).", log);
        var ids = FilterStore.Load().Filters.Select(f => f.Id + ":" + f.Name);
        Assert.Equal(new[] { "ov-1:Overlay one", "own:Mine", "ov-2:Overlay two" }, ids);
        Assert.Equal(3, FilterController.Cached.Count);

        // The saved filters can't be read for a moment (another process holds the file until a read
        // has failed): the import fails and writes nothing, so they are not replaced by the overlay's.
        Host.Reset(Host.Filter("own", "Mine", "2026-01-05"));
        var warn = FilterStore.LogWarn;
        // With FileShare.None the store cannot read the own file. The LogWarn hook below releases
        // it at the first warning, so the reads that follow succeed.
        var held = new FileStream(FilterStore.OwnPath, FileMode.Open, FileAccess.Read, FileShare.None);
        FilterStore.LogWarn = message => { held.Dispose(); warn(message); };
        try
        {
            log = Host.Logged(() => Host.Frame(KeyCode.F10));
        }
        finally
        {
            held.Dispose();
            FilterStore.LogWarn = warn;
        }
        // The failure reaches the log under this prefix, and the file still holds only "own".
        Assert.Contains("FilterHotkeys: ", log);
        Assert.Equal(new[] { "own:Mine" }, FilterStore.Load().Filters.Select(f => f.Id + ":" + f.Name));
    }

    [Fact]
    public void ClearKey_DropsActiveFilterAndRestoresSlots()
    {
        Host.Reset(Host.Filter("crit", "Crit gear", "2026-02-01", Host.CritSnapshot(8)));
        FilterController.LoadDraftFrom(FilterController.Cached[0], applyActive: true);
        Host.Frame();
        Assert.True(Host.SwordSlot.Highlighted);

        // F11 removes the name prefix, brings every colour back to the stub's default white and
        // drops the highlight.
        Host.Frame(KeyCode.F11);

        Assert.Null(ActiveFilter.Selected);
        Assert.Equal("Iron Sword", Host.SwordSlot.Name.text);
        Assert.Equal(Color.white, Host.SwordSlot.Name.color);
        Assert.Equal(Color.white, Host.StaffSlot.Sprite.color);
        Assert.False(Host.SwordSlot.Highlighted);
    }

    [Fact]
    public void ApplyDraftKey_TogglesDraftWithoutMovingToNextFilter()
    {
        Host.Reset(Host.Filter("a", "Crit gear", "2026-03-02", Host.CritSnapshot(8)), Host.Filter("b", "Other", "2026-03-01"));

        // Both keys go down in one frame. The test expects the draft to be applied as the active
        // filter, and F9 not to step to the next saved filter.
        Host.Frame(KeyCode.LeftAlt, KeyCode.F9);
        Assert.True(ActiveFilter.Enabled);
        Assert.Equal(0, FilterController.SelectedIndex);
        Assert.True(Host.SwordSlot.Highlighted);

        Host.Frame(KeyCode.LeftAlt, KeyCode.F9);
        Assert.False(ActiveFilter.Enabled);
        Assert.Equal("Crit gear", FilterController.DraftName);
        Assert.False(Host.SwordSlot.Highlighted);
    }

    [Fact]
    public void Editor_EditsSavesDragsAndHandsKeysBack()
    {
        Host.Reset(Host.Filter("old", "Older", "2020-01-01"));
        Host.Frame(KeyCode.F8);
        Assert.True(FilterEditorUi.Visible);

        Host.Frame(KeyCode.F11); // ignored: the editor owns the keys
        // The row counts follow the editor's layout. Nine Down presses reach the New button.
        Host.Frames(9, KeyCode.DownArrow);
        Host.Frame(KeyCode.Return); // New
        Host.Frames(8, KeyCode.UpArrow);
        // One Backspace per character clears the default name, "New filter".
        Host.Frames("New filter".Length, KeyCode.Backspace);
        // The whole text arrives as one frame's inputString, with no key down.
        Host.Type("Crit swords");
        Host.Frame(KeyCode.DownArrow);
        Host.Type("iron");
        Host.Frame(KeyCode.RightArrow); // Iron Ring, then Iron Sword
        Host.Frame(KeyCode.Return);
        Host.Frame(KeyCode.DownArrow);
        Host.Frame(KeyCode.LeftArrow); // Equipment -> Consumable
        Host.Frames(2, KeyCode.DownArrow);
        Host.Frame(KeyCode.Return); // + Add stat: Crit 7..10
        Host.Frame(KeyCode.DownArrow);
        Host.Frame(KeyCode.RightArrow); // min 7 -> 8
        Host.Frames(4, KeyCode.DownArrow);
        Host.Frame(KeyCode.Return); // Save

        // Consumable is item type 1 and Crit is stat 15, so the saved stat reads type 15 with
        // bounds 8..10.
        var saved = Assert.Single(FilterStore.Load().Filters, f => f.Name == "Crit swords");
        Assert.Equal("iron_sword", saved.Snapshot.ItemId);
        Assert.Equal("1", saved.Snapshot.ItemType);
        var stat = Assert.Single(saved.Snapshot.Stats);
        Assert.Equal((15, 8.0, 10.0), (stat.Type, stat.MinValue, stat.MaxValue));

        float x = Plugin.CfgWindowPosX.Value, y = Plugin.CfgWindowPosY.Value;
        // The press lands at the stub screen's centre (960, 540), shifted by the stored window
        // position and 290 pixels up, which the test takes to be the window's drag area. The
        // pointer then moves 100 left and 50 down (origin bottom-left) and is released, so the
        // stored position should move by (-100, -50) and be written to the cfg.
        Host.Mouse(960 + x, 540 + y + 290, held: true);
        Host.Mouse(860 + x, 490 + y + 290, held: true);
        Host.Mouse(860 + x, 490 + y + 290, held: false);
        Assert.Equal((x - 100, y - 50), (Plugin.CfgWindowPosX.Value, Plugin.CfgWindowPosY.Value));
        Assert.Contains($"WindowPosX = {x - 100}", File.ReadAllText(Host.CfgPath));

        Host.Frame(KeyCode.F8);
        Assert.False(FilterEditorUi.Visible);
        int before = FilterController.SelectedIndex;
        // Once the editor is closed, F9 selects the next filter again.
        Host.Frame(KeyCode.F9);
        Assert.NotEqual(before, FilterController.SelectedIndex);
    }

    [Fact]
    public void MenuPage_BindsAllHotkeysWhenPresent_NothingWhenAbsent_UnregisteredOnUnload()
    {
        // The page exists because Host put the menu plug-in into the chainloader before the load.
        // Its first hotkey entry is the editor toggle.
        var page = ModConfigMenu.Pages[Plugin.GUID];
        Assert.Equal(7, page.Hotkeys.Count);
        Assert.Same(Plugin.CfgHotkey, page.Hotkeys[0].Entry);
        Host.Reset();
        // Setting Value is how the menu rebinds a key. The next frames must follow it: F8 no
        // longer opens the editor, and F5 does.
        page.Hotkeys[0].Entry.Value = new KeyboardShortcut(KeyCode.F5);
        try
        {
            Host.Frame(KeyCode.F8);
            Assert.False(FilterEditorUi.Visible);
            Host.Frame(KeyCode.F5);
            Assert.True(FilterEditorUi.Visible);
        }
        finally
        {
            // The binding is restored and the editor closed, so later tests see F8.
            page.Hotkeys[0].Entry.Value = new KeyboardShortcut(KeyCode.F8);
            Host.Reset();
        }

        Host.Plugin.Unload();
        Assert.DoesNotContain(Plugin.GUID, ModConfigMenu.Pages.Keys);

        // TryRegister adds a page only while the menu plug-in is listed, so removing the entry and
        // putting it back shows both cases.
        var plugins = IL2CPPChainloader.Instance.Plugins;
        var menu = plugins[McmIntegration.McmGuid];
        plugins.Remove(McmIntegration.McmGuid);
        Register();
        Assert.DoesNotContain(Plugin.GUID, ModConfigMenu.Pages.Keys);
        plugins[McmIntegration.McmGuid] = menu;
        Register();
        Assert.Contains(Plugin.GUID, ModConfigMenu.Pages.Keys);

        static void Register() => McmIntegration.TryRegister(Plugin.CfgHotkey, Plugin.CfgPrevKey, Plugin.CfgNextKey,
            Plugin.CfgReloadKey, Plugin.CfgImportKey, Plugin.CfgClearKey, Plugin.CfgApplyDraftKey);
    }

    [Fact]
    public void LocalizedNames_AppliedOnceLocIsReady_AndAgainOnLanguageChange()
    {
        var en = new Dictionary<string, string> { ["stat.crit"] = "Critical", ["dyn.stat_label_ATK"] = "Attack" };
        var de = new Dictionary<string, string> { ["stat.crit"] = "Kritisch" };
        Loc.LoadLanguage("en", en);
        // The test expects the names to be applied from Loc on the next frame. Stat 63 has no key,
        // so it keeps its built-in name.
        Host.Frame();
        Assert.Equal("Critical", StatNames.GetName(15));
        Assert.Equal("Attack", StatNames.GetName(9));
        Assert.Equal("Atk Spd", StatNames.GetName(63));

        Loc.LoadLanguage("de", de);
        Assert.Equal("Kritisch", StatNames.GetName(15));
        Assert.Equal("Attack", StatNames.GetName(9)); // English where German has no label
    }

    [Fact]
    public void SelfTest_ReportsPassWhenSwitchedOnInCfg()
    {
        Assert.Contains("MatcherSelfTest: all passed.", Host.LoadLog);
    }

    [Fact]
    public void Catalog_SearchesNamesAndIdsByType_AnyItemFirstForEmptyNeedle()
    {
        // The needle matches case-insensitively, and the second argument is the item type, with -1
        // meaning any type. An empty needle lists "(any item)" first, and the list is capped at
        // the given count, 3.
        Assert.Equal(new[] { "Iron Ring", "Iron Sword" }, ItemCatalog.Search("IRON", 2, 5).Select(e => e.Name));
        Assert.Equal(new[] { "card_poring" }, ItemCatalog.Search("card_", -1, 5).Select(e => e.Id));
        Assert.Empty(ItemCatalog.Search("sword", 3, 5));
        var any = ItemCatalog.Search("", -1, 3);
        Assert.Equal(("", "(any item)", 3), (any[0].Id, any[0].Name, any.Count));
    }
}
