/*
 * Contract for a remote trial check that returns validity and remaining days.
 */
namespace TrialGuard;

internal interface ITrialService
{
    Task<TrialCheckResult> CheckAsync(string appName, string hardwareId, int trialDays);
}

internal record TrialCheckResult(bool IsValid, int RemainingDays);
