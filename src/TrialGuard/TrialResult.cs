/*
 * Immutable outcome handed to callers; only library code can construct it, and Status separates an
 * expired trial from an unreachable service.
 */
namespace TrialGuard;

public enum TrialStatus
{
    Active,
    Expired,
    NetworkError
}

public class TrialResult
{
    public bool IsValid { get; }
    public int RemainingDays { get; }
    public string Message { get; }
    public TrialStatus Status { get; }

    internal TrialResult(bool isValid, int remainingDays, string message, TrialStatus status)
    {
        IsValid = isValid;
        RemainingDays = remainingDays;
        Message = message;
        Status = status;
    }
}
