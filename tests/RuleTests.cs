/*
 * Checks the rules the features rest on, one area per test. The areas are the JSON round trip and
 * damage handling of the filter store, its upsert, delete and import rules, the matcher's query
 * rules, stat caps and rounding, stat name lookup, item views, slot highlighting, and how the
 * controller clamps stat bounds. Each test starts from an empty Host.Reset. Tests that change the
 * overlay file or the runtime stat names put them back, because Host and these statics are shared
 * by every test.
 */
using SpiritValeInventoryFilter.Filter;
using SpiritValeInventoryFilter.UI;
using UnityEngine;
using Xunit;

namespace SpiritValeInventoryFilter.Tests;

/// <summary>The rules the features rest on, related cases grouped.</summary>
public class RuleTests
{
    public RuleTests() => Host.Reset();

    [Fact]
    public void FilterStore_RoundTripsEscapesAndNumbers()
    {
        // The strings hold a quote, a backslash, a newline, a tab and a control character, and the
        // item id holds brackets and braces. The numbers include a negative, a fraction and an
        // exponent form, so a plain text scan or lossy formatting would fail the comparison.
        var file = new SavedFiltersFile
        {
            Filters =
            {
                Host.Filter("id\"1", "Back\\slash\nline\ttab\u0001", "2026-01-01T00:00:00.0000000Z", new SavedFilterSnapshot
                {
                    ItemId = "a]b}c", ItemType = "3", StatMode = "any",
                    Stats = { new SavedStatFilter { Type = 90, Name = "MP Cost", Percent = true, MinValue = -10, MaxValue = 2.5, MinRoll = 0.125, MaxRoll = 1e-7 } },
                }),
            },
        };

        var back = FilterStore.Deserialize(FilterStore.Serialize(file)).Filters.Single();

        Assert.Equal(("id\"1", "Back\\slash\nline\ttab\u0001"), (back.Id, back.Name));
        Assert.Equal(("a]b}c", "3", "any"), (back.Snapshot.ItemId, back.Snapshot.ItemType, back.Snapshot.StatMode));
        var st = back.Snapshot.Stats.Single();
        Assert.Equal((90, "MP Cost", true), (st.Type, st.Name, st.Percent));
        Assert.Equal((-10.0, 2.5, 0.125, 1e-7), (st.MinValue, st.MaxValue, st.MinRoll, st.MaxRoll));
    }

    [Fact]
    public void FilterStore_DropsOrDefaultsDamagedEntries()
    {
        // The entry without an id and the entry without a name are dropped. "open" has a null
        // snapshot and a brace inside a string, and "bare" has a stat with no type.
        const string text = @"{ ""filters"": [
            { ""name"": ""no id"" },
            { ""id"": ""x"" },
            { ""id"": ""open"", ""name"": ""Open snapshot"", ""snapshot"": null, ""note"": ""{ itemId: lost"" },
            { ""id"": ""bare"", ""name"": ""Bare"", ""snapshot"": { ""stats"": [ { ""name"": ""no type"" } ] } }
        ] }";

        var filters = FilterStore.Deserialize(text).Filters;

