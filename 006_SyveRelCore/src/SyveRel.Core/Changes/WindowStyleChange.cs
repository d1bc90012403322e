namespace SyveRel.Core.Changes;

/// <summary>Bookkeeping for a window-rule / foreground highlight.</summary>
public sealed class WindowStyleSpec
{
    public string? BorderColor { get; set; }
    public string? CaptionColor { get; set; }
    public string? TextColor { get; set; }
    public bool? DarkMode { get; set; }
    public int? Corner { get; set; }
    public int? Backdrop { get; set; }
    public int? Opacity { get; set; }
    public bool? Topmost { get; set; }
}
