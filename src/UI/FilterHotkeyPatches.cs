/*
 * Runs the filter hotkey polling after each patched camera update.
 */
namespace SpiritValeInventoryFilter.UI;

internal static class FilterHotkeyPatches
{
    public static void CameraUpdate_Postfix() => FilterHotkeys.Tick();
}
