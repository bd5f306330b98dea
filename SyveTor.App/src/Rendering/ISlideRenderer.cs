/*
 * Contract for a slide renderer that draws a SlideRenderFrame either to a swap chain, reporting
 * whether it presented, was occluded or lost the device, or to an offscreen target. An optional
 * callback draws overlays through the Direct2D context, and Reset rebinds to a new D3D11 device.
 */
using SyveTor.Core;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SyveTor.App.Rendering;

public delegate void SlideOverlayRenderCallback(
    ID2D1DeviceContext d2dContext,
    ID2D1Bitmap1 targetBitmap,
    int targetWidth,
    int targetHeight,
    in SlideRenderFrame frame);

public interface ISlideRenderer : IDisposable
{
    SlideOverlayRenderCallback? OverlayCallback { get; set; }

    /// <summary>
    /// DPI defaults to 96, the baseline where one DIP equals one pixel.
    /// </summary>
    void Resize(int width, int height, float dpiX = 96f, float dpiY = 96f);

    PresentResult RenderFrame(
        SwapChainTarget swapChain,
        in SlideRenderFrame frame,
        uint syncInterval = 1);

    void RenderToOffscreen(
        OffscreenTarget finalTarget,
        in SlideRenderFrame frame);

    void Reset(D3D11Device newDevice);
}

public enum PresentResult
{
    Presented,
    Occluded,
    DeviceLost
}
