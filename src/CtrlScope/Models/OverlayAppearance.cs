/*
 * Immutable overlay look: radius, border thickness, color and opacity, plus defaults.
 */
using System.Windows.Media;

namespace CtrlScope.Models;

public sealed record OverlayAppearance(double Radius, double BorderThickness, Color BorderColor, double BorderOpacity)
{
    public static OverlayAppearance Default { get; } = new(120, 3.0, Colors.White, 1.0);
}
