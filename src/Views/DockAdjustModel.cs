using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using DORDEDOR.Media;

namespace DORDEDOR.Views;

/// One look's swatch: its id and its display name.
public readonly record struct DockAdjustSwatch(string Id, string Name);

/// Owns every decision the Adjust panel can be in: the selected look, strength,
/// speed, the phases, chip expansion, and the typed save name.
/// Nothing in here touches WPF or mpv, so every rule is unit-testable on its own.
public sealed class DockAdjustModel
{
    public const double MaximumSpeed = 1.5;

    // 60 fps material may slow to half speed; 30 fps material may not slow down.
    private const double SixtyFpsMinimumSpeed = 0.5;
    private const double ThirtyFpsMinimumSpeed = 1.0;

    // A drag that settles this close to 1.0x snaps to it, so "back to normal" is easy
    // to hit without leaving a "1.01x" in the saved name.
    private const double SpeedSnapWindow = 0.03;

    private readonly string _sourceTitle;

    public DockAdjustModel(string sourceTitle, bool is30Fps)
    {
        _sourceTitle = sourceTitle;
        MinimumSpeed = is30Fps ? ThirtyFpsMinimumSpeed : SixtyFpsMinimumSpeed;
        Swatches = Look.All.Select(look => new DockAdjustSwatch(look.Id, look.Name)).ToList();
    }

    // The window always opens on the unadjusted source.
    public string LookId { get; private set; } = Look.OriginalId;
    public double Strength { get; private set; } = 1.0;
    public double Speed { get; private set; } = 1.0;

    public DockAdjustPhase Phase { get; private set; } = DockAdjustPhase.Browsing;
    public DockAdjustChip ExpandedChip { get; private set; } = DockAdjustChip.None;

    public string TypedName { get; set; } = string.Empty;
    /// Null while the render is still extracting; 0..1 once progress lines arrive.
    public double? Progress { get; private set; }
    public string? ErrorMessage { get; private set; }

    public IReadOnlyList<DockAdjustSwatch> Swatches { get; }
    public double MinimumSpeed { get; }

    public int SelectedIndex
    {
        get
        {
            for (var i = 0; i < Swatches.Count; i++)
                if (string.Equals(Swatches[i].Id, LookId, StringComparison.Ordinal)) return i;
            // An unknown look id falls back to the first swatch instead of having no selection.
            return 0;
        }
    }

    public bool ShowsStrengthChip => !string.Equals(LookId, Look.OriginalId, StringComparison.Ordinal);

    /// Original at 100% and 1.0x is indistinguishable from the unedited wallpaper;
    /// saving is refused rather than writing a copy that looks identical.
    public bool CanSave =>
        Phase != DockAdjustPhase.Rendering
        && (!LookEngine.IsColourFree(LookId, Strength) || Math.Abs(RoundedSpeed - 1.0) > 1e-9);

    public string DefaultName => EditNameGenerator.Generate(_sourceTitle, RoundedSpeed, LookId, Strength);
    public string ResolvedName => EditNameGenerator.Resolve(TypedName, _sourceTitle, RoundedSpeed, LookId, Strength);

    public string SpeedChipLabel => Speed.ToString("0.0#", CultureInfo.InvariantCulture) + "×";
    public string StrengthChipLabel => $"{Math.Round(Strength * 100)}%";
    public string ProgressText => Progress.HasValue ? "Rendering your version…" : "Preparing the source…";

    /// The speed rounded to two decimal places.
    public double RoundedSpeed => Math.Round(Speed, 2);

    public bool SelectLook(string lookId)
    {
        if (!Look.IsKnown(lookId) || string.Equals(lookId, LookId, StringComparison.Ordinal))
            return false;
        LookId = lookId;
        // Leaving an adjustable look collapses an open strength chip, so no slider is left for a
        // look that hides it.
        if (!ShowsStrengthChip && ExpandedChip == DockAdjustChip.Strength)
            ExpandedChip = DockAdjustChip.None;
        return true;
    }

    public bool SetSpeed(double speed)
    {
        // The clamp range depends on frame rate, so on 30 fps material speeds below 1.0 are raised
        // to 1.0.
        var clamped = Math.Round(Math.Clamp(speed, MinimumSpeed, MaximumSpeed), 2);
        // The value is rounded before snapping, so 0.97 to 1.03 all become exactly 1.0. The exact
        // compare then keeps a no-op drag from reporting a change.
        if (clamped != 1.0 && Math.Abs(clamped - 1.0) <= SpeedSnapWindow + 1e-9) clamped = 1.0;
        if (clamped == Speed) return false;
        Speed = clamped;
        return true;
    }

