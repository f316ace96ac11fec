using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DORDEDOR.Models;

/// <summary>
/// User-imported clips live in app data under user-videos, and the list is always rebuilt from the
/// folder rather than stored separately.
/// </summary>
public class UserVideoLibrary
{
    public static readonly UserVideoLibrary Shared = new();

    public event Action? Changed;

    public List<UserVideo> Videos { get; private set; } = [];

    private static readonly string[] SupportedExtensions = [".mp4", ".mov", ".m4v"];

    /// <summary>
    /// Description of the accepted import formats.
    /// </summary>
    public const string SupportedFormatsCopy = "MP4, MOV, or M4V (H.264/HEVC) · seamless loop works best · up to 4K · audio not needed";

    private readonly string _videosDir;
    private readonly string _thumbnailsDir;

    private UserVideoLibrary()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _videosDir = Path.Combine(appData, "DORDEDOR", "user-videos");
        _thumbnailsDir = Path.Combine(_videosDir, "thumbnails");
        Directory.CreateDirectory(_videosDir);
        Directory.CreateDirectory(_thumbnailsDir);
        Scan();
    }

    public void Scan()
    {
        var found = new List<UserVideo>();
        try
        {
            // Any exception here stops the scan, but the clips found so far are still published
            // below.
            foreach (var file in Directory.GetFiles(_videosDir))
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (!SupportedExtensions.Contains(ext)) continue;

                // The id is the file name without extension, so a file named abc.mp4 gets id abc
                // and thumbnail thumbnails/abc.jpg.
                var id = Path.GetFileNameWithoutExtension(file);
                var thumbPath = Path.Combine(_thumbnailsDir, id + ".jpg");
                var video = new UserVideo(
                    Id: id,
                    FileName: Path.GetFileName(file),
                    FilePath: file,
                    ThumbnailPath: File.Exists(thumbPath) ? thumbPath : null,
                    DateAdded: File.GetCreationTime(file));
                found.Add(video);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[UserVideoLibrary] Scan failed: {ex.Message}");
        }
        // Newest first by file creation time, and Changed fires even after a failed scan.
        Videos = found.OrderByDescending(v => v.DateAdded).ToList();
        Changed?.Invoke();
    }

    /// <summary>
    /// Copies the file into the user videos folder and generates a
    /// thumbnail.
    /// </summary>
    public string? ImportVideo(string sourcePath) => ImportVideo(sourcePath, out _);

    /// <summary>
    /// Copies the file into the user videos folder and generates a thumbnail. Returns null on
    /// failure; when failure is a rejected file type (not I/O), <paramref name="error"/> carries a
    /// format-guidance line so the caller can surface it instead of swallowing it.
    /// </summary>
    public string? ImportVideo(string sourcePath, out string? error)
    {
        error = null;
        try
        {
            // Fail closed: never read from any network/UNC path.
            if (sourcePath.StartsWith(@"\\") || sourcePath.StartsWith(@"//"))
            {
                error = "Network paths aren't supported. Copy the file to this PC first.";
                Console.Error.WriteLine("[UserVideoLibrary] UNC paths are not allowed.");
                return null;
            }

            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (!SupportedExtensions.Contains(ext))
            {
                // This rejection message repeats SupportedFormatsCopy word for word, so keep the
                // two in sync.
                error = "That file type isn't supported. Use MP4, MOV, or M4V (H.264/HEVC) · seamless loop works best · up to 4K · audio not needed.";
                return null;
            }

            // A fresh GUID in "N" form is 32 hex digits with no dashes, so stored names never
            // collide with each other.
            var id = Guid.NewGuid().ToString("N");
            var storedName = id + ext;
            var dest = Path.Combine(_videosDir, storedName);
            File.Copy(sourcePath, dest, overwrite: true);

            // Thumbnail creation is asynchronous, so this Scan usually lists the clip without a
            // thumbnail; the render callback scans again once the JPEG exists.
            GenerateThumbnail(dest, id);
            Scan();
            Services.AnalyticsService.UserVideoImported();
            return id;
        }
        catch (Exception ex)
        {
            error = "Import failed. Check the file isn't open in another app and try again.";
            Console.Error.WriteLine($"[UserVideoLibrary] Import failed: {ex.Message}");
            return null;
        }
    }

    public void RemoveVideo(string id)
    {
        try
        {
            // The stored extension isn't recorded, so every supported one is tried for this id.
            foreach (var ext in SupportedExtensions)
            {
                var videoPath = Path.Combine(_videosDir, id + ext);
                if (File.Exists(videoPath)) File.Delete(videoPath);
            }

            var thumbPath = Path.Combine(_thumbnailsDir, id + ".jpg");
            if (File.Exists(thumbPath)) File.Delete(thumbPath);

            Scan();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[UserVideoLibrary] Remove failed: {ex.Message}");
        }
    }

    private void GenerateThumbnail(string videoPath, string id)
    {
        try
        {
            var thumbPath = Path.Combine(_thumbnailsDir, id + ".jpg");
            // MediaPlayer raises its events through the current Dispatcher, so this must run on a
            // thread that has one, such as the UI thread.
            var player = new MediaPlayer { ScrubbingEnabled = true, IsMuted = true };
            // On failure the player is closed and no thumbnail is written; ThumbnailPath stays
            // null.
            player.MediaFailed += (_, _) => player.Close();
            player.MediaOpened += (_, _) =>
            {
                // Seeks to 1 s, then waits 400 ms so the frame has time to decode before it is
                // drawn.
                player.Position = TimeSpan.FromSeconds(1);
                var render = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                render.Tick += (_, _) =>
                {
                    render.Stop();
                    try
                    {
                        RenderThumbnail(player, thumbPath);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"[UserVideoLibrary] Thumbnail render failed: {ex.Message}");
                    }
                    // Runs whether or not rendering succeeded, then rescans so the new thumbnail
                    // path is picked up.
                    player.Close();
                    Scan();
                };
                render.Start();
            };
            player.Open(new Uri(videoPath, UriKind.Absolute));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[UserVideoLibrary] Thumbnail generation failed: {ex.Message}");
        }
    }

    private static void RenderThumbnail(MediaPlayer player, string thumbPath)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The frame is stretched to a 320×180 (16:9) box whatever the clip's own aspect ratio.
            context.DrawVideo(player, new Rect(0, 0, 320, 180));
        }
        var bitmap = new RenderTargetBitmap(320, 180, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new FileStream(thumbPath, FileMode.Create);
        encoder.Save(stream);
    }
}
