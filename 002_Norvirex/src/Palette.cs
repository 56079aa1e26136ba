using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Norvirex;

/// <summary>
/// The app's colours for the light or the dark theme: inks, surfaces and lines, the blue series
/// accent, the status colours, and the desk's bars, table and selection. The tints match the
/// fixed ones the screens use (MTint, MSideNav, MDeskChip, Lw).
/// </summary>
public sealed class Palette(bool dark)
{
    public bool Dark { get; } = dark;

    static IBrush B(bool d, uint light, uint night) => new ImmutableSolidColorBrush(d ? night : light);

    // text
    public readonly IBrush ink1 = B(dark, 0xFF1C1E22, 0xFFECEDEF);
    public readonly IBrush ink2 = B(dark, 0xFF464A52, 0xFFC3C5CA);
    public readonly IBrush inkMuted = B(dark, 0xFF7A7F87, 0xFF8E9198);
    public readonly IBrush zentoInk = B(dark, 0xFF1C1E22, 0xFFECEDEF);

    // surfaces and lines
    public readonly IBrush bg = B(dark, 0xFFF5F6F8, 0xFF18191B);
    public readonly IBrush surface1 = B(dark, 0xFFFFFFFF, 0xFF252629);
    public readonly IBrush plane = B(dark, 0xFFEEF0F3, 0xFF2F3032);
    public readonly IBrush wash = B(dark, 0x0F000000, 0x17FFFFFF);
    public readonly IBrush rowhover = B(dark, 0xFFF3F5F8, 0xFF2C2D31);
    public readonly IBrush rowline = B(dark, 0xFFECEEF1, 0xFF313236);
    public readonly IBrush border = B(dark, 0xFFDADDE2, 0xFF3A3B40);
    public readonly IBrush pop = B(dark, 0xFFFFFFFF, 0xFF3A3B40);
    public readonly IBrush scrim = B(dark, 0x66000000, 0x99000000);
    public readonly IBrush clgroup = B(dark, 0xFFFFFFFF, 0xFF252629);
    public readonly IBrush clgroupPress = B(dark, 0xFFF0F2F5, 0xFF313236);
    public readonly IBrush picked = B(dark, 0xFFE3EEFA, 0xFF222C38);
    public readonly IBrush avatar = B(dark, 0xFF2A78D6, 0xFF2F6FC0);

    // the series accent
    public readonly IBrush series1 = B(dark, 0xFF2A78D6, 0xFF3B86E0);
    public readonly IBrush seriesInk = B(dark, 0xFF1F63B8, 0xFF7DB2F0);
    public readonly IBrush onSeries = B(dark, 0xFFFFFFFF, 0xFFFFFFFF);
    public readonly IBrush alink = B(dark, 0xFF1F63B8, 0xFF7DB2F0);

    // status
    public readonly IBrush good = B(dark, 0xFF0B775C, 0xFF5FD0A8);
    public readonly IBrush warning = B(dark, 0xFFC27A00, 0xFFF5B301);
    public readonly IBrush critical = B(dark, 0xFFD94841, 0xFFFF9C94);

    // icons
    public readonly IBrush icon = B(dark, 0xFF5F646C, 0xFFA9ACB2);
    public readonly IBrush icon2 = B(dark, 0xFF7A7F87, 0xFF8E9198);
    public readonly IBrush iconMuted = B(dark, 0xFFA3A7AE, 0xFF6E7178);
    public readonly IBrush iconInk = B(dark, 0xFF0E8A6B, 0xFF4CC9A0);

    // charts
    public readonly IBrush baseline = B(dark, 0xFFC4C8CE, 0xFF55585E);
    public readonly IBrush grid = B(dark, 0xFFEEF0F3, 0xFF2F3033);
    /// current, then older debts, in the order AgeBar draws its shares
    public readonly IBrush[] age =
    [
        B(dark, 0xFF12A37F, 0xFF3CC79E), B(dark, 0xFFE0A100, 0xFFF5B301),
        B(dark, 0xFFE07A1F, 0xFFFF9F5A), B(dark, 0xFFD94841, 0xFFFF7B72),
    ];

    // the picking bar and boxes, and the sample tag
    public readonly IBrush pickBar = B(dark, 0xFF1F2329, 0xFF3A3B40);
    public readonly IBrush pickBarInk = B(dark, 0xFFFFFFFF, 0xFFF2F2F3);
    public readonly IBrush pickBarPlain = B(dark, 0xFF3A3F47, 0xFF505157);
    public readonly IBrush pickBoxEdge = B(dark, 0xFFB5BAC1, 0xFF6A6D74);
    public readonly IBrush pickBoxFill = B(dark, 0xFFFFFFFF, 0xFF2A2B2F);
    public readonly IBrush sampleTag = B(dark, 0xFFFDF0CC, 0xFF3D3214);
    public readonly IBrush sampleTagInk = B(dark, 0xFF8A5A00, 0xFFF5B301);

    // caption buttons
    public readonly IBrush capHover = B(dark, 0x1A000000, 0x1AFFFFFF);
    public readonly IBrush capPress = B(dark, 0x33000000, 0x33FFFFFF);
    public readonly IBrush capClose = B(dark, 0xFFE81123, 0xFFE81123);
    public readonly IBrush capClosePress = B(dark, 0xFFF1707A, 0xFFF1707A);

    // the desk: side rail, bars, tabs, table and selection
    public readonly IBrush deskSide = B(dark, 0xFFF0F1F4, 0xFF1F2023);
    public readonly IBrush deskBar = B(dark, 0xFFF7F8FA, 0xFF232427);
    public readonly IBrush deskTabOff = B(dark, 0xFFE9EBEE, 0xFF1A1B1D);
    public readonly IBrush deskLine = B(dark, 0xFFDCDFE4, 0xFF34353A);
    public readonly IBrush deskField = B(dark, 0xFFECEEF1, 0xFF2C2D31);
    public readonly IBrush deskTable = B(dark, 0xFFFFFFFF, 0xFF1B1C1E);
    public readonly IBrush deskZebra = B(dark, 0xFFF7F9FB, 0xFF202124);
    public readonly IBrush deskSel = B(dark, 0xFF246DC8, 0xFF2F6FC0);
    public readonly IBrush deskSelDim = B(dark, 0xFF9AA3AE, 0xFF4A4E56);
    public readonly IBrush deskSelSoft = B(dark, 0xFFE1ECFA, 0xFF1C2E47);
}
