/*
 * Holds the saved overlay and magnifier settings and converts them to and from OverlayAppearance,
 * storing the color as a hex string through ColorHex. Normalize repairs loaded values: it limits
 * the overlay trigger to modifier keys, keeps the magnifier key apart from it with Overlaps, snaps
 * the zoom to quarter steps and stamps the current version.
 */
using System;
using System.Windows.Media;

namespace CtrlScope.Models;

public enum TriggerKey
{
    RightControl,
    EitherControl,
    Shift,
    Alt,
    F6,
    F7,
    F8,
    F9,
    LeftShift,
    RightShift,
}

public static class TriggerKeyExtensions
{
    /// <summary>
    /// Enum.IsDefined rejects integers cast to TriggerKey that match no member.
    /// </summary>
    public static bool IsValid(TriggerKey key) => Enum.IsDefined(key);

    /// <summary>
    /// Keys overlap when equal, when both are control choices, or when generic Shift meets
    /// LeftShift or RightShift; LeftShift and RightShift do not overlap each other.
    /// </summary>
    public static bool Overlaps(this TriggerKey first, TriggerKey second)
    {
        bool IsLeftRight(TriggerKey key) => key is TriggerKey.LeftShift or TriggerKey.RightShift;
        var sharesGenericHardwareKey = first is TriggerKey.Shift && IsLeftRight(second)
            || second is TriggerKey.Shift && IsLeftRight(first);
        return first == second
            || first is TriggerKey.RightControl or TriggerKey.EitherControl && second is TriggerKey.RightControl or TriggerKey.EitherControl
            || sharesGenericHardwareKey;
    }
}

public sealed class AppSettings
{
    public const int CurrentVersion = 3;

    public int Version { get; set; } = CurrentVersion;
    public double Radius { get; set; } = OverlayAppearance.Default.Radius;
    public double BorderThickness { get; set; } = OverlayAppearance.Default.BorderThickness;
    public string BorderColor { get; set; } = ColorHex.ToHex(OverlayAppearance.Default.BorderColor);
    public double BorderOpacity { get; set; } = OverlayAppearance.Default.BorderOpacity;
    /// <summary>
    /// With no initializer this starts as RightControl, the first enum member.
    /// </summary>
    public TriggerKey TriggerKey { get; set; }
    public TriggerKey MagnifierTriggerKey { get; set; } = TriggerKey.F8;
    public double MagnifierZoom { get; set; } = 2.0;
    public bool WindowPeelingEnabled { get; set; }

    /// <summary>
    /// A BorderColor that does not parse falls back to the default border color.
    /// </summary>
    public OverlayAppearance ToAppearance() => new(
        Radius,
        BorderThickness,
        ColorHex.Parse(BorderColor, OverlayAppearance.Default.BorderColor),
        BorderOpacity);

    public static AppSettings FromAppearance(
        OverlayAppearance appearance,
        TriggerKey triggerKey,
        TriggerKey magnifierTriggerKey,
        double magnifierZoom,
        bool windowPeelingEnabled = false) => new()
        {
            Radius = appearance.Radius,
            BorderThickness = appearance.BorderThickness,
            BorderColor = ColorHex.ToHex(appearance.BorderColor),
            BorderOpacity = appearance.BorderOpacity,
            TriggerKey = triggerKey,
            MagnifierTriggerKey = magnifierTriggerKey,
            MagnifierZoom = magnifierZoom,
            WindowPeelingEnabled = windowPeelingEnabled
        };

    public void Normalize()
    {
        // Accepts only RightControl, EitherControl, Shift, Alt, LeftShift and RightShift; F6 to F9
        // and undefined values become RightControl.
        if (TriggerKey is not (>= TriggerKey.RightControl and <= TriggerKey.Alt
            or TriggerKey.LeftShift or TriggerKey.RightShift))
            TriggerKey = TriggerKey.RightControl;
        // Runs after the trigger check, so the F8 fallback cannot collide, since no accepted
        // trigger is a function key.
        if (!TriggerKeyExtensions.IsValid(MagnifierTriggerKey) || TriggerKeyExtensions.Overlaps(TriggerKey, MagnifierTriggerKey))
            MagnifierTriggerKey = TriggerKey.F8;
        MagnifierZoom = double.IsFinite(MagnifierZoom) ? MagnifierZoom : 2.0;
        // Clamps to 1.5 to 4.0, then rounds to quarter steps half-to-even: 2.6 gives 10.4, then
        // 10, so 2.5; 2.625 gives 10.5, which also rounds to 10.
        MagnifierZoom = Math.Round(Math.Clamp(MagnifierZoom, 1.5, 4.0) * 4.0) / 4.0;
        Version = CurrentVersion;
    }
}

internal static class ColorHex
{
    /// <summary>
    /// Always writes eight digits with alpha first, so the output parses back through the
    /// eight-digit branch.
    /// </summary>
    public static string ToHex(Color color) =>
        $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    public static Color Parse(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;
        var value = hex.TrimStart('#');
        try
        {
            // Six digits give an opaque color, so FF8000 becomes alpha 255, red 255, green 128,
            // blue 0; eight digits read alpha first; other lengths return the fallback.
            return value.Length switch
            {
                6 => Color.FromArgb(
                    0xff,
                    Convert.ToByte(value[0..2], 16),
                    Convert.ToByte(value[2..4], 16),
                    Convert.ToByte(value[4..6], 16)),
                8 => Color.FromArgb(
                    Convert.ToByte(value[0..2], 16),
                    Convert.ToByte(value[2..4], 16),
                    Convert.ToByte(value[4..6], 16),
                    Convert.ToByte(value[6..8], 16)),
                _ => fallback
            };
        }
        catch (FormatException)
        {
            // A non-hex pair makes Convert.ToByte throw, which ends here.
            return fallback;
        }
    }
}
