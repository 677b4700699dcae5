// Example host: plays the mod loader's and the game's part for the plug-in. It loads the plug-in as
// the loader does, builds a small inventory, then runs one frame per line read from standard input
// and prints what changed on screen after each.
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Drives the plug-in through a scripted session. After registering the plug-in and loading it,
// each input line becomes keys, typed text, a mouse state or a language switch. That input goes to
// Frame, which feeds Input, runs the camera's Update and draws every slot again so the plug-in's
// hooks run. PrintChanges then compares what is on screen with the previous frame's snapshot. The
// snapshot in shown, mouseHeld and mouse live across frames, so a held mouse stays held until
// "release".
const string MenuGuid = "selrelia.spiritvale.modconfigmenu";

// The loader: find the [BepInPlugin] class, record it (and the menu plug-in), then Load.
var assembly = Assembly.Load(new AssemblyName("SpiritValeInventoryFilter"));
var pluginType = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
var plugin = (BasePlugin)Activator.CreateInstance(pluginType)!;
// With --no-menu the menu GUID is left out of Plugins, as if that plug-in were not loaded.
if (!args.Contains("--no-menu"))
    IL2CPPChainloader.Instance.Plugins[MenuGuid] = new PluginInfo();
// The plug-in's own entry carries its instance, keyed by the GUID from its attribute.
IL2CPPChainloader.Instance.Plugins[pluginType.GetCustomAttribute<BepInPlugin>()!.GUID] = new PluginInfo { Instance = plugin };

// The game: its languages, camera and inventory.
var languages = new Dictionary<string, Dictionary<string, string>>
{
    ["en"] = new() { ["stat.crit"] = "Critical", ["stat.atk"] = "Attack", ["stat.matk"] = "Magic Attack", ["stat.atk_spd"] = "Attack Speed" },
    ["de"] = new() { ["stat.crit"] = "Kritisch", ["stat.atk"] = "Angriff", ["stat.matk"] = "Magischer Angriff" },
};
// English is loaded before the plug-in's Load, so Loc has its "en" table and a current language
// from the start.
Loc.LoadLanguage("en", languages["en"]);
var camera = new GameObject("Main Camera").AddComponent<CameraController>();

IInfoDrawable[] items =
{
    new EquipData
    {
        Name = "Iron Sword", Id = "iron_sword", UID = "eq-1", Refine = 2, Cards = { "card_poring" },
        Substats = { Roll(StatType.Crit, 80), Roll(StatType.ATK, 40) },
        Shown = { Shown(StatType.Crit, 9), Shown(StatType.ATK, 4) },
    },
    new EquipData
    {
        Name = "Oak Staff", Id = "oak_staff", UID = "eq-2",
        Substats = { Roll(StatType.MATK, 70), Roll(StatType.Crit, 10) },
        Shown = { Shown(StatType.MATK, 5), Shown(StatType.Crit, 7) },
    },
    new ArtifactData
    {
        Name = "Ruby Charm", Id = "ruby_charm", UID = "ar-1", Slot = "Charm",
        Substats = { Roll(StatType.AtkMult, 50) }, Shown = { Shown(StatType.AtkMult, 2) },
    },
    new CardData { Name = "Poring Card", Id = "card_poring", Count = 1 },
    new GemData { Name = "Sapphire", Id = "gem_sapphire", UID = "gm-1" },
    new ConsumableData { Name = "Red Potion", Id = "red_potion", Count = 12 },
    new JunkData { Name = "Jellopy", Id = "jellopy", Count = 30 },
    new CosmeticData { Name = "Straw Hat", Id = "straw_hat", UID = "cs-1" },
};
// One slot per item at the same index, named "Slot 1" to "Slot 8"; those names key the printed
// lines.
var slots = items.Select((_, i) => new GameObject("Slot " + (i + 1)).AddComponent<UIInventoryItem>()).ToArray();

plugin.Load();

var shown = new Dictionary<string, string>();
bool mouseHeld = false;
var mouse = new Vector3(0f, 0f, 0f);
// shown starts empty, so this first frame prints every slot's initial state.
Frame(new List<KeyCode>(), "");
Console.WriteLine("Type key names (F8, LeftAlt+F9, DownArrow), 'type TEXT', 'mouse X Y', 'release', 'lang de', an empty line, or 'quit'.");

