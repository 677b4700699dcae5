namespace SpiritValeInventoryFilter.Filter;

public static class ItemTypeLabels
{
    public static readonly string[] Labels =
    {
        "Material",
        "Consumable",
        "Equipment",
        "Artifact",
        "Card",
        "Gem",
        "Cosmetic",
    };

    /// <summary>
    /// Out-of-range codes give "Type N" instead of throwing.
    /// </summary>
    public static string Get(int type) =>
        type >= 0 && type < Labels.Length ? Labels[type] : $"Type {type}";

    public static int? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // Only codes with a label (0–6) are accepted; other numbers or text give null (any type).
        return int.TryParse(raw.Trim(), out var n) && n >= 0 && n < Labels.Length ? n : null;
    }
}
