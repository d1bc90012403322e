using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyveRel.Core;

/// <summary>JSON persistence: tolerant reads, atomic write-through saves and deep clones.</summary>
public static class JsonStore
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        IncludeFields = true,
        IgnoreReadOnlyProperties = true
    };

    /// <summary>Returns null when the file is missing or unreadable; a corrupt file is copied aside as .corrupt.</summary>
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Sharing ReadWrite and Delete lets the read succeed while another process still has
            // the file open for writing or is replacing it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(fs, Options);
        }
        catch (Exception ex)
        {
            Log.Warn("JSON read failed for " + Path.GetFileName(path) + ": " + ex.Message);
            // The copy overwrites any earlier .corrupt file. Its own failure is ignored, so Read
            // never throws.
            try { File.Copy(path, path + ".corrupt", true); } catch { }
            return null;
        }
    }

    /// <summary>Writes to a temp file with write-through, then moves it over the target.</summary>
    public static void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            fs.Write(bytes, 0, bytes.Length);
            // Flush(true) reaches the disk before the move, so the target is never replaced by a
            // partly written file.
            fs.Flush(true);
        }
        // Overwrites the target. A leftover .tmp from an interrupted write is recreated by the
        // next save.
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Deep copy by round-trip, so only what Options serialises survives. Read-only properties are
    /// lost, and nulls come back as defaults.
    /// </summary>
    public static T Clone<T>(T value)
        => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;
}
