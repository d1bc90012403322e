/*
 * Launches the bundled PresentMon, parses its CSV standard output and streams per-process
 * frame-rate reports as one JSON object per line over an outbound named pipe. Main connects to the
 * pipe named by --pipe, starts PresentMon, finds the needed columns from the header row, then sums
 * frames and milliseconds per PID and flushes them every 250 ms. The static _pm handle is shared
 * with Shutdown and the exit hooks, so PresentMon is stopped when the parent dies, the output ends
 * or the process exits. Distinct return codes 2 to 7 mark each startup failure.
 */
using SyveRel.Core;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text;

namespace SyveRel.Fps;

/// FPS worker — runs the bundled PresentMon and streams NDJSON over a named pipe.
internal static class Program {
    static Process? _pm;

    static int Main(string[] args) {
        // Returns the value after flag n, or null when the flag is absent or is the last argument.
        string? Arg(string n) { int i = Array.IndexOf(args, n); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
        Log.Init("fps");
        var pipe = Arg("--pipe");
        if (pipe == null) return 2;
        using var np = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
        try { np.Connect(10_000); } catch { return 3; }
        var sw = new StreamWriter(np, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        // If the parent PID cannot be found, the exception is swallowed and Shutdown runs at once.
        if (int.TryParse(Arg("--parent"), out var parent))
            new Thread(() => { try { Process.GetProcessById(parent).WaitForExit(); } catch { } Shutdown(); }) { IsBackground = true }.Start();

        var exe = Path.Combine(AppContext.BaseDirectory, "PresentMon", "PresentMon.exe");
        if (!File.Exists(exe)) { sw.WriteLine("ERR PresentMon.exe not found"); return 4; }

        var psi = new ProcessStartInfo(exe, "--output_stdout --no_console_stats --v1_metrics --session_name SyveRelFps --stop_existing_session --no_track_input --no_track_gpu") {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        };
        try { _pm = Process.Start(psi)!; } catch (Exception e) { sw.WriteLine("ERR " + e.Message); return 5; }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _pm.Kill(); } catch { } };   // Shutdown() here would call Environment.Exit inside ProcessExit and hang

        // Per-PID frame count and summed frame time since the last flush; cleared after each
        // report.
        var agg = new Dictionary<int, (string App, int Frames, double Ms)>();
        var hist = new Dictionary<int, Queue<(DateTime T, int Frames, double Ms)>>();   // rolling 5 s window per PID
        var reportTimer = Stopwatch.StartNew();
        var head = _pm.StandardOutput.ReadLine();
        if (head == null) { sw.WriteLine("ERR " + _pm.StandardError.ReadToEnd().Trim()); return 6; }
        var cols = head.Split(',');
        int iApp = Array.FindIndex(cols, c => c.Equals("Application", StringComparison.OrdinalIgnoreCase));
        int iPid = Array.FindIndex(cols, c => c.Equals("ProcessID", StringComparison.OrdinalIgnoreCase));
        int iMs  = Array.FindIndex(cols, c => c.Equals("msBetweenPresents", StringComparison.OrdinalIgnoreCase) || c.Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase));
        if (iApp < 0 || iPid < 0 || iMs < 0) { sw.WriteLine("ERR unexpected PresentMon output: " + head); return 7; }

        try {
            string? line;
            while ((line = _pm.StandardOutput.ReadLine()) != null) {
                var f = line.Split(',');
                // Rows too short to hold every needed column are skipped.
                if (f.Length <= Math.Max(iMs, Math.Max(iApp, iPid))) continue;
                // A non-positive interval is dropped, so the later divisions by Ms never see zero.
                if (!int.TryParse(f[iPid], out var pid) || !double.TryParse(f[iMs], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) || ms <= 0) continue;
                // The app name is taken from the first row seen for that PID since the last flush.
                var (app, n, sum) = agg.GetValueOrDefault(pid, (f[iApp], 0, 0));
                agg[pid] = (app, n + 1, sum + ms);
                // The flush is checked only when a row arrives, so no reports go out while
                // PresentMon is silent.
                if (reportTimer.ElapsedMilliseconds >= 250) {
                    var now = DateTime.UtcNow;
                    foreach (var (id, sample) in agg) {
                        if (sample.Frames == 0 || sample.Ms <= 0) continue;
                        // Push to history.
                        if (!hist.TryGetValue(id, out var q)) hist[id] = q = new();
                        q.Enqueue((now, sample.Frames, sample.Ms));
                        while (q.Count > 0 && (now - q.Peek().T).TotalSeconds > 5) q.Dequeue();
                        // For example, 60 frames summing to 1000 ms give fps 60.0 and frameTimeMs
                        // 16.67.
                        double fps    = sample.Frames * 1000.0 / sample.Ms;
                        // The rolling average weights every kept interval by its frames: total
                        // frames over total milliseconds across the 5-second window.
                        double avgFps = q.Sum(x => x.Frames) * 1000.0 / q.Sum(x => x.Ms);
                        // Backslashes are escaped and double quotes become apostrophes so the app
                        // name cannot break the JSON string.
                        sw.WriteLine($"{{\"pid\":{id},\"app\":\"{sample.App.Replace("\\", "\\\\").Replace("\"", "'")}\",\"fps\":{fps.ToString("0.0", CultureInfo.InvariantCulture)},\"avgFps\":{avgFps.ToString("0.0", CultureInfo.InvariantCulture)},\"frameTimeMs\":{(sample.Ms / sample.Frames).ToString("0.00", CultureInfo.InvariantCulture)},\"time\":\"{now:O}\"}}");
                    }
                    agg.Clear();
                    reportTimer.Restart();
                }
            }
        } catch (IOException) { }
        Shutdown();
        return 0;
    }

    static void Shutdown() {
        // Waits up to 2 s for PresentMon to exit before forcing this process to exit.
        try { if (_pm != null && !_pm.HasExited) { _pm.Kill(); _pm.WaitForExit(2000); } } catch { }
        Environment.Exit(0);
    }
}
