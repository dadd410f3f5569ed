namespace Dalvidex.PcClient.Shared;

/// <summary>
/// BelmeRa's automatic-restart policy for its Windows service and
/// the machine-wide Scheduled Task that starts the service again every
/// minute, stated once.
/// </summary>
public static class ServiceRecovery
{
    /// <summary>
    /// Embedded in the sc failure and task arguments. The first two restarts wait 5000 ms each, and
    /// later ones wait 30000 ms.
    /// </summary>
    public const string ServiceName = "BelmeRa";
    /// <summary>
    /// The enable, disable, query and delete arguments all reuse this name, so renaming it orphans
    /// tasks already created.
    /// </summary>
    public const string KeepAliveTaskName = "BelmeRaKeepAlive";

    /// <summary>`sc failure` argument text. reset= stays nonzero so the restart actions apply again after a day.</summary>
    public static string FailureActionsArgs => $"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/30000";

    /// <summary>`schtasks` argument text for the machine-wide keep-alive companion to the service.</summary>
    public static string KeepAliveCreateArgs => $@"/create /tn ""{KeepAliveTaskName}"" /sc minute /mo 1 /ru SYSTEM /rl HIGHEST /f /tr ""sc.exe start {ServiceName}""";
    /// <summary>
    /// These act only on the task made by KeepAliveCreateArgs. The /f on delete skips the
    /// confirmation prompt.
    /// </summary>
    public static string KeepAliveQueryArgs => $@"/query /tn ""{KeepAliveTaskName}""";
    public static string KeepAliveEnableArgs => $@"/change /tn ""{KeepAliveTaskName}"" /enable";
    public static string KeepAliveDisableArgs => $@"/change /tn ""{KeepAliveTaskName}"" /disable";
    public static string KeepAliveDeleteArgs => $@"/delete /tn ""{KeepAliveTaskName}"" /f";
}
