/*
 * Holds two fixed style presets, one dark and one light, each giving colors, font sizes and a
 * series palette. FromMode picks one of them from a mode string. A renderer then reads colors and
 * sizes from that instance and calls SeriesColor to cycle the palette by series index. Every
 * setter is private, so only the object initializers in this class fill the values, and the
 * presets do not change after they are built.
 */
using System.Drawing;

namespace RalvoNix.Charts;

/// <summary>
/// Dark/light render style for the chart renderer and the Grasshopper components.
///
/// Mode is chosen per-component by a "ui_mode" string input.
/// </summary>
public sealed class ChartStyle {
    /// <summary>
    /// Grid, AxisLine, SubtleText and PanelBorder are white with partial alpha here, so they tint
    /// whatever lies beneath them, and PanelFill repeats Background.
    /// </summary>
    public static readonly ChartStyle Dark = new() {
        Background = ColorTranslator.FromHtml("#1a1e2e"),
        Foreground = ColorTranslator.FromHtml("#e8ecf1"),
        Accent = ColorTranslator.FromHtml("#ff8a3d"),
        Grid = Color.FromArgb(90, 255, 255, 255),
        AxisLine = Color.FromArgb(150, 255, 255, 255),
        SubtleText = Color.FromArgb(160, 255, 255, 255),
        PanelFill = ColorTranslator.FromHtml("#1a1e2e"),
        PanelBorder = Color.FromArgb(40, 255, 255, 255),
        SeriesPalette = new[] {
            ColorTranslator.FromHtml("#ff8a3d"), ColorTranslator.FromHtml("#00d4ff"),
            ColorTranslator.FromHtml("#e91e8f"), ColorTranslator.FromHtml("#33dfff"),
            ColorTranslator.FromHtml("#f95a50"), ColorTranslator.FromHtml("#e8ecf1"),
            ColorTranslator.FromHtml("#6a6e8b"), ColorTranslator.FromHtml("#2a2d43"),
        },
    };

    /// <summary>
    /// Every color in this preset is opaque, and panels are filled plain white rather than with the
    /// background color.
    /// </summary>
    public static readonly ChartStyle Light = new() {
        Background = ColorTranslator.FromHtml("#f1f3f8"),
        Foreground = ColorTranslator.FromHtml("#2a2d43"),
        Accent = ColorTranslator.FromHtml("#f95a50"),
        Grid = ColorTranslator.FromHtml("#e2e8f0"),
        AxisLine = ColorTranslator.FromHtml("#6a6e8b"),
        SubtleText = ColorTranslator.FromHtml("#6a6e8b"),
        PanelFill = Color.White,
        PanelBorder = ColorTranslator.FromHtml("#e2e8f0"),
        SeriesPalette = new[] {
            ColorTranslator.FromHtml("#f95a50"), ColorTranslator.FromHtml("#ff8a3d"),
            ColorTranslator.FromHtml("#2a2d43"), ColorTranslator.FromHtml("#6a6e8b"),
            ColorTranslator.FromHtml("#94a3b8"), ColorTranslator.FromHtml("#00d4ff"),
            ColorTranslator.FromHtml("#e91e8f"), ColorTranslator.FromHtml("#33dfff"),
        },
    };

    /// <summary>
    /// Neither preset sets the font fields, so both styles share these defaults.
    /// </summary>
    public string FontFamily { get; private set; } = "Inter";
    public float TitleSize { get; private set; } = 6.5f;
    public float LabelSize { get; private set; } = 5.5f;
    public float TickSize { get; private set; } = 4.5f;
    public Color Background { get; private set; }
    public Color Foreground { get; private set; }
    public Color Accent { get; private set; }
    public Color Grid { get; private set; }
    public Color AxisLine { get; private set; }
    public Color SubtleText { get; private set; }
    public Color PanelFill { get; private set; }
    public Color PanelBorder { get; private set; }
    /// <summary>
    /// An empty palette is allowed, and SeriesColor then falls back to Accent.
    /// </summary>
    public Color[] SeriesPalette { get; private set; } = System.Array.Empty<Color>();

    /// <summary>"light" selects the light style; anything else (or empty) → dark.</summary>
    public static ChartStyle FromMode(string? mode)
        => string.IsNullOrWhiteSpace(mode) ? Dark
         : mode.Trim().ToLowerInvariant() == "light" ? Light
         : Dark;

    /// <summary>
    /// The double modulo wraps any index into the palette, including negative ones: with 8 colors,
    /// index 9 gives 1 and index -1 gives ((-1 % 8) + 8) % 8 = 7.
    /// </summary>
    public Color SeriesColor(int index)
        => SeriesPalette is { Length: > 0 }
            ? SeriesPalette[((index % SeriesPalette.Length) + SeriesPalette.Length) % SeriesPalette.Length]
            : Accent;
}
