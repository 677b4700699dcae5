using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpiritValeInventoryFilter.UI;

/// <summary>
/// Applies / restores inventory-slot highlight by temporarily editing the
/// native <see cref="UIInventoryItem.Name"/> label colour and the slot icon.
/// Called from Harmony postfixes on the game's own UI code.
///
/// State is keyed by the slot instance pointer. Slots are pooled: the same
/// instance is redrawn with different items every time, so the postfix calls
/// <see cref="Apply"/> on each draw and we decide match vs dim per item, while
/// restoring only when no filter is active.
/// </summary>
internal static class SlotHighlighter
{
    /// <summary>
    /// What we changed on one slot, so the colours the game set can be put back.
    /// </summary>
    private struct Record
    {
        /// <summary>
        /// Colour we last wrote to the label, used to tell whether the label still shows our
        /// colour.
        /// </summary>
        public Color NameMine;
        public Color NameOriginal;
        public Color IconOriginal;
        public bool HadIcon;
        public bool UsedNativeHighlight;
    }

    /// <summary>
    /// Keyed by native pointer because pooled slots are reused; an entry lives from the first
    /// highlight until Clear or ClearAllVisible.
    /// </summary>
    private static readonly Dictionary<nint, Record> _records = new();

    public static readonly Color MatchName = new(1f, 0.85f, 0.25f, 1f);
    public static readonly Color MatchIcon = new(1f, 0.95f, 0.55f, 1f);
    public static readonly Color DimName = new(0.40f, 0.38f, 0.35f, 0.45f);
    public static readonly Color DimIcon = new(0.35f, 0.35f, 0.35f, 0.40f);

    /// <summary>
    /// Used when the only known "original" colour is one of ours, so restoring never leaves a slot
    /// stuck dimmed or gold.
    /// </summary>
    private static readonly Color FallbackName = Color.white;
    private static readonly Color FallbackIcon = Color.white;

    /// <summary>
    /// Per-slot label markers we own.
    /// </summary>
    private const string MatchMarker = "[+] ";

    // Still accepted by StripAllMarkers so we can clean up after an older
    // build of this plugin that used a leading ★/★★/★★★ marker.
    private static readonly string[] LegacyPrefixes = { "★★★ ", "★★ ", "★ ", "◆ ", "◆" };

    public static void Apply(UIInventoryItem owner, bool filterActive, bool matched)
    {
        if (owner == null)
            return;

        TMP_Text label = owner.Name;
        if (label == null)
            return;

        if (!filterActive)
        {
            Clear(owner, label);
            return;
        }

        // The recorded original comes from the current colour unless that colour is ours;
        // otherwise redrawing an already-dimmed slot would save dim as its original.
        nint key = owner.Pointer;
        Color curName = label.color;
        Color recordedName = curName;
        Color recordedIcon = Color.white;
        bool hadIcon = false;

        Image? sprite = null;
        try
        {
            // Sprite access can throw on a half-built slot; the slot is then handled without an
            // icon.
            sprite = owner.Sprite;
        }
        catch
        {
        }

        if (_records.TryGetValue(key, out var prior))
        {
            recordedName = IsOurs(curName) || Same(curName, prior.NameMine)
                ? prior.NameOriginal
                : curName;
            if (prior.HadIcon)
            {
                // Without a live sprite the prior original is kept, so it is not lost.
                Color currentIcon = sprite != null ? sprite.color : prior.IconOriginal;
                recordedIcon = IsOursIcon(currentIcon)
                    ? prior.IconOriginal
                    : currentIcon;
                hadIcon = true;
            }
        }

        // First time this slot is seen with an icon; if the icon already shows our tint, white is
        // recorded instead.
        if (sprite != null && !hadIcon)
        {
            recordedIcon = IsOursIcon(sprite.color) ? FallbackIcon : sprite.color;
            hadIcon = true;
        }

        // Second guard: a label colour that matches ours must never be saved as the original.
        if (IsOurs(recordedName))
            recordedName = FallbackName;

        // The marker is stripped first, so repeated draws never stack "[+] [+] ".
        string currentText = label.text ?? string.Empty;
        string strippedText = StripMatchMarker(currentText);
        if (matched)
        {
            string markedText = MatchMarker + strippedText;
            // Writes only when the text differs, which avoids a TextMeshPro rebuild on every draw.
            if (!string.Equals(currentText, markedText, StringComparison.Ordinal))
                label.text = markedText;
            label.color = MatchName;
            if (sprite != null)
                sprite.color = MatchIcon;
            TrySetNativeHighlight(owner, true);
            _records[key] = new Record
            {
                NameMine = MatchName,
                NameOriginal = recordedName,
                IconOriginal = recordedIcon,
                HadIcon = hadIcon,
                UsedNativeHighlight = true,
            };
        }
        else
        {
            if (!string.Equals(currentText, strippedText, StringComparison.Ordinal))
                label.text = strippedText;
            label.color = DimName;
            if (sprite != null)
                sprite.color = DimIcon;
            TrySetNativeHighlight(owner, false);
            _records[key] = new Record
            {
                NameMine = DimName,
                NameOriginal = recordedName,
                IconOriginal = recordedIcon,
                HadIcon = hadIcon,
                UsedNativeHighlight = false,
            };
        }
    }

