namespace SyveRel.Modules.SystemControl;

public sealed record AudioSessionInfo(string Key, string Name, int Pid, float Volume, bool Muted, string ExePath);
public sealed record AudioDeviceInfo(string Id, string Name, bool IsDefault);
