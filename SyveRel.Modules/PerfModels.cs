namespace SyveRel.Modules;

/// <summary>Global performance mode. Modules may opt out per <see cref="ClientModule"/>.</summary>
public enum PerfMode
{
    /// <summary>
    /// Numbered 0 to 3 in order; inserting members renumbers those after.
    /// </summary>
    Full,
    Balanced,
    Gaming,
    UltraLite
}

public enum CompatLevel { Supported, Partial, Experimental, Unsupported }
