/*
 * Decides whether an update may start by collecting readable blockers: a flow engine in a state
 * other than Idle or Manual, and each active critical operation. The update is allowed only when
 * no blocker is found.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Update.Services;

[Singleton]
public sealed class UpdateSafetyGate
{
    private readonly IFlowSystem _flowControl;
    private readonly ICriticalOperationRegistry _criticalOperations;

    public UpdateSafetyGate(
        IFlowSystem flowControl,
        ICriticalOperationRegistry criticalOperations)
    {
        _flowControl = flowControl;
        _criticalOperations = criticalOperations;
    }

    public UpdateGateResult Evaluate()
    {
        var blockers = new List<string>();
        // A missing service is reported as a blocker, so it stops the update instead of failing
        // the check.
        if (_flowControl is null)
            blockers.Add("Flow 状态服务不可用");
        else if (_flowControl.State is not FlowEngineState.Idle and not FlowEngineState.Manual)
            blockers.Add($"Flow 状态为 {_flowControl.State}（流程运行中不可更新）");

        if (_criticalOperations is null)
            blockers.Add("关键写入跟踪服务不可用");
        else
            blockers.AddRange(_criticalOperations.GetActiveOperations().Select(
                operation => $"关键操作进行中：{operation.OperationName}"));

        return new UpdateGateResult(blockers.Count == 0, blockers);
    }
}

public sealed record UpdateGateResult(
    bool Allowed,
    IReadOnlyList<string> Blockers)
{
    /// <summary>
    /// Blockers are joined with a full-width semicolon; an allowed result gives an empty string.
    /// </summary>
    public string Describe() => Allowed ? string.Empty : string.Join("；", Blockers);
}
