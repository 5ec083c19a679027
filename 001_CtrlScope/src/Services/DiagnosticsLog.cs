using System;
using System.IO;

namespace CtrlScope.Services;

public static class DiagnosticsLog
{
  private static readonly object Gate = new();
  public static string? LastMessage { get; private set; }

  /// <summary>
  /// Per-user location, so no admin rights are needed to write it.
  /// </summary>
  public static string FilePath { get; } = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "CtrlScope",
      "diagnostics.log");
}
