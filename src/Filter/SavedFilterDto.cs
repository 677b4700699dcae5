/*
 * Data types for saved filters: a versioned list of named filters, each with string timestamps and
 * a snapshot. In the snapshot, the item type is a string and the stat bounds are nullable doubles.
 * ActiveFilter turns the snapshot into a live query.
 */
namespace SpiritValeInventoryFilter.Filter;

public sealed class SavedFilterSnapshot
{
    public string ItemId = "";
    public string ItemType = "";
    public string Location = "all";
    public string Sort = "name";
    public string StatMode = "all";
    public List<SavedStatFilter> Stats = new();
}

public sealed class SavedStatFilter
{
    public int Type;
    public string Name = "";
    public bool Percent;
    public double? MinValue;
    public double? MaxValue;
    public double? MinRoll;
    public double? MaxRoll;
}

public sealed class SavedFilterDto
{
    public string Id = "";
    public string Name = "";
    public SavedFilterSnapshot Snapshot = new();
    public string CreatedAt = "";
    public string UpdatedAt = "";
}

public sealed class SavedFiltersFile
{
    public int Version = 1;
    public List<SavedFilterDto> Filters = new();
}
