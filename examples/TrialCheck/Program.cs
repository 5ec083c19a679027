// Checks CtrlScope's trial through TrialGuard and prints Status, RemainingDays and Message.
// Usage: dotnet run --project examples/TrialCheck -- <backend URL> <anon key> <trial days>
using TrialGuard;

if (args.Length != 3 || !int.TryParse(args[2], out var trialDays))
{
    Console.Error.WriteLine("usage: TrialCheck <backend URL> <anon key> <trial days>");
    return 2;
}

var config = new TrialConfig
{
    AppName = "CtrlScope",
    SupabaseUrl = args[0],
    SupabaseAnonKey = args[1],
    TrialDays = trialDays,
};

try
{
    var result = await TrialManager.CheckAsync(config);
    Console.WriteLine($"{result.Status} {result.RemainingDays} {result.Message}");
    return 0;
}
catch (ArgumentException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
