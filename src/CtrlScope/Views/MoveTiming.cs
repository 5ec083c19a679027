namespace CtrlScope.Views;

/// <summary>
/// 移動1回の内訳（ティック単位）。
/// </summary>
public readonly record struct MoveTiming(
    long SetWindowPosTicks,
    long BrushTicks);
