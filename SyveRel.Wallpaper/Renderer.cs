/*
 * Draws one monitor: a swap chain on the given window, filled from an IFrameSource through the
 * shared device. Each Tick, under the Gpu lock, sizes textures to the source and asks the source
 * to write a new frame into _frameTex. It optionally copies that frame into a mip chain for blur,
 * then draws a full-screen triangle with fit, color and blur parameters and presents. When no new
 * frame arrives, nothing is drawn or presented.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using SyveRel.Core.Ipc;

namespace SyveRel.Wallpaper;

internal class Screen : IDisposable
{
    private readonly Gpu _gpu;
    public readonly nint Hwnd;
    public readonly string MonitorId;
    public readonly IFrameSource Source;
    private IDXGISwapChain1? _swap;
    private ID3D11RenderTargetView? _rtv;
    private ID3D11Texture2D? _frameTex;   //frame size (bind target + source)
    private ID3D11Texture2D? _mipTex;     //mip chain for blur
    private ID3D11ShaderResourceView? _frameSrv, _mipSrv;
    private int _w, _h, _mipLevels;
    public bool Paused;
    public double NextDue;
    public int Presents;
    public double MeasuredFps;
    public string Status = "Starting";

    public Screen(Gpu gpu, nint hwnd, string monitorId, int w, int h, IFrameSource source)
    {
        _gpu = gpu; Hwnd = hwnd; MonitorId = monitorId; Source = source;
        _w = Math.Max(1, w); _h = Math.Max(1, h);
        var sc = new SwapChainDescription1
        {
            Width = (uint)_w, Height = (uint)_h, Format = Format.B8G8R8A8_UNorm, BufferCount = 2,
            BufferUsage = Usage.RenderTargetOutput, SampleDescription = new SampleDescription(1, 0),
            Scaling = Scaling.Stretch, SwapEffect = SwapEffect.FlipDiscard, AlphaMode = AlphaMode.Ignore
        };
        // If a flip-model swap chain cannot be created, retries with the legacy discard effect and
        // one buffer.
        try { _swap = gpu.Factory.CreateSwapChainForHwnd(gpu.Device, hwnd, sc); }
        catch { sc.SwapEffect = SwapEffect.Discard; sc.BufferCount = 1; _swap = gpu.Factory.CreateSwapChainForHwnd(gpu.Device, hwnd, sc); }
        gpu.Factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAll);
        using ID3D11Texture2D back = _swap!.GetBuffer<ID3D11Texture2D>(0);
        _rtv = gpu.Device.CreateRenderTargetView(back);
        // Presents black immediately so the window shows something before the first frame.
        Clear();
    }

    private void EnsureTextures()
    {
        int fw = Source.Width, fh = Source.Height;
        if (fw <= 0 || fh <= 0) return;
        // Textures are rebuilt only when the source size changes.
        if (_frameTex is not null && (int)_frameTex.Description.Width == fw && (int)_frameTex.Description.Height == fh) return;
        _frameSrv?.Dispose(); _frameTex?.Dispose(); _mipSrv?.Dispose(); _mipTex?.Dispose();
        _frameTex = _gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)fw, Height = (uint)fh, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        });
        _frameSrv = _gpu.Device.CreateShaderResourceView(_frameTex);
        // One level per halving, capped at 8: 1920x1080 gives floor(log2 1920)+1 = 11, so 8
        // levels.
        _mipLevels = Math.Min(8, (int)Math.Floor(Math.Log2(Math.Max(fw, fh))) + 1);
        _mipTex = _gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)fw, Height = (uint)fh, MipLevels = (uint)_mipLevels, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            MiscFlags = ResourceOptionFlags.GenerateMips
        });
        _mipSrv = _gpu.Device.CreateShaderResourceView(_mipTex!);
    }

    public void Clear()
    {
        if (_rtv is null || _swap is null) return;
        lock (_gpu.Lock)
        {
            _gpu.Context.ClearRenderTargetView(_rtv, new Color4(0, 0, 0, 1));
            _swap.Present(0, PresentFlags.None);
        }
    }

    public bool Tick(double now, LiveHostConfig cfg)
    {
        if (Paused || _swap is null || _rtv is null) return false;
        lock (_gpu.Lock)
        {
            // Sources report zero width until their size is known, such as a video before its
            // metadata loads.
            if (Source.Width <= 0) return false; //no frames yet
            EnsureTextures();
            if (_frameTex is null || !Source.Update(_frameTex, now)) return false;
            ID3D11DeviceContext ctx = _gpu.Context;
            // Blur 0..1 maps to LOD 0..levels-2: with 8 levels and blur 0.5 the shader samples
            // level 3. Below 0.01 the unblurred frame is drawn and mips are not rebuilt.
            float lod = (float)Math.Clamp(cfg.Blur, 0, 1) * Math.Max(0, _mipLevels - 2);
            ID3D11ShaderResourceView src = _frameSrv!;
            if (lod > 0.01f)
            {
                // Mip 0 gets the new frame and the lower levels are regenerated from it on each
                // drawn tick.
                ctx.CopySubresourceRegion(_mipTex!, 0, 0, 0, 0, _frameTex, 0);
                ctx.GenerateMips(_mipSrv!);
                src = _mipSrv!;
            }
            _gpu.SetParams(BuildParams(cfg, lod));
            ctx.OMSetRenderTargets(_rtv, null);
            ctx.RSSetViewport(new Viewport(0, 0, _w, _h));
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.IASetInputLayout(null);
            ctx.VSSetShader(_gpu.Vs);
            ctx.PSSetShader(_gpu.Ps);
            ctx.PSSetShaderResource(0, src);
            ctx.PSSetSampler(0, _gpu.Sampler);
            ctx.PSSetConstantBuffer(0, _gpu.Params);
            // No vertex buffer or input layout: the vertex shader derives one screen-covering
            // triangle from the three vertex ids.
            ctx.Draw(3, 0);
            // Unbinds the input so the texture is not left bound while the next frame is written
            // into it or it is recreated.
            ctx.PSSetShaderResource(0, null);
            _swap.Present(0, PresentFlags.None);
            Presents++;
            return true;
        }
    }

    private ShaderParams BuildParams(LiveHostConfig cfg, float lod)
    {
        // Scale and offset map screen UVs to frame UVs. For a 16:9 frame on a 4:3 monitor, the
        // default (fill) gives sx = 0.75, offset 0.125, cropping the sides; Fit gives sy = 1.333,
        // offset -0.167, and the shader paints the out-of-range bands black.
        double fa = (double)Source.Width / Source.Height;
        double ma = (double)_w / _h;
        float sx = 1, sy = 1;
        switch (cfg.Fit)
        {
            case "Stretch": break;
            case "Fit": if (fa > ma) sy = (float)(fa / ma); else sx = (float)(ma / fa); break;
            default: if (fa > ma) sx = (float)(ma / fa); else sy = (float)(fa / ma); break;
        }
        return new ShaderParams
        {
            ScaleX = sx, ScaleY = sy, OffsetX = (1 - sx) / 2, OffsetY = (1 - sy) / 2,
            Brightness = (float)cfg.Brightness, Contrast = (float)cfg.Contrast, Saturation = (float)cfg.Saturation,
            Lod = lod, TexelX = 1f / Source.Width, TexelY = 1f / Source.Height
        };
    }

    public void Dispose()
    {
        lock (_gpu.Lock)
        {
            // Disposal runs under the lock so no Tick is mid-frame; nulling the views makes later
            // Clear and Tick return early.
            try { Source.Dispose(); } catch { }
            _frameSrv?.Dispose(); _frameTex?.Dispose(); _mipSrv?.Dispose(); _mipTex?.Dispose();
            _rtv?.Dispose(); _swap?.Dispose(); _rtv = null; _swap = null;
        }
    }
}
