using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DORDEDOR.Cache;
using DORDEDOR.Media;
using DORDEDOR.Models;

namespace DORDEDOR.Views;

/// <summary>The look-swatch pipeline: fetch the wallpaper's thumbnail, decode it down to 192 wide, grade each
/// look on the thread pool, and hand the finished frames back per index.</summary>
public sealed class DockSwatchGrading(DockSwatchStrip strip)
{
    const int DecodeWidth = 192;

    readonly DockSwatchStrip _strip = strip;
    byte[] _pixels;               // the shared decoded source, BGRA
    int _pixelWidth, _pixelHeight;
    CancellationTokenSource _work;
    Loop _loading;                 // identity of the wallpaper being graded — rapid focus changes must not collide

    /// <summary>Fetch and decode the wallpaper's thumbnail, then grade it at the given strength.</summary>
    public async Task LoadAsync(Loop loop, double strength)
    {
        // Clearing the source first makes any Regrade during the fetch a no-op rather than grading
        // the previous wallpaper.
        _pixels = null;
        _loading = loop;
        try
        {
            var bytes = await HeroImageCache.GetBytesAsync(loop.HeroImageUrl);
            // Reference identity detects that a newer LoadAsync started during the await; this one
            // then leaves the source to it.
            if (!ReferenceEquals(_loading, loop)) return; // focus moved on; a newer load owns the source
            if (bytes is null) return; // fetch failed
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(bytes);
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding straight to 192 wide keeps the buffer small; the height follows the image's
            // own aspect.
            image.DecodePixelWidth = DecodeWidth;
            image.EndInit();
            // Frozen bitmaps can be read off the creating thread, which the graded frames depend
            // on.
            image.Freeze();
            var converted = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            _pixelWidth = converted.PixelWidth;
            _pixelHeight = converted.PixelHeight;
            // Bgra32 has 4 bytes per pixel, so a 192-wide row is 768 bytes.
            var stride = _pixelWidth * 4;
            _pixels = new byte[stride * _pixelHeight];
            converted.CopyPixels(_pixels, stride, 0);
            Regrade(strength);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[DockSwatchGrading] swatch source failed: {ex.Message}");
        }
    }

    /// <summary>Re-grade the decoded source at the given strength on the thread pool, cancelling any batch
    /// still in flight and marshalling each frame back to the strip.</summary>
    public void Regrade(double strength)
    {
        // The buffer and sizes are captured now so a later LoadAsync replacing them cannot change
        // a batch in flight.
        var pixels = _pixels;
        if (pixels is null) return;
        Cancel();
        _work = new CancellationTokenSource();
        var token = _work.Token;
        int width = _pixelWidth, height = _pixelHeight;
        var strip = _strip;
        _ = Task.Run(() =>
        {
            // Each completed swatch is marshalled to the UI the moment its grade finishes — frames stream in
            // left-to-right (BeginInvoke = queued, never blocks the worker). A newer regrade cancels the
            // in-flight batch.
            for (int i = 0; i < Look.All.Count; i++)
            {
                if (token.IsCancellationRequested) return;
                var graded = SwatchGrader.GradeBgra(pixels, Look.All[i], strength);
                var index = i;
                strip.Dispatcher.BeginInvoke(() =>
                {
                    // Checked again on the UI thread because a frame queued before cancellation
                    // can still arrive after a newer batch started.
                    if (token.IsCancellationRequested) return;
                    var frame = BitmapSource.Create(width, height, 96, 96,
                        System.Windows.Media.PixelFormats.Bgra32, null, graded, width * 4);
                    frame.Freeze();
                    strip.SetThumbnail(index, frame);
                });
            }
        }, token);
    }

    public void Cancel()
    {
        // Cancel is signalled before Dispose; the workers hold only the token, which still reports
        // the cancellation.
        _work?.Cancel();
        _work?.Dispose();
        _work = null;
    }

}
