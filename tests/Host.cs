/*
 * Sets up one environment for all tests in a static constructor. It makes temporary
 * application-data and game folders, seeds the cfg with a preset value, writes an overlay file
 * with two filters, and creates a camera and three inventory slots. It then registers the menu
 * plug-in and the plug-in in the chainloader, calls Load, and records the log and cfg as they
 * stood afterwards. Tests use Reset to set the saved filters, and Frame, Frames, Type and Mouse to
 * play frames. Each frame feeds the stub Input, updates the camera and redraws every slot. All of
 * this is static, so the assembly attribute disables parallel tests.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SpiritValeInventoryFilter;
using SpiritValeInventoryFilter.Filter;
using SpiritValeInventoryFilter.UI;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpiritValeInventoryFilter.Tests;

/// <summary>
/// Loads the plug-in once per run as the loader does, in temporary data and working folders, with
/// an overlay file and a cfg set before the load, and plays the game's frames for the tests.
/// </summary>
internal static class Host
{
    /// <summary>
    /// This folder is unique per run and is deleted when the process exits.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "svif-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Console output goes here from just before the load. Logged reads what it gains.
    /// </summary>
    public static readonly StringWriter Log = new();
    public static readonly Plugin Plugin;
    public static readonly string LoadLog;
    public static readonly string CfgPath;
    public static readonly string CfgAtLoad;
    public static readonly CameraController Camera;
    public static readonly UIInventoryItem SwordSlot, StaffSlot, PotionSlot;
    private static readonly (UIInventoryItem Slot, IInfoDrawable Item)[] Slots;
    private static bool _mouse;
    private static Vector3 _pointer;

    static Host()
    {
        // The application-data folder counts only once it exists.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
        Directory.CreateDirectory(Path.Combine(Root, "game"));
        // The cfg path used below is under this working folder.
        Directory.SetCurrentDirectory(Path.Combine(Root, "game"));
        CfgPath = Path.Combine(Root, "game", "BepInEx", "config", Plugin.GUID + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(CfgPath)!);
        // This value is set before the load; the feature tests check that it is read and not
        // replaced by the default.
        File.WriteAllText(CfgPath, "[3.Diagnostics]\nRunMatcherSelfTest = true\n");
        // This stops the run before anything is written outside the temporary root.
        Assert.StartsWith(Root, FilterStore.OverlayPath);
        Directory.CreateDirectory(Path.GetDirectoryName(FilterStore.OverlayPath)!);
        File.WriteAllText(FilterStore.OverlayPath, FilterStore.Serialize(new SavedFiltersFile
        {
            Filters = { Filter("ov-1", "Overlay one", "2026-01-01"), Filter("ov-2", "Overlay two", "2026-01-02") },
        }));

        Camera = new GameObject("Main Camera").AddComponent<CameraController>();
        SwordSlot = Slot("Sword");
        StaffSlot = Slot("Staff");
        PotionSlot = Slot("Potion");
        // The sword has Crit and ATK, the staff has only MATK 70, and the potion is a consumable.
        // This gives one slot that matches the Crit filter and two that miss.
        Slots = new (UIInventoryItem, IInfoDrawable)[]
        {
            (SwordSlot, Sword()),
            (StaffSlot, new EquipData { Name = "Oak Staff", Id = "oak_staff", UID = "eq-2", Substats = { Roll(StatType.MATK, 70) } }),
            (PotionSlot, new ConsumableData { Name = "Red Potion", Id = "red_potion", Count = 3 }),
        };

        Console.SetOut(Log);
        // The menu plug-in must be listed before Load for its page to be registered.
        IL2CPPChainloader.Instance.Plugins[McmIntegration.McmGuid] = new PluginInfo();
        Plugin = new Plugin();
        IL2CPPChainloader.Instance.Plugins[Plugin.GUID] = new PluginInfo { Instance = Plugin };
        Plugin.Load();
        LoadLog = Log.ToString();
        CfgAtLoad = File.ReadAllText(CfgPath);
    }

    /// <summary>Iron Sword: Crit roll 80 shown as 9, ATK roll 40 shown as 4, one card.</summary>
    public static EquipData Sword() => new()
    {
        Name = "Iron Sword", Id = "iron_sword", UID = "eq-1", Cards = { "card_poring" },
        Substats = { Roll(StatType.Crit, 80), Roll(StatType.ATK, 40) },
        Shown = { new StatValue(StatType.Crit, 9f, ""), new StatValue(StatType.ATK, 4f, "") },
    };

    public static StatData Roll(StatType type, float roll) => new() { Type = type, Value = roll };

    public static UIInventoryItem Slot(string name) => new GameObject(name).AddComponent<UIInventoryItem>();

    /// <summary>
    /// The created and updated stamps are both set to updatedAt. A missing snapshot becomes an
    /// empty one.
    /// </summary>
    public static SavedFilterDto Filter(string id, string name, string updatedAt, SavedFilterSnapshot? snapshot = null) =>
        new() { Id = id, Name = name, CreatedAt = updatedAt, UpdatedAt = updatedAt, Snapshot = snapshot ?? new SavedFilterSnapshot() };

    /// <summary>Equipment with Crit of at least <paramref name="minCrit"/>.</summary>
    public static SavedFilterSnapshot CritSnapshot(double minCrit) => new()
    {
        ItemType = "2",
        Stats = { new SavedStatFilter { Type = (int)StatType.Crit, MinValue = minCrit } },
    };

    /// <summary>Editor closed, no active filter, these saved filters on disk and loaded, the first drafted.</summary>
    public static void Reset(params SavedFilterDto[] saved)
    {
        // Toggling only when the editor is visible makes Reset always leave it closed.
        if (FilterEditorUi.Visible)
            FilterEditorUi.Toggle();
        ActiveFilter.Clear();
        // The filters are written to disk first and then read back by Init, so the cache matches
        // the file. The selection is set to 0 before Init runs.
        FilterStore.Save(new SavedFiltersFile { Filters = saved.ToList() });
        FilterController.SelectedIndex = 0;
        FilterController.Init();
    }

    /// <summary>One game frame: these keys go down, the camera updates, every slot is drawn.</summary>
    public static void Frame(params KeyCode[] keys) => Frame("", keys);

    public static void Type(string text) => Frame(text);

    /// <summary>
    /// The button state and pointer stay set for later frames until Mouse is called again. Because
    /// the stub keeps the previous button state, the first held frame counts as a press.
    /// </summary>
    public static void Mouse(float x, float y, bool held)
    {
        _mouse = held;
        _pointer = new Vector3(x, y, 0f);
        Frame();
    }

    private static void Frame(string typed, params KeyCode[] keys)
    {
        // Input is set first so the camera's Update sees this frame's keys. The slots are redrawn
        // after it, so they reflect any change it made.
        Input.Frame(keys, typed, _mouse, _pointer);
        Camera.Update();
        foreach (var (slot, item) in Slots)
        {
            // Equipment goes through the EquipData overload of Draw, and every other item through
            // IInfoDrawable.
            if (item is EquipData equip)
                slot.Draw(equip, true);
            else
                slot.Draw(item, true);
        }
        Time.frameCount++;
    }

    public static void Frames(int count, params KeyCode[] keys)
    {
        for (int i = 0; i < count; i++)
            Frame(keys);
    }

    /// <summary>What the log gained while the action ran.</summary>
    public static string Logged(Action action)
    {
        // This works because Log only ever grows: the text past the mark is what the action added.
        int mark = Log.GetStringBuilder().Length;
        action();
        return Log.ToString().Substring(mark);
    }
}
