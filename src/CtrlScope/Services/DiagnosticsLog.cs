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

  /// <summary>
  /// Called from the UI, thread-pool and wheel hook threads, hence the lock; a failed write is
  /// swallowed so logging never stops the program.
  /// </summary>
  public static void Write(string message)
  {
    lock (Gate)
    {
      LastMessage = message;
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
      }
    }
  }
}
