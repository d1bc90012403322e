/*
 * Lists where a wallpaper came from: bundled, imported or downloaded.
 */
namespace SyveRel.Modules.Wallpaper;

public enum WallSource { Bundled, Imported, Downloaded }
