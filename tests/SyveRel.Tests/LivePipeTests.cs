/*
 * Checks the live pipe protocol between client and wallpaper host: a config message goes from
 * client to host and a status line comes back, each read as one newline-ended line and parsed with
 * LivePipe.Parse. Malformed text must parse to null, and the host's --test run must print a JSON
 * object as its first output line.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SyveRel.Core;
using SyveRel.Core.Ipc;

namespace SyveRel.Tests;

/// <summary>The client ↔ wallpaper host messages over a pipe opened the way both ends open it.</summary>
public class LivePipeTests
{
    [Fact]
    public async Task Config_goes_to_the_host_and_status_comes_back_over_the_pipe()
    {
        // Appending TickCount64 to the name gives each run its own pipe.
        var name = LivePipe.Name(Environment.ProcessId) + "." + Environment.TickCount64;
        using var host = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // Both waits must run together: awaiting the server's wait alone would never finish, since
        // the client only connects inside ConnectAsync, which gives up after 8000 ms.
        await Task.WhenAll(host.WaitForConnectionAsync(), client.ConnectAsync(8000));

        var config = new LiveHostConfig
        {
            Screens = [new LiveScreen { MonitorId = @"\\?\DISPLAY#1", Path = @"C:\Videos\sea.mp4" }, new LiveScreen { MonitorId = @"\\?\DISPLAY#2", Path = @"C:\loop.gif" }],
            Fit = "Fit", FpsLimit = 24, Blur = 0.3, PauseOnBattery = false
        };
        await LivePipe.WriteAsync(client, new LiveMessage { Cmd = "config", Config = config });
        // leaveOpen stops the reader from disposing the pipe, which the using on host already
        // owns.
        using var hostReader = new StreamReader(host, Encoding.UTF8, false, 4096, leaveOpen: true);
        var msg = LivePipe.Parse<LiveMessage>((await hostReader.ReadLineAsync())!);

        Assert.Equal("config", msg!.Cmd);
        Assert.Equal(config.Screens.Select(s => (s.MonitorId, s.Path)), msg.Config!.Screens.Select(s => (s.MonitorId, s.Path)));
        Assert.Equal(("Fit", 24, 0.3, false), (msg.Config.Fit, msg.Config.FpsLimit, msg.Config.Blur, msg.Config.PauseOnBattery));

        // The host writes its status as one line of JsonStore.Options JSON with the line breaks taken out.
        var status = new LiveStatus { Layout = "Worker", Screens = [new LiveScreenStatus { MonitorId = @"\\?\DISPLAY#1", State = "Playing", PresentFps = 29.7, VideoWidth = 1920, VideoHeight = 1080 }] };
        // Taking out the line breaks keeps indented JSON on one line, so the trailing newline
        // marks the end of the message for ReadLineAsync.
        host.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(status, JsonStore.Options).Replace("\r", "").Replace("\n", "") + "\n"));
        host.Flush();
        using var clientReader = new StreamReader(client, Encoding.UTF8, false, 4096, leaveOpen: true);
        var back = LivePipe.Parse<LiveStatus>((await clientReader.ReadLineAsync())!);

        Assert.Equal("Worker", back!.Layout);
        var screen = Assert.Single(back.Screens);
        Assert.Equal(("Playing", 29.7, 1920, 1080), (screen.State, screen.PresentFps, screen.VideoWidth, screen.VideoHeight));
    }

    [Fact]
    public void A_malformed_line_gives_null()
    {
        // A JSON object cut off midway and plain text both parse to null instead of throwing.
        Assert.Null(LivePipe.Parse<LiveMessage>("{\"cmd\": \"config\", \"config\": {"));
        Assert.Null(LivePipe.Parse<LiveStatus>("not json"));
    }

    [Fact]
    public void The_host_prints_its_test_result_as_one_line_of_JSON_even_when_it_fails()
    {
        // Without Windows the host cannot start, so here its --test run ends in the error line.
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "CyvenixWallpaper.dll"), "--test", "missing.gif", "--seconds", "1"])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var host = Process.Start(psi)!;
        // Only the first line of standard output is read, and that line must be the JSON result.
        var line = host.StandardOutput.ReadLine();
        host.WaitForExit(30000);

        using var json = JsonDocument.Parse(line!);
        Assert.Equal(JsonValueKind.Object, json.RootElement.ValueKind);
    }
}
