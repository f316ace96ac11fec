/*
 * Exercises DockAdjustModel, the state behind adjusting a loop: choosing a look, strength and
 * speed, the strength chip, naming, rendering and failing, and which keys each phase accepts. It
 * also covers DockApplyErrors.Describe and DockApplyProgress.Label, which turn an apply's
 * exception and download fraction into text. CanSave follows whether the settings differ from the
 * source.
 */
using System.Net;
using DORDEDOR.Views;

namespace DORDEDOR.Tests;

public class DockAdjustModelTests
{
    [Fact]
    public void An_unchanged_source_cannot_be_saved_and_any_change_can()
    {
        var model = new DockAdjustModel("Neon", is30Fps: false);
        Assert.False(model.CanSave);
        // With nothing changed, naming cannot begin either.
        Assert.False(model.BeginNaming());

        Assert.True(model.SelectLook("solaris"));
        Assert.True(model.CanSave);
        // Zero strength counts as no change, so CanSave falls back to false even with solaris
        // selected; a new speed makes it true again.
        Assert.True(model.SetStrength(0));
        Assert.False(model.CanSave);
        Assert.True(model.SetSpeed(1.25));
        Assert.True(model.CanSave);
    }

    /// <summary>
    /// At normal frame rate, 0.2 is raised to 0.5 and 3.0 lowered to 1.5. At 30 fps, 0.7 lands on
    /// 1.0, so nothing changes. A value of 1.03 snaps to 1.0, 1.04 stays as it is, and 1.234 rounds
    /// to 1.23.
    /// </summary>
    [Theory]
    [InlineData(false, 0.2, 0.5, true)]
    [InlineData(false, 3.0, 1.5, true)]
    [InlineData(true, 0.7, 1.0, false)]
    // Close to 1.0x snaps back to it, which is no change.
    [InlineData(false, 1.03, 1.0, false)]
    [InlineData(false, 1.04, 1.04, true)]
    [InlineData(false, 1.234, 1.23, true)]
    public void Speed_is_clamped_by_frame_rate_rounded_and_snapped(bool is30Fps, double drag, double speed, bool changed)
    {
        var model = new DockAdjustModel("Neon", is30Fps);
        Assert.Equal(changed, model.SetSpeed(drag));
        Assert.Equal(speed, model.Speed);
    }

    [Fact]
    public void Strength_chip_belongs_to_adjustable_looks_only()
    {
        var model = new DockAdjustModel("Neon", false);
        // Before an adjustable look is chosen, toggling Strength opens nothing, and an unknown
        // look id is refused.
        model.ToggleChip(DockAdjustChip.Strength);
        Assert.Equal(DockAdjustChip.None, model.ExpandedChip);
        Assert.False(model.SelectLook("no-such-look"));

        model.SelectLook("ash");
        model.ToggleChip(DockAdjustChip.Strength);
        Assert.Equal(DockAdjustChip.Strength, model.ExpandedChip);
        // Choosing the look already selected returns false; switching to original closes the open
        // strength chip.
        Assert.False(model.SelectLook("ash"));
        model.SelectLook("original");
        Assert.Equal(DockAdjustChip.None, model.ExpandedChip);
    }

    [Fact]
    public void Naming_seeds_the_name_and_a_failed_save_returns_to_it_with_the_error()
    {
        var model = new DockAdjustModel("Neon", false);
        model.SetSpeed(1.5);
        // While browsing, Escape cancels the whole adjust and Enter does nothing until naming
        // begins.
        Assert.Equal(DockAdjustKeyResult.CancelAdjust, model.HandleKey(DockAdjustKey.Escape));
        Assert.Equal(DockAdjustKeyResult.Ignored, model.HandleKey(DockAdjustKey.Enter));

        Assert.True(model.BeginNaming());
        // The seeded name joins the source name with the speed and a × sign; a second BeginNaming
        // is refused while naming.
        Assert.Equal("Neon 1.5×", model.TypedName);
        Assert.False(model.BeginNaming());
        model.TypedName = "Fast neon";
        Assert.Equal(DockAdjustKeyResult.CommitSave, model.HandleKey(DockAdjustKey.Enter));

        // While rendering, saving is off and Escape is ignored. Fail returns to naming with the
        // typed name kept and the error shown, and Escape from there goes back to browsing and
        // clears the error.
        model.BeginRendering();
        Assert.False(model.CanSave);
        Assert.Equal(DockAdjustKeyResult.Ignored, model.HandleKey(DockAdjustKey.Escape));
        model.Fail("Disk full");
        Assert.Equal((DockAdjustPhase.Naming, "Fast neon", "Disk full"), (model.Phase, model.ResolvedName, model.ErrorMessage));

        Assert.Equal(DockAdjustKeyResult.BackOutOfNaming, model.HandleKey(DockAdjustKey.Escape));
        Assert.Equal((DockAdjustPhase.Browsing, (string?)null), (model.Phase, model.ErrorMessage));
    }

    /// <summary>
    /// Describe looks into inner exceptions. An HttpRequestException wrapping an IOException with
    /// this HResult maps to DiskFull, and a plain IOException or a 404 maps to Generic. A
    /// TaskCanceledException inside an InvalidOperationException maps to Connection.
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new HttpRequestException("x", new IOException("disk", unchecked((int)0x80070070))), DockApplyErrors.DiskFull },
        { new IOException("other"), DockApplyErrors.Generic },
        { new HttpRequestException("x", null, HttpStatusCode.NotFound), DockApplyErrors.Generic },
        { new InvalidOperationException("x", new TaskCanceledException()), DockApplyErrors.Connection },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Apply_failures_map_to_a_sentence_the_user_can_act_on(Exception ex, string expected)
        => Assert.Equal(expected, DockApplyErrors.Describe(ex));

    /// <summary>
    /// 0.456 shows as 46%, so the fraction is rounded rather than cut off; 1.7 is capped at 100%,
    /// and no fraction at all reads Preparing.
    /// </summary>
    [Theory]
    [InlineData(null, "Preparing")]
    [InlineData(0.456, "Downloading 46%")]
    [InlineData(1.7, "Downloading 100%")]
    public void Download_progress_reads_as_a_percentage(double? fraction, string expected)
        => Assert.Equal(expected, DockApplyProgress.Label(fraction));
}
