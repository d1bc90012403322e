/*
 * Runs the CyvenixFps helper as a dotnet child process with a fresh named pipe and this process's
 * id, with PRESENTMON_CAPTURE set to a capture CSV or empty, and collects each line it writes
 * until it closes the pipe. The tests check the readings from a steady capture and the single ERR
 * line when no capture is given.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using SyveRel.Core;
using SyveRel.Modules.Overlay;

namespace SyveRel.Tests;

/// <summary>Runs the built CyvenixFps against a pipe server here, with the PresentMon stand-in replaying a capture.</summary>
public class FpsHelperTests
{
    private static async Task<List<string>> RunHelper(string? capture)
    {
        var pipe = "syverel-fps-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(pipe, PipeDirection.In);
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "CyvenixFps.dll"), "--pipe", pipe, "--parent", Environment.ProcessId.ToString()]);
        psi.Environment["PRESENTMON_CAPTURE"] = capture ?? "";
        using var helper = Process.Start(psi)!;
        // Every wait is capped at 30 seconds, so a helper that never connects, writes or exits
        // fails the test instead of hanging it.
        await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(30));
        using var reader = new StreamReader(server);
        var lines = new List<string>();
        while (await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)) is { } line) lines.Add(line);
        await helper.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        return lines;
    }

    [Fact]
    public async Task Readings_carry_fps_average_and_frame_time_from_the_capture()
    {
        var capture = Path.Combine(Path.GetTempPath(), "syverel-capture-" + Guid.NewGuid().ToString("N") + ".csv");
        // Sixty presents 20 ms apart: 1000 / 20 gives 50 for both the current and the average fps,
        // and 20 ms frame time on every line.
        File.WriteAllLines(capture, ["Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,msBetweenPresents",
            .. Enumerable.Repeat("game.exe,4242,0x1A2B,DXGI,0,0,20.000", 60)]);

        var lines = await RunHelper(capture);

        Assert.NotEmpty(lines);
        foreach (var line in lines)
        {
            // read as the FPS module reads it
            var r = JsonSerializer.Deserialize<FpsReading>(line, JsonStore.Options)!;
            Assert.Equal((4242, "game.exe", 50.0, 50.0, 20.0), (r.Pid, r.App, r.Fps, r.AvgFps, r.FrameTimeMs));
        }
        File.Delete(capture);
    }

    [Fact]
    public async Task A_PresentMon_that_produces_no_output_is_reported_as_an_ERR_line()
    {
        var lines = await RunHelper(null);

        var err = Assert.Single(lines);
        Assert.StartsWith("ERR ", err);
        Assert.Contains("no capture file", err);
    }
}