        Assert.Equal(new[] { "open", "bare" }, filters.Select(f => f.Id));
        Assert.Equal("", filters[0].Snapshot.ItemId);
        var snap = filters[1].Snapshot;
        // Missing snapshot fields take these defaults, and a stat without a type gets type 0 with
        // no bounds.
        Assert.Equal(("", "all", "name", "all"), (snap.ItemType, snap.Location, snap.Sort, snap.StatMode));
        var st = snap.Stats.Single();
        Assert.Equal((0, false, null, null), (st.Type, st.Percent, st.MinValue, st.MaxValue));
        // Truncated text gives an empty list rather than an exception.
        Assert.Empty(FilterStore.Deserialize("{ \"filters\": [ { \"id\": \"a\"").Filters);
    }

    [Fact]
    public void FilterStore_UpsertDeleteAndImportRules()
    {
        Host.Reset(Host.Filter("keep", "Kept", "2020-01-01"), Host.Filter("dup", "One", "2020-01-01"),
            Host.Filter("dup", "Two", "2020-01-01"));

        // Updating an existing id trims the name, keeps CreatedAt and sets a new UpdatedAt.
        var updated = FilterStore.Upsert("keep", "  Renamed  ", new SavedFilterSnapshot { ItemId = "x" });
        Assert.Equal(("keep", "Renamed", "2020-01-01"), (updated.Id, updated.Name, updated.CreatedAt));
        Assert.NotEqual("2020-01-01", updated.UpdatedAt);
        // An unknown id gets a new id, and an empty name becomes "Untitled filter". A null
        // snapshot is accepted.
        var created = FilterStore.Upsert("unknown", "", null!);
        Assert.NotEqual("unknown", created.Id);
        Assert.Equal("Untitled filter", created.Name);

        // Both "dup" entries go in one call, so a second delete finds nothing. The new filter
        // stays at the end.
        Assert.True(FilterStore.Delete("dup"));
        Assert.False(FilterStore.Delete("dup"));
        Assert.Equal(new[] { "keep", created.Id }, FilterStore.Load().Filters.Select(f => f.Id));

        // The overlay is restored afterwards because the import feature test relies on Host's two
        // overlay filters.
        string overlay = File.ReadAllText(FilterStore.OverlayPath);
        try
        {
            File.WriteAllText(FilterStore.OverlayPath, FilterStore.Serialize(new SavedFiltersFile
            {
                Filters = { Host.Filter("n", "First", "a"), Host.Filter("", "No id", "a"), Host.Filter("n", "Last", "a"), Host.Filter("keep", "Over", "a") },
            }));
            // Three entries are counted, and the one with an empty id is skipped. For the repeated
            // "n" the last entry wins and is appended, while "keep" is replaced in place.
            Assert.Equal(3, FilterStore.ImportFromOverlay());
            Assert.Equal(new[] { "keep:Over", created.Id + ":Untitled filter", "n:Last" },
                FilterStore.Load().Filters.Select(f => f.Id + ":" + f.Name));
        }
        finally
        {
            File.WriteAllText(FilterStore.OverlayPath, overlay);
        }
    }

    [Fact]
    public void Matcher_AppliesLocationTypeIdAndStatRules()
    {
        // Crit (15) has roll 80 and shown value 9. ATK (9) has roll 40 and no shown value.
        var sword = new ItemView
        {
            Location = "bag", ItemType = 2, ItemId = "iron_sword", DisplayName = "Iron Sword",
            Substats =
            {
                new SubstatView { Type = 15, Roll = 80, Value = 9 },
                new SubstatView { Type = 9, Roll = 40 },
            },
        };
        bool Match(InventoryQuery q) => InventoryMatcher.Matches(sword, q);
        StatFilter Stat(int type, float? min = null, float? max = null) => new() { Type = type, MinValue = min, MaxValue = max };

        // "all" matches any location. The id query matches case-insensitive substrings, and "on
        // sw" is found in the display name "Iron Sword", not in "iron_sword".
        Assert.False(Match(new InventoryQuery { Location = "storage" }));
        Assert.True(Match(new InventoryQuery { Location = "all", ItemType = 2 }));
        Assert.False(Match(new InventoryQuery { ItemType = 3 }));
        Assert.True(Match(new InventoryQuery { ItemId = "SWORD" }));
        Assert.True(Match(new InventoryQuery { ItemId = "on sw" }));
        Assert.False(Match(new InventoryQuery { ItemId = "staff" }));

        // The default mode needs every stat. Stat 10 is absent, so the query fails. In "any" mode
        // Crit 9 ≥ 8 is enough, but 9 < 10 is not.
        Assert.False(Match(new InventoryQuery { Stats = { Stat(15, 8), Stat(10, 1) } }));
        Assert.True(Match(new InventoryQuery { StatMode = "any", Stats = { Stat(15, 8), Stat(10, 1) } }));
        Assert.False(Match(new InventoryQuery { StatMode = "any", Stats = { Stat(15, 10), Stat(10, 1) } }));
        // Duplicates merge to the tightest bounds: 5..20 and 9.5..12 give 9.5..12, which 9 misses.
        Assert.False(Match(new InventoryQuery { StatMode = "any", Stats = { Stat(15, 5, 20), Stat(15, 9.5f, 12) } }));
        // 5..20 and 8..9 merge to 8..9, and 9 is inside because the upper bound is inclusive.
        Assert.True(Match(new InventoryQuery { Stats = { Stat(15, 5, 20), Stat(15, 8, 9) } }));
        // No shown value: the roll (40) stands in for it.
        Assert.True(Match(new InventoryQuery { Stats = { Stat(9, 35, 45) } }));
        Assert.False(Match(new InventoryQuery { Stats = { Stat(9, 41) } }));
    }

    [Fact]
    public void StatCaps_RoundAwayFromZeroAndPickCapsByItemType()
    {
        // The notes show halves rounding away from zero: 2.5 becomes 3 and -2.5 becomes -3.
        Assert.Equal(4f, FilterStatCaps.ScaledValue(50, 5));
        Assert.Equal(3f, FilterStatCaps.ScaledValue(50, 3)); // 2.5
        Assert.Equal(-3f, FilterStatCaps.ScaledValue(50, -3)); // -2.5
        Assert.Equal(-7f, FilterStatCaps.ScaledValue(0, -10));

        // A stat with no cap gives NaN. Assert.Equal passes on NaN because float.Equals treats two
        // NaNs as equal.
        float Cap(int type, int itemType) => FilterStatCaps.TryGetCap(type, itemType, out var cap) ? cap : float.NaN;
        Assert.Equal(5f, Cap(69, 2)); // Melee 5 beats Headgear 2
        Assert.Equal(2f, Cap(69, 3)); // artifacts use the Artifact group alone
        Assert.Equal(float.NaN, Cap(15, 3));
        Assert.Equal(3f, Cap(0, 3));
        // The cap with the larger magnitude is chosen even though it is negative.
        Assert.Equal(-10f, Cap(90, 0)); // every group; magnitude wins over sign
        Assert.Equal(-5f, Cap(58, 2));
    }

    [Fact]
    public void StatNames_ResolveAliasesAndFormsAndPreferRuntimeNames()
    {
        // Lookup ignores case, folds spaces, hyphens and underscores, accepts aliases, and reads a
        // trimmed number as the raw type. Unknown or blank text fails and gives -1 here.
        int Resolve(string s) => StatNames.TryResolve(s, out int t) ? t : -1;
        Assert.Equal(63, Resolve("aspd"));
        Assert.Equal(63, Resolve("Atk Spd"));
        Assert.Equal(63, Resolve("ATK-SPD"));
        Assert.Equal(120, Resolve("critical_defence"));
        Assert.Equal(999, Resolve(" 999 "));
        Assert.Equal(-1, Resolve("nonsense"));
        Assert.Equal(-1, Resolve(" "));

        // A runtime name replaces the built-in name and can be resolved. Clearing puts the
        // built-in names back for later tests. A stat with no name shows as "Stat" plus its
        // number.
        StatNames.SetRuntimeName(52, "Schaden bei Krit");
        Assert.Equal("Schaden bei Krit", StatNames.GetName(52));
        Assert.Equal(52, Resolve("schaden bei krit"));
        StatNames.ClearRuntimeNames();
        Assert.Equal("Crit Damage", StatNames.GetName(52));
        Assert.Equal("Stat 27", StatNames.GetName(27));
    }

    [Fact]
    public void ItemViews_TypeEachKind_PairShownValuesByStat_StripMarkers()
    {
        (IInfoDrawable Item, int Type)[] kinds =
        {
            (new EquipData(), 2), (new ArtifactData(), 3), (new CardData(), 4), (new GemData(), 5),
            (new ConsumableData(), 1), (new JunkData(), 0), (new CosmeticData(), 6), (new IInfoDrawable(), -1),
        };
        foreach (var (item, type) in kinds)
            Assert.Equal(type, ItemViewBuilder.FromDrawable(item, "x").ItemType);

        // Reversing the shown list puts it out of step with the substats. The view pairs values by
        // stat type, so the order stays Crit 9 then ATK 4, and the "[+] " marker is stripped.
        var sword = Host.Sword();
        sword.Shown.Reverse();
        var view = ItemViewBuilder.FromDrawable(sword, "[+] Iron Sword");
        Assert.Equal("Iron Sword", view.DisplayName);
        Assert.Equal(new float?[] { 9, 4 }, view.Substats.Select(s => s.Value));
        Assert.Equal(new[] { 80f, 40f }, view.Substats.Select(s => s.Roll));
        Assert.Equal(new[] { "card_poring" }, view.Cards);
        // After the stars are stripped the name is empty, so the id is used.
        Assert.Equal("gem", ItemViewBuilder.FromDrawable(new GemData { Id = "gem" }, "★★ ").DisplayName);
    }

    [Fact]
    public void SlotHighlighter_KeepsGameColoursAcrossRedrawsAndClears()
    {
        // A non-white game colour makes any colour left over from the highlighter visible.
        var slot = Host.Slot("Rule slot");
        var game = new Color(0.2f, 0.6f, 0.9f, 1f);
        slot.Name.color = game;
        slot.Sprite.color = game;
        slot.Name.text = "Iron Sword";

        // The game's colours are recorded before the first change. Matching twice does not add a
        // second prefix, and Clear brings back the recorded text, colours and highlight.
        SlotHighlighter.Apply(slot, filterActive: true, matched: false);
        SlotHighlighter.Apply(slot, filterActive: true, matched: true);
        SlotHighlighter.Apply(slot, filterActive: true, matched: true);
        Assert.Equal("[+] Iron Sword", slot.Name.text);
        SlotHighlighter.Clear(slot);
        Assert.Equal(("Iron Sword", game, game, false), (slot.Name.text, slot.Name.color, slot.Sprite.color, slot.Highlighted));

        // Without a record, only our own colours are reset.
        SlotHighlighter.Apply(slot, filterActive: true, matched: false);
        SlotHighlighter.ClearAllVisible();
        Assert.Equal(game, slot.Name.color);

        // Runs of stars and stacked markers are all removed, and null gives an empty string.
        Assert.Equal("Sword", SlotHighlighter.StripAllMarkers("★★★ Sword"));
        Assert.Equal("Sword", SlotHighlighter.StripAllMarkers("[+] ◆ Sword"));
        Assert.Equal("", SlotHighlighter.StripAllMarkers(null!));
    }

    [Fact]
    public void Controller_ReclampsOnTypeChangeAndKeepsMinBelowMax()
    {
        FilterController.ResetDraftNew();
        FilterController.AddStat();
        // Moving to artifact lowers both bounds to its ceiling, 2. Moving back raises both to the
        // equipment floor, 3.
        FilterController.SetStatType(0, 69); // Atk Mult, equipment range 3..5
        Assert.Equal((3f, 5f), (FilterController.DraftStats[0].MinValue, FilterController.DraftStats[0].MaxValue));
        FilterController.CycleItemType(1); // artifact: range 1..2
        Assert.Equal((2f, 2f), (FilterController.DraftStats[0].MinValue, FilterController.DraftStats[0].MaxValue));

        FilterController.CycleItemType(-1); // back to 3..5: both raised to the floor
        Assert.Equal((3f, 3f), (FilterController.DraftStats[0].MinValue, FilterController.DraftStats[0].MaxValue));

        // The max rises to 4. Adding 5 to the min is held at 4. Taking 3 from the max is held at
        // the min, 4.
        FilterController.NudgeStatMax(0, 1);
        FilterController.NudgeStatMin(0, 5); // held at max 4
        FilterController.NudgeStatMax(0, -3); // held at min 4
        Assert.Equal((4f, 4f), (FilterController.DraftStats[0].MinValue, FilterController.DraftStats[0].MaxValue));
        FilterController.ApplyDraft(enable: true);
        FilterController.ClearStatMax(0);
        Assert.Null(ActiveFilter.Query!.Stats[0].MaxValue); // the live filter follows the draft
        // With no max, the min is limited only by the range: 4 + 5 is clamped to the top of the
        // range, 5.
        FilterController.NudgeStatMin(0, 5);
        Assert.Equal((5f, (float?)null), (FilterController.DraftStats[0].MinValue, FilterController.DraftStats[0].MaxValue));
    }
}
