/*
 * Works out the allowed range of a stat's displayed value from a table of caps per stat. TryGetCap
 * merges the attribute caps with the caps of the groups that apply to an item type. TryGetRange
 * scales that cap at roll 0 and at roll 100. Clamp and ApplyDefaults build on that range.
 */
namespace SpiritValeInventoryFilter.Filter;

/// <summary>
/// Stat min/max are displayed values: base cap × (0.666…+roll/300), rounded
/// away from zero.
/// </summary>
public static class FilterStatCaps
{
    public struct Range
    {
        public float MinValue;
        public float MaxValue;
        public float Cap;
    }

    /// <summary>
    /// Stat types 0 to 5 start in every merged pool with cap 3, before any group is applied.
    /// </summary>
    private static readonly Dictionary<int, float> AttributeCaps = new()
    {
        [0] = 3,
        [1] = 3,
        [2] = 3,
        [3] = 3,
        [4] = 3,
        [5] = 3,
    };

    /// <summary>
    /// Reads the values as alternating type and cap. A trailing odd value is ignored, and a
    /// repeated type keeps its last cap. For example, Caps(69, 5, 70, 5) gives {69: 5, 70: 5}.
    /// </summary>
    private static Dictionary<int, float> Caps(params float[] pairs)
    {
        var d = new Dictionary<int, float>();
        for (int i = 0; i + 1 < pairs.Length; i += 2)
            d[(int)pairs[i]] = pairs[i + 1];
        return d;
    }

    /// <summary>
    /// One type can appear in several groups with different caps. A negative cap gives negative
    /// displayed values. Group names are matched without regard to case.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<int, float>> GroupCaps = new(
        StringComparer.OrdinalIgnoreCase)
    {
        ["Melee"] = Caps(69, 5, 70, 5, 47, 5, 48, 5, 15, 10, 13, 20, 63, 10, 9, 5, 10, 5, 52, 10, 98, 5, 130, 1, 80, 20),
        ["Ranged"] = Caps(69, 5, 70, 5, 102, 5, 48, 5, 15, 10, 13, 20, 63, 10, 9, 5, 10, 5, 52, 10, 98, 5, 25, 1, 80, 20),
        ["Magic"] = Caps(69, 5, 70, 5, 47, 5, 48, 5, 64, 10, 90, -10, 63, 10, 9, 5, 10, 5, 182, 10, 67, 10, 189, 1),
        ["Headgear"] = Caps(71, 2, 72, 2, 69, 2, 70, 2, 9, 3, 10, 3, 11, 5, 12, 5),
        ["Chest"] = Caps(71, 10, 72, 10, 11, 10, 12, 10, 73, 5, 74, 5, 58, -5, 57, -5, 68, 10, 121, 5),
        ["Legs"] = Caps(75, 25, 76, 25, 98, 5, 64, 10, 14, 15, 121, 5, 90, -10),
        ["Feet"] = Caps(63, 10, 65, 10, 64, 10, 185, 1),
        ["Accessory"] = Caps(71, 2, 72, 2, 69, 2, 70, 2, 15, 5, 13, 10, 63, 5),
        ["Artifact"] = Caps(69, 2, 70, 2, 71, 2, 72, 2),
    };

    private static readonly string[] EquipmentGroups =
    {
        "Melee", "Ranged", "Magic", "Headgear", "Chest", "Legs", "Feet", "Accessory",
    };

    /// <summary>
    /// Float math once, then MidpointRounding.AwayFromZero;
    /// float(0.666...) matches C# 0.6666667f literal.
    /// </summary>
    public static float ScaledValue(float roll, float cap)
    {
        // Roll 0 gives about 2/3 of the cap and roll 100 gives the full cap. For example, cap 10
        // gives 6.666667, which rounds to 7, at roll 0, and gives 10 at roll 100.
        float scaled = cap * (0.6666667f + roll / 300f);
        if (scaled >= 0f)
            return MathF.Round(scaled, MidpointRounding.AwayFromZero);
        return -MathF.Round(-scaled, MidpointRounding.AwayFromZero);
    }

    public static bool TryGetRange(int type, int itemType, out Range range)
    {
        range = default;
        if (!TryGetCap(type, itemType, out float cap))
            return false;

        // Math.Min and Math.Max put the two ends in order for negative caps. For example, cap -10
        // scales to -7 and -10, giving the range -10 to -7.
        float a = ScaledValue(0f, cap);
        float b = ScaledValue(100f, cap);
        range = new Range
        {
            Cap = cap,
            MinValue = Math.Min(a, b),
            MaxValue = Math.Max(a, b),
        };
        return true;
    }

    public static bool TryGetCap(int type, int itemType, out float cap)
    {
        // The pool is built fresh on every call, so caps merged for one item type never carry over
        // to another.
        var pool = new Dictionary<int, float>();
        foreach (var kv in AttributeCaps)
            pool[kv.Key] = kv.Value;

        string[] groups;
        // Artifacts use only Artifact caps, equipment uses the equipment groups, and any other type
        // uses every group.
        if (itemType == (int)InventoryItemType.Artifact)
        {
            groups = new[] { "Artifact" };
        }
        else if (itemType == (int)InventoryItemType.Equipment)
        {
            groups = EquipmentGroups;
        }
        else
        {
            // Any other item type, including unknown codes, merges every group in GroupCaps.
            groups = new string[GroupCaps.Count];
            int gi = 0;
            foreach (var name in GroupCaps.Keys)
                groups[gi++] = name;
        }

        foreach (var name in groups)
        {
            if (!GroupCaps.TryGetValue(name, out var catalog))
                continue;
            foreach (var kv in catalog)
            {
                // A type already in the pool is replaced only by a cap with a larger magnitude,
                // and a tie keeps the earlier cap. For example, equipment type 71 gets 2 from
                // Headgear, then 10 from Chest, so 10 stays. An artifact sees only Artifact's 2.
                if (!pool.TryGetValue(kv.Key, out float existing)
                    || Math.Abs(kv.Value) > Math.Abs(existing))
                    pool[kv.Key] = kv.Value;
            }
        }

        // An unknown type returns false, with cap left at 0.
        return pool.TryGetValue(type, out cap);
    }

    /// <summary>
    /// A value for a stat with no known cap passes through unchanged. For example, equipment type
    /// 13 has cap 20 and range 13 to 20, so 25 is clamped to 20.
    /// </summary>
    public static float Clamp(int type, int itemType, float value)
    {
        if (!TryGetRange(type, itemType, out var range))
            return value;
        if (value < range.MinValue)
            return range.MinValue;
        if (value > range.MaxValue)
            return range.MaxValue;
        return value;
    }

    /// <summary>Default min/max for a stat; 0–1 when no cap is known.</summary>
    public static void ApplyDefaults(int type, int itemType, out float min, out float max)
    {
        if (TryGetRange(type, itemType, out var range))
        {
            min = range.MinValue;
            max = range.MaxValue;
        }
        else
        {
            min = 0f;
            max = 1f;
        }
    }
}
