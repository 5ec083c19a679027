using System.IO;
using System.Text.Json;
using CtrlScope.Models;

namespace CtrlScope.Services;

/// <summary>
/// Keeps AppSettings in settings.json beside the diagnostics log. Saves are debounced so that
/// dragging a slider writes the file once, shortly after the last change.
/// </summary>
public sealed class SettingsService
{
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);
    private static readonly string FilePath = Path.Combine(
        Path.GetDirectoryName(DiagnosticsLog.FilePath)!,
        "settings.json");

    private readonly object _gate = new();
    private readonly Timer _saveTimer;
    private AppSettings? _pending;

    public SettingsService()
    {
        // One-shot timer; each RequestSave restarts it.
        _saveTimer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// A missing, unreadable or malformed file gives the defaults; either way the result is
    /// normalised.
    /// </summary>
    public AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagnosticsLog.Write($"設定の読み込みに失敗しました: {ex.Message}");
        }

        settings ??= new AppSettings();
        settings.Normalize();
        return settings;
    }

    public void RequestSave(AppSettings settings)
    {
        lock (_gate)
        {
            _pending = settings;
        }
        _saveTimer.Change(SaveDelay, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Writes the pending settings at once; with nothing pending nothing is written.
    /// </summary>
    public void Flush()
    {
        // The write stays under the lock so a timer flush and a UI flush never overlap.
        lock (_gate)
        {
            if (_pending is not { } settings) return;
            _pending = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagnosticsLog.Write($"設定の保存に失敗しました: {ex.Message}");
            }
        }
    }
}