// The loop ends at end of input (null) or "quit"; every other line, even an empty one, runs one
// frame.
for (string? line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
{
    Console.WriteLine($"-- frame {Time.frameCount}: {line}");
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var keys = new List<KeyCode>();
    string typed = "";
    // The raw line is checked, so the typed text keeps its spaces: "type a b" types "a b".
    if (line.StartsWith("type "))
        typed = line.Substring(5);
    else if (words.Length == 3 && words[0] == "mouse")
    {
        mouseHeld = true;
        // Invariant culture makes "1.5" parse the same under any locale.
        mouse = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), 0f);
    }
    else if (words.Length == 1 && words[0] == "release")
        mouseHeld = false;
    else if (words.Length == 2 && words[0] == "lang" && languages.ContainsKey(words[1]))
        Loc.LoadLanguage(words[1], languages[words[1]]);
    else if (words.Length > 0)
    {
        // Only the first word is read; "LeftAlt+F9" presses both keys in the same frame.
        foreach (string name in words[0].Split('+'))
        {
            if (Enum.TryParse(name, out KeyCode key))
                keys.Add(key);
            else
                Console.WriteLine("unknown key: " + name);
        }
    }
    Frame(keys, typed);
}

plugin.Unload();
return;

// One game frame: input, the camera's update (the plug-in's hotkeys), every slot drawn again.
void Frame(List<KeyCode> keys, string typed)
{
    // mouseHeld and mouse are passed every frame, so a drag carries on across lines until
    // "release".
    Input.Frame(keys, typed, mouseHeld, mouse);
    camera.Update();
    for (int i = 0; i < slots.Length; i++)
    {
        // The runtime type picks the overload, so equipment and artifacts reach their own Draw and
        // all other items use the IInfoDrawable one.
        if (items[i] is EquipData equip)
            slots[i].Draw(equip, true);
        else if (items[i] is ArtifactData artifact)
            slots[i].Draw(artifact, true);
        else
            slots[i].Draw(items[i], true);
    }
    Time.frameCount++;
    PrintChanges();
}

// Prints each slot's label, colours and highlight, and the editor's texts and graphics, when changed.
void PrintChanges()
{
    // Each frame builds a full snapshot; only entries whose text differs from shown are printed.
    var now = new Dictionary<string, string>();
    foreach (var slot in slots)
        now[slot.gameObject!.name] = $"\"{slot.Name.text}\" label {Rgba(slot.Name.color)} icon {Rgba(slot.Sprite.color)} highlight {(slot.Highlighted ? "on" : "off")}";
    // Slot labels and icons are excluded, so the remaining texts and images are reported as the
    // editor's.
    var slotParts = slots.SelectMany(s => new Graphic[] { s.Name, s.Sprite }).ToHashSet();
    foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => !slotParts.Contains(t)))
        now["editor " + text.gameObject!.name] = "\n" + text.text;
    foreach (var image in UnityEngine.Object.FindObjectsOfType<Image>().Where(i => !slotParts.Contains(i)))
    {
        var rect = image.gameObject!.GetComponent<RectTransform>()!;
        now["editor " + image.gameObject.name] = $"at ({rect.anchoredPosition.x:0.#}, {rect.anchoredPosition.y:0.#})";
    }
    foreach (var (key, value) in now)
    {
        if (!shown.TryGetValue(key, out var before) || before != value)
            Console.WriteLine($"{key}: {value}");
    }
    // An entry present last frame but absent now is reported as hidden.
    foreach (var key in shown.Keys.Except(now.Keys))
        Console.WriteLine($"{key}: (hidden)");
    shown = now;
}

// Up to two decimals with invariant culture: an alpha of 0.92 prints "0.92", and 1 prints "1".
static string Rgba(Color c) => string.Format(CultureInfo.InvariantCulture, "rgba({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", c.r, c.g, c.b, c.a);

// A raw substat roll, as stored on the item.
static StatData Roll(StatType type, float roll) => new() { Type = type, Value = roll };

// A shown value with an empty name, which CalibrateName can fill from Loc.
static StatValue Shown(StatType type, float value) => new(type, value, "");
