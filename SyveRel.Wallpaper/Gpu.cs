using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using SyveRel.Core.Ipc;

namespace SyveRel.Wallpaper;

/// <summary>
/// GPU side. One device; per monitor a swapchain sized to the monitor, fed by an
/// IFrameSource (video engine or gif). The shader does fit-mode and backdrop blur in
/// one pass: blur = sample a mip level chain of the frame. We keep a mip chain GPU-side,
/// regenerate it per frame when blur>0, and the shader samples it at a LOD picked from the blur amount.
/// At rest (paused) we stop presenting: zero GPU, zero CPU.
/// </summary>
internal sealed class Gpu : IDisposable
{
    public readonly ID3D11Device Device;
    public readonly ID3D11DeviceContext Context;
    public readonly IDXGIFactory2 Factory;
    public readonly Vortice.MediaFoundation.IMFDXGIDeviceManager DxgiManager;
    public readonly ID3D11VertexShader Vs;
    public readonly ID3D11PixelShader Ps;
    public readonly ID3D11SamplerState Sampler;
    public readonly ID3D11Buffer Params;
    public readonly object Lock = new();

    /// <summary>
    /// The vertex shader makes one oversized triangle from SV_VertexID alone. Ids 0, 1, 2 give uv
    /// (0,0), (2,0), (0,2) and clip positions (-1,1), (3,1), (-1,-3), which cover the whole target,
    /// so no vertex buffer is needed. UVs that scale and offset push outside 0..1 come out black.
    /// The blur is a 3x3 tent with weights 1-2-1 per axis, summing to 16. Its taps are spread by
    /// texel * 2^lod * 1.25, so at lod 2 they are 5 texels apart.
    /// </summary>
    private const string Hlsl = """

Texture2D tex : register(t0); SamplerState smp : register(s0);
cbuffer P : register(b0) { float2 scale; float2 offset; float bright; float contrast; float sat; float lod; float2 texel; float2 pad; };
struct VSOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
VSOut VS(uint id : SV_VertexID) { VSOut o; float2 uv = float2((id << 1) & 2, id & 2); o.pos = float4(uv * float2(2, -2) + float2(-1, 1), 0, 1); o.uv = uv; return o; }
float4 PS(VSOut i) : SV_Target {
  float2 uv = i.uv * scale + offset;
  if (uv.x < 0 || uv.y < 0 || uv.x > 1 || uv.y > 1) return float4(0, 0, 0, 1);
  float3 c;
  if (lod > 0.01) {
    float2 o = texel * exp2(lod) * 1.25; c = 0;
    [unroll] for (int y = -1; y <= 1; y++) [unroll] for (int x = -1; x <= 1; x++) {
      float w = (x == 0 ? 2 : 1) * (y == 0 ? 2 : 1);
      c += tex.SampleLevel(smp, uv + float2(x, y) * o, lod).rgb * w; }
    c /= 16;
  } else c = tex.SampleLevel(smp, uv, 0).rgb;
  c *= bright; c = (c - 0.5) * contrast + 0.5;
  float l = dot(c, float3(0.2126, 0.7152, 0.0722)); c = lerp(l.xxx, c, sat);
  return float4(saturate(c), 1); }
""";

    public Gpu()
    {
        D3D11.D3D11CreateDevice(nint.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out Device, out Context).CheckError();
        using (var mt = Device.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);   // the video engine decodes on its own threads
        using (var dxgiDevice = Device.QueryInterface<IDXGIDevice>())
        using (var adapter = dxgiDevice.GetAdapter())
            Factory = adapter.GetParent<IDXGIFactory2>();
        Vortice.MediaFoundation.MediaFactory.MFStartup().CheckError();
        DxgiManager = Vortice.MediaFoundation.MediaFactory.MFCreateDXGIDeviceManager();
        // Media Foundation shares this device, so decoded frames are created on it.
        DxgiManager.ResetDevice(Device).CheckError();
        Vs = Device.CreateVertexShader(Vortice.D3DCompiler.Compiler.Compile(Hlsl, "VS", "wallpaper.hlsl", "vs_5_0").Span);
        Ps = Device.CreatePixelShader(Vortice.D3DCompiler.Compiler.Compile(Hlsl, "PS", "wallpaper.hlsl", "ps_5_0").Span);
        Sampler = Device.CreateSamplerState(SamplerDescription.LinearClamp);
        Params = Device.CreateBuffer((uint)System.Runtime.InteropServices.Marshal.SizeOf<ShaderParams>(), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write);
    }

    public unsafe void SetParams(in ShaderParams p)
    {
        // WriteDiscard returns fresh memory, so the whole struct must be written each time.
        MappedSubresource map = Context.Map(Params, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        *(ShaderParams*)map.DataPointer = p;
        Context.Unmap(Params, 0);
    }

    public void Dispose()
    {
        Params.Dispose(); Sampler.Dispose(); Ps.Dispose(); Vs.Dispose();
        DxgiManager.Dispose(); Factory.Dispose(); Context.Dispose(); Device.Dispose();
        // Pairs with MFStartup in the constructor. Errors during teardown are ignored.
        try { Vortice.MediaFoundation.MediaFactory.MFShutdown(); } catch { }
    }
}

internal struct ShaderParams
{
    /// <summary>
    /// Field order and size must match cbuffer P: twelve floats, 48 bytes. The two pad floats keep
    /// the size a multiple of 16, which constant buffers require.
    /// </summary>
    public float ScaleX, ScaleY, OffsetX, OffsetY, Brightness, Contrast, Saturation, Lod, TexelX, TexelY, Pad0, Pad1;
}
