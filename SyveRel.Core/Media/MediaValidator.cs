namespace SyveRel.Core.Media;

public enum MediaKind { Unsupported, Image, Gif, Video }

/// <summary>Outcome of <see cref="MediaValidator.Check"/>; Reason says why a file was refused.</summary>
public sealed record MediaCheckResult(bool Ok, MediaKind Kind, string Reason);

/// <summary>
/// Accepts only the media types the client plays (JPG, PNG, GIF, MP4, WebM), and only when the
/// content sniffed from the file's first bytes is the kind its extension claims.
/// </summary>
public static class MediaValidator
{
    public static readonly IReadOnlySet<string> AllExt = new HashSet<string> { ".jpg", ".jpeg", ".png", ".gif", ".mp4", ".webm" };

    public static MediaKind KindFromExtension(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" or ".png" => MediaKind.Image,
        ".gif" => MediaKind.Gif,
        ".mp4" or ".webm" => MediaKind.Video,
        _ => MediaKind.Unsupported
    };

    /// <summary>The kind the file signature in <paramref name="head"/> belongs to.</summary>
    public static MediaKind SniffKind(byte[] head)
    {
        // At returns false instead of throwing when the head is shorter than offset plus
        // signature, so a truncated or empty file sniffs as Unsupported.
        bool At(int offset, params byte[] sig) => head.Length >= offset + sig.Length && head.AsSpan(offset, sig.Length).SequenceEqual(sig);
        if (At(0, 0xFF, 0xD8, 0xFF) || At(0, 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A)) return MediaKind.Image;
        if (At(0, (byte)'G', (byte)'I', (byte)'F', (byte)'8')) return MediaKind.Gif;
        // The ftyp check starts at offset 4, so a file needs at least 8 bytes to sniff as video.
        if (At(4, (byte)'f', (byte)'t', (byte)'y', (byte)'p') || At(0, 0x1A, 0x45, 0xDF, 0xA3)) return MediaKind.Video;
        return MediaKind.Unsupported;
    }

    public static MediaCheckResult Check(string path)
    {
        if (!File.Exists(path)) return new(false, MediaKind.Unsupported, "File not found");
        var kind = KindFromExtension(path);
        if (kind == MediaKind.Unsupported)
            return new(false, kind, $"File type {Path.GetExtension(path)} is not supported (JPG, PNG, GIF, MP4 or WebM)");
        // 16 bytes cover the longest signature checked: 8 bytes at offset 0, or 4 bytes at offset
        // 4.
        var head = new byte[16];
        int read;
        // FileShare.ReadWrite lets the check open a file that another process still has open for
        // writing.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            read = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        // Only the bytes actually read are sniffed. Zero padding past the end of a short file
        // never counts as content.
        var sniffed = SniffKind(head[..read]);
        // The kind is compared, not the exact format. A JPEG named .png passes because both are
        // Image, but a GIF named .png fails.
        if (sniffed != kind)
            return new(false, kind, $"The content of {Path.GetFileName(path)} is not a valid {Path.GetExtension(path).TrimStart('.').ToUpperInvariant()} file");
        return new(true, kind, "OK");
    }
}
