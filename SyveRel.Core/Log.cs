/*
 * Appends timestamped, levelled lines to one log file per component under the logs directory, and
 * Info, Warn and Error all go through one locked writer. Until Init names a component, lines go to
 * client.log. Any failure in the writer, including rollover, is swallowed, so logging never throws
 * into its caller.
 */
namespace SyveRel.Core;

/// <summary>Simple file log per component, rolled over to a single .1 backup past 1 MB.</summary>
public static class Log
{
    private const long MaxBytes = 1048576L;

    private static readonly object Gate = new();
    private static string _file = Path.Combine(Paths.LogsDir, "client.log");

    public static void Init(string component) => _file = Path.Combine(Paths.LogsDir, component + ".log");

    public static void Info(string msg) => Write("INFO", msg);

    public static void Warn(string msg) => Write("WARN", msg);

    public static void Error(string msg, Exception? ex = null)
        => Write("ERROR", ex is null ? msg : msg + " :: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);

    private static void Write(string level, string msg)
    {
        try
        {
            lock (Gate)
            {
                var info = new FileInfo(_file);
                // The size check runs before each append and uses a strict greater-than, so the
                // file can pass 1 MB by one message. When it does, the file is copied over any
                // older .1 backup and deleted.
                if (info.Exists && info.Length > MaxBytes)
                {
                    string backup = _file + ".1";
                    File.Copy(_file, backup, true);
                    File.Delete(_file);
                }
                File.AppendAllText(_file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}", System.Text.Encoding.UTF8);
            }
        }
        catch { }
    }
}
