/*
 * Drives a keyboard-and-mouse editor over FilterController's draft. Toggle builds the canvas the
 * first time it is called. Each Tick handles dragging, moves the cursor, then sends typed text,
 * Left/Right steps, Return and Delete to the row under the cursor, and renders. Rows is rebuilt
 * from the draft on every call, so adding or removing a stat changes the row count and the cursor
 * is clamped again. The item search text and pick stay inside the editor and reach the draft only
 * through SetDraftItemId.
 */
using System.Globalization;
using System.Text;
using SpiritValeInventoryFilter.Filter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpiritValeInventoryFilter.UI;

/// <summary>
/// On-screen filter editor: an overlay canvas with one panel, a title bar and a body text listing
/// the rows of FilterController's draft. Built on the first Toggle; while shown, FilterHotkeys
/// calls Tick every frame and the editor polls Input itself.
/// </summary>
internal static class FilterEditorUi
{
    /// <summary>
    /// Panel size in canvas units; TitleHeight sets both the title bar's layout and the drag hit
    /// area.
    /// </summary>
    private const float Width = 440f;
    private const float Height = 600f;
    private const float TitleHeight = 32f;
    /// <summary>Same limit as FilterController.AddStat; the add row is hidden at it.</summary>
    private const int MaxStats = 4;
    /// <summary>
    /// Passed as the limit to ItemCatalog.Search, which bounds the match lines under the item row.
    /// </summary>
    private const int SearchLimit = 5;

    /// <summary>
    /// Display order comes from Rows, not from this enum; Label's default arm gives New its text.
    /// </summary>
    private enum Row { Saved, Name, Item, Type, Match, Stat, Min, Max, AddStat, Enable, Save, Delete, New }

    private static GameObject? _root;
    private static RectTransform? _panel;
    private static TMP_Text? _body;
    /// <summary>
    /// Index into the list Rows returns; it may briefly leave the range (e.g. -1 after Up on the
    /// first row) until Rows clamps it.
    /// </summary>
    private static int _cursor;
    /// <summary>Item search text and the chosen match among its results.</summary>
    private static string _search = "";
    /// <summary>
    /// Reset to 0 on every search edit, so it never points into an older, longer result list.
    /// </summary>
    private static int _pick;
    private static bool _dragging;
    /// <summary>Panel centre minus the pointer at drag start, so the panel does not jump.</summary>
    private static Vector2 _dragOffset;

    /// <summary>
    /// False before the first Toggle, since nothing is built yet.
    /// </summary>
    public static bool Visible => _root != null && _root.activeSelf;

    public static void Toggle()
    {
        // The first call builds the editor and leaves it shown; each later call flips its
        // visibility.
        if (_root == null)
            Build();
        else
            _root.SetActive(!_root.activeSelf);
        // Cleared on every toggle, so a drag cut short by hiding does not continue when the editor
        // is shown again.
        _dragging = false;
        if (!Visible)
            return;
        // Each showing starts on the top row; the search text and pick are kept.
        _cursor = 0;
        Render();
    }

    /// <summary>Stat labels are read from StatNames at render, so a render picks up new names.</summary>
    public static void OnStatNamesChanged()
    {
        // Renders even while hidden, so the body is current when next shown.
        if (_root != null)
            Render();
    }

