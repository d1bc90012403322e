namespace SyveRel.Modules.Overlay;

public sealed record FpsReading(int Pid, string App, double Fps, double AvgFps, double FrameTimeMs, DateTime Time);
