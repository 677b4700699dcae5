// Stand-in for the mod config menu plug-in (a soft dependency): its API version, and the pages
// registered with it and the hotkey entries each binds, kept so the host can show and set them.
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP.Configuration;

namespace SpiritVale.ModConfig;

public static class ModConfigMenu
{
    public static int Version => 2;

    /// <summary>Registered pages by plug-in GUID.</summary>
    public static readonly Dictionary<string, ModPage> Pages = new();

    public static ModPage Register(string guid, string name, string description, string version) =>
        Pages[guid] = new ModPage(name);

    public static void Unregister(string guid) => Pages.Remove(guid);
}

public sealed class ModPage
{
    public ModPage(string name) => Name = name;

    public string Name { get; }

    public List<string> Headers { get; } = new();

    /// <summary>Setting an entry's Value is how the menu sets a hotkey.</summary>
    public List<(string Label, ConfigEntry<KeyboardShortcut> Entry)> Hotkeys { get; } = new();

    public void AddHeader(string title, string text) => Headers.Add(title);

    public void BindHotkey(ConfigEntry<KeyboardShortcut> entry, string label, string description) =>
        Hotkeys.Add((label, entry));
}