    public static void Tick()
    {
        Drag();
        // No wrap-around: Up on the first row clamps back to it, and Down on the last row stays
        // there.
        if (Input.GetKeyDown(KeyCode.UpArrow))
            _cursor--;
        if (Input.GetKeyDown(KeyCode.DownArrow))
            _cursor++;
        // Rows clamps the moved cursor before indexing; k is the stat index, or -1 for rows
        // without one.
        var (row, k) = Rows()[_cursor];

        TypeInto(row);
        // Right gives +1, Left gives -1, and both pressed together cancel out to 0.
        int step = (Input.GetKeyDown(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKeyDown(KeyCode.LeftArrow) ? 1 : 0);
        if (step != 0)
            Step(row, k, step);
        if (Input.GetKeyDown(KeyCode.Return))
            Act(row, k);
        // After a stat is removed, Rows drops its three rows and the next call clamps the cursor.
        if (Input.GetKeyDown(KeyCode.Delete))
        {
            if (row == Row.Stat)
                FilterController.RemoveStat(k);
            else if (row == Row.Max)
                FilterController.ClearStatMax(k);
        }

        Render();
    }

    private static void Build()
    {
        _root = new GameObject("InventoryFilterEditor");
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this canvas above overlay canvases with a lower order.
        canvas.sortingOrder = 500;

        // The saved position is restored; its anchoredPosition is in the same centre-origin space
        // Drag converts the pointer to.
        var panel = Child<Image>("Panel", _root.transform,
            new Vector2(Plugin.CfgWindowPosX.Value, Plugin.CfgWindowPosY.Value), new Vector2(Width, Height));
        panel.color = new Color(0.08f, 0.08f, 0.1f, 0.92f);
        _panel = panel.gameObject!.GetComponent<RectTransform>()!;
        _panel.pivot = new Vector2(0.5f, 0.5f);

        // Centred at y = (600 - 32) / 2 = 284, so its top edge, 284 + 16, meets the panel's top at
        // 300.
        var titleBar = Child<Image>("TitleBar", _panel,
            new Vector2(0f, (Height - TitleHeight) / 2f), new Vector2(Width, TitleHeight));
        titleBar.color = new Color(0.22f, 0.18f, 0.1f, 1f);
        var title = Child<TextMeshProUGUI>("Title", titleBar.transform, new Vector2(0f, 0f),
            new Vector2(Width - 16f, TitleHeight));
        title.text = "Inventory Filter";
        title.fontSize = 18f;

        // Centred 16 below the panel's centre with height 600 - 32 - 16 = 552, so it sits under
        // the title bar.
        _body = Child<TextMeshProUGUI>("Body", _panel,
            new Vector2(0f, -TitleHeight / 2f), new Vector2(Width - 24f, Height - TitleHeight - 16f));
        _body.fontSize = 15f;
    }

    /// <summary>A child object holding one graphic, which brings its RectTransform.</summary>
    private static T Child<T>(string name, Transform parent, Vector2 position, Vector2 size) where T : Graphic, new()
    {
        var go = new GameObject(name);
        var graphic = go.AddComponent<T>();
        var rect = go.GetComponent<RectTransform>()!;
        // worldPositionStays false keeps the position and size below in the parent's local space.
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return graphic;
    }

    /// <summary>
    /// The left button pressed in the title bar starts a drag, the panel follows the pointer while
    /// it is held, and the release stores the position in the settings.
    /// </summary>
    private static void Drag()
    {
        // Screen pixels (origin bottom-left) to canvas-centre space.
        Vector2 pointer = (Vector2)Input.mousePosition - new Vector2(Screen.width / 2f, Screen.height / 2f);
        // Read before any move this frame, so on release it holds the position set by the last
        // held frame.
        Vector2 pos = _panel!.anchoredPosition;
        float top = pos.y + Height / 2f;
        // Hit test on the title bar: with the panel at (0, 0), top is 300, so a pointer at (100,
        // 290) starts a drag and one at (100, 260) does not.
        if (Input.GetMouseButtonDown(0)
            && Math.Abs(pointer.x - pos.x) <= Width / 2f
            && pointer.y <= top && pointer.y >= top - TitleHeight)
        {
            _dragging = true;
            _dragOffset = pos - pointer;
        }
        else if (_dragging && Input.GetMouseButton(0))
        {
            _panel.anchoredPosition = pointer + _dragOffset;
        }
        else if (_dragging)
        {
            _dragging = false;
            // The position is stored only on release; each Value set writes the config file.
            Plugin.CfgWindowPosX.Value = pos.x;
            Plugin.CfgWindowPosY.Value = pos.y;
        }
    }

    /// <summary>The rows top to bottom; also keeps the cursor on one of them.</summary>
    private static List<(Row Row, int Stat)> Rows()
    {
        // Five fixed rows; -1 marks a row with no stat.
        var rows = new List<(Row, int)> { (Row.Saved, -1), (Row.Name, -1), (Row.Item, -1), (Row.Type, -1), (Row.Match, -1) };
        // Three rows per stat: two stats give 5 + 6 + 1 + 4 = 16 rows.
        for (int k = 0; k < FilterController.DraftStats.Count; k++)
        {
            rows.Add((Row.Stat, k));
            rows.Add((Row.Min, k));
            rows.Add((Row.Max, k));
        }
        // The add row disappears once MaxStats stats exist.
        if (FilterController.DraftStats.Count < MaxStats)
            rows.Add((Row.AddStat, -1));
        rows.Add((Row.Enable, -1));
        rows.Add((Row.Save, -1));
        rows.Add((Row.Delete, -1));
        rows.Add((Row.New, -1));
        _cursor = Math.Clamp(_cursor, 0, rows.Count - 1);
        return rows;
    }

    /// <summary>
    /// Typed characters go into the name or the item search; control characters in inputString
    /// are left out, since Backspace is read as a key.
    /// </summary>
    private static void TypeInto(Row row)
    {
        // Control characters are filtered out, so a Backspace in inputString is never inserted as
        // text.
        string typed = new(Input.inputString.Where(c => !char.IsControl(c)).ToArray());
        bool back = Input.GetKeyDown(KeyCode.Backspace);
        if (typed.Length == 0 && !back)
            return;
        // Typing on any other row is ignored.
        if (row == Row.Name)
        {
            FilterController.DraftName = Edit(FilterController.DraftName, typed, back);
        }
        else if (row == Row.Item)
        {
            _search = Edit(_search, typed, back);
            _pick = 0;
        }
    }

    /// <summary>
    /// Drops the last character, then appends: "abc" with Backspace and "x" gives "abx"; Backspace
    /// on "" leaves "".
    /// </summary>
    private static string Edit(string text, string typed, bool back) =>
        (back && text.Length > 0 ? text.Substring(0, text.Length - 1) : text) + typed;

    /// <summary>
    /// Queried again on each call and filtered by the draft's item type, so a type change alters
    /// the results.
    /// </summary>
    private static List<ItemCatalog.Entry> Matches() =>
        ItemCatalog.Search(_search, FilterController.DraftItemType, SearchLimit);

    private static void Step(Row row, int k, int step)
    {
        switch (row)
        {
            case Row.Saved:
                FilterController.MoveSelection(step);
                break;
            case Row.Item:
                // Kept within the results: with 3 matches a pick of 2 stays 2 on Right; with none
                // it stays 0.
                _pick = Math.Clamp(_pick + step, 0, Math.Max(0, Matches().Count - 1));
                break;
            case Row.Type:
                FilterController.CycleItemType(step);
                break;
            // Either arrow flips the match mode, whatever the direction.
            case Row.Match:
                FlipMatch();
                break;
            case Row.Stat:
                FilterController.CycleStatType(k, step);
                break;
            case Row.Min:
                FilterController.NudgeStatMin(k, step);
                break;
            case Row.Max:
                FilterController.NudgeStatMax(k, step);
                break;
        }
    }

    private static void Act(Row row, int k)
    {
        switch (row)
        {
            case Row.Item:
                var matches = Matches();
                if (matches.Count == 0)
                    break;
                // Math.Min keeps the pick inside the results even if the list got shorter.
                FilterController.SetDraftItemId(matches[Math.Min(_pick, matches.Count - 1)].Id);
                _search = "";
                _pick = 0;
                break;
            case Row.Match:
                FlipMatch();
                break;
            case Row.AddStat:
                FilterController.AddStat();
                break;
            case Row.Enable:
                // Applies the draft with the opposite of the current enabled state, so Return on
                // this row toggles the filter.
                FilterController.ApplyDraft(!ActiveFilter.Enabled);
                break;
            case Row.Save:
                FilterController.SaveDraft();
                break;
            case Row.Delete:
                FilterController.DeleteSelected();
                break;
            case Row.New:
                FilterController.ResetDraftNew();
                break;
        }
    }

    private static void FlipMatch()
    {
        FilterController.DraftMatchAny = !FilterController.DraftMatchAny;
        // Synced at once so the live highlight follows the new any/all mode.
        FilterController.SyncLiveHighlight();
    }

    /// <summary>Writes the body only when its text differs, to spare a text rebuild.</summary>
    private static void Render()
    {
        // Rows also clamps _cursor, so the marker always lands on an existing row.
        var rows = Rows();
        var sb = new StringBuilder();
        for (int i = 0; i < rows.Count; i++)
        {
            sb.Append(i == _cursor ? "> " : "  ").Append(Label(rows[i].Row, rows[i].Stat)).Append('\n');
            // The search block is drawn only under the item row, and only while the cursor is on
            // it.
            if (rows[i].Row != Row.Item || i != _cursor)
                continue;
            // The search and its matches show while the item row is under the cursor.
            sb.Append("      search: ").Append(_search).Append('\n');
            var matches = Matches();
            for (int m = 0; m < matches.Count; m++)
            {
                sb.Append(m == _pick ? "      * " : "        ").Append(matches[m].Name);
                // An entry with an empty Id is shown without brackets.
                if (matches[m].Id.Length > 0)
                    sb.Append(" [").Append(matches[m].Id).Append(']');
                sb.Append('\n');
            }
        }
        sb.Append('\n').Append(FilterController.StatusLine());

        string text = sb.ToString();
        if (_body!.text != text)
            _body.text = text;
    }

    private static string Label(Row row, int k)
    {
        // k is -1 on rows without a stat, so DraftStats is read only for stat, min and max rows.
        var stat = k >= 0 ? FilterController.DraftStats[k] : default;
        return row switch
        {
            Row.Saved => "Saved: " + (FilterController.Cached.Count == 0
                ? "(none saved)"
                : $"{FilterController.SelectedIndex + 1}/{FilterController.Cached.Count} {FilterController.Cached[FilterController.SelectedIndex].Name}"),
            Row.Name => "Name:  " + FilterController.DraftName,
            Row.Item => "Item:  " + (string.IsNullOrEmpty(FilterController.DraftItemId) ? "(any item)" : FilterController.DraftItemId),
            Row.Type => "Type:  " + FilterController.ItemTypeLabel(),
            Row.Match => "Match: " + (FilterController.DraftMatchAny ? "any" : "all"),
            Row.Stat => $"Stat {k + 1}: " + StatNames.GetName(stat.Type),
            Row.Min => "    min: " + Bound(stat.Type, stat.MinValue),
            Row.Max => "    max: " + Bound(stat.Type, stat.MaxValue),
            Row.AddStat => "+ Add stat",
            Row.Enable => ActiveFilter.Enabled ? "Disable" : "Enable",
            Row.Save => "Save",
            Row.Delete => "Delete",
            _ => "New",
        };
    }

    /// <summary>
    /// A missing bound reads "any"; 12.5 on a percent stat reads "12.5%", and 3 on a flat stat
    /// reads "3".
    /// </summary>
    private static string Bound(int type, float? value) =>
        value.HasValue
            ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) + (StatNames.IsPercent(type) ? "%" : "")
            : "any";
}
