/*
 * Persists saved inventory filters as a small JSON file in the user's application-data folder,
 * writing it with a hand-built serializer and reading it back with a string scanner rather than a
 * JSON library. Every writer (Upsert, Delete, ImportFromOverlay) follows the same sequence of
 * LoadForWrite, change the in-memory list, then Save, so each call rewrites the whole file. Reads
 * for display go through ReadFile, which turns any failure into an empty file and a LogWarn
 * message. Deserialize only looks for a filters array and keeps entries that carry both an id and
 * a name. Values missing from a snapshot fall back to the same defaults the serializer writes for
 * nulls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SpiritValeInventoryFilter.Filter
{
    public static class FilterStore
    {
        /// <summary>
        /// Optional sink for read failures; when it is null, ReadFile still returns an empty file
        /// but the message is dropped.
        /// </summary>
        public static Action<string> LogWarn;

        /// <summary>
        /// Folder that holds this store's own file; Save creates it on demand before writing.
        /// </summary>
        public static string OwnDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SpiritValeInventoryFilter"
            );

        public static string OwnPath => Path.Combine(OwnDirectory, "saved-filters.json");

        /// <summary>
        /// Second file, in a sibling application-data folder, that ImportFromOverlay reads from;
        /// nothing here writes to it.
        /// </summary>
        public static string OverlayPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SpiritValeLootFilter",
                "saved-filters.json"
            );

        /// <summary>
        /// Read path for callers that only display filters: a missing, unreadable or malformed file
        /// comes back as an empty SavedFiltersFile instead of throwing.
        /// </summary>
        public static SavedFiltersFile Load() => ReadFile(OwnPath);

        /// <summary>
        /// Load for the writers below: a file that exists but can't be read now throws instead of
        /// reading as empty, so the Save that follows never replaces the saved filters.
        /// </summary>
        private static SavedFiltersFile LoadForWrite() =>
            File.Exists(OwnPath) ? Deserialize(File.ReadAllText(OwnPath, Encoding.UTF8)) : new SavedFiltersFile();

        /// <summary>
        /// Rewrites the whole file from the given object, normalizing it first so Serialize has a
        /// list to walk; a null argument saves an empty filter list, replacing whatever was stored.
        /// </summary>
        public static void Save(SavedFiltersFile file)
        {
            file ??= new SavedFiltersFile();
            file.Version = 1;
            file.Filters ??= new List<SavedFilterDto>();
            // CreateDirectory does nothing when the folder already exists, so a first-run save
            // needs no separate setup step.
            Directory.CreateDirectory(OwnDirectory);
            File.WriteAllText(OwnPath, Serialize(file), Encoding.UTF8);
        }

        /// <summary>
        /// Merges the overlay file's filters into this store by id and returns how many were
        /// copied. Ids already present are replaced in place, keeping their position, and new ids
        /// are appended. For example, own [A, B] and overlay [B, C] gives [A, B', C] and returns 2.
        /// Null entries and entries without an id are skipped and not counted.
        /// </summary>
        public static int ImportFromOverlay()
        {
            if (!File.Exists(OverlayPath))
                return 0;

            // Uses ReadFile rather than LoadForWrite: an unreadable overlay just means nothing to
            // import, while an unreadable own file must stop the import before Save runs.
            var overlay = ReadFile(OverlayPath);
            if (overlay.Filters == null || overlay.Filters.Count == 0)
                return 0;

            var own = LoadForWrite();
            // Maps id to position in own.Filters and is kept in step with appends, so a repeated
            // id later in the overlay overwrites the copy just added instead of adding a second
            // one.
            var byId = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < own.Filters.Count; i++)
                byId[own.Filters[i].Id] = i;

            int n = 0;
            foreach (var incoming in overlay.Filters)
            {
                if (incoming == null || string.IsNullOrEmpty(incoming.Id))
                    continue;
                // Clone builds new objects with null snapshot fields replaced by defaults, so the
                // stored list does not share filter or snapshot objects with the overlay data.
                if (byId.TryGetValue(incoming.Id, out int index))
                    own.Filters[index] = Clone(incoming);
                else
                {
                    own.Filters.Add(Clone(incoming));
                    byId[incoming.Id] = own.Filters.Count - 1;
                }
                n++;
            }

            // Runs even when every overlay entry was skipped; the file is then rewritten with the
            // same filters.
            Save(own);
            return n;
        }

        /// <summary>
        /// Updates the filter whose id matches, or creates one with a fresh GUID when id is empty
        /// or not found, so a caller-supplied unknown id is not stored. Timestamps are round-trip
        /// ISO 8601 UTC strings; an update changes only UpdatedAt and keeps CreatedAt.
        /// </summary>
        public static SavedFilterDto Upsert(string id, string name, SavedFilterSnapshot snapshot)
        {
            var file = LoadForWrite();
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            name = (name ?? "").Trim();
            // A blank or whitespace-only name becomes a fixed placeholder, since Deserialize drops
            // entries whose name is empty.
            if (string.IsNullOrEmpty(name))
                name = "Untitled filter";
            snapshot ??= new SavedFilterSnapshot();

            if (!string.IsNullOrEmpty(id))
            {
                for (int i = 0; i < file.Filters.Count; i++)
                {
                    // Ordinal comparison; only the first filter with this id is updated.
                    if (file.Filters[i].Id != id)
                        continue;
                    file.Filters[i].Name = name;
                    file.Filters[i].Snapshot = snapshot;
                    file.Filters[i].UpdatedAt = now;
                    Save(file);
                    return file.Filters[i];
                }
            }

            var created = new SavedFilterDto
            {
                Id = Guid.NewGuid().ToString("D"),
                Name = name,
                Snapshot = snapshot,
                CreatedAt = now,
                UpdatedAt = now,
            };
            file.Filters.Add(created);
            Save(file);
            return created;
        }

        /// <summary>
        /// Removes every entry with this id, so duplicates go together. Returns false and leaves
        /// the file untouched when nothing matched.
        /// </summary>
        public static bool Delete(string id)
        {
            var file = LoadForWrite();
            int removed = file.Filters.RemoveAll(f => f != null && f.Id == id);
            if (removed == 0)
                return false;
            Save(file);
            return true;
        }

        /// <summary>
        /// Catches any exception from the existence check, the read or the parse, reports it
        /// through LogWarn and returns an empty file.
        /// </summary>
        public static SavedFiltersFile ReadFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return new SavedFiltersFile();
                return Deserialize(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                LogWarn?.Invoke("Failed to read filters from " + path + ": " + ex.Message);
                return new SavedFiltersFile();
            }
        }

        /// <summary>
        /// Copy used by the import; the snapshot is rebuilt through CloneSnapshot while the
        /// immutable string fields are reused.
        /// </summary>
        private static SavedFilterDto Clone(SavedFilterDto src) =>
            new SavedFilterDto
            {
                Id = src.Id,
                Name = src.Name,
                CreatedAt = src.CreatedAt,
                UpdatedAt = src.UpdatedAt,
                Snapshot = CloneSnapshot(src.Snapshot),
            };

        /// <summary>
        /// A null snapshot or null field becomes the serializer's default ("all" location and stat
        /// mode, "name" sort); null stat entries are dropped and each remaining stat is copied into
        /// a new object.
        /// </summary>
        private static SavedFilterSnapshot CloneSnapshot(SavedFilterSnapshot src)
        {
            var snap = new SavedFilterSnapshot();
            if (src == null)
                return snap;
            snap.ItemId = src.ItemId ?? "";
            snap.ItemType = src.ItemType ?? "";
            snap.Location = src.Location ?? "all";
            snap.Sort = src.Sort ?? "name";
            snap.StatMode = src.StatMode ?? "all";
            snap.Stats = new List<SavedStatFilter>();
            if (src.Stats != null)
            {
                foreach (var stat in src.Stats)
                {
                    if (stat == null)
                        continue;
                    snap.Stats.Add(new SavedStatFilter
                    {
                        Type = stat.Type,
                        Name = stat.Name ?? "",
                        Percent = stat.Percent,
                        MinValue = stat.MinValue,
                        MaxValue = stat.MaxValue,
                        MinRoll = stat.MinRoll,
                        MaxRoll = stat.MaxRoll,
                    });
                }
            }

            return snap;
        }

        /// <summary>
        /// Emits fixed two-space-indented JSON with the version written as 1 whatever file.Version
        /// holds; a comma goes before every filter except the first.
        /// </summary>
        public static string Serialize(SavedFiltersFile file)
        {
            var sb = new StringBuilder();
            sb.Append("{\n  \"version\": 1,\n  \"filters\": [\n");
            for (int i = 0; i < file.Filters.Count; i++)
            {
                if (i > 0) sb.Append(",\n");
                AppendFilter(sb, file.Filters[i], "    ");
            }
            sb.Append("\n  ]\n}\n");
            return sb.ToString();
        }

        private static void AppendFilter(StringBuilder sb, SavedFilterDto f, string indent)
        {
            sb.Append(indent).Append("{\n");
            sb.Append(indent).Append("  \"id\": ").Append(JsonString(f.Id)).Append(",\n");
            sb.Append(indent).Append("  \"name\": ").Append(JsonString(f.Name)).Append(",\n");
            sb.Append(indent).Append("  \"createdAt\": ").Append(JsonString(f.CreatedAt)).Append(",\n");
            sb.Append(indent).Append("  \"updatedAt\": ").Append(JsonString(f.UpdatedAt)).Append(",\n");
            sb.Append(indent).Append("  \"snapshot\": ");
            // A null snapshot is written as a default one, so every filter object has a snapshot
            // block.
            AppendSnapshot(sb, f.Snapshot ?? new SavedFilterSnapshot(), indent + "  ");
            sb.Append("\n");
            sb.Append(indent).Append("}");
        }

        private static void AppendSnapshot(StringBuilder sb, SavedFilterSnapshot snap, string indent)
        {
            sb.Append("{\n");
            sb.Append(indent).Append("  \"itemId\": ").Append(JsonString(snap.ItemId ?? "")).Append(",\n");
            sb.Append(indent).Append("  \"itemType\": ").Append(JsonString(snap.ItemType ?? "")).Append(",\n");
            sb.Append(indent).Append("  \"location\": ").Append(JsonString(snap.Location ?? "all")).Append(",\n");
            sb.Append(indent).Append("  \"sort\": ").Append(JsonString(snap.Sort ?? "name")).Append(",\n");
            sb.Append(indent).Append("  \"statMode\": ").Append(JsonString(snap.StatMode ?? "all")).Append(",\n");
            sb.Append(indent).Append("  \"stats\": [\n");
            var stats = snap.Stats ?? new List<SavedStatFilter>();
            for (int i = 0; i < stats.Count; i++)
            {
                if (i > 0) sb.Append(",\n");
                var st = stats[i];
                sb.Append(indent).Append("    {");
                // The stat type is written as a bare integer, which ParseSnapshot reads back
                // through GetInt.
                sb.Append("\"type\": ").Append(st.Type);
                sb.Append(", \"name\": ").Append(JsonString(st.Name ?? ""));
                sb.Append(", \"percent\": ").Append(st.Percent ? "true" : "false");
                // Unset bounds are left out entirely, and GetDouble returns null for a missing
                // key, so a null bound stays null across a save and load.
                if (st.MinValue.HasValue)
                    sb.Append(", \"minValue\": ").Append(Num(st.MinValue.Value));
                if (st.MaxValue.HasValue)
                    sb.Append(", \"maxValue\": ").Append(Num(st.MaxValue.Value));
                if (st.MinRoll.HasValue)
                    sb.Append(", \"minRoll\": ").Append(Num(st.MinRoll.Value));
                if (st.MaxRoll.HasValue)
                    sb.Append(", \"maxRoll\": ").Append(Num(st.MaxRoll.Value));
                sb.Append("}");
            }
            sb.Append("\n");
            sb.Append(indent).Append("  ]\n");
            sb.Append(indent).Append("}");
        }

        /// <summary>
        /// Quotes and escapes a string for JSON: quote, backslash and the common whitespace
        /// characters get short escapes, other control characters below space get a four-hex-digit
        /// u escape, and everything else, including non-ASCII, is copied as is. GetString decodes
        /// each of these forms.
        /// </summary>
        private static string JsonString(string s)
        {
            if (s == null) s = "";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            sb.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Invariant culture keeps a dot as decimal separator, so 2.5 is written as 2.5 and not 2,5
        /// on machines with a comma locale.
        /// </summary>
        private static string Num(double v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Finds the first "filters" key, the first [ after it and its matching ], then parses each
        /// top-level object inside. A missing key, a missing bracket or an unbalanced array returns
        /// an empty file instead of throwing.
        /// </summary>
        public static SavedFiltersFile Deserialize(string text)
        {
            var file = new SavedFiltersFile();
            if (string.IsNullOrWhiteSpace(text))
                return file;

            var filtersKey = IndexOfKey(text, "filters");
            if (filtersKey < 0)
                return file;

            var arrStart = text.IndexOf('[', filtersKey);
            if (arrStart < 0)
                return file;
            var arrEnd = FindMatching(text, arrStart, '[', ']');
            if (arrEnd < 0)
                return file;

            foreach (var objText in SplitTopLevelObjects(text.Substring(arrStart + 1, arrEnd - arrStart - 1)))
            {
                var f = ParseFilterObject(objText);
                if (f != null)
                    file.Filters.Add(f);
            }

            return file;
        }

        /// <summary>
        /// Returns null, so the entry is dropped, unless both id and name are non-empty strings.
        /// Keys are found by their first occurrence in the object text; in files written by
        /// AppendFilter the id and name come before the snapshot, so they are the filter's own and
        /// not a stat's name.
        /// </summary>
        private static SavedFilterDto ParseFilterObject(string obj)
        {
            var id = GetString(obj, "id");
            var name = GetString(obj, "name");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
                return null;

            var f = new SavedFilterDto
            {
                Id = id,
                Name = name,
                CreatedAt = GetString(obj, "createdAt") ?? "",
                UpdatedAt = GetString(obj, "updatedAt") ?? "",
                Snapshot = new SavedFilterSnapshot(),
            };

            var snapIdx = IndexOfKey(obj, "snapshot");
            if (snapIdx >= 0)
            {
                // The snapshot body is cut out by brace matching so its keys are searched only
                // inside it.
                var open = obj.IndexOf('{', snapIdx);
                if (open >= 0)
                {
                    var close = FindMatching(obj, open, '{', '}');
                    if (close > open)
                        f.Snapshot = ParseSnapshot(obj.Substring(open, close - open + 1));
                }
            }

            return f;
        }

        /// <summary>
        /// Missing keys get the same defaults that AppendSnapshot writes for nulls, so a sparse
        /// snapshot behaves like a default one.
        /// </summary>
        private static SavedFilterSnapshot ParseSnapshot(string obj)
        {
            var snap = new SavedFilterSnapshot
            {
                ItemId = GetString(obj, "itemId") ?? "",
                ItemType = GetString(obj, "itemType") ?? "",
                Location = GetString(obj, "location") ?? "all",
                Sort = GetString(obj, "sort") ?? "name",
                StatMode = GetString(obj, "statMode") ?? "all",
                Stats = new List<SavedStatFilter>(),
            };

            var statsIdx = IndexOfKey(obj, "stats");
            if (statsIdx >= 0)
            {
                var open = obj.IndexOf('[', statsIdx);
                if (open >= 0)
                {
                    var close = FindMatching(obj, open, '[', ']');
                    if (close > open)
                    {
                        foreach (var so in SplitTopLevelObjects(obj.Substring(open + 1, close - open - 1)))
                        {
                            // Every object in the stats array becomes a stat; a missing type reads
                            // as 0 and a missing or non-true percent as false.
                            var st = new SavedStatFilter
                            {
                                Type = GetInt(so, "type") ?? 0,
                                Name = GetString(so, "name") ?? "",
                                Percent = GetBool(so, "percent"),
                                MinValue = GetDouble(so, "minValue"),
                                MaxValue = GetDouble(so, "maxValue"),
                                MinRoll = GetDouble(so, "minRoll"),
                                MaxRoll = GetDouble(so, "maxRoll"),
                            };
                            snap.Stats.Add(st);
                        }
                    }
                }
            }

            return snap;
        }

        /// <summary>
        /// Returns the text of each object at brace depth zero, skipping the commas and whitespace
        /// between them. Quotes and backslash escapes are tracked so braces inside strings don't
        /// count; for example {"a":{"b":1}},{"c":"}"} yields two objects.
        /// </summary>
        private static List<string> SplitTopLevelObjects(string arrBody)
        {
            var objs = new List<string>();
            int depth = 0, objStart = -1;
            bool inStr = false, esc = false;
            for (int i = 0; i < arrBody.Length; i++)
            {
                char ch = arrBody[i];
                if (inStr)
                {
                    if (esc) esc = false;
                    else if (ch == '\\') esc = true;
                    else if (ch == '"') inStr = false;
                    continue;
                }
                if (ch == '"') { inStr = true; continue; }
                if (ch == '{')
                {
                    if (depth == 0) objStart = i;
                    depth++;
                }
                else if (ch == '}')
                {
                    depth--;
                    if (depth == 0 && objStart >= 0)
                    {
                        objs.Add(arrBody.Substring(objStart, i - objStart + 1));
                        objStart = -1;
                    }
                }
            }
            return objs;
        }

        /// <summary>
        /// openIndex must point at the opening character, which raises depth to 1; returns the
        /// index of the close that brings depth back to zero, or -1 when the text ends first.
        /// Characters inside strings are ignored.
        /// </summary>
        private static int FindMatching(string text, int openIndex, char open, char close)
        {
            int depth = 0;
            bool inStr = false, esc = false;
            for (int i = openIndex; i < text.Length; i++)
            {
                char ch = text[i];
                if (inStr)
                {
                    if (esc) esc = false;
                    else if (ch == '\\') esc = true;
                    else if (ch == '"') inStr = false;
                    continue;
                }
                if (ch == '"') { inStr = true; continue; }
                if (ch == open) depth++;
                else if (ch == close)
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the index of the opening quote of the first quoted key not preceded by a
        /// backslash, so an escaped quote inside a string value is not taken for a key. It matches
        /// anywhere in the text, including nested objects.
        /// </summary>
        private static int IndexOfKey(string text, string key)
        {
            var needle = "\"" + key + "\"";
            int idx = 0;
            while (idx < text.Length)
            {
                int found = text.IndexOf(needle, idx, StringComparison.Ordinal);
                if (found < 0)
                    return -1;
                if (found == 0 || text[found - 1] != '\\')
                    return found;
                idx = found + 1;
            }
            return -1;
        }

        /// <summary>
        /// Reads the string value after the key's colon; returns null when the key is missing or
        /// the value doesn't start with a quote, as for a number. Escapes are decoded, an unknown
        /// escape keeps the escaped character, and reading stops at the first unescaped quote or at
        /// the end of the text.
        /// </summary>
        private static string GetString(string obj, string key)
        {
            int keyIdx = IndexOfKey(obj, key);
            if (keyIdx < 0) return null;
            int colon = obj.IndexOf(':', keyIdx);
            if (colon < 0) return null;
            int i = colon + 1;
            while (i < obj.Length && char.IsWhiteSpace(obj[i])) i++;
            if (i >= obj.Length || obj[i] != '"') return null;
            i++;
            var sb = new StringBuilder();
            while (i < obj.Length)
            {
                char ch = obj[i++];
                if (ch == '\\' && i < obj.Length)
                {
                    char e = obj[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case 'u':
                            // Four hex digits become one UTF-16 code unit; if they don't parse,
                            // the u is dropped and the following characters are read as plain
                            // text.
                            if (i + 4 <= obj.Length && int.TryParse(obj.Substring(i, 4),
                                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            {
                                sb.Append((char)code);
                                i += 4;
                            }
                            break;
                        default: sb.Append(e); break;
                    }
                    continue;
                }
                if (ch == '"') break;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private static int? GetInt(string obj, string key)
        {
            var d = GetDouble(obj, key);
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return d.HasValue ? (int?)Math.Round(d.Value) : null;
        }

        private static double? GetDouble(string obj, string key)
        {
            int keyIdx = IndexOfKey(obj, key);
            if (keyIdx < 0) return null;
            int colon = obj.IndexOf(':', keyIdx);
            if (colon < 0) return null;
            int i = colon + 1;
            while (i < obj.Length && char.IsWhiteSpace(obj[i])) i++;
            int start = i;
            // Takes the longest run of number characters; a value such as null or true gives an
            // empty run and so null.
            while (i < obj.Length && (char.IsDigit(obj[i]) || obj[i] == '-' || obj[i] == '+' || obj[i] == '.' || obj[i] == 'e' || obj[i] == 'E'))
                i++;
            if (i == start) return null;
            var sub = obj.Substring(start, i - start);
            return double.TryParse(sub, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (double?)null;
        }

        private static bool GetBool(string obj, string key)
        {
            int keyIdx = IndexOfKey(obj, key);
            if (keyIdx < 0) return false;
            int colon = obj.IndexOf(':', keyIdx);
            if (colon < 0) return false;
            int i = colon + 1;
            while (i < obj.Length && char.IsWhiteSpace(obj[i])) i++;
            // True only when the value starts with true in any letter case; a missing key, false
            // or anything else reads as false.
            return i + 4 <= obj.Length && string.Compare(obj, i, "true", 0, 4, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
