/*
 * Entry point for the BepInEx IL2CPP loader. Load binds the settings, registers the hotkey page
 * with the optional menu, and loads saved filters, importing the overlay's filters when none exist
 * and the setting allows. It then optionally runs the self-test, initialises hotkeys and the item
 * catalog, and patches the game's inventory drawing and camera update. Each stage runs under its
 * own try, so a failure is logged and the later stages still run. Unload removes the menu page.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Configuration;
using HarmonyLib;
using SpiritValeInventoryFilter.Filter;
using SpiritValeInventoryFilter.Patches;
using SpiritValeInventoryFilter.UI;
using UnityEngine;

namespace SpiritValeInventoryFilter
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(McmIntegration.McmGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        public const string GUID = "local.spiritvale.inventoryfilter";
        public const string NAME = "SpiritVale Inventory Filter";
        public const string VERSION = "1.3.7";

        /// <summary>
        /// Assigned first in Load because every later step, including FilterStore warnings, logs
        /// through it.
        /// </summary>
        internal static ManualLogSource Logger;

        /// <summary>
        /// Read only in Load to decide whether to apply the draw patches, so a change takes effect
        /// on the next load.
        /// </summary>
        internal static ConfigEntry<bool> CfgHighlight;
        internal static ConfigEntry<KeyboardShortcut> CfgHotkey;
        internal static ConfigEntry<KeyboardShortcut> CfgPrevKey;
        internal static ConfigEntry<KeyboardShortcut> CfgNextKey;
        internal static ConfigEntry<KeyboardShortcut> CfgReloadKey;
        internal static ConfigEntry<KeyboardShortcut> CfgImportKey;
        internal static ConfigEntry<KeyboardShortcut> CfgClearKey;
        internal static ConfigEntry<KeyboardShortcut> CfgApplyDraftKey;
        internal static ConfigEntry<bool> CfgAutoImportOverlay;
        internal static ConfigEntry<bool> CfgSelfTest;
        internal static ConfigEntry<float> CfgWindowPosX;
        internal static ConfigEntry<float> CfgWindowPosY;

        public override void Load()
        {
            Logger = Log;
            // Routes FilterStore warnings to this plugin's log; set before any filter loading
            // below.
            FilterStore.LogWarn = delegate (string msg) { Logger.LogWarning(msg); };

            CfgHighlight = Config.Bind("1.Features", "HighlightInventory", true,
                "When a filter is active: matching slots use the game SetHighlight + ◆ mark; non-matches are dimmed.");
            CfgHotkey = Config.Bind("2.Hotkeys", "ToggleEditor", new KeyboardShortcut(KeyCode.F8),
                "Show/hide the on-screen filter editor. Supports combos.");
            CfgPrevKey = Config.Bind("2.Hotkeys", "PreviousFilter", new KeyboardShortcut(KeyCode.F7),
                "Select previous saved filter (when editor is closed). Supports combos.");
            CfgNextKey = Config.Bind("2.Hotkeys", "NextFilter", new KeyboardShortcut(KeyCode.F9),
                "Select next saved filter (when editor is closed). Supports combos.");
            CfgReloadKey = Config.Bind("2.Hotkeys", "ReloadFilters", new KeyboardShortcut(KeyCode.F6),
                "Reload saved filters from disk (when editor is closed). Supports combos.");
            CfgImportKey = Config.Bind("2.Hotkeys", "ImportOverlayFilters", new KeyboardShortcut(KeyCode.F10),
                "Import filters from the Electrobun overlay AppData folder. Supports combos.");
            CfgClearKey = Config.Bind("2.Hotkeys", "ClearFilter", new KeyboardShortcut(KeyCode.F11),
                "Clear the active filter (no highlighting). Supports combos.");
            CfgApplyDraftKey = Config.Bind("2.Hotkeys", "ApplyDraft", new KeyboardShortcut(KeyCode.F9, KeyCode.LeftAlt),
                "Toggle enabling the current draft filter without opening the editor. Default LeftAlt + F9.");
            CfgAutoImportOverlay = Config.Bind("1.Features", "AutoImportOverlayOnFirstRun", true,
                "If no local saved filters exist, import from %AppData%/SpiritValeLootFilter/saved-filters.json once.");
            CfgSelfTest = Config.Bind("3.Diagnostics", "RunMatcherSelfTest", false,
                "Log matcher/JSON self-test results once at load. Keep false unless debugging.");
            CfgWindowPosX = Config.Bind("4.UI", "WindowPosX", 520f,
                "Filter editor window X (canvas center space). Drag the title bar to move.");
            CfgWindowPosY = Config.Bind("4.UI", "WindowPosY", 0f,
                "Filter editor window Y (canvas center space). Drag the title bar to move.");

            // Runs after all hotkey entries are bound, since the menu page receives these entry
            // objects.
            McmIntegration.TryRegister(
                CfgHotkey,
                CfgPrevKey,
                CfgNextKey,
                CfgReloadKey,
                CfgImportKey,
                CfgClearKey,
                CfgApplyDraftKey);

            try
            {
                // The overlay import runs only when the setting is on and the local store yields
                // no filters. If Load throws, the import is skipped with it and one warning covers
                // both.
                SavedFiltersFile loaded = FilterStore.Load();
                if (CfgAutoImportOverlay.Value && (loaded.Filters == null || loaded.Filters.Count == 0))
                {
                    // Holds the number of filters imported; zero logs nothing.
                    int imported = FilterStore.ImportFromOverlay();
                    if (imported > 0)
                    {
                        Logger.LogInfo("Auto-imported " + imported + " filter(s) from overlay.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Filter load/import failed: " + ex.Message);
            }

            // Off by default; a crash inside Run is logged and loading continues.
            if (CfgSelfTest.Value)
            {
                try
                {
                    MatcherSelfTest.Run();
                }
                catch (System.Exception ex)
                {
                    Logger.LogWarning("SelfTest crashed: " + ex.Message);
                }
            }

            try
            {
                FilterHotkeys.Init();
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("FilterHotkeys init: " + ex.Message);
            }

            try
            {
                ItemCatalog.EnsureLoaded();
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Item catalog: " + ex.Message);
            }

            // One Harmony instance, keyed by the plugin GUID, holds all the patches below.
            Harmony harmony = new Harmony(GUID);

            // Three Draw overloads are patched separately, the generic IInfoDrawable one plus the
            // equipment and artifact ones, each with its own postfix. A missing overload is
            // skipped without blocking the others.
            if (CfgHighlight.Value)
            {
                TryPatch(harmony, "Inventory highlight (generic Draw)", () =>
                    AccessTools.Method(typeof(UIInventoryItem), "Draw",
                        new System.Type[] { typeof(IInfoDrawable), typeof(bool) }),
                    typeof(InventoryHighlightPatches), "InventoryDrawAny_Postfix");
                TryPatch(harmony, "Inventory highlight (EquipData)", () =>
                    AccessTools.Method(typeof(UIInventoryItem), "Draw",
                        new System.Type[] { typeof(EquipData), typeof(bool) }),
                    typeof(InventoryHighlightPatches), "InventoryDrawEquip_Postfix");
                TryPatch(harmony, "Inventory highlight (ArtifactData)", () =>
                    AccessTools.Method(typeof(UIInventoryItem), "Draw",
                        new System.Type[] { typeof(ArtifactData), typeof(bool) }),
                    typeof(InventoryHighlightPatches), "InventoryDrawArtifact_Postfix");
            }

            // The hotkey postfix is applied regardless of the highlight setting.
            TryPatch(harmony, "Filter hotkeys (CameraController.Update)", () =>
                AccessTools.Method(typeof(CameraController), "Update"),
                typeof(FilterHotkeyPatches), "CameraUpdate_Postfix");

            Logger.LogInfo(NAME + " v" + VERSION + " loaded. Press F8 for filter editor.");
        }

        /// <summary>
        /// Removes the menu page, which does nothing when none was registered, then defers to the
        /// base loader.
        /// </summary>
        public override bool Unload()
        {
            McmIntegration.TryUnregister();
            return base.Unload();
        }

        /// <summary>
        /// The target is resolved inside the try, so reflection lookup errors are caught along with
        /// patch errors, and a null target is logged and skipped. Only a postfix is applied, found
        /// by the method name on patchType.
        /// </summary>
        private static void TryPatch(Harmony harmony, string label,
            System.Func<System.Reflection.MethodBase> resolver,
            System.Type patchType, string postfix)
        {
            try
            {
                System.Reflection.MethodBase method = resolver();
                if (method == null)
                {
                    Logger.LogWarning("[" + label + "] target method not found — skipped.");
                    return;
                }
                harmony.Patch(method, postfix: new HarmonyMethod(patchType, postfix));
                Logger.LogInfo("[" + label + "] patched.");
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("[" + label + "] patch failed: " + ex.Message);
            }
        }
    }
}
