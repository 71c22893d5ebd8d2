/*
 * Gives every window the same look: fixed readonly colours, a label factory and a button factory
 * that take their colours from those fields, and a formatter for byte counts. No state changes
 * after start-up, so the factories and Bytes can be called in any order.
 */
namespace SimpleDownloader;

/// <summary>The colours, labels and buttons that every window of the downloader shares.</summary>
internal static class UiTheme
{
    public static readonly Color Background = Color.FromArgb(244, 246, 250), Surface = Color.White,
        Ink = Color.FromArgb(30, 35, 45), Muted = Color.FromArgb(105, 113, 128),
        Primary = Color.FromArgb(37, 99, 235), PrimarySoft = Color.FromArgb(230, 239, 255),
        Error = Color.FromArgb(196, 43, 28), Warning = Color.FromArgb(178, 106, 0);

    /// <summary>
    /// Each call makes a new label and a new Font at the given point size. The label's background
    /// is transparent so the parent's colour shows through, and its text colour is Ink unless color
    /// is given.
    /// </summary>
    public static Label Label(string text, float size, bool bold = false, Color? color = null) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = color ?? Ink,
        BackColor = Color.Transparent,
        Font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular)
    };

    public static Button Button(string text, bool primary = false)
    {
        Button button = new()
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Padding = new Padding(10, 3, 10, 3),
            BackColor = primary ? Primary : Surface,
            ForeColor = primary ? Color.White : Ink,
            UseVisualStyleBackColor = false
        };
        // A primary button's border has the same colour as its fill, so it reads as one solid
        // block; other buttons get a light grey outline.
        button.FlatAppearance.BorderColor = primary ? Primary : Color.FromArgb(213, 219, 229);
        return button;
    }

    /// <summary>A size in bytes as people read it, such as "1.5 MB"; below 1 KB the exact count.</summary>
    public static string Bytes(ulong value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double size = value;
        int unit = 0;
        // Divides by 1024 until the size is under 1024 or the last unit, PB, is reached: 1,572,864
        // becomes 1536 and then 1.5, so the unit is MB. Beyond PB the number simply grows.
        while (size >= 1024 && unit < units.Length - 1) { size /= 1024; unit++; }
        // Under 1024 the loop never runs and the exact count is printed, so 1023 gives "1023 B".
        // Otherwise at most one decimal is kept: 1536 gives "1.5 KB" and 2048 gives "2 KB".
        return unit == 0 ? $"{value} B" : $"{size:0.#} {units[unit]}";
    }
}
