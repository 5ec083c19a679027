/*
 * Settings for a trial check; AppName, SupabaseUrl and SupabaseAnonKey must be non-empty, and
 * TrialDays defaults to 30.
 */
namespace TrialGuard;

public class TrialConfig
{
    public string AppName { get; set; } = string.Empty;
    public string SupabaseUrl { get; set; } = string.Empty;
    public string SupabaseAnonKey { get; set; } = string.Empty;
    public int TrialDays { get; set; } = 30;
}
