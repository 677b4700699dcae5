namespace SpiritValeInventoryFilter.Filter;

public sealed class StatFilter
{
    public int Type;
    public float? MinValue;
    public float? MaxValue;
    public float? MinRoll;
    public float? MaxRoll;
}

public sealed class InventoryQuery
{
    public string? Text;
    public string? ItemId;
    /// <summary>Game ItemType code 0–6; null = any.</summary>
    public int? ItemType;
    public string Location = "all";
    public List<StatFilter> Stats = new();
    /// <summary>"any" | "all".</summary>
    public string StatMode = "all";
}

public sealed class SubstatView
{
    public string Name = "";
    public int Type;
    /// <summary>
    /// Roll is on a 0–100 scale: roll 0 gives two thirds of the cap, and roll 100 gives the full
    /// cap.
    /// </summary>
    public float Roll;
    /// <summary>Displayed value: cap × (0.666…+roll/300).</summary>
    public float? Value;
    public bool Percent;
}

/// <summary>Normalized slice of a game item for matching; decoupled from ItemData.</summary>
public sealed class ItemView
{
    public string Key = "";
    public string Location = "bag";
    public int ItemType = -1;
    public string ItemId = "";
    public string DisplayName = "";
    public int? Refine;
    public int? Count;
    public List<string> Cards = new();
    /// <summary>Equipment slot, e.g. "Headgear", "Weapon".</summary>
    public string? Slot;
    /// <summary>
    /// Instance id of the item; <see cref="ItemId"/> is the game id.
    /// </summary>
    public string? InstanceId;
    /// <summary>Decoded substats; empty for non-equipment.</summary>
    public List<SubstatView> Substats = new();
}
