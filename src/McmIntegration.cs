/*
 * Adds a hotkey page to the optional mod configuration menu when that plugin is loaded, and
 * removes it again on unload. TryRegister checks that the menu plugin is present and then calls
 * Register, which requires menu API version 2 or higher. The _registered flag records a successful
 * page so that TryUnregister acts only after one. Failures are logged as warnings, not thrown.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Configuration;
using SpiritVale.ModConfig;

namespace SpiritValeInventoryFilter
{
    internal static class McmIntegration
    {
        /// <summary>
        /// The soft dependency declared on Plugin; when the menu plugin is not loaded, registration
        /// is skipped quietly.
        /// </summary>
        internal const string McmGuid = "selrelia.spiritvale.modconfigmenu";

        /// <summary>
        /// Set only after every hotkey binding succeeded, and cleared only when unregistering does
        /// not throw.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Returns quietly when the chainloader is not available or the menu plugin is absent. The
        /// menu API is touched only inside Register, so a missing menu assembly surfaces as an
        /// exception at that call and is caught and logged here.
        /// </summary>
        internal static void TryRegister(
            ConfigEntry<KeyboardShortcut> toggleEditor,
            ConfigEntry<KeyboardShortcut> previousFilter,
            ConfigEntry<KeyboardShortcut> nextFilter,
            ConfigEntry<KeyboardShortcut> reloadFilters,
            ConfigEntry<KeyboardShortcut> importOverlay,
            ConfigEntry<KeyboardShortcut> clearFilter,
            ConfigEntry<KeyboardShortcut> applyDraft)
        {
            try
            {
                if (IL2CPPChainloader.Instance == null || !IL2CPPChainloader.Instance.Plugins.ContainsKey(McmGuid))
                {
                    return;
                }
                Register(toggleEditor, previousFilter, nextFilter, reloadFilters, importOverlay, clearFilter, applyDraft);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("MCM integration failed: " + ex.Message);
            }
        }

        private static void Register(
            ConfigEntry<KeyboardShortcut> toggleEditor,
            ConfigEntry<KeyboardShortcut> previousFilter,
            ConfigEntry<KeyboardShortcut> nextFilter,
            ConfigEntry<KeyboardShortcut> reloadFilters,
            ConfigEntry<KeyboardShortcut> importOverlay,
            ConfigEntry<KeyboardShortcut> clearFilter,
            ConfigEntry<KeyboardShortcut> applyDraft)
        {
            // Older menu versions return before any page is created, so _registered stays false
            // and unload does nothing.
            if (ModConfigMenu.Version < 2)
            {
                Plugin.Logger.LogWarning("MCM API version < 2; hotkey page skipped.");
                return;
            }

            // The page is keyed by this plugin's GUID, the same key TryUnregister passes when
            // removing it.
            ModPage page = ModConfigMenu.Register(
                Plugin.GUID,
                Plugin.NAME,
                "Configure Inventory Filter hotkeys.",
                Plugin.VERSION);

            // Each binding receives the same ConfigEntry object that Plugin holds and reads.
            page.AddHeader("HOTKEYS", "Hold modifiers, press the main key last, then release. Changes save immediately.");
            page.BindHotkey(toggleEditor, "Toggle filter editor", "Show or hide the on-screen filter editor.");
            page.BindHotkey(previousFilter, "Previous filter", "Select the previous saved filter when the editor is closed.");
            page.BindHotkey(nextFilter, "Next filter", "Select the next saved filter when the editor is closed.");
            page.BindHotkey(reloadFilters, "Reload filters", "Reload saved filters from disk when the editor is closed.");
            page.BindHotkey(importOverlay, "Import overlay filters", "Import filters from the Electrobun overlay AppData folder.");
            page.BindHotkey(clearFilter, "Clear active filter", "Clear the active filter (no highlighting).");
            page.BindHotkey(applyDraft, "Toggle apply draft", "Enable or disable the current draft filter without opening the editor.");
            _registered = true;
            Plugin.Logger.LogInfo("MCM hotkey page registered.");
        }

        internal static void TryUnregister()
        {
            if (!_registered)
            {
                return;
            }
            try
            {
                ModConfigMenu.Unregister(Plugin.GUID);
                _registered = false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("MCM unregister failed: " + ex.Message);
            }
        }
    }
}
