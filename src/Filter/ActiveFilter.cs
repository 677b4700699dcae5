/*
 * Holds the one active filter for the whole process: the selected saved filter, the query built
 * from its snapshot, and an on/off flag. IsActive needs both the flag and a query. Every state
 * change raises Changed, and handler exceptions are logged as warnings. SetEnabled and Clear also
 * repaint the visible inventory slots. NoteResult keeps match counts for the current frame so they
 * can be logged.
 */
namespace SpiritValeInventoryFilter.Filter;

public static class ActiveFilter
{
    public static bool Enabled { get; private set; }
    public static SavedFilterDto? Selected { get; private set; }
    public static InventoryQuery? Query { get; private set; }

    public static event Action? Changed;

    /// <summary>
    /// -1 never equals a Unity frame count, so the first NoteResult call always resets the
    /// counters.
    /// </summary>
    private static int _statsFrame = -1;
    public static int FrameChecked;
    public static int FrameMatched;

    public static void SetEnabled(bool enabled)
    {
        // Returning early when nothing changes skips both the event and the slot repaint.
        if (Enabled == enabled)
            return;
        Enabled = enabled;
        Raise();
        // Filter off: clear highlight on all open slots;
        // filter on: repaint so matched slots get highlight without inventory scroll.
        try
        {
            Patches.InventoryHighlightPatches.RefreshVisibleSlots();
        }
        catch
        {
        }
    }

    public static void ToggleEnabled() => SetEnabled(!Enabled);

    public static void Select(SavedFilterDto? filter, bool enable = true)
    {
        Selected = filter;
        // A filter without a snapshot gives a null query, so Enabled stays false even when enable
        // is true. Unlike SetEnabled, this method does not repaint any slots.
        Query = filter?.Snapshot != null ? InventoryMatcher.FromSnapshot(filter.Snapshot) : null;
        Enabled = enable && filter != null && Query != null;
        Raise();
    }

    public static void Clear()
    {
        Selected = null;
        Query = null;
        Enabled = false;
        Raise();
        try
        {
            Patches.InventoryHighlightPatches.RefreshVisibleSlots();
        }
        catch
        {
        }
    }

    public static bool IsActive => Enabled && Query != null;

    public static void NoteResult(bool matched)
    {
        int f = UnityEngine.Time.frameCount;
        // The counters reset on the first call in a new frame, so they only describe the current
        // frame. For example, three calls in one frame with one match leave FrameChecked at 3 and
        // FrameMatched at 1.
        if (f != _statsFrame)
        {
            _statsFrame = f;
            FrameChecked = 0;
            FrameMatched = 0;
        }
        FrameChecked++;
        if (matched) FrameMatched++;
    }

    private static void Raise()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Plugin.Logger?.LogWarning($"ActiveFilter.Changed handler failed: {ex.Message}");
        }
    }
}
