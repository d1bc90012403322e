/*
 * Describes a profile package: a manifest naming the profile and listing media files with their
 * SHA-256 hash and size, and an import preview bundling the parsed Profile, that manifest, the
 * source path, and summary and warning messages.
 */
namespace SyveRel.Core.Config;

public sealed class ProfileManifest
{
    public string Format { get; set; } = "omerprofile";
    public int FormatVersion { get; set; } = 1;
    public string CreatedWith { get; set; } = "SYVEREL 0.1.0";
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public string ProfileName { get; set; } = "";
    public List<ProfileMediaItem> Media { get; set; } = [];
}

public sealed class ProfileMediaItem
{
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class ImportPreview
{
    public Profile Profile { get; init; } = new();
    public ProfileManifest Manifest { get; init; } = new();
    /// <summary>
    /// Summary and Warnings are get-only, so they are filled in place, while the init properties
    /// cannot be reassigned after construction.
    /// </summary>
    public List<string> Summary { get; } = [];
    public List<string> Warnings { get; } = [];
    public string SourcePath { get; init; } = "";
}
