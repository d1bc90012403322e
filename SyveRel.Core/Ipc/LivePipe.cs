using System.Text;
using System.Text.Json;

namespace SyveRel.Core.Ipc;

/// <summary>One monitor of the live wallpaper and the media it plays.</summary>
public sealed class LiveScreen
{
    public string MonitorId { get; set; } = "";
    public string Path { get; set; } = "";
}

/// <summary>What the wallpaper host plays and how.</summary>
public sealed class LiveHostConfig
{
    public List<LiveScreen> Screens { get; set; } = [];
    public double Brightness { get; set; } = 1;
    public double Contrast { get; set; } = 1;
    public double Saturation { get; set; } = 1;
    public double Blur { get; set; }
    public double Speed { get; set; } = 1;
    public int FpsLimit { get; set; } = 30;
    public string Fit { get; set; } = "Fill";
    public bool Mute { get; set; } = true;
    public double Volume { get; set; } = 0.4;
    public bool Loop { get; set; } = true;
    public bool PauseWhenCovered { get; set; } = true;
    public bool PauseOnBattery { get; set; } = true;
}

/// <summary>Client → host: <see cref="Cmd"/> is config | pause | resume | stop.</summary>
public sealed class LiveMessage
{
    public string Cmd { get; set; } = "";
    public LiveHostConfig? Config { get; set; }
}

public sealed class LiveScreenStatus
{
    public string MonitorId { get; set; } = "";
    public string State { get; set; } = "";
    public string Detail { get; set; } = "";
    public double PresentFps { get; set; }
    public int VideoWidth { get; set; }
    public int VideoHeight { get; set; }
}

/// <summary>Host → client.</summary>
public sealed class LiveStatus
{
    public string Layout { get; set; } = "";
    public bool Paused { get; set; }
    public string PauseReason { get; set; } = "";
    public List<LiveScreenStatus> Screens { get; set; } = [];
}

/// <summary>The client ↔ wallpaper host pipe: one JSON object per line, in <see cref="JsonStore.Options"/> form.</summary>
public static class LivePipe
{
    /// <summary>
    /// Indentation is off because the framing is one message per line. An indented object would
    /// span several lines and be split apart on the reading side.
    /// </summary>
    private static readonly JsonSerializerOptions LineOptions = new(JsonStore.Options) { WriteIndented = false };

    /// <summary>Pipe name prefix for a client process.</summary>
    public static string Name(int clientPid) => $"SyveRel.Live.{clientPid}";

    /// <summary>The message on one line, or null when the line is not one.</summary>
    public static T? Parse<T>(string line) where T : class
    {
        // Only JsonException is caught, so a blank or malformed line yields null and the reader
        // can skip it without ending the connection.
        try { return JsonSerializer.Deserialize<T>(line, LineOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>Writes the message as one line and flushes it.</summary>
    public static async Task WriteAsync(Stream pipe, LiveMessage message)
    {
        // The trailing newline is the message delimiter. Flushing sends the line to the host now
        // instead of leaving it in a buffer.
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, LineOptions) + "\n"));
        await pipe.FlushAsync();
    }
}
