/*
 * Frame producers that Screen draws from; Update writes a due frame into the target and returns
 * true only then.
 */
using Vortice.Direct3D11;
using SyveRel.Core.Ipc;

namespace SyveRel.Wallpaper;

internal interface IFrameSource : IDisposable
{
    int Width { get; }
    int Height { get; }
    string Error { get; }
    bool Update(ID3D11Texture2D target, double now);
    void Pause();
    void Resume();
    void Apply(LiveHostConfig cfg);
    double? NextFrameTime { get; }
}
