/*
 * Holds one history entry as stored in the JSON file. Text entries use Text; image entries use
 * ImagePath and ImageHash.
 */
using System;

namespace BravaNo.Clipboard;

public sealed class ClipboardItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ClipboardItemType Type { get; set; }
    public string Text { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public string ImageHash { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Example: a 200-character text shows its first 120 characters, line breaks as spaces, plus
    /// "…", for 121 characters.
    /// </summary>
    public string Preview => Type == ClipboardItemType.Image
        ? "[Image]"
        : (Text.Length <= 120 ? Text.Replace("\r", " ").Replace("\n", " ") : Text[..120].Replace("\r", " ").Replace("\n", " ") + "…");
}

public enum ClipboardItemType { Text, Image }
