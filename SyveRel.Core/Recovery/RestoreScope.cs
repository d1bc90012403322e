namespace SyveRel.Core.Recovery;

/// <summary>Which journalled changes a restore puts back.</summary>
public enum RestoreScope
{
    /// <summary>Every active change.</summary>
    All,
    /// <summary>Only session-scoped changes; persistent ones (wallpaper, colour mode) stay.</summary>
    SessionOnly,
    /// <summary>Cleanup after the self test: like <see cref="All"/>.</summary>
    EmergencyStop
}
