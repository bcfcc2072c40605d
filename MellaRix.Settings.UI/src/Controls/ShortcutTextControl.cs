/*
 * Carries a recorded shortcut (modifier flags and key code) and shortcut-session errors to
 * listeners, and renders shortcut text into a TextBlock through an attached string property.
 * Setting the property on a TextBlock rebuilds its inlines. The text is split on " + " into keys,
 * and each key is cut into runs of CJK ideographs and runs of other characters. Other-character
 * runs are hosted in nested TextBlocks drawn slightly lower, and a smaller themed " + " is placed
 * between keys. Setting the property on anything other than a TextBlock has no effect.
 */
namespace MellaRix.Settings.UI.Controls;

using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MellaRix.Settings.ViewModels.Shortcut;

/// <summary>快捷键变更事件参数。</summary>
public sealed class ShortcutChangedEventArgs : EventArgs
{
    public int ModifierFlags { get; }

    public int KeyCode { get; }

    /// <summary>Telemetry action kind; a recorded combo is always an edit.</summary>
    public string ActionType { get; } = "edit";

    public ShortcutChangedEventArgs(int modifierFlags, int keyCode)
    {
        ModifierFlags = modifierFlags;
        KeyCode = keyCode;
    }
}

/// <summary>
/// Pairs a reason string with the combo the session was working on when it failed.
/// </summary>
public sealed class ShortcutSessionErrorEventArgs : EventArgs
{
    public ShortcutSessionErrorEventArgs(string reason, ShortcutComboModel combo)
    {
        Reason = reason;
        Combo = combo;
    }

    public string Reason { get; }

    public ShortcutComboModel Combo { get; }
}

public static class ShortcutTextHelper
{
    public static readonly DependencyProperty ShortcutTextProperty =
        DependencyProperty.RegisterAttached(
            "ShortcutText",
            typeof(string),
            typeof(ShortcutTextHelper),
            new PropertyMetadata(string.Empty, OnShortcutTextChanged));

    public static string GetShortcutText(DependencyObject obj)
    {
        return (string)obj.GetValue(ShortcutTextProperty);
    }

    public static void SetShortcutText(DependencyObject obj, string value)
    {
        obj.SetValue(ShortcutTextProperty, value);
    }

    private static void OnShortcutTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBlock textBlock)
        {
            // Inlines are cleared before the empty check, so setting null or an empty string
            // leaves the TextBlock blank rather than keeping the previous shortcut.
            textBlock.Inlines.Clear();

            if (e.NewValue is not string fullText || string.IsNullOrEmpty(fullText))
            {
                return;
            }

            // StringSplitOptions.None keeps empty entries: "Ctrl + Alt + K" gives three keys and
            // two separators, and an empty key adds no runs but still gets its separators.
            var keys = fullText.Split(new[] { " + " }, StringSplitOptions.None);
            for (var i = 0; i < keys.Length; i++)
            {
                AddKeyRuns(textBlock, keys[i]);

                if (i < keys.Length - 1)
                {
                    var plusRun = new Run(" + ");
                    // The separator is two points smaller than the host font but never below 8, so
                    // FontSize 14 gives 12 and FontSize 9 gives 8.
                    var plusFontSize = textBlock.FontSize - 2;
                    if (plusFontSize < 8) plusFontSize = 8;
                    plusRun.FontSize = plusFontSize;
                    // A resource reference rather than a fixed brush, so the separator colour
                    // follows later changes to the "text-3-brush" resource.
                    plusRun.SetResourceReference(TextElement.ForegroundProperty, "text-3-brush");
                    textBlock.Inlines.Add(plusRun);
                }
            }
        }
    }

    private static void AddKeyRuns(TextBlock textBlock, string keyText)
    {
        // 光学补偿：非 CJK 字符下沉
        var compensation = textBlock.FontSize * 0.1;
        // Groups consecutive characters that share the same CJK test, so "Ctrl中文A" yields "Ctrl",
        // "中文" and "A" as three parts.
        int i = 0;
        while (i < keyText.Length)
        {
            var isCjk = IsCjkIdeograph(keyText[i]);
            int j = i + 1;
            while (j < keyText.Length && IsCjkIdeograph(keyText[j]) == isCjk)
            {
                j++;
            }
            var part = keyText.Substring(i, j - i);

            if (isCjk)
            {
                textBlock.Inlines.Add(new Run(part));
            }
            else
            {
                // RenderTransform moves only the drawing and not the layout slot, so the offset
                // (1.4 for FontSize 14) does not change line height or wrapping.
                var innerTb = new TextBlock
                {
                    Text = part,
                    RenderTransform = new TranslateTransform(0, compensation)
                };
                textBlock.Inlines.Add(new InlineUIContainer(innerTb));
            }
            i = j;
        }
    }

    /// <summary>
    /// Only the U+4E00–U+9FFF block counts, so kana, Hangul and full-width punctuation are treated
    /// as non-CJK and shifted down.
    /// </summary>
    private static bool IsCjkIdeograph(char c)
    {
        return c >= 0x4E00 && c <= 0x9FFF;
    }
}
