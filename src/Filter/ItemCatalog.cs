/*
 * Loads a list of items (id, display name, numeric item type) once and answers filtered text
 * searches over it. EnsureLoaded takes the JSON text from an embedded resource or a file, scans it
 * with a small tolerant parser, and sorts the result by name. Every public entry point calls
 * EnsureLoaded first, so the static list is built on first use. Search then walks that sorted list
 * in order and returns matches up to a limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace SpiritValeInventoryFilter.Filter;

public static class ItemCatalog
{
    /// <summary>
    /// One catalog row; ItemType is compared as a raw integer against the type a search asks for,
    /// and the synthetic "(any item)" row uses an empty Id with type -1.
    /// </summary>
    public struct Entry
    {
        public string Id;
        public string Name;
        public int ItemType;
    }

    private static List<Entry>? _all;
    private static bool _loaded;

    public static IReadOnlyList<Entry> All
    {
        get
        {
            EnsureLoaded();
            return _all!;
        }
    }

    public static void EnsureLoaded()
    {
        if (_loaded)
            return;
        // The flag is set before reading, so a load that throws or finds no text is not attempted
        // again; All then returns whatever was parsed, possibly nothing.
        _loaded = true;
        _all = new List<Entry>(2800);
        try
        {
            string? json = ReadEmbeddedOrFile();
            if (!string.IsNullOrEmpty(json))
                ParseCompact(json, _all);
        }
        catch (Exception ex)
        {
            Plugin.Logger?.LogWarning($"Item catalog load failed: {ex.Message}");
        }

        // Case-insensitive name order; Search walks the list in this order, so its results come
        // out alphabetical.
        _all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        Plugin.Logger?.LogInfo($"Item catalog: {_all.Count} entries");
    }

    public static List<Entry> Search(string? needle, int itemType, int limit)
    {
        EnsureLoaded();
        // The clamp only bounds the initial capacity; the actual cutoff is the count check inside
        // the loop.
        var list = new List<Entry>(Math.Clamp(limit, 0, 64));
        string n = (needle ?? "").Trim();
        bool haveNeedle = n.Length > 0;
        string lower = haveNeedle ? n.ToLowerInvariant() : "";

        // An empty needle, "any", or any prefix of "any item" (for example "a", "an", "any i")
        // adds the placeholder first, and it counts toward the limit.
        if (!haveNeedle || "any".Equals(lower, StringComparison.Ordinal) || "any item".StartsWith(lower, StringComparison.Ordinal))
            list.Add(new Entry { Id = "", Name = "(any item)", ItemType = -1 });

        foreach (var e in _all!)
        {
            // A negative itemType turns the type filter off.
            if (itemType >= 0 && e.ItemType != itemType)
                continue;
            // Substring match on either field ignoring case, so "sword" matches both Name "Iron
            // Sword" and Id "iron_sword".
            if (haveNeedle
                && e.Name.IndexOf(lower, StringComparison.OrdinalIgnoreCase) < 0
                && e.Id.IndexOf(lower, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            list.Add(e);
            if (list.Count >= limit)
                break;
        }

        return list;
    }

    /// <summary>
    /// Sources are tried in order: the first embedded resource whose name ends with
    /// item-catalog.json, then that file beside the assembly, then under the roaming
    /// application-data folder; null if none exists.
    /// </summary>
    private static string? ReadEmbeddedOrFile()
    {
        var asm = Assembly.GetExecutingAssembly();
        string? resName = null;
        foreach (var n in asm.GetManifestResourceNames())
        {
            if (n.EndsWith("item-catalog.json", StringComparison.OrdinalIgnoreCase))
            {
                resName = n;
                break;
            }
        }

        if (resName != null)
        {
            using var rs = asm.GetManifestResourceStream(resName);
            // If the resource stream cannot be opened, the file locations are still tried.
            if (rs != null)
            {
                using var r = new StreamReader(rs, Encoding.UTF8);
                return r.ReadToEnd();
            }
        }

        string? dll = Path.GetDirectoryName(asm.Location);
        string beside = Path.Combine(dll ?? "", "item-catalog.json");
        if (File.Exists(beside))
            return File.ReadAllText(beside);
        string modDoc = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SpiritValeInventoryFilter",
            "item-catalog.json");
        if (File.Exists(modDoc))
            return File.ReadAllText(modDoc);
        return null;
    }

    /// <summary>Compact objects: {"id":"iron_sword","n":"Iron Sword","t":2}</summary>
    private static void ParseCompact(string json, List<Entry> into)
    {
        // Rather than parsing full JSON, this scans for each "id" key and looks for the "n" and
        // "t" keys shortly after it, so fields must appear in id, n, t order within one object.
        int pos = 0;
        while (pos < json.Length)
        {
            int idKey = json.IndexOf("\"id\"", pos, StringComparison.Ordinal);
            if (idKey < 0)
                break;
            if (!TryReadStringValue(json, idKey + 4, out string id, out int afterId))
            {
                pos = idKey + 4;
                continue;
            }

            int nKey = json.IndexOf("\"n\"", afterId, StringComparison.Ordinal);
            // "n" must start within 80 characters of the end of the id value; otherwise this id is
            // abandoned and scanning resumes after it, which stops a name being borrowed from a
            // later object.
            if (nKey < 0 || nKey > afterId + 80)
            {
                pos = afterId;
                continue;
            }
            if (!TryReadStringValue(json, nKey + 3, out string name, out int afterN))
            {
                pos = afterId;
                continue;
            }

            int tKey = json.IndexOf("\"t\"", afterN, StringComparison.Ordinal);
            // A missing or unreadable "t" gives Equipment.
            int itemType = (int)InventoryItemType.Equipment;
            // "t" must start within 40 characters of the name, and only an optional minus sign and
            // digits are read: "t":2 gives 2, while "t":"2" stops at the quote, leaving end equal
            // to start and the default kept.
            if (tKey >= 0 && tKey < afterN + 40)
            {
                int colon = json.IndexOf(':', tKey);
                if (colon > 0)
                {
                    int start = colon + 1;
                    while (start < json.Length && (json[start] == ' ' || json[start] == '\t'))
                        start++;
                    int end = start;
                    while (end < json.Length && (json[end] == '-' || char.IsDigit(json[end])))
                        end++;
                    if (end > start && int.TryParse(json.Substring(start, end - start), out int tv))
                        itemType = tv;
                }
            }

            // Rows with an empty id are dropped, and an empty name falls back to the id.
            if (!string.IsNullOrEmpty(id))
            {
                into.Add(new Entry
                {
                    Id = id,
                    Name = string.IsNullOrEmpty(name) ? id : name,
                    ItemType = itemType,
                });
            }

            // Scanning resumes after the name, so the next "id" search starts past this object.
            pos = afterN;
        }
    }

    /// <summary>
    /// Reads the string after the next colon at or after from, decoding backslash escapes; end is
    /// the index just past the closing quote.
    /// </summary>
    private static bool TryReadStringValue(string json, int from, out string value, out int end)
    {
        value = null!;
        end = from;
        int colon = json.IndexOf(':', from);
        if (colon < 0)
            return false;
        int quote = json.IndexOf('"', colon + 1);
        if (quote < 0)
            return false;
        var sb = new StringBuilder();
        int i = quote + 1;
        while (i < json.Length)
        {
            char c = json[i++];
            if (c == '\\' && i < json.Length)
            {
                char n = json[i++];
                sb.Append(n switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    '"' => '"',
                    '\\' => '\\',
                    _ => n,
                });
                continue;
            }
            if (c == '"')
                break;
            sb.Append(c);
        }

        value = sb.ToString();
        // With no closing quote the loop runs to the end of the text, end becomes json.Length, and
        // the method still returns true.
        end = i;
        return true;
    }
}
