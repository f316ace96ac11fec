/*
 * Renders a scrolling strip of tiles along one screen edge, keeping a visual only for each frame
 * that DockStripFrameBuilder returns for the current offset, viewport and overscan, and recycling
 * the rest through a pool. Setters, input handlers and scroll calls only change state and call
 * MarkDirty, which hooks CompositionTarget.Rendering. OnRendering advances the scroll model in
 * fixed 120 Hz ticks from wall-clock time, then rebuilds the frames and applies them to tile
 * visuals, head-tile capsules and the hover name capsule. Once nothing is dirty and the scroll
 * model has stopped, the handler unhooks itself. Thumbnails load lazily per tile, from a local
 * file or through ThumbnailCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DORDEDOR.Cache;

namespace DORDEDOR.Views
{
    /// <summary>
    /// Draws the strip's items within a viewport.
    /// Renders on <see cref="CompositionTarget.Rendering"/>, but only while
    /// something asked for a repaint: the scroll model moving, the pointer
    /// entering, leaving, or moving, or the set, edge, size, or selection
    /// changing. At rest the strip does no per-frame work.
    /// </summary>
    public class DockTileStrip : Canvas, IDockScrollTarget
    {
        /// <summary>
        /// Width every tile visual is constructed at. It is also the cross-axis size of the staging
        /// surface that CrossOrigin right-aligns on the right edge.
        /// </summary>
        private const double BaseWidth = 230;
        /// <summary>
        /// Derived from the layout's width-to-height rule, so constructed visuals share the
        /// proportions used for hit testing.
        /// </summary>
        private static readonly double BaseHeight = DockStripLayout.HeightForWidth(BaseWidth);
        /// <summary>
        /// Extra slots handed to the frame builder beyond the visible range.
        /// </summary>
        private const int Overscan = 2;

        // Hard cap on catch-up physics ticks per frame. Animation time is
        // wall-clock; physics runs at a fixed 120 Hz, so after a stall many
        // ticks can come due at once.
        private const int MaxCatchUpTicks = 12;

        /// <summary>
        /// One physics step. A 50 ms frame accumulates 0.05 s, which is about six ticks.
        /// </summary>
        private const double TickSeconds = 1.0 / 120;
        /// <summary>
        /// Compared against the scroll model's TargetVelocity in ReassertHeldChevron. It has to
        /// equal the speed of a chevron run, because any other value makes that check restart the
        /// run on every frame.
        /// </summary>
        private const double ChevronVelocity = 850;

        // Beyond this scroll speed the name capsule is hidden.
        private const double NameCapsuleMaxVelocity = 150;

        /// <summary>
        /// Gap between a tile's edge and its name capsule.
        /// </summary>
        private const double Spacing = 10;

        private DockEdge _edge;
        /// <summary>
        /// Pointer position along the strip axis in viewport coordinates, or null while the pointer
        /// is outside. It drives hover magnification and the name capsule.
        /// </summary>
        private double? _pointerAlongAxis;
        /// <summary>
        /// Zero means no previous frame. It is reset on unhook, so the first frame after a re-hook
        /// does not count idle time as elapsed.
        /// </summary>
        private TimeSpan _lastRenderTime;
        /// <summary>
        /// Seconds of wall-clock time not yet consumed by physics ticks.
        /// </summary>
        private double _tickAccumulator;
        private int? _selectedIndex;
        /// <summary>
        /// Set by MarkDirty and by AdvanceScroll when ticks ran. It is cleared just before
        /// UpdateFrame.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Guards against subscribing OnRendering twice.
        /// </summary>
        private bool _renderHooked;
        /// <summary>
        /// Held chevron direction: -1, 0 or +1. A wheel notch clears it.
        /// </summary>
        private int _heldChevron;

        /// <summary>
        /// Item index to the visual currently bound to that item.
        /// </summary>
        private readonly Dictionary<int, DockTileVisual> _realised = new();
        /// <summary>
        /// Collapsed visuals that stay children of the canvas until reused.
        /// </summary>
        private readonly Stack<DockTileVisual> _pool = new();
        private readonly DockTileNameCapsule _nameCapsule = new();
        /// <summary>
        /// Persistent capsules keyed by item index, one per visible head tile.
        /// </summary>
        private readonly Dictionary<int, DockTileNameCapsule> _headCapsules = new();
        private readonly DockScrollModel _scroll = new();
        private IReadOnlyList<DockTileItem> _items = Array.Empty<DockTileItem>();

        public event Action<DockTileItem>? TileActivated;
        public event Action? ScrollChanged;

        public DockTileStrip()
        {
            // Magnified tiles are clipped to the strip's bounds.
            ClipToBounds = true;
            // A non-null background makes empty areas of the canvas hit-testable, so mouse moves,
            // wheel and leave events arrive between tiles.
            Background = Brushes.Transparent;
            // Added here, while NewVisual inserts tiles at index 0, so tiles always sit beneath
            // capsules.
            Children.Add(_nameCapsule);
        }

        public DockEdge Edge
        {
            get => _edge;
            set
            {
                if (_edge == value) return;
                _edge = value;
                // The axis may change, so the old offset is meaningless. Visuals are discarded
                // because their frames were laid out for the previous edge.
                _scroll.SetOffset(0);
                DiscardAllVisuals();
                MarkDirty();
            }
        }

        /// <summary>
        /// The index of the selected tile, or null when none is selected.
        /// </summary>
        public int? SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value) return;
                _selectedIndex = value;
                MarkDirty();
            }
        }

        private bool IsVertical => DockPlacement.IsVertical(_edge);

        /// <summary>Where the strip's staging surface starts across the screen.</summary>
        private double CrossOrigin => _edge == DockEdge.Right ? ActualWidth - BaseWidth : 0;

        private double ViewportExtent => IsVertical ? ActualHeight : ActualWidth;

        public void SetItems(IReadOnlyList<DockTileItem> items, bool keepOffset = false)
        {
            _items = items;
            // With keepOffset the current offset is only clamped to the new maximum. Otherwise
            // scrolling returns to the start.
            if (keepOffset) ClampScroll();
            else _scroll.SetOffset(0);
            // Indices may now refer to different items, so every visual is returned to the pool
            // and rebound by Realise.
            DiscardAllVisuals();
            MarkDirty();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            // The viewport extent changed, so the maximum offset must be recomputed.
            ClampScroll();
            MarkDirty();
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var pos = e.GetPosition(this);
            _pointerAlongAxis = IsVertical ? pos.Y : pos.X;
            MarkDirty();
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _pointerAlongAxis = null;
            MarkDirty();
        }

        protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            _heldChevron = 0;
            // WPF reports 120 per notch, positive away from the user. Scrolling toward the user
            // (Delta -120) becomes +1 notch, toward larger offsets.
            _scroll.WheelNotch(-e.Delta / 120.0);
            ClampScroll();
            MarkDirty();
            // Marked handled so enclosing scrollers do not also scroll.
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var hit = HitTestSlot(e.GetPosition(this));
            if (hit is not int index) return;
            // Empty-note tiles swallow the click but are neither selected nor activated.
            if (_items[index].Kind == DockTileKind.EmptyNote) { e.Handled = true; return; }
            // Selection is updated before the event, so TileActivated handlers already see the new
            // SelectedIndex.
            SelectedIndex = index;
            e.Handled = true;
            TileActivated?.Invoke(_items[index]);
        }

        private int? HitTestSlot(Point point)
        {
            // Adds the scroll offset to convert the along position into content coordinates. The
            // cross position is taken relative to the staging surface.
            var along = (IsVertical ? point.Y : point.X) + _scroll.Offset;
            var cross = (IsVertical ? point.X : point.Y) - CrossOrigin;
            if (DockStripLayout.SlotAt(along, _items.Count, IsVertical) is not int index) return null;
            // A point inside a slot counts only if it falls within that tile's magnified cross
            // size, so clicks beside a small tile miss.
            return DockStripLayout.CrossHitsTile(cross, RenderedCrossExtent(index, along), _edge)
                ? index
                : null;
        }

        /// <summary>The height — or, for a vertical strip, the width — a slot's visual rendered at.</summary>
        private double RenderedCrossExtent(int index, double alongInContent)
        {
            // Uses the hit point itself as the pointer position, so the extent matches the hover
            // magnification the tile shows at that spot.
            var distance = Math.Abs(alongInContent - DockStripLayout.SlotCentre(index, IsVertical));
            // For example, tile 5 with tile 3 selected gives a delta of 2. With no selection the
            // delta is null.
            int? selectionDelta = _selectedIndex is { } s ? index - s : null;
            var width = DockTileMagnification.Width(isActive: true, distance, selectionDelta);
            // A vertical strip's cross extent is the width itself. A horizontal strip converts the
            // width to a height.
            return IsVertical ? width : DockStripLayout.HeightForWidth(width);
        }

        private void ClampScroll()
        {
            _scroll.SetMaxOffset(DockStripLayout.MaxScrollOffset(_items.Count, ViewportExtent, IsVertical));
            NotifyScrollChanged();
        }

        /// <summary>
        /// Starting at NaN makes the first comparison fail for any finite offset, so the first call
        /// raises ScrollChanged.
        /// </summary>
        private double _notifiedOffset = double.NaN, _notifiedMaxOffset = double.NaN;
        private void NotifyScrollChanged()
        {
            // Called every frame, but listeners hear only real changes to the offset or its
            // maximum.
            if (_scroll.Offset.Equals(_notifiedOffset) && _scroll.MaxOffset.Equals(_notifiedMaxOffset)) return;
            _notifiedOffset = _scroll.Offset;
            _notifiedMaxOffset = _scroll.MaxOffset;
            ScrollChanged?.Invoke();
        }

        // --- Page scroll (chevrons, wheel) ---

        /// <summary>Hold a page chevron (+1 = toward larger offsets).</summary>
        public void HoldScroll(int direction)
        {
            // Math.Sign normalises the direction, so 5 becomes 1 and 0 becomes 0.
            _heldChevron = Math.Sign(direction);
            _scroll.BeginChevron(_heldChevron);
            MarkDirty();
        }

        /// <summary>Release a held page chevron.</summary>
        public void ReleaseScroll()
        {
            _heldChevron = 0;
            _scroll.EndChevron();
            MarkDirty();
        }

        /// <summary>One wheel notch: a page in the wheel's direction.</summary>
        public void PageScroll(int direction)
        {
            // Does not clamp. The next UpdateFrame clamps the offset to the range.
            _scroll.PageBy(DockScrollAffordances.PageDistance(direction, IsVertical));
            MarkDirty();
        }

        /// <summary>Whether paging in <paramref name="direction"/> would move. For fading chevrons.</summary>
        public bool CanScroll(int direction) =>
            DockScrollAffordances.CanScroll(direction, _scroll.Offset, _scroll.MaxOffset);

        private void MarkDirty()
        {
            _dirty = true;
            // Repeated calls within a frame only set the flag.
            if (_renderHooked) return;
            CompositionTarget.Rendering += OnRendering;
            _renderHooked = true;
        }

        // Animation time is wall-clock, not frame-count, and a full frame
        // renders only when dirty. At rest the handler unhooks and the strip
        // does no per-frame work.
        private void OnRendering(object? sender, EventArgs e)
        {
            // Without RenderingEventArgs there is no timestamp, so the scroll is not advanced.
            AdvanceScroll((e as System.Windows.Media.RenderingEventArgs)?.RenderingTime);
            // Unhooks only when there is nothing to draw and no motion left to simulate.
            if (!_dirty && !_scroll.IsMoving)
            {
                CompositionTarget.Rendering -= OnRendering;
                _renderHooked = false;
                _lastRenderTime = TimeSpan.Zero;
                return;
            }
            // Still moving, but no tick fell due this frame, so there is nothing new to draw.
            if (!_dirty) return;
            _dirty = false;
            UpdateFrame();
        }

        private void AdvanceScroll(TimeSpan? renderingTime)
        {
            if (renderingTime is not { } now) return;
            // The first frame after hooking advances nothing.
            var elapsed = _lastRenderTime == TimeSpan.Zero ? TimeSpan.Zero : now - _lastRenderTime;
            _lastRenderTime = now;

            ReassertHeldChevron();
            // Dropping the remainder while idle stops a leftover fraction from producing an
            // immediate tick when motion resumes.
            if (!_scroll.IsMoving) { _tickAccumulator = 0; return; }
            _tickAccumulator += elapsed.TotalSeconds;
            int ticks = 0;
            // Surplus time stays in the accumulator. A 250 ms stall makes 30 ticks due: 12 run now
            // and the rest are worked off over the following frames, so the scroll catches up
            // gradually instead of jumping.
            while (_tickAccumulator >= TickSeconds && ticks < MaxCatchUpTicks)
            {
                _scroll.Tick();
                _tickAccumulator -= TickSeconds;
                ticks++;
            }

            if (ticks > 0)
            {
                _dirty = true;
                NotifyScrollChanged();
            }
        }

        private void ReassertHeldChevron()
        {
            // Nothing to reassert when no chevron is held, while a page move is running, or when
            // the held direction is already at the end of the range.
            if (_heldChevron == 0 || _scroll.IsPaging || !CanScroll(_heldChevron)) return;
            // Only when the target velocity no longer matches the chevron run.
            if (_scroll.TargetVelocity != _heldChevron * ChevronVelocity)
                _scroll.BeginChevron(_heldChevron);
        }

        // --- full render pass ---

        private void UpdateFrame()
        {
            // There is nothing to lay out before the strip has a size. OnRenderSizeChanged marks
            // the strip dirty again once it has one.
            if (ViewportExtent <= 0) return;
            // Ticks and paging can carry the offset past its maximum, so the offset is clamped
            // every frame before frames are built.
            ClampScroll();

            var frames = DockStripFrameBuilder.Build(
                _edge, _scroll.Offset, ViewportExtent, _items.Count,
                _pointerAlongAxis, _selectedIndex, Overscan);

            // Recycling first lets newly visible indices reuse the freed visuals in this same
            // pass.
            RecycleSlotsOutside(frames);
            foreach (var frame in frames)
            {
                var visual = Realise(frame.Index);
                visual.Apply(frame, isSelected: _selectedIndex == frame.Index, _edge, CrossOrigin);
            }

            // Capsules are placed after the tiles so they follow this pass's frames.
            UpdateHeadCapsules(frames);
            UpdateNameCapsule(frames);
            NotifyScrollChanged();
        }

        /// <summary>Returns visuals that have scrolled out of frame to the pool — no churn.</summary>
        private void RecycleSlotsOutside(IReadOnlyList<DockTileFrame> frames)
        {
            var keep = frames.Select(f => f.Index).ToHashSet();
            // The keys are copied with ToList, because the dictionary is modified inside the loop.
            foreach (var index in _realised.Keys.Where(i => !keep.Contains(i)).ToList())
            {
                var visual = _realised[index];
                _realised.Remove(index);
                // Hidden rather than removed, so the visual stays in Children and can be reused
                // without re-adding it.
                visual.Visibility = Visibility.Collapsed;
                _pool.Push(visual);
            }
        }

        private DockTileVisual Realise(int index)
        {
            // An index already realised keeps its visual and binding. Only Apply runs again.
            if (_realised.TryGetValue(index, out var existing)) return existing;

            var visual = _pool.Count > 0 ? _pool.Pop() : NewVisual();
            var item = _items[index];
            visual.Visibility = Visibility.Visible;
            visual.Bind(item);
            _realised[index] = visual;
            // Runs after Bind, because the loader checks visual.Item before applying the image.
            LoadThumbnail(visual, item);
            return visual;
        }

        private DockTileVisual NewVisual()
        {
            var visual = new DockTileVisual(BaseWidth, BaseHeight);
            Children.Insert(0, visual);
            return visual;
        }

        private void DiscardAllVisuals()
        {
            // Pooled visuals keep their old binding until Realise rebinds them.
            foreach (var visual in _realised.Values)
            {
                visual.Visibility = Visibility.Collapsed;
                _pool.Push(visual);
            }
            _realised.Clear();
        }

        public void RefreshBadges()
        {
            foreach (var visual in _realised.Values) visual.RefreshBadges();
        }

        private static async void LoadThumbnail(DockTileVisual visual, DockTileItem item)
        {
            // An item with a cached thumbnail needs no load. A local path takes precedence over a
            // URL.
            if (item.Thumbnail is not null) return;
            if (!string.IsNullOrEmpty(item.ThumbnailPath)) { LoadLocalThumbnail(visual, item); return; }
            if (string.IsNullOrEmpty(item.ThumbnailUrl)) return;
            System.Windows.Media.Imaging.BitmapImage? image;
            // Any failure leaves the tile without a thumbnail.
            try { image = await ThumbnailCache.GetAsync(item.ThumbnailUrl); } catch { return; }
            if (image is null) return;
            // Stored on the item, so later realisations of the same item skip loading.
            item.Thumbnail = image;
            // During the await the visual may have been recycled for another item, so the image is
            // applied only if it is still bound to this one.
            if (visual.Item == item) visual.ApplyThumbnail(image);
        }

        private static void LoadLocalThumbnail(DockTileVisual visual, DockTileItem item)
        {
            if (!System.IO.File.Exists(item.ThumbnailPath)) return;
            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(item.ThumbnailPath!, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 528;
                image.EndInit();
                // Freezing makes the bitmap immutable and usable from any thread.
                image.Freeze();
                item.Thumbnail = image;
                if (visual.Item == item) visual.ApplyThumbnail(image);
            }
            catch { }
        }

        // --- name capsules ---

        private void UpdateHeadCapsules(IReadOnlyList<DockTileFrame> frames)
        {
            var live = new HashSet<int>();
            foreach (var frame in frames)
            {
                // Empty notes never get a head capsule, even when flagged as head tiles.
                if (!_items[frame.Index].IsHeadTile || _items[frame.Index].Kind == DockTileKind.EmptyNote)
                    continue;
                live.Add(frame.Index);
                if (!_headCapsules.TryGetValue(frame.Index, out var capsule))
                {
                    capsule = new DockTileNameCapsule();
                    _headCapsules[frame.Index] = capsule;
                    Children.Add(capsule);
                }
                capsule.Show(_items[frame.Index].Title);
                PositionCapsule(capsule, frame);
            }
            // Head capsules that scrolled out of frame are removed from Children entirely, unlike
            // tiles, which are pooled.
            foreach (var stale in _headCapsules.Keys.Where(i => !live.Contains(i)).ToList())
            {
                Children.Remove(_headCapsules[stale]);
                _headCapsules.Remove(stale);
            }
        }

        private void UpdateNameCapsule(IReadOnlyList<DockTileFrame> frames)
        {
            // The hover capsule is hidden when there is no pointer, the scroll speed is above 150,
            // the pointer is over no slot, the slot is a head tile that already has its own
            // capsule, or the slot has no frame in this pass.
            if (_pointerAlongAxis is not { } along ||
                Math.Abs(_scroll.Velocity) > NameCapsuleMaxVelocity ||
                DockStripLayout.SlotAt(along + _scroll.Offset, _items.Count, IsVertical) is not { } index ||
                _items[index].IsHeadTile ||
                frames.Where(f => f.Index == index).Cast<DockTileFrame?>().FirstOrDefault() is not { } frame)
            {
                _nameCapsule.Visibility = Visibility.Collapsed;
                return;
            }
            _nameCapsule.Show(_items[index].Title);
            PositionCapsule(_nameCapsule, frame);
        }

        private void PositionCapsule(DockTileNameCapsule capsule, DockTileFrame frame)
        {
            // Measured with unbounded space to get the capsule's natural size before the layout
            // pass runs.
            capsule.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = capsule.DesiredSize;
            if (IsVertical)
            {
                // On the left edge the capsule sits to the right of the tile. On the other
                // vertical edge it sits to the left.
                Canvas.SetLeft(capsule, _edge == DockEdge.Left
                    ? CrossOrigin + frame.CrossOffset + frame.Width + Spacing
                    : CrossOrigin + frame.CrossOffset - size.Width - Spacing);
                Canvas.SetTop(capsule, frame.AlongOffset + frame.Height / 2 - size.Height / 2);
            }
            else
            {
                // Centred along the tile: AlongOffset 100, Width 200 and a capsule 80 wide give a
                // left of 100 + 100 - 40 = 160.
                Canvas.SetLeft(capsule, frame.AlongOffset + frame.Width / 2 - size.Width / 2);
                Canvas.SetTop(capsule, CrossOrigin + frame.CrossOffset + frame.Height + Spacing);
            }
        }
    }
}