    public bool SetStrength(double strength)
    {
        var clamped = Math.Clamp(strength, 0, 1);
        if (clamped == Strength) return false;
        Strength = clamped;
        return true;
    }

    public void ToggleChip(DockAdjustChip chip)
    {
        if (chip == DockAdjustChip.Strength && !ShowsStrengthChip) return;
        ExpandedChip = ExpandedChip == chip ? DockAdjustChip.None : chip;
    }

    public bool BeginNaming()
    {
        // A repeated call while naming or rendering does nothing. Entering naming seeds the field
        // with the generated default name.
        if (!CanSave || Phase != DockAdjustPhase.Browsing) return false;
        TypedName = DefaultName;
        ErrorMessage = null;
        Phase = DockAdjustPhase.Naming;
        return true;
    }

    public void BackOutOfNaming()
    {
        if (Phase != DockAdjustPhase.Naming) return;
        Phase = DockAdjustPhase.Browsing;
        ErrorMessage = null;
    }

    public void BeginRendering()
    {
        Phase = DockAdjustPhase.Rendering;
        Progress = null;
        ErrorMessage = null;
    }

    public void ReportProgress(double? fraction) => Progress = fraction;

    /// Keeps the typed name and remains in naming, so the next Enter is a clean retry.
    public void Fail(string message)
    {
        // A failure can arrive during rendering and always returns to naming with the message,
        // keeping TypedName as typed.
        Phase = DockAdjustPhase.Naming;
        Progress = null;
        ErrorMessage = message;
    }

    public DockAdjustKeyResult HandleKey(DockAdjustKey key)
    {
        // Rendering is not cancellable: keys are inert while the copy is being written.
        if (Phase == DockAdjustPhase.Rendering) return DockAdjustKeyResult.Ignored;

        switch (Phase)
        {
            case DockAdjustPhase.Browsing:
                return key switch
                {
                    DockAdjustKey.Escape => DockAdjustKeyResult.CancelAdjust,
                    _ => DockAdjustKeyResult.Ignored,
                };
            case DockAdjustPhase.Naming:
                return key switch
                {
                    DockAdjustKey.Enter => DockAdjustKeyResult.CommitSave,
                    DockAdjustKey.Escape => Back(),
                    _ => DockAdjustKeyResult.Ignored,
                };
        }
        return DockAdjustKeyResult.Ignored;

        DockAdjustKeyResult Back()
        {
            BackOutOfNaming();
            return DockAdjustKeyResult.BackOutOfNaming;
        }
    }
}

/// Maps a failure while applying a wallpaper to a sentence the user can act on.
public static class DockApplyErrors
{
    public const string Connection =
        "Couldn't download this wallpaper. Check your internet connection and try again.";

    public const string DiskFull =
        "Not enough free disk space for this wallpaper. Free up some space and try again.";

    public const string Generic = "Couldn't set this wallpaper. Try again.";

    // HRESULTs for the Win32 codes ERROR_HANDLE_DISK_FULL and ERROR_DISK_FULL.
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);
    private const int ErrorDiskFull = unchecked((int)0x80070070);

    public static string Describe(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // Disk-full is checked across the whole inner chain first, so an I/O error wrapped
            // inside a network exception still reports disk space.
            if (e is IOException && unchecked((uint)e.HResult) is
                unchecked((uint)ErrorHandleDiskFull) or
                unchecked((uint)ErrorDiskFull))
                return DiskFull;
        }

        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // An HTTP exception that carries a status code means the network worked, so it maps to
            // the generic message. This check must stay before the broader HttpRequestException
            // match below.
            if (e is HttpRequestException { StatusCode: not null })
                return Generic; // The server answered.
            if (e is Services.CloudFunctionsUnavailableException
                or HttpRequestException
                or HttpIOException
                or SocketException
                or TimeoutException
                or OperationCanceledException)
                return Connection;
        }

        return Generic;
    }
}

/// Turns download progress into the page's status line; unknown (null) progress
/// reads as preparing.
public static class DockApplyProgress
{
    public static string Label(double? fraction) =>
        fraction is { } value
            ? $"Downloading {(int)Math.Round(Math.Clamp(value, 0, 1) * 100)}%"
            : "Preparing";
}

/// <summary>Where the adjust flow stands.</summary>
public enum DockAdjustPhase { Browsing, Naming, Rendering }

/// <summary>The adjust chip whose slider is open.</summary>
public enum DockAdjustChip { None, Speed, Strength }

/// <summary>The keys the adjust flow reacts to.</summary>
public enum DockAdjustKey { Enter, Escape }

/// <summary>What a key does in the adjust flow.</summary>
public enum DockAdjustKeyResult { Ignored, CancelAdjust, CommitSave, BackOutOfNaming }
