/*
 * Writes small files whose first bytes carry a format signature into fresh temp folders and checks
 * MediaValidator on them: content matching its extension passes with its kind, while a mismatched
 * signature, an executable, a missing file and unknown bytes are rejected.
 */
using SyveRel.Core.Media;

namespace SyveRel.Tests;

public class MediaTests
{
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F'];
    private static readonly byte[] Gif = "GIF89a\x01\x00\x01\x00"u8.ToArray();
    private static readonly byte[] Mp4 = [0, 0, 0, 0x18, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'i', (byte)'s', (byte)'o', (byte)'m'];

    private static string Write(string name, byte[] content)
    {
        // Each file gets its own temp subdirectory, so fixed names such as photo.jpg never meet a
        // file from an earlier run.
        var path = Path.Combine(Directory.CreateTempSubdirectory("syverel-media-").FullName, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public void An_image_a_gif_and_a_video_are_accepted()
    {
        Assert.Equal(new MediaCheckResult(true, MediaKind.Image, "OK"), MediaValidator.Check(Write("photo.jpg", Jpeg)));
        Assert.Equal(new MediaCheckResult(true, MediaKind.Gif, "OK"), MediaValidator.Check(Write("loop.gif", Gif)));
        Assert.Equal(new MediaCheckResult(true, MediaKind.Video, "OK"), MediaValidator.Check(Write("clip.mp4", Mp4)));
    }

    [Fact]
    public void Content_that_does_not_match_its_extension_is_rejected()
    {
        // GIF content under a .jpg name: the sniffed kind disagrees with the extension.
        var (ok, _, reason) = MediaValidator.Check(Write("disguised.jpg", Gif));
        Assert.False(ok);
        Assert.Contains("not a valid JPG", reason);
    }

    [Fact]
    public void Unknown_types_and_missing_files_are_rejected()
    {
        Assert.False(MediaValidator.Check(Write("setup.exe", "MZ"u8.ToArray())).Ok);
        // The random file name is never written.
        Assert.False(MediaValidator.Check(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png")).Ok);
        Assert.Equal(MediaKind.Unsupported, MediaValidator.SniffKind("MZ\x90\x00"u8.ToArray()));
    }
}
