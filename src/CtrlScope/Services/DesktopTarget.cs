namespace CtrlScope.Services;

/// <summary>
/// デスクトップのホストウィンドウと、その中のリストビュー。
/// </summary>
public sealed record DesktopTarget(nint Host, nint ListView);