    /// <summary>
    /// Remove our marker from a slot and restore its original colours. Keeps the item-name text intact.
    /// </summary>
    public static void Clear(UIInventoryItem owner, TMP_Text? text = null)
    {
        if (owner == null)
            return;

        text ??= owner.Name;
        if (text == null)
            return;

        nint key = owner.Pointer;
        string currentText = text.text ?? string.Empty;
        string strippedText = StripMatchMarker(currentText);
        // Only our prefix is removed; the item name stays as is.
        if (!string.Equals(currentText, strippedText, StringComparison.Ordinal))
            text.text = strippedText;

        Image? sprite = null;
        try
        {
            sprite = owner.Sprite;
        }
        catch
        {
        }

        if (_records.TryGetValue(key, out var rec))
        {
            // The saved original is checked again, so one of our colours is never restored.
            text.color = IsOurs(rec.NameOriginal) ? FallbackName : rec.NameOriginal;
            if (rec.HadIcon && sprite != null)
                sprite.color = IsOursIcon(rec.IconOriginal) ? FallbackIcon : rec.IconOriginal;
            if (rec.UsedNativeHighlight)
                TrySetNativeHighlight(owner, false);
            _records.Remove(key);
        }
        else
        {
            // With no record (for example after ClearAllVisible) only colours that match ours are
            // reset, and the highlight only on a label in our colour; the game's own colours and
            // highlight stay.
            if (IsOurs(text.color))
            {
                text.color = FallbackName;
                TrySetNativeHighlight(owner, false);
            }
            if (sprite != null && IsOursIcon(sprite.color))
                sprite.color = FallbackIcon;
        }
    }

    /// <summary>
    /// Restore every slot, including inactive pooled ones, and forget all
    /// records. Intended for when a filter is dropped outright.
    /// </summary>
    public static void ClearAllVisible()
    {
        UIInventoryItem[] slots = Array.Empty<UIInventoryItem>();
        try
        {
            // Inactive objects are included so pooled slots that are hidden now are cleaned too;
            // if this overload throws, the older active-only lookup is used.
            slots = UnityEngine.Object
                .FindObjectsByType<UIInventoryItem>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        }
        catch
        {
            try
            {
                slots = UnityEngine.Object.FindObjectsOfType<UIInventoryItem>();
            }
            catch
            {
                slots = Array.Empty<UIInventoryItem>();
            }
        }

        if (slots != null)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] != null)
                {
                    Clear(slots[i]);
                }
            }
        }

        // Records go after the loop, because Clear reads them while restoring.
        _records.Clear();
    }

    /// <summary>
    /// Best-effort toggle of the slot's own highlight.
    /// </summary>
    private static void TrySetNativeHighlight(UIInventoryItem owner, bool enabled)
    {
        try
        {
            owner.SetHighlight(enabled);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Strip every marker glyph (ours + legacy) off a string.
    /// </summary>
    public static string StripAllMarkers(string s)
    {
        // A null input gives an empty string, never null.
        if (string.IsNullOrEmpty(s))
            return s ?? "";
        s = StripMatchMarker(s);
        // Prefixes are checked longest first, so "★★★ " is not cut down to "★★ " left over.
        foreach (var prefix in LegacyPrefixes)
        {
            if (s.StartsWith(prefix, StringComparison.Ordinal))
                s = s.Substring(prefix.Length);
        }

        return s;
    }

    private static string StripMatchMarker(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s ?? "";
        if (s.StartsWith(MatchMarker, StringComparison.Ordinal))
            return s.Substring(MatchMarker.Length);
        // Cleanup residue from the original ◆-only marker implementation.
        if (s.StartsWith("◆ ", StringComparison.Ordinal))
            return s.Substring("◆ ".Length);
        if (s.StartsWith("◆", StringComparison.Ordinal))
            return s.Substring("◆".Length);
        return s;
    }

    private static bool IsOurs(Color c) => Same(c, DimName) || Same(c, MatchName);

    private static bool IsOursIcon(Color c) => Same(c, DimIcon) || Same(c, MatchIcon);

    /// <summary>
    /// The 0.02 tolerance makes colours read back from the UI still match our constants after float
    /// or byte rounding.
    /// </summary>
    private static bool Same(Color a, Color b)
    {
        const float tolerance = 0.02f;
        // Alpha is compared as well; Dim and Match differ from most game colours by alpha too.
        return Math.Abs(a.r - b.r) < tolerance
               && Math.Abs(a.g - b.g) < tolerance
               && Math.Abs(a.b - b.b) < tolerance
               && Math.Abs(a.a - b.a) < tolerance;
    }
}
