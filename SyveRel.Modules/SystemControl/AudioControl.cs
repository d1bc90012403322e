using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using SyveRel.Core.Native;

namespace SyveRel.Modules.SystemControl;

public sealed record AudioSessionInfo(string Key, string Name, int Pid, float Volume, bool Muted, string ExePath);
public sealed record AudioDeviceInfo(string Id, string Name, bool IsDefault);

/// <summary>
/// The default output device's volume and mute, output device switching and per-application volume,
/// through the Windows Core Audio API. <see cref="Changed"/> reports changes made anywhere (keyboard
/// keys, the Windows mixer, another device becoming the default).
/// </summary>
public sealed class AudioControl
{
    private readonly MMDeviceEnumerator _devices = new();
    private MMDevice? _device;
    private MMDeviceNotificationClient? _notifications;

    public event Action? Changed;

    /// <summary>The default output device (multimedia role); null when the PC has none.</summary>
    private MMDevice? Device
    {
        get
        {
            // With no default device, _device stays null, so every later access tries again.
            if (_device == null && _devices.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var d))
            {
                _device = d;
                // Subscribe here only while watching. StartWatching covers a device opened before
                // it was called.
                if (_notifications != null) d.AudioEndpointVolume.OnVolumeNotification += OnVolume;
            }
            return _device;
        }
    }

    public float MasterVolume
    {
        get => Device?.AudioEndpointVolume.MasterVolumeLevelScalar ?? 0;
        // The scalar is 0..1, so 1.5 becomes 1 and -0.2 becomes 0.
        set { if (Device is { } d) d.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(value, 0, 1); }
    }

    public bool MasterMuted
    {
        get => Device?.AudioEndpointVolume.Mute ?? false;
        set { if (Device is { } d) d.AudioEndpointVolume.Mute = value; }
    }

    public string DeviceName => Device?.FriendlyName ?? "No output device";

    /// <summary>Starts reporting outside changes through <see cref="Changed"/>; calling it again does nothing.</summary>
    public void StartWatching()
    {
        if (_notifications != null) return;
        _notifications = _devices.CreateNotificationClient(false);
        _notifications.DefaultDeviceChanged += (_, e) =>
        {
            // Only the multimedia render default matters, because that is the device this class
            // controls.
            if (e.Flow != DataFlow.Render || e.Role != Role.Multimedia) return;
            // The old device is unsubscribed before it is dropped, so it can no longer raise
            // Changed.
            if (_device != null) _device.AudioEndpointVolume.OnVolumeNotification -= OnVolume;
            _device = null;   // the next read opens the new default device
            Changed?.Invoke();
        };
        if (_device != null) _device.AudioEndpointVolume.OnVolumeNotification += OnVolume;   // else Device subscribes when it opens one
    }

    private void OnVolume(AudioVolumeNotificationData data) => Changed?.Invoke();

    public List<AudioDeviceInfo> OutputDevices()
    {
        // Without a device the id is "", so no entry is marked default.
        string current = Device?.ID ?? "";
        var list = new List<AudioDeviceInfo>();
        foreach (var d in _devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (d) list.Add(new AudioDeviceInfo(d.ID, d.FriendlyName, d.ID == current));
        return list;
    }

    /// <summary>Makes a device the default output for every role, as Sound settings does; returns its name or why it failed.</summary>
    public string SetDefaultOutput(string deviceId)
    {
        try
        {
            var policy = (IPolicyConfig)new PolicyConfigClient();
            try
            {
                // All three roles are set so every kind of app follows the switch. If one role
                // fails, the roles already set stay changed and the error becomes the "failed: "
                // text.
                foreach (var role in new[] { Role.Console, Role.Multimedia, Role.Communications })
                    Marshal.ThrowExceptionForHR(policy.SetDefaultEndpoint(deviceId, role));
            }
            finally { Marshal.ReleaseComObject(policy); }
            using var d = _devices.GetDevice(deviceId);
            return d.FriendlyName;
        }
        catch (Exception ex) { return "failed: " + ex.Message; }
    }

    /// <summary>Applications with an audio session on the default output device.</summary>
    public List<AudioSessionInfo> Sessions()
    {
        var list = new List<AudioSessionInfo>();
        if (Device is not { } d) return list;
        // Sessions started since the last read appear only after this refresh.
        d.AudioSessionManager.RefreshSessions();
        var sessions = d.AudioSessionManager.Sessions;
        for (int i = 0; i < sessions.Count; i++)
        {
            using var s = sessions[i];
            if (s.State == AudioSessionState.AudioSessionStateExpired) continue;
            int pid = (int)s.GetProcessID;
            // Pid 0 has no process, so the path stays "".
            string exe = pid > 0 ? Kernel32.ProcessPath((uint)pid) ?? "" : "";
            // Name order: system sounds, then a display name unless it starts with '@' (an
            // indirect resource string), then the exe name, then "pid N".
            string name = s.IsSystemSoundsSession ? "System sounds"
                : s.DisplayName is { Length: > 0 } dn && !dn.StartsWith('@') ? dn
                : exe.Length > 0 ? Path.GetFileNameWithoutExtension(exe) : "pid " + pid;
            // The session instance identifier is the key SetSession matches on.
            list.Add(new AudioSessionInfo(s.GetSessionInstanceIdentifier, name, pid, s.SimpleAudioVolume.Volume, s.SimpleAudioVolume.Mute, exe));
        }
        return list;
    }

    /// <summary>Sets the volume and/or mute of the session with that instance key.</summary>
    public void SetSession(string key, float? volume = null, bool? muted = null)
    {
        if (Device is not { } d) return;
        var sessions = d.AudioSessionManager.Sessions;
        for (int i = 0; i < sessions.Count; i++)
        {
            using var s = sessions[i];
            // The loop does not stop at a match, so every session with this key is changed.
            if (s.GetSessionInstanceIdentifier != key) continue;
            if (volume is float v) s.SimpleAudioVolume.Volume = Math.Clamp(v, 0, 1);
            if (muted is bool m) s.SimpleAudioVolume.Mute = m;
        }
    }

    /// <summary>The undocumented policy-config interface Windows' own Sound settings use to change the default device.</summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        /// <summary>
        /// These placeholders only hold vtable slots so SetDefaultEndpoint lands in the right one.
        /// Their order must not change and they must never be called.
        /// </summary>
        void GetMixFormat(); void GetDeviceFormat(); void ResetDeviceFormat(); void SetDeviceFormat();
        void GetProcessingPeriod(); void SetProcessingPeriod(); void GetShareMode(); void SetShareMode();
        void GetPropertyValue(); void SetPropertyValue();
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, which the caller turns into an
        /// exception.
        /// </summary>
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
    }

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient { }
}
