namespace DalvaRia.Mcp.Contracts;

/// <summary>
/// Server-wide preflight policy defaults; a spec's enterprise_policy can only add to them.
/// </summary>
public sealed class SYSAFEN_PreflightEnterpriseOptions
{
    public bool AllowEveryMinuteScheduleWithoutThrottling { get; set; }
}
