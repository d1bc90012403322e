/*
 * A named set of four hex colors applied by ThemeEngine.ApplyPreset.
 */
namespace SyveRel.Modules;

public sealed record ThemePreset(string Name, string Background, string Surface, string Accent, string Text);
