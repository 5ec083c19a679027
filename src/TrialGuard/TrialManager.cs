/*
 * Validates the config, obtains a hardware id, asks the trial service, and maps its answer to a
 * TrialResult. Any exception from the service call becomes a NetworkError result. Configuration
 * errors and failures in the hardware id provider are not caught and reach the caller.
 */
namespace TrialGuard;

public static class TrialManager
{
    public static Task<TrialResult> CheckAsync(TrialConfig config)
        => CheckCoreAsync(config, HwidGenerator.Generate);

    /// <summary>
    /// hwidProvider and serviceOverride let callers substitute the id source and the remote
    /// service; without an override, a new SupabaseTrialService is built on every call.
    /// </summary>
    internal static async Task<TrialResult> CheckCoreAsync(
        TrialConfig config,
        Func<string> hwidProvider,
        ITrialService? serviceOverride = null)
    {
        // Runs before the hwid is generated or the service is built, so a bad config throws
        // ArgumentException without any network call.
        ValidateConfig(config);

        var hwid = hwidProvider();
        var service = serviceOverride ?? new SupabaseTrialService(config);

        TrialCheckResult checkResult;
        try
        {
            checkResult = await service.CheckAsync(config.AppName, hwid, config.TrialDays);
        }
        catch (Exception)
        {
            const string mes = "ネットワークエラーが発生しました。インターネット接続を確認してください。";
            return new TrialResult(false, 0, mes, TrialStatus.NetworkError);
        }

        return BuildResult(checkResult);
    }

    private static void ValidateConfig(TrialConfig config)
    {
        if (string.IsNullOrEmpty(config.AppName))
            throw new ArgumentException("AppName は必須です。", nameof(config));
        if (string.IsNullOrEmpty(config.SupabaseUrl))
            throw new ArgumentException("SupabaseUrl は必須です。", nameof(config));
        if (string.IsNullOrEmpty(config.SupabaseAnonKey))
            throw new ArgumentException("SupabaseAnonKey は必須です。", nameof(config));
    }

    internal static TrialResult BuildResult(TrialCheckResult check)
    {
        if (check.IsValid)
        {
            var msg = $"お試し期間残り {check.RemainingDays} 日です。";
            return new TrialResult(true, check.RemainingDays, msg, TrialStatus.Active);
        }
        else
        {
            // An expired result always reports 0 remaining days, whatever the service returned.
            const string msg = "お試し期間は終了しました。ライセンスをご購入ください。";
            return new TrialResult(false, 0, msg, TrialStatus.Expired);
        }
    }
}
