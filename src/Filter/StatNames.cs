/*
 * Maps numeric stat type ids to display names and maps typed names or aliases back to ids. GetName
 * prefers names registered at runtime through SetRuntimeName over the built-in table, and
 * TryResolve accepts either a number or a name compared after Normalize. Runtime names also go
 * into the reverse index, so resolution and display follow the same names. GetOrderedEntries
 * offers a fixed subset of ids for filter pickers, narrowed further for the Artifact item type,
 * and IsPercent flags ids whose values are percentages.
 */
using System;
using System.Collections.Generic;

namespace SpiritValeInventoryFilter.Filter;

public static class StatNames
{
    /// <summary>
    /// Built-in display names; ids without an entry, such as 27 through 38, are shown by GetName as
    /// "Stat N".
    /// </summary>
    private static readonly Dictionary<int, string> ByType = new()
    {
        { 0, "STR" }, { 1, "VIT" }, { 2, "AGI" }, { 3, "DEX" }, { 4, "INT" }, { 5, "LUK" }, { 6, "All Stats" },
        { 7, "HP" }, { 8, "MP" },
        { 9, "ATK" }, { 10, "MATK" }, { 11, "DEF" }, { 12, "MDEF" },
        { 13, "Hit" }, { 14, "Flee" }, { 15, "Crit" },
        { 16, "Flat Def" }, { 17, "Flat Mdef" }, { 18, "Weapon Element" }, { 19, "Armor Element" },
        { 20, "Health On Hit" }, { 21, "Mana On Hit" }, { 22, "Kill Leech" }, { 23, "Kill MP Leech" },
        { 24, "Splash" }, { 25, "Range" }, { 26, "Status Immune" },
        { 39, "Autocast Hit" }, { 40, "Autocast Attack" }, { 41, "Autocast Chance" }, { 42, "Grant Skill" }, { 43, "Skill Level" },
        { 44, "Damage To Element" }, { 45, "Damage To Boss" }, { 46, "Damage Element" }, { 47, "Damage Melee" },
        { 48, "Damage Magic" }, { 49, "Skill Damage" }, { 50, "Cost Skill" }, { 51, "Cooldown Skill" },
        { 52, "Crit Damage" }, { 53, "Element Resist" }, { 54, "Atk Weapon" }, { 55, "Matk Weapon" },
        { 56, "Damage From Element" }, { 57, "Damage From Magic" }, { 58, "Damage From Melee" }, { 59, "Hp Regen" },
        { 60, "Hp Regen Max" }, { 61, "Mp Regen" }, { 62, "Mp Regen Max" },
        { 63, "Atk Spd" }, { 64, "Cast Spd" }, { 65, "Move Spd" }, { 66, "After Cast Delay" },
        { 67, "Healing" }, { 68, "Healing Received" }, { 69, "Atk Mult" }, { 70, "Matk Mult" },
        { 71, "Hp Mult" }, { 72, "Mp Mult" }, { 73, "Def Mult" }, { 74, "Mdef Mult" },
        { 75, "Hp Regen Mult" }, { 76, "Mp Regen Mult" }, { 77, "Flee Mult" }, { 78, "Hit Mult" },
        { 79, "Crit Mult" }, { 80, "Double Attack" }, { 81, "Energy Shield" }, { 82, "Free Cast Move" },
        { 83, "Free Cast Atk" }, { 84, "Spell Echo" }, { 85, "Block" }, { 86, "Reflect Damage" },
        { 87, "Dual Wield" }, { 88, "Exp Rate" }, { 89, "Drop Rate" }, { 90, "MP Cost" },
        { 91, "Life Bond" }, { 92, "Summon Stat Share" }, { 93, "Summon Damage Share" }, { 94, "Reflect Spell" },
        { 95, "Block Shield" }, { 96, "Range Wand" }, { 97, "Leech Chance" }, { 98, "Leech" },
        { 99, "Leech Mp Chance" }, { 100, "Leech Mp" }, { 101, "Weight Limit" }, { 102, "Damage Ranged" },
        { 103, "Damage From Ranged" }, { 104, "Skill Cooldown" }, { 105, "Skill Duration" }, { 106, "Skill Area" },
        { 107, "Skill Hits" }, { 108, "Skill Cost" }, { 113, "Hp Regen Rate" }, { 114, "Mp Regen Rate" },
        { 120, "Crit Def" }, { 121, "Perfect Dodge" }, { 130, "Chain" }, { 142, "Damage Status" },
        { 151, "Matk Per Str" }, { 152, "Atk Per Str" }, { 159, "Atk Spd Mult" }, { 160, "Cast Spd Mult" },
        { 161, "Move Spd Mult" }, { 162, "Skill Charges" }, { 163, "Auto Fire" },
        { 164, "Damage Close Range" }, { 165, "Damage Far Range" }, { 166, "Damage To Summons" },
        { 167, "Damage From Summons" }, { 168, "Summon Spell Echo" }, { 169, "Summon Damage" },
        { 170, "Summon Damage Reduction" }, { 171, "Summon Leech" }, { 172, "Summon Cost Share" },
        { 173, "Summon Hit" }, { 174, "Summon Autoattack Damage" }, { 175, "Summon Resist" },
        { 176, "Siphon Hp" }, { 177, "Siphon Mp" }, { 178, "Heal Share" }, { 179, "Death Share" },
        { 180, "Autocast Death" }, { 181, "Autocast Kill" }, { 182, "Cooldown Recovery" },
        { 183, "Status Max Stacks" }, { 184, "Twohanded Stance Bonus" }, { 185, "Atk Spd Limit" },
        { 186, "Autoattack Matk" }, { 187, "Cast Time Reduction" }, { 188, "Cast Time Reduction Limit" },
        { 189, "Cast Range" }, { 190, "Dodge Recovery" }, { 191, "Atk Spd Flat" }, { 192, "Threat Mult" },
        { 193, "Def Pierce" }, { 194, "Mdef Pierce" }, { 195, "Perfect Hit" }, { 196, "Healing To Barrier" },
        { 197, "Skill Pull" }, { 198, "Skill Damage Low Hp" }, { 199, "Skill Range" }, { 200, "Skill Instances" },
        { 201, "Skill Crit" }, { 202, "Skill Leap" }, { 203, "Skill Threat" }, { 204, "Skill Cast Time Mult" },
        { 205, "Skill Hits Mult" }, { 206, "Skill Duration Mult" }, { 207, "Skill Damage Received" },
        { 208, "Skill Damage Vs Status" }, { 209, "Skill Replace" }, { 210, "Status Replace" },
        { 211, "Status Duration" }, { 212, "Skill Max Instances" }, { 213, "Skill Autocast" },
        { 214, "Skill Apply Status" }, { 215, "Skill Consume Status" }, { 216, "Skill Recover Hp" },
        { 217, "Skill Recover Mp" }, { 218, "Damage Vs Status" }, { 219, "Set Atk Spd" },
    };

