/*
 * Runs a dialog that makes an edited copy of a loop, made of a speed retime plus a colour look at
 * a chosen strength. The dialog shows a live mpv preview embedded in a WinForms panel and a grid
 * of graded thumbnails, one per look. The constructor builds the swatch grid and only then sets
 * _ready, so slider and text events raised during setup are ignored. OnLoaded loads the thumbnail
 * source and starts the preview. A look, speed or strength change refreshes the name hint and the
 * Save button and queues a debounced preview restart, and a strength change also regrades every
 * swatch on a pool thread. Save renders through LoopEditLibrary, sets SavedEdit and closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DORDEDOR.Cache;
using DORDEDOR.Engine;
using DORDEDOR.Media;
using DORDEDOR.Models;
using DORDEDOR.Utilities;
using WinForms = System.Windows.Forms;
namespace DORDEDOR.Views
{
    public partial class EditorWindow
    {
        /// <summary>
        /// Columns per look row, so 6 looks in one group fill one full row and half of a second.
        /// </summary>
        private const int SwatchColumns = 4;
        /// <summary>
        /// Swatch cell width in device-independent pixels; MakeSwatch derives a 16:9 image height
        /// from it, 132 / (16 / 9) = 74.25.
        /// </summary>
        private const int SwatchWidth = 132;
        /// <summary>
        /// Swatch images keyed by look id, filled by MakeSwatch and read by the regrade callbacks;
        /// a repeated id keeps only the last image.
        /// </summary>
        private readonly Dictionary<string, Image> _swatchImages = new();
        /// <summary>
        /// Swatch frames keyed by look id, used by SelectLook to move the highlight border.
        /// </summary>
        private readonly Dictionary<string, Border> _swatchFrames = new();

        private readonly Loop _source;
        private readonly bool _is30Fps;
        /// <summary>
        /// Currently selected look, starting at the Original look.
        /// </summary>
        private string _lookId = Look.OriginalId;
        /// <summary>
        /// Grading strength taken from StrengthSlider; 1.0 shows as 100%.
        /// </summary>
        private double _strength = 1.0;
        /// <summary>
        /// BGRA32 source pixels for the swatches, null until LoadSwatchSourceAsync succeeds; while
        /// null, RegradeSwatches does nothing.
        /// </summary>
        private byte[]? _swatchSourcePixels;
        private int _swatchPixelWidth;
        private int _swatchPixelHeight;

        // Live preview: mpv parented into a native panel (the
        // WallpaperWindow.ResolveVerifiedMpv binary). --speed drives the retime.
        // Restarted (debounced) on every change.
        private Process? _preview;
        /// <summary>
        /// Path of the decrypted temporary copy mpv plays, kept across restarts and removed only by
        /// a full StopPreview.
        /// </summary>
        private string? _previewSource;
        /// <summary>
        /// Temporary .cube file for the current mpv run, deleted on every stop.
        /// </summary>
        private string? _previewLutPath;
        /// <summary>
        /// Token source of the running regrade, cancelled when a new regrade starts or the window
        /// closes.
        /// </summary>
        private CancellationTokenSource? _swatchWork;
        /// <summary>
        /// False until the constructor finishes, so the slider and NameBox handlers skip events
        /// fired while controls are initialised.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Created on the first queued restart and reused afterwards.
        /// </summary>
        private DispatcherTimer? _previewDebounce;
        /// <summary>
        /// True while a render is in flight; it blocks a second Save and keeps the button disabled.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Set on close so a preview start still awaiting download or decryption discards its
        /// result.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// Set only when a render succeeds, just before the dialog closes with DialogResult true.
        /// </summary>
        public LoopEdit? SavedEdit { get; private set; }

        public EditorWindow(Loop source, bool is30Fps)
        {
            InitializeComponent();
            _source = source;
            _is30Fps = is30Fps;
            SourceTitle.Text = source.Name.ToUpperInvariant();
            // Sources flagged as 30 fps cannot be slowed below 1.0×; other sources go down to
            // 0.5×.
            SpeedSlider.Minimum = is30Fps ? 1.0 : 0.5;
            ThirtyFpsNote.Visibility = is30Fps ? Visibility.Visible : Visibility.Collapsed;
            SpeedLabel.Text = "1.00×";
            StrengthLabel.Text = "100%";
            BuildSwatchGrid();
            RefreshNamePlaceholder();
            RefreshSaveState();
            Loaded += OnLoaded;
            Closed += OnClosed;
            // Set last, so setting the slider range above cannot run the change handlers before
            // every field is ready.
            _ready = true;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Not awaited: thumbnails load alongside the preview start, and their errors are
            // caught inside LoadSwatchSourceAsync.
            _ = LoadSwatchSourceAsync();
            await StartPreviewAsync();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // _closed is set before StopPreview so a StartPreviewAsync that resumes later sees it
            // and removes its own decrypted copy.
            _swatchWork?.Cancel();
            _previewDebounce?.Stop();
            _closed = true;
            StopPreview();
        }

        // ---- preview ---------------------------------------------------------
        private async System.Threading.Tasks.Task StartPreviewAsync()
        {
            try
            {
                // The cache is per-resolution: download at the display resolution
                // when the loop is not cached there yet.
                if (!CacheManager.Shared.IsCachedAtDisplayResolution(_source.Id))
                {
                    PreviewPlaceholder.Text = "Downloading the live wallpaper…";
                    // Picks the loop variant that suits the largest display's pixel height.
                    var res = _source.VariantForLargestDisplay(DisplayInfo.MaxPixelHeight());
                    await CacheManager.Shared.DownloadAsync(_source.Id, _source.Name, _source.Version, _source.DownloadSourceUrl, res);
                }
                // mpv plays a decrypted temporary copy; StopPreview removes it when the window
                // closes, or here when the window closed while it was being made.
                _previewSource = await CacheManager.Shared.DecryptForPlaybackAsync(_source.Id);
                // OnClosed could not remove a copy that had not been assigned yet, so a window
                // closed during the awaits removes it here.
                if (_closed) { StopPreview(); return; }
                // Applies the slider and look state as it stands once decryption ends, including
                // changes made while downloading.
                RestartPreview();
            }
            catch (Exception ex)
            {
                PreviewPlaceholder.Text = "Preview unavailable.";
                Console.Error.WriteLine("[EditorWindow] preview failed: " + ex.Message);
            }
        }

        private void RestartPreview()
        {
            // Does nothing before decryption or loading, so debounce ticks that fire earlier are
            // dropped and StartPreviewAsync applies the current state later.
            if (_previewSource == null || !IsLoaded)
                return;
            // Kills the previous mpv and deletes its LUT but keeps the decrypted copy for the new
            // run.
            StopPreview(keepSource: true);
            var mpv = WallpaperWindow.ResolveVerifiedMpv();
            if (mpv == null)
            {
                PreviewPlaceholder.Text = "Preview unavailable.";
                return;
            }
            var panel = EnsurePreviewPanel();
            // --wid embeds mpv's output in the panel's native window; the speed is written with
            // invariant culture and up to three decimals, so 1.25 gives "--speed=1.25" and 0.5
            // gives "--speed=0.5".
            var args = new List<string>
            {
                $"\"{_previewSource}\"",
                $"--wid={panel.Handle.ToInt64()}",
                "--no-osc", "--no-osd-bar", "--no-border",
                "--loop-file=inf", "--audio=no", "--vo=gpu", "--keep-open=yes",
                "--cursor-autohide=no", "--no-input-default-bindings", "--no-config",
                "--panscan=1.0", "--cache=no", "--stop-screensaver=no",
                "--speed=" + SpeedSlider.Value.ToString("0.###", CultureInfo.InvariantCulture)
            };
            // mpv's .cube loader accepts the same text the renderer feeds ffmpeg --
            // so the preview and the saved edit are one look, not two.
            var colourGrade = !LookEngine.IsColourFree(_lookId, _strength);
            // Hardware decoding is turned off only when the LUT filter is added; ungraded previews
            // use --hwdec=auto.
            args.Add(colourGrade ? "--hwdec=no" : "--hwdec=auto");
            if (colourGrade)
            {
                try
                {
                    // A fresh GUID-named file per run, so a new run never writes over the LUT of
                    // one being stopped.
                    _previewLutPath = Path.Combine(Path.GetTempPath(), $"dordedor-preview-{Guid.NewGuid():N}.cube");
                    File.WriteAllText(_previewLutPath, LookEngine.ToCubeFile(Look.Resolve(_lookId), _strength, LookEngine.CubeSize));
                    var escaped = LookRenderer.EscapeFilterPath(_previewLutPath);
                    // If writing the LUT fails, the catch below lets mpv start anyway with no
                    // grade.
                    args.Add($"\"--vf=lavfi=[lut3d=file={escaped}:interp=tetrahedral]\"");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[EditorWindow] preview LUT failed: " + ex.Message);
                }
            }
            try
            {
                _preview = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = mpv,
                        Arguments = string.Join(" ", args),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };
                _preview.Start();
                // The pid is copied into a local so the Exited trace never reads _preview, which a
                // later restart may have replaced.
                var previewPid = _preview.Id;
                StartupDiagnostics.Trace($"[editor] mpv started pid={previewPid} lut={_previewLutPath != null} look={_lookId} strength={_strength:0.##}");
                // Exited is raised only when EnableRaisingEvents is true.
                _preview.EnableRaisingEvents = true;
                _preview.Exited += (sender, _) =>
                {
                    // Exited fires on a pool thread, maybe after disposal, so reading ExitCode can
                    // throw; the trace is allowed to fail silently. The sender is the process that
                    // exited, whatever _preview holds by then.
                    try { StartupDiagnostics.Trace($"[editor] mpv pid={previewPid} EXITED code={(sender as Process)?.ExitCode}"); }
                    catch { }
                };
                // The placeholder is hidden only after mpv started; any failure keeps it visible
                // with an error text.
                PreviewPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                PreviewPlaceholder.Text = "Preview unavailable.";
                Console.Error.WriteLine("[EditorWindow] mpv failed to start: " + ex.Message);
            }
        }

        // The native panel mpv embeds into. Created once and reused across restarts so
        // the preview relaunches into the same rectangle.
        private WinForms.Panel EnsurePreviewPanel()
        {
            // Reusing the existing panel keeps the same native handle for every --wid.
            if (PreviewHost.Child is WinForms.Panel existing)
                return existing;
            var panel = new WinForms.Panel
            {
                Dock = WinForms.DockStyle.Fill,
                BackColor = System.Drawing.Color.Black
            };
            PreviewHost.Child = panel;
            _ = panel.Handle; // force handle creation so the id is available before mpv starts
            return panel;
        }

        private void StopPreview(bool keepSource = false)
        {
            try
            {
                if (_preview is { HasExited: false })
                {
                    // Kills the whole process tree and waits up to 1.5 s; any exception here, such
                    // as the process being gone already, is ignored so cleanup below still runs.
                    _preview.Kill(entireProcessTree: true);
                    if (!_preview.WaitForExit(1500))
                        StartupDiagnostics.Trace("[editor] previous mpv did not exit within 1.5s");
                }
            }
            catch { }
            _preview?.Dispose();
            _preview = null;
            if (_previewLutPath != null)
            {
                try { File.Delete(_previewLutPath); } catch { }
                _previewLutPath = null;
            }
            // The decrypted copy is removed only on a full stop, meaning a closed window or a
            // start abandoned after close.
            if (!keepSource && _previewSource != null)
            {
                CacheManager.Shared.CleanupDecryptedFile(_previewSource);
                _previewSource = null;
            }
        }

        // ---- looks -----------------------------------------------------------
        private void BuildSwatchGrid()
        {
            // The Original look gets its own first row; then each group in the fixed order Warm,
            // Cool, Glitch, Neutral gets a heading and a row, and empty groups are skipped.
            var rows = new StackPanel();
            rows.Children.Add(MakeSwatchRow(new[] { Look.Original }));
            var groupOrder = new[] { LookGroup.Warm, LookGroup.Cool, LookGroup.Glitch, LookGroup.Neutral };
            foreach (var group in groupOrder)
            {
                // Original looks are excluded here because the first row already shows them.
                var looks = Look.All.Where(l => l.Group == group && !l.IsOriginal).ToArray();
                if (looks.Length == 0)
                    continue;
                rows.Children.Add(new TextBlock
                {
                    Text = group.ToString().ToUpperInvariant(),
                    Style = (Style)FindResource("BvcEyebrow"),
                    Margin = new Thickness(0, 16, 0, 6)
                });
                rows.Children.Add(MakeSwatchRow(looks));
            }
            // Clearing first leaves exactly one StackPanel as the only item.
            SwatchHost.Items.Clear();
            SwatchHost.Items.Add(rows);
        }

        private UIElement MakeSwatchRow(IReadOnlyList<Look> looks)
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = SwatchColumns };
            foreach (var look in looks)
                grid.Children.Add(MakeSwatch(look));
            return grid;
        }

        private UIElement MakeSwatch(Look look)
        {
            var image = new Image
            {
                Stretch = Stretch.UniformToFill,
                Height = SwatchWidth / (16.0 / 9.0)
            };
            // Registered before it has a source; the regrade fills it later, and until then the
            // black frame background shows.
            _swatchImages[look.Id] = image;

            var frame = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(2),
                BorderBrush = look.Id == _lookId
                    ? (Brush)FindResource("BvcVioletBrush")
                    : Brushes.Transparent,
                ClipToBounds = true,
                Background = Brushes.Black,
                Child = image
            };
            _swatchFrames[look.Id] = frame;

            var button = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Margin = new Thickness(4),
                Cursor = System.Windows.Input.Cursors.Hand,
                FocusVisualStyle = null,
                ToolTip = look.Name
            };
            var caption = new TextBlock
            {
                Text = look.Name,
                Style = (Style)FindResource("BvcCaption"),
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var cell = new StackPanel();
            cell.Children.Add(frame);
            cell.Children.Add(caption);
            button.Content = cell;
            // SelectLook moves the border, so each click needs no other bookkeeping.
            button.Click += (_, _) => SelectLook(look.Id);
            return button;
        }

        private const int SwatchSourceWidth = 264; // 2x the 132 px cell: crisp on high-DPI

        private async System.Threading.Tasks.Task LoadSwatchSourceAsync()
        {
            try
            {
                // With no image bytes the swatches stay as empty black frames.
                var bytes = await HeroImageCache.GetBytesAsync(_source.HeroImageUrl);
                if (bytes == null)
                    return;
                // Decode ONCE to a BGRA32 bitmap; every look grades the same
                // raw bytes instead of decoding the image again.
                var decoded = new BitmapImage();
                decoded.BeginInit();
                // CacheOption.OnLoad reads the whole stream during EndInit, and DecodePixelWidth
                // alone scales the height by the image's aspect ratio.
                decoded.StreamSource = new MemoryStream(bytes);
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.DecodePixelWidth = SwatchSourceWidth;
                decoded.EndInit();
                decoded.Freeze();
                // Converting to Bgra32 fixes 4 bytes per pixel, so a 264-pixel-wide image has a
                // 1056-byte stride.
                var bgra = new FormatConvertedBitmap(decoded, PixelFormats.Bgra32, null, 0);
                bgra.Freeze();
                _swatchPixelWidth = bgra.PixelWidth;
                _swatchPixelHeight = bgra.PixelHeight;
                var stride = _swatchPixelWidth * 4;
                _swatchSourcePixels = new byte[stride * _swatchPixelHeight];
                bgra.CopyPixels(_swatchSourcePixels, stride, 0);
                // The first grading runs as soon as the source pixels exist.
                RegradeSwatches();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[EditorWindow] swatch source failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Grades every look off-thread (pure pixel math on the source bytes)
        /// and hands each result to its swatch on the dispatcher as it lands.
        /// Only raw bytes cross the thread boundary; the bitmap is built on the
        /// UI thread.
        /// </summary>
        private void RegradeSwatches()
        {
            // The fields are copied into locals so the pool thread never reads state that later
            // slider changes replace.
            var pixels = _swatchSourcePixels;
            if (pixels == null)
                return;
            // Cancelling the previous run stops it between looks and keeps its queued results from
            // being applied.
            _swatchWork?.Cancel();
            var cts = _swatchWork = new CancellationTokenSource();
            var token = cts.Token;
            var strength = _strength;
            var width = _swatchPixelWidth;
            var height = _swatchPixelHeight;
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var look in Look.All)
                {
                    if (token.IsCancellationRequested)
                        return;
                    // Grading runs per look on the pool thread, and cancellation is checked before
                    // each one.
                    var graded = SwatchGrader.GradeBgra(pixels, look, strength);
                    var id = look.Id;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A second check on the UI thread drops results from an older strength
                        // that were queued before the cancel.
                        if (token.IsCancellationRequested)
                            return;
                        if (!_swatchImages.TryGetValue(id, out var target))
                            return;
                        // The bitmap is built on the UI thread from the graded bytes at 96 DPI,
                        // using the source size and stride taken at the start.
                        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, graded, width * 4);
                        bitmap.Freeze();
                        target.Source = bitmap;
                    }));
                }
            }, token);
        }

        private void SelectLook(string lookId)
        {
            // Selecting the current look again changes nothing and queues no restart.
            if (_lookId == lookId)
                return;
            var previous = _lookId;
            _lookId = lookId;
            // The highlight border moves from the previous look's frame to the new one.
            if (_swatchFrames.TryGetValue(previous, out var oldFrame))
                oldFrame.BorderBrush = Brushes.Transparent;
            if (_swatchFrames.TryGetValue(lookId, out var newFrame))
                newFrame.BorderBrush = (Brush)FindResource("BvcVioletBrush");
            RefreshNamePlaceholder();
            RefreshSaveState();
            QueuePreviewRestart();
        }

        private void QueuePreviewRestart()
        {
            // Coalesce slider/look changes into one restart a beat after they stop.
            if (_previewDebounce == null)
            {
                _previewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                // The tick stops its own timer, so it fires once per burst of changes.
                _previewDebounce.Tick += (_, _) => { _previewDebounce.Stop(); RestartPreview(); };
            }
            // Restarting the timer on every call delays the preview restart until 250 ms after the
            // last change, so a one-second slider drag relaunches mpv once.
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }

        // ---- sliders + name --------------------------------------------------
        private void SpeedSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_ready)
                return;
            // Near 1.0 it simply is 1.0.
            if (SpeedSlider.Value != 1.0 && Math.Abs(SpeedSlider.Value - 1.0) <= 0.03)
            {
                // Setting Value runs this handler again with exactly 1.0, which then updates
                // everything, so returning here avoids doing the updates twice; for example, 0.98
                // snaps to 1.00.
                SpeedSlider.Value = 1.0;
                return;
            }
            // 1.25 shows as "1.25×".
            SpeedLabel.Text = $"{SpeedSlider.Value:0.00}×";
            RefreshNamePlaceholder();
            RefreshSaveState();
            QueuePreviewRestart();
        }

        private void StrengthSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_ready)
                return;
            _strength = StrengthSlider.Value;
            // 0.5 shows as "50%".
            StrengthLabel.Text = $"{Math.Round(_strength * 100)}%";
            RefreshNamePlaceholder();
            RefreshSaveState();
            // Every swatch is graded at the current strength, so only strength changes regrade
            // them; speed changes do not.
            RegradeSwatches();
            QueuePreviewRestart();
        }

        private void NameBox_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_ready)
                return;
            // Typing only toggles the hint; the generated name itself is refreshed by look, speed
            // and strength changes.
            NamePlaceholder.Visibility =
                string.IsNullOrEmpty(NameBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshNamePlaceholder()
        {
            // The hint is generated from the source name, the speed rounded to two decimals, the
            // look and the strength, the same inputs Save_Click uses.
            NamePlaceholder.Text = EditNameGenerator.Generate(
                _source.Name, Math.Round(SpeedSlider.Value, 2), _lookId, _strength);
            NamePlaceholder.Visibility =
                string.IsNullOrEmpty(NameBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshSaveState()
        {
            // An edit with a colour-free look and a speed that rounds to 1.00 (for example 1.004)
            // changes nothing, so Save stays disabled.
            var identity = LookEngine.IsColourFree(_lookId, _strength)
                && Math.Abs(Math.Round(SpeedSlider.Value, 2) - 1.0) < 1e-9;
            // Save is also disabled while a render runs.
            SaveBtn.IsEnabled = !identity && !_saving;
        }

        // ---- save ------------------------------------------------------------
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Blocks a second render while one is in flight.
            if (_saving)
                return;
            _saving = true;
            RefreshSaveState();
            ErrorText.Visibility = Visibility.Collapsed;
            RenderingRow.Visibility = Visibility.Visible;
            RenderProgress.IsIndeterminate = true;
            RenderingText.Text = "Preparing the source…";
            // Rounded to two decimals, like the hint and the save-state check, so the saved speed
            // matches what the label showed.
            var speed = Math.Round(SpeedSlider.Value, 2);
            // The name is resolved from the typed text and the same inputs used by the generated
            // hint.
            var name = EditNameGenerator.Resolve(NameBox.Text, _source.Name, speed, _lookId, _strength);
            // Progress created on the UI thread posts its reports back to it; the first report
            // switches the bar from indeterminate to determinate and changes the caption.
            var progress = new Progress<double>(fraction =>
            {
                if (RenderProgress.IsIndeterminate)
                {
                    RenderProgress.IsIndeterminate = false;
                    RenderingText.Text = "Rendering your version…";
                }
                RenderProgress.Value = fraction;
            });
            try
            {
                SavedEdit = await LoopEditLibrary.Shared.CreateAsync(
                    _source, speed, _lookId, _strength, name, progress);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // A failed render shows its message, hides the progress row and enables Save
                // again, leaving the dialog open for another try.
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                RenderingRow.Visibility = Visibility.Collapsed;
                _saving = false;
                RefreshSaveState();
            }
        }
    }
}
