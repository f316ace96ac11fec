/*
 * Draws and lays out the adjust-mode controls on a WPF canvas and keeps them in step with a
 * DockAdjustModel that holds all state. Begin binds a model. Each click, key or slider change then
 * calls a model method and redraws through Refresh. Refresh sets visibility, labels, enabled looks
 * and the slider from the model, then calls Place. Place sizes the canvas for the phase and raises
 * LayoutChanged only when that height differs from the last one it announced. Before Begin there
 * is no model, so Refresh, HandleKey and the handlers do nothing. Grade, strength, cancel and save
 * requests go out to the host as events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DORDEDOR.Views
{
    /// <summary>
    /// The control surface for adjust mode, drawn on the transparent stage.
    ///
    /// Browsing : the capsule holding the grade strip and its scroll
    /// affordances, the speed and strength chips, CANCEL and SAVE, and — when
    /// a chip is expanded — the slider row beneath.
    ///
    /// Naming : a name field in a bar with CANCEL and SAVE. SAVE is dimmed,
    /// not hidden, while there is nothing to save.
    ///
    /// Rendering : the name field gives way to the rendering pass's own words
    /// and a 3 pt progress bar; CANCEL is disabled.
    /// </summary>
    public sealed class DockAdjustControls : Canvas
    {
        /// <summary>
        /// The gap on both sides of the name field: between the NAME label and the field, and
        /// between the field and the name-bar CANCEL pill.
        /// </summary>
        const double NameFieldGap = 12;

        /// <summary>
        /// Icon code points that Chip renders in the Segoe MDL2 Assets font.
        /// </summary>
        const string SpeedGlyph = "\uE916";
        const string StrengthGlyph = "\uE793";

        /// <summary>
        /// Raised after a swatch pick the model accepts and after any slider change the model
        /// accepts, whether speed or strength.
        /// </summary>
        public event Action? GradeChanged;
        /// <summary>
        /// Raised only for accepted strength slider changes, and always just before GradeChanged.
        /// </summary>
        public event Action? StrengthChanged;

        /// <summary>
        /// The height of the control area just changed and the window must
        /// grow or shrink to match.
        /// </summary>
        public event Action? LayoutChanged;

        /// <summary>
        /// Raised by the browsing CANCEL pill, by the name-bar CANCEL outside the Naming phase, and
        /// by a key the model answers with CancelAdjust.
        /// </summary>
        public event Action? CancelRequested;
        /// <summary>
        /// Raised only from Commit, so only while the model is in Naming and reports CanSave.
        /// </summary>
        public event Action? SaveRequested;

        /// <summary>
        /// The strip and its two scroll affordances. Begin attaches the affordances to this strip.
        /// </summary>
        readonly DockSwatchStrip _strip = new();
        readonly DockScrollAffordance _leading = new(DockScrollEnd.Leading);
        readonly DockScrollAffordance _trailing = new(DockScrollEnd.Trailing);

        /// <summary>
        /// The capsule drawn behind the strip. It is added to Children first so the strip paints
        /// over it.
        /// </summary>
        readonly Border _stripPanel;
        readonly Border _speedChip;
        readonly TextBlock _speedChipLabel;
        readonly Border _strengthChip;
        readonly TextBlock _strengthChipLabel;
        readonly Border _cancel;
        readonly Border _save;
        /// <summary>
        /// Kept as a field so Refresh can recolor the browsing SAVE text when CanSave changes. The
        /// name-bar SAVE text is not kept and is only dimmed through opacity.
        /// </summary>
        readonly TextBlock _saveLabel;

        /// <summary>
        /// One slider row serves both chips. RefreshSlider retitles it and resets its range for
        /// whichever chip is expanded.
        /// </summary>
        readonly Border _sliderRow;
        readonly Slider _slider;
        readonly TextBlock _sliderValue;
        readonly TextBlock _sliderTitle;

        /// <summary>
        /// The name-bar elements, shown in every phase other than Browsing.
        /// </summary>
        readonly Border _namePanel;
        readonly TextBox _nameField;
        readonly TextBlock _nameLabel;
        readonly Border _nameCancel;
        readonly Border _nameSave;
        /// <summary>
        /// Shows the rendering progress words, or an error message after a failed save.
        /// </summary>
        readonly TextBlock _progressText;
        readonly ProgressBar _progressBar;

        /// <summary>
        /// Null until Begin. Every entry point checks it before touching the model.
        /// </summary>
        DockAdjustModel? _model;
        /// <summary>
        /// Set around the programmatic writes in RefreshSlider so OnSliderChanged does not send
        /// them back into the model as user edits.
        /// </summary>
        bool _suppressSlider;      // silence the Slider while refreshing
        /// <summary>
        /// -1 matches no real height, so the first Place after construction or after Begin always
        /// raises LayoutChanged.
        /// </summary>
        double _renderedHeight = -1;

        public DockAdjustControls()
        {
            // The window's full width.
            Width = 880;
            // A transparent brush, unlike a null background, makes the empty parts of the canvas
            // hit-testable, so clicks there reach OnMouseLeftButtonUp.
            Background = Brushes.Transparent;

            // The capsule.
            _stripPanel = new Border
            {
                Width = DockAdjustLayout.PanelWidth,
                Height = DockAdjustLayout.PanelHeight,
                CornerRadius = new CornerRadius(DockAdjustLayout.PanelRadius),
                Background = Resource<Brush>("BvcBgPanelBrush")
                             ?? new SolidColorBrush(Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
                BorderThickness = new Thickness(1),
                BorderBrush = Resource<Brush>("BvcLineSoftBrush")
                              ?? new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)),
            };

            // Placeholder chip labels. The first Refresh replaces them with the model's labels.
            _speedChipLabel = ChipText("1.0×");
            _speedChip = Chip(DockAdjustLayout.SpeedChipWidth, SpeedGlyph, _speedChipLabel);
            _strengthChipLabel = ChipText("100%");
            _strengthChip = Chip(DockAdjustLayout.StrengthChipWidth, StrengthGlyph, _strengthChipLabel);

            // CANCEL is a ghost pill; SAVE wears the gradient.
            _cancel = Pill(DockAdjustLayout.CancelWidth, DockAdjustLayout.ChipsRowHeight, "CANCEL", ghost: true);
            // SAVE is built from a separately made label so that label can be held in _saveLabel.
            _saveLabel = PillText("SAVE", ghost: false);
            _save = PillWithText(DockAdjustLayout.SaveWidth, DockAdjustLayout.ChipsRowHeight, _saveLabel);

            _sliderTitle = new TextBlock
            {
                FontFamily = Resource<FontFamily>("BvcTitleFontSemiBold") ?? new FontFamily("Segoe UI"),
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                Foreground = Resource<Brush>("BvcMuted3Brush") ?? Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 74,
            };
            // With IsMoveToPointEnabled, a click on the track moves the thumb to the click point
            // instead of stepping by LargeChange.
            _slider = new Slider
            {
                VerticalAlignment = VerticalAlignment.Center,
                Width = 706,
                IsMoveToPointEnabled = true,
            };
            // The style is applied only if the resource is found. Otherwise the default WPF slider
            // look stays.
            if (Resource<Style>("BvcSlider") is { } sliderStyle) _slider.Style = sliderStyle;
            _slider.ValueChanged += OnSliderChanged;
            _sliderValue = new TextBlock
            {
                FontFamily = Resource<FontFamily>("BvcBodyFont") ?? new FontFamily("Segoe UI"),
                FontSize = 11,
                Foreground = Resource<Brush>("BvcTextBrush") ?? Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Width = 56,
            };
            // Title 74 + slider 706 + value 56 = 836, plus 20 pt margins on each side = 876. That
            // fits in the 880-wide row inside its 1 pt border.
            var sliderPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 0, 20, 0),
            };
            sliderPanel.Children.Add(_sliderTitle);
            sliderPanel.Children.Add(_slider);
            sliderPanel.Children.Add(_sliderValue);
            // Starts collapsed. Refresh shows it only while browsing with a chip expanded.
            _sliderRow = new Border
            {
                Width = 880,
                Height = DockAdjustLayout.SliderRowHeight,
                CornerRadius = new CornerRadius(18.5),
                Background = Resource<Brush>("BvcBgPanelBrush")
                             ?? new SolidColorBrush(Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
                BorderThickness = new Thickness(1),
                BorderBrush = Resource<Brush>("BvcLineSoftBrush")
                              ?? new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)),
                Visibility = Visibility.Collapsed,
                Child = sliderPanel,
            };

            _nameLabel = new TextBlock
            {
                Text = "NAME",
                FontFamily = Resource<FontFamily>("BvcTitleFontSemiBold") ?? new FontFamily("Segoe UI"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = Resource<Brush>("BvcMuted3Brush") ?? Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _nameField = new TextBox
            {
                FontFamily = Resource<FontFamily>("BvcBodyFont") ?? new FontFamily("Segoe UI"),
                FontSize = 15,
                Foreground = Resource<Brush>("BvcTextBrush") ?? Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Height = 28,
            };
            // Text edits reach the model only in the Naming phase. Changes made in any other phase
            // are not written back.
            _nameField.TextChanged += (_, _) =>
            {
                // FocusNameField also fires this handler when it sets Text. In Naming that writes
                // the model's own TypedName back unchanged.
                if (_model?.Phase == DockAdjustPhase.Naming) _model.TypedName = _nameField.Text;
            };
            _progressText = new TextBlock
            {
                FontFamily = Resource<FontFamily>("BvcBodyFont") ?? new FontFamily("Segoe UI"),
                FontSize = 12,
                Foreground = Resource<Brush>("BvcMutedBrush") ?? Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            // The range is 0..1 to match the fractional model.Progress. For example, a Progress of
            // 0.4 fills 40% of the bar.
            _progressBar = new ProgressBar
            {
                Height = 3,
                Minimum = 0,
                Maximum = 1,
                Foreground = Resource<Brush>("BvcSkyBrush") ?? Brushes.DeepSkyBlue,
                Background = Resource<Brush>("BvcBgPanelBrush") ?? Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Visibility = Visibility.Collapsed,
            };

            // The name bar spans the full 880 width and sits at the canvas top, as PlaceNaming
            // positions it.
            _namePanel = new Border
            {
                Width = 880,
                Height = DockAdjustLayout.NameRowHeight,
                CornerRadius = new CornerRadius(DockAdjustLayout.NameRowRadius),
                Background = Resource<Brush>("BvcBgPopoverSoftBrush")
                             ?? new SolidColorBrush(Color.FromArgb(0xC7, 0x0A, 0x0F, 0x14)),
                BorderThickness = new Thickness(1),
                BorderBrush = Resource<Brush>("BvcLineBrush")
                              ?? new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
                Visibility = Visibility.Collapsed,
            };
            // The name-bar pills use their own widths and heights, separate from the browsing
            // pills.
            _nameCancel = Pill(DockAdjustLayout.NameCancelWidth, DockAdjustLayout.NameButtonHeight, "CANCEL", ghost: true);
            _nameSave = PillWithText(DockAdjustLayout.NameSaveWidth, DockAdjustLayout.NameButtonHeight, PillText("SAVE", ghost: false));

            // Z order: controls over the strip, name controls over the bar.
            Children.Add(_stripPanel);
            Children.Add(_strip);
            Children.Add(_leading);
            Children.Add(_trailing);
            Children.Add(_speedChip);
            Children.Add(_strengthChip);
            Children.Add(_cancel);
            Children.Add(_save);
            Children.Add(_sliderRow);
            Children.Add(_namePanel);
            Children.Add(_nameLabel);
            Children.Add(_nameField);
            Children.Add(_progressText);
            Children.Add(_progressBar);
            Children.Add(_nameCancel);
            Children.Add(_nameSave);

            // Every handler below marks the click handled and then hands off to a method that asks
            // the model before redrawing.
            _strip.SwatchPicked += OnSwatchPicked;
            _speedChip.MouseLeftButtonUp += (_, e) => { e.Handled = true; Toggle(DockAdjustChip.Speed); };
            _strengthChip.MouseLeftButtonUp += (_, e) => { e.Handled = true; Toggle(DockAdjustChip.Strength); };
            _cancel.MouseLeftButtonUp += (_, e) => { e.Handled = true; CancelRequested?.Invoke(); };
            // The browsing SAVE does not save. It only opens the name bar, and SaveRequested comes
            // later from Commit.
            _save.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenNaming(); };
            // The name-bar CANCEL backs out to browsing in Naming, and cancels the whole adjust in
            // any other phase.
            _nameCancel.MouseLeftButtonUp += (_, e) => { e.Handled = true; BackOut(); };
            _nameSave.MouseLeftButtonUp += (_, e) => { e.Handled = true; Commit(); };
        }

        /// <summary>
        /// Exposes the strip itself to the host.
        /// </summary>
        public DockSwatchStrip Strip => _strip;

        /// <summary>
        /// Shows <paramref name="model"/> and scrolls its selection into view.
        /// </summary>
        public void Begin(DockAdjustModel model)
        {
            // Order matters here: bind the swatches first, then attach the affordances and scroll,
            // so both work on the bound content.
            _model = model;
            _strip.Bind(model.Swatches, model.SelectedIndex);
            _leading.Attach(_strip, DockEdge.Top, 54);
            _trailing.Attach(_strip, DockEdge.Top, 54);
            _strip.ScrollSelectedIntoView();
            // Reset so a new session always announces its height, even if it equals the height of
            // the previous session.
            _renderedHeight = -1;
            Refresh();
        }

        public void Refresh()
        {
            // The one redraw path. Every state change calls it, and it reads everything it shows
            // from the model.
            var model = _model;
            if (model is null) return;

            bool browsing = model.Phase == DockAdjustPhase.Browsing;
            bool rendering = model.Phase == DockAdjustPhase.Rendering;

            // The speed chip shows whenever browsing. The strength chip also needs the model's
            // ShowsStrengthChip.
            Show(browsing, _stripPanel, _strip, _leading, _trailing, _speedChip, _cancel, _save);
            Show(browsing && model.ShowsStrengthChip, _strengthChip);
            // The slider row needs both the Browsing phase and an expanded chip.
            Show(browsing && model.ExpandedChip != DockAdjustChip.None, _sliderRow);

            Show(!browsing, _namePanel, _nameCancel, _nameSave);
            // The NAME label and field hide during Rendering. The progress line takes their place.
            Show(!browsing && !rendering, _nameLabel, _nameField);
            // After a failed save, naming shows the reason on the progress line, moved under the field.
            Show(rendering || model.ErrorMessage is not null, _progressText);
            Show(rendering, _progressBar);

            // Keeps the strip's highlighted index equal to the model's, whatever the outcome of
            // the last pick.
            _strip.SelectedIndex = model.SelectedIndex;
            _speedChipLabel.Text = model.SpeedChipLabel;
            _strengthChipLabel.Text = model.StrengthChipLabel;
            DecorateChip(_speedChip, model.ExpandedChip == DockAdjustChip.Speed);
            DecorateChip(_strengthChip, model.ExpandedChip == DockAdjustChip.Strength);

            // Both SAVE pills follow the same CanSave. The browsing label is also recolored, on
            // top of the opacity dimming.
            SetEnabled(_save, model.CanSave);
            SetEnabled(_nameSave, model.CanSave);
            _saveLabel.Foreground = model.CanSave
                ? Brushes.White
                : Resource<Brush>("BvcMuted2Brush") ?? Brushes.Gray;

            RefreshSlider(model);
            // An error message takes precedence over the progress words on the shared line.
            _progressText.Text = model.ErrorMessage ?? model.ProgressText;
            // A null Progress makes the bar indeterminate, and its Value is parked at 0.
            _progressBar.IsIndeterminate = model.Progress is null;
            _progressBar.Value = model.Progress ?? 0;

            // Place runs last because it raises LayoutChanged, and listeners should see every
            // other part already updated.
            Place(model);
        }

        /// <summary>Called by the window when the name bar opens: type over the pick.</summary>
        public void FocusNameField()
        {
            // Loads the model's current name and then selects it all, so the first keystroke
            // replaces it.
            _nameField.Text = _model?.TypedName ?? string.Empty;
            _nameField.SelectAll();
            _nameField.Focus();
        }

        /// <summary>
        /// Passes Enter and Esc to the model. Returns <c>true</c> when the
        /// model's answer was acted on.
        /// </summary>
        public bool HandleKey(KeyEventArgs e)
        {
            var model = _model;
            if (model is null) return false;
            // Only Enter and Escape are mapped. Any other key returns false untouched so the
            // caller can handle it.
            if ((e.Key switch
            {
                Key.Enter => DockAdjustKey.Enter,
                Key.Escape => DockAdjustKey.Escape,
                _ => (DockAdjustKey?)null,
            }) is not { } key) return false;

            switch (model.HandleKey(key))
            {
                // Commit checks the phase and CanSave again, so true comes back even when
                // SaveRequested is not raised.
                case DockAdjustKeyResult.CommitSave:
                    Commit();
                    return true;
                // The model has already left Naming by the time it returns this, so only a redraw
                // is needed.
                case DockAdjustKeyResult.BackOutOfNaming:
                    Refresh();
                    return true;
                case DockAdjustKeyResult.CancelAdjust:
                    CancelRequested?.Invoke();
                    return true;
                default:
                    return false;
            }
        }

        private void Place(DockAdjustModel model)
        {
            // The height depends only on the phase and on whether a chip is expanded.
            double height = DockAdjustLayout.ControlAreaHeight(model.Phase, model.ExpandedChip != DockAdjustChip.None);
            Height = height;

            if (model.Phase == DockAdjustPhase.Browsing) PlaceBrowsing();
            else PlaceNaming(model);

            // For example, expanding a chip while browsing changes the height and raises the
            // event. Switching from speed to strength keeps a chip expanded, so the height and the
            // silence stay the same.
            if (height != _renderedHeight)
            {
                _renderedHeight = height;
                LayoutChanged?.Invoke();
            }
        }

        private void PlaceBrowsing()
        {
            // The capsule starts at x 23. The affordances flank it at x 0 and x 862, and the strip
            // sits inside the capsule offset by the panel padding.
            double left = 23;
            Canvas.SetLeft(_stripPanel, left);
            Canvas.SetTop(_stripPanel, 0);
            Canvas.SetLeft(_strip, left + DockAdjustLayout.PanelPaddingH);
            Canvas.SetTop(_strip, DockAdjustLayout.PanelPaddingV);
            Canvas.SetLeft(_leading, 0);
            Canvas.SetTop(_leading, 14);
            Canvas.SetLeft(_trailing, 862);
            Canvas.SetTop(_trailing, 14);

            // The chips, CANCEL and SAVE share one row at y 96. The slider row starts one chip-row
            // height plus the gap below it.
            double row = 96;
            Canvas.SetLeft(_speedChip, 0);
            Canvas.SetTop(_speedChip, row);
            Canvas.SetLeft(_strengthChip, DockAdjustLayout.StrengthChipLeft);
            Canvas.SetTop(_strengthChip, row);
            Canvas.SetLeft(_cancel, DockAdjustLayout.CancelLeft);
            Canvas.SetTop(_cancel, row);
            Canvas.SetLeft(_save, DockAdjustLayout.SaveLeft);
            Canvas.SetTop(_save, row);

            Canvas.SetLeft(_sliderRow, 0);
            Canvas.SetTop(_sliderRow, row + DockAdjustLayout.ChipsRowHeight + DockAdjustLayout.SliderRowGap);
        }

        private void PlaceNaming(DockAdjustModel model)
        {
            Canvas.SetLeft(_namePanel, 0);
            Canvas.SetTop(_namePanel, 0);
            double barY = DockAdjustLayout.NameButtonInset;
            Canvas.SetLeft(_nameCancel, DockAdjustLayout.NameCancelLeft);
            Canvas.SetTop(_nameCancel, barY);
            Canvas.SetLeft(_nameSave, DockAdjustLayout.NameSaveLeft);
            Canvas.SetTop(_nameSave, barY);

            // The label owns the width it needs; the field takes the rest.
            _nameLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Rounded up so the field starts past the label's full width. For example, a label
            // 31.4 wide counts as 32, and the field starts at NameLabelInset + 32 + 12.
            double labelWidth = Math.Ceiling(_nameLabel.DesiredSize.Width);
            Canvas.SetLeft(_nameLabel, DockAdjustLayout.NameLabelInset);
            Canvas.SetTop(_nameLabel, (DockAdjustLayout.NameRowHeight - _nameLabel.DesiredSize.Height) / 2.0);

            double fieldLeft = DockAdjustLayout.NameLabelInset + labelWidth + NameFieldGap;
            double fieldRight = DockAdjustLayout.NameCancelLeft - NameFieldGap;
            // Clamped at 0, because a label wide enough to push fieldLeft past fieldRight would
            // give a negative Width, which WPF rejects.
            _nameField.Width = Math.Max(0, fieldRight - fieldLeft);
            Canvas.SetLeft(_nameField, fieldLeft);
            // Centers the 28-high field vertically: (NameRowHeight − 28) / 2.
            Canvas.SetTop(_nameField, (DockAdjustLayout.NameRowHeight - _nameField.Height) / 2.0);

            // The progress line and bar span the label and field area together, from the label
            // inset to fieldRight.
            _progressText.Width = Math.Max(0, fieldRight - DockAdjustLayout.NameLabelInset);
            Canvas.SetLeft(_progressText, DockAdjustLayout.NameLabelInset);
            // While rendering, the text sits at y 14 above the bar at y 38. In Naming, an error
            // line drops to y 42, under the field.
            Canvas.SetTop(_progressText, model.Phase == DockAdjustPhase.Rendering ? 14 : 42);
            _progressBar.Width = _progressText.Width;
            Canvas.SetLeft(_progressBar, DockAdjustLayout.NameLabelInset);
            Canvas.SetTop(_progressBar, 38);

            // The name-bar CANCEL stops answering clicks and is dimmed while rendering.
            SetEnabled(_nameCancel, model.Phase != DockAdjustPhase.Rendering);
        }

        private void OnSwatchPicked(int index)
        {
            // Ignores picks made before Begin or outside the swatch list.
            if (_model is not { } model || index < 0 || index >= model.Swatches.Count) return;
            // Selection goes by the swatch's Id. GradeChanged fires only when the model reports a
            // change, but the redraw always happens.
            if (model.SelectLook(model.Swatches[index].Id))
                GradeChanged?.Invoke();
            Refresh();
        }

        private void Toggle(DockAdjustChip chip)
        {
            // The model decides what the toggle means. Refresh then shows or hides the slider row,
            // which may change the height.
            _model?.ToggleChip(chip);
            Refresh();
        }

        private void OpenNaming()
        {
            // Does nothing when there is no model or the model refuses to enter Naming.
            if (_model?.BeginNaming() != true) return;
            // Refresh runs first so the name bar is shown and the field's width is set before it
            // is filled and focused.
            Refresh();
            FocusNameField();
        }

        private void BackOut()
        {
            var model = _model;
            if (model is null) return;
            // Only Naming has a step to back out to. In any other phase this ends the whole
            // adjust.
            if (model.Phase == DockAdjustPhase.Naming)
            {
                model.BackOutOfNaming();
                Refresh();
            }
            else
            {
                CancelRequested?.Invoke();
            }
        }

        private void Commit()
        {
            // Both the name-bar SAVE pill and the Enter key pass through this one guard.
            if (_model is { Phase: DockAdjustPhase.Naming, CanSave: true })
                SaveRequested?.Invoke();
        }

        private void RefreshSlider(DockAdjustModel model)
        {
            // With no chip expanded the row is hidden, and the slider keeps its last settings.
            if (model.ExpandedChip == DockAdjustChip.None) return;
            bool speed = model.ExpandedChip == DockAdjustChip.Speed;
            // Changing Minimum, Maximum or Value can raise ValueChanged. The flag keeps those
            // changes from being read as user edits.
            _suppressSlider = true;
            _sliderTitle.Text = speed ? "SPEED" : "STRENGTH";
            // Speed runs from the model's MinimumSpeed to the shared MaximumSpeed, and strength
            // runs from 0 to 1.
            _slider.Minimum = speed ? model.MinimumSpeed : 0;
            _slider.Maximum = speed ? DockAdjustModel.MaximumSpeed : 1;
            _slider.SmallChange = 0.01;
            _slider.LargeChange = 0.1;
            _slider.Value = speed ? model.Speed : model.Strength;
            _suppressSlider = false;
            // The value text reuses the chip label, so the chip and the slider row always read the
            // same.
            _sliderValue.Text = speed ? model.SpeedChipLabel : model.StrengthChipLabel;
        }

        private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skips programmatic changes and any change made before Begin.
            if (_suppressSlider || _model is not { } model) return;

            bool accepted = model.ExpandedChip == DockAdjustChip.Speed
                ? model.SetSpeed(e.NewValue)
                : model.SetStrength(e.NewValue);
            // A value the model rejects raises no events and does not redraw.
            if (!accepted) return;
            if (model.ExpandedChip == DockAdjustChip.Strength) StrengthChanged?.Invoke();
            GradeChanged?.Invoke();
            // Refresh sets the slider back to the value the model kept, so the thumb and labels
            // show what was actually stored.
            Refresh();
        }

        // ---- Pieces --------------------------------------------------------

        /// <summary>
        /// A 37 pt chip face: icon + label over the panel background, with a
        /// 1 pt border.
        /// </summary>
        private Border Chip(double width, string glyph, TextBlock label)
        {
            // The glyph and the label sit side by side, centered in the chip, with 6 pt between
            // them.
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            content.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Foreground = Resource<Brush>("BvcMutedBrush") ?? Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            content.Children.Add(label);

            // The border set here is only the starting look. DecorateChip resets it on every
            // Refresh.
            return new Border
            {
                Width = width,
                Height = DockAdjustLayout.ChipsRowHeight,
                CornerRadius = new CornerRadius(18.5),
                Background = Resource<Brush>("BvcBgPanelBrush")
                             ?? new SolidColorBrush(Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
                BorderThickness = new Thickness(1),
                BorderBrush = Resource<Brush>("BvcLineBrush")
                              ?? new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
                Cursor = Cursors.Hand,
                Child = content,
            };
        }

        private TextBlock ChipText(string text) => new()
        {
            Text = text,
            FontFamily = Resource<FontFamily>("BvcBodyFont") ?? new FontFamily("Segoe UI"),
            FontSize = 12,
            Foreground = Resource<Brush>("BvcTextBrush") ?? Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>Ghost: transparent with a 1 pt border; otherwise the gradient face.</summary>
        private Border Pill(double width, double height, string label, bool ghost) =>
            PillWithText(width, height, PillText(label, ghost), ghost);

        /// <summary>
        /// The corner radius is half the height, which gives fully round ends. For example, a
        /// height of 37 gives a radius of 18.5. Each non-ghost pill gets its own gradient brush.
        /// </summary>
        private Border PillWithText(double width, double height, TextBlock label, bool ghost = false) => new()
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(height / 2),
            Background = ghost ? Brushes.Transparent : HorizontalGradient(),
            BorderThickness = new Thickness(ghost ? 1 : 0),
            BorderBrush = ghost
                ? Resource<Brush>("BvcLineHiBrush")
                  ?? new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF))
                : Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = label,
        };

        /// <summary>
        /// Ghost text uses the theme text brush. Gradient pills always use white text.
        /// </summary>
        private TextBlock PillText(string text, bool ghost) => new()
        {
            Text = text,
            FontFamily = Resource<FontFamily>("BvcTitleFontSemiBold") ?? new FontFamily("Segoe UI"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ghost ? Resource<Brush>("BvcTextBrush") ?? Brushes.White : Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>Expanded = 2 pt violet border (the resting chip is 1 pt soft white).</summary>
        private void DecorateChip(Border chip, bool expanded)
        {
            // Runs on every Refresh, so exactly one chip, or none, shows the expanded border at a
            // time.
            chip.BorderThickness = new Thickness(expanded ? 2 : 1);
            chip.BorderBrush = expanded
                ? Resource<Brush>("BvcVioletBrush") ?? Brushes.MediumPurple
                : Resource<Brush>("BvcLineBrush")
                  ?? new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
        }

        private static void SetEnabled(UIElement element, bool enabled)
        {
            // Disables by turning off hit testing and dimming to 0.45 opacity, not through
            // IsEnabled. The key path is guarded separately in Commit.
            element.IsHitTestVisible = enabled;
            element.Opacity = enabled ? 1.0 : 0.45;
        }

        private static void Show(bool visible, params UIElement[] elements)
        {
            // One visibility value is applied to every element passed in.
            var value = visible ? Visibility.Visible : Visibility.Collapsed;
            foreach (var element in elements) element.Visibility = value;
        }

        /// <summary>
        /// A left-to-right gradient at mid-height. A new brush is built on every call.
        /// </summary>
        private static LinearGradientBrush HorizontalGradient() => new(
            ResourceColor("BvcSky", Color.FromRgb(0x0E, 0xA5, 0xE9)),
            ResourceColor("BvcViolet", Color.FromRgb(0xA7, 0x8B, 0xFA)),
            new Point(0, 0.5), new Point(1, 0.5));

        /// <summary>Nothing underneath answers a click.</summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Marks every left-button release as handled after the base runs, including clicks on
            // the bare background and on pills that no longer hit-test.
            base.OnMouseLeftButtonUp(e);
            e.Handled = true;
        }

        /// <summary>
        /// Gives null when there is no Application, the key is missing or the resource has another
        /// type. Callers' fallbacks then apply.
        /// </summary>
        private static T? Resource<T>(string key) where T : class
            => Application.Current?.TryFindResource(key) as T;

        /// <summary>
        /// Falls back whenever the resource is missing or is not a Color.
        /// </summary>
        private static Color ResourceColor(string key, Color fallback)
            => Application.Current?.TryFindResource(key) is Color c ? c : fallback;
    }
}