    /// <summary>
    /// Kept separately from ByType, so it also holds ids with no built-in name, such as 119 and
    /// 138.
    /// </summary>
    private static readonly HashSet<int> PercentTypes = new()
    {
        44, 45, 46, 47, 48, 49, 52, 56, 57, 58, 63, 64, 65, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 77, 78, 79, 80,
        86, 88, 89, 90, 97, 98, 99, 100, 102, 103, 104, 113, 114, 119, 121, 138, 139, 140, 142, 159, 160, 161,
        164, 165, 166, 167, 169, 170, 171, 175, 182, 184, 187, 192, 201, 204, 205, 206, 207, 208,
    };

    /// <summary>
    /// Every built-in display name is indexed in its normalized form, so "Atk Spd" becomes "atkspd"
    /// and maps to 63; the case-insensitive comparer makes case irrelevant on lookup.
    /// </summary>
    private static Dictionary<string, int> BuildNameIndex()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in ByType)
            map[Normalize(kv.Value)] = kv.Key;
        // Aliases are written after the display names, so on a collision the alias's id replaces
        // the one from the table.
        map["str"] = 0;
        map["vit"] = 1;
        map["agi"] = 2;
        map["dex"] = 3;
        map["int"] = 4;
        map["luk"] = 5;
        map["allstats"] = 6;
        map["hp"] = 7;
        map["mp"] = 8;
        map["atk"] = 9;
        map["matk"] = 10;
        map["def"] = 11;
        map["mdef"] = 12;
        map["hit"] = 13;
        map["flee"] = 14;
        map["crit"] = 15;
        map["critical"] = 15;
        map["criticalchance"] = 15;
        map["defflat"] = 16;
        map["mdefflat"] = 17;
        map["aspd"] = 63;
        map["atkspd"] = 63;
        map["cspd"] = 64;
        map["castspd"] = 64;
        map["mspd"] = 65;
        map["movespd"] = 65;
        map["mpcost"] = 90;
        map["critdamage"] = 52;
        map["critdef"] = 120;
        map["criticaldefence"] = 120;
        map["damagemelee"] = 47;
        map["damagemagic"] = 48;
        map["damageranged"] = 102;
        map["damagefrommagic"] = 57;
        map["damagefrommelee"] = 58;
        map["damagefromranged"] = 103;
        map["healingreceived"] = 68;
        map["doubleattack"] = 80;
        map["perfectdodge"] = 121;
        map["chain"] = 130;
        map["castrange"] = 189;
        map["cooldownrecovery"] = 182;
        map["atkspdlimit"] = 185;
        map["exprate"] = 88;
        map["droprate"] = 89;
        return map;
    }

    /// <summary>
    /// Static initializers run in textual order, and BuildNameIndex reads ByType, so ByType must
    /// stay declared above this field.
    /// </summary>
    private static readonly Dictionary<string, int> ByNormalizedName = BuildNameIndex();
    private static readonly Dictionary<int, string> RuntimeNames = new();

    /// <summary>
    /// Blank names are ignored; otherwise the trimmed name overrides the display name, and its
    /// normalized form is added to or replaces an entry in the reverse index.
    /// </summary>
    public static void SetRuntimeName(int type, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;
        RuntimeNames[type] = name.Trim();
        ByNormalizedName[Normalize(name)] = type;
    }

    /// <summary>
    /// Only the display overrides are cleared; GetName then falls back to the built-in table or the
    /// "Stat N" form.
    /// </summary>
    public static void ClearRuntimeNames() => RuntimeNames.Clear();

    /// <summary>
    /// A runtime name wins, then the built-in table, then a generic label: with no runtime name
    /// set, 63 gives "Atk Spd" and 30 gives "Stat 30".
    /// </summary>
    public static string GetName(int type)
    {
        if (RuntimeNames.TryGetValue(type, out var dyn) && !string.IsNullOrEmpty(dyn))
            return dyn;
        return ByType.TryGetValue(type, out var n) ? n : $"Stat {type}";
    }

    /// <summary>
    /// The Artifact item type narrows the list to ArtifactTypes. The result is sorted by the
    /// current display name, so runtime names change the order.
    /// </summary>
    public static List<KeyValuePair<int, string>> GetOrderedEntries(int itemType = -1)
    {
        var list = new List<KeyValuePair<int, string>>();
        foreach (int t in FilterableTypes)
        {
            // Artifact: only stats valid on Artifact rows — PrimaryStats (0–5), AtkMult, MatkMult, HpMult, MpMult.
            if (itemType == (int)InventoryItemType.Artifact && !ArtifactTypes.Contains(t))
                continue;
            list.Add(new KeyValuePair<int, string>(t, GetName(t)));
        }

        list.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>
    /// A copy is returned, so callers cannot change the shared array.
    /// </summary>
    public static int[] GetFilterableTypeArray() => (int[])FilterableTypes.Clone();

    /// <summary>
    /// Plain membership test against the fixed percent set; runtime names do not affect it.
    /// </summary>
    public static bool IsPercent(int type) => PercentTypes.Contains(type);

    /// <summary>
    /// Integers are tried first and accepted as they are, even negative ones or ones with no name;
    /// otherwise "Atk Spd", "atk_spd" and "ASPD" all normalize to keys that resolve to 63. On
    /// failure type is 0.
    /// </summary>
    public static bool TryResolve(string? nameOrNumber, out int type)
    {
        type = 0;
        if (string.IsNullOrWhiteSpace(nameOrNumber))
            return false;
        string t = nameOrNumber.Trim();
        if (int.TryParse(t, out type))
            return true;
        return ByNormalizedName.TryGetValue(Normalize(t), out type);
    }

    /// <summary>
    /// Trims, lowercases with invariant rules and drops spaces, underscores and hyphens, so
    /// "Cast_Spd" and "cast spd" both become "castspd"; null gives an empty string. Inner tabs are
    /// kept.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (value == null)
            return "";
        var chars = new char[value.Length];
        int len = 0;
        foreach (char c in value.Trim().ToLowerInvariant())
        {
            if (c == ' ' || c == '_' || c == '-')
                continue;
            chars[len++] = c;
        }

        return new string(chars, 0, len);
    }

    /// <summary>
    /// Ids offered for filtering; the order here does not matter because GetOrderedEntries sorts by
    /// display name.
    /// </summary>
    private static readonly int[] FilterableTypes =
    {
        0, 1, 2, 3, 4, 5, 9, 10, 11, 12, 13, 14, 15, 25, 47, 48, 52, 57, 58, 63, 64, 65,
        67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 80, 90, 98, 102, 121, 130, 182, 185, 189,
    };

    /// <summary>
    /// Only membership is checked, so order here does not matter.
    /// </summary>
    private static readonly HashSet<int> ArtifactTypes = new() { 0, 1, 2, 3, 4, 5, 69, 70, 71, 72 };
}
