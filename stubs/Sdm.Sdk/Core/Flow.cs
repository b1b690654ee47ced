// Stand-in for the SDM host's flow engine: only its state, which the host sets.
namespace SDM.Flow.Abstractions;

public enum FlowEngineState
{
    Idle,
    Manual,
    Running
}

public interface IFlowSystem
{
    FlowEngineState State { get; }
}

public sealed class FlowSystem : IFlowSystem
{
    public FlowEngineState State { get; set; } = FlowEngineState.Idle;
}
