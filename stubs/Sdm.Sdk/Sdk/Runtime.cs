// Stand-in for the SDM host SDK: the runtime participants the host starts and stops.
namespace SDM.Plugin.SDK;

/// <summary>Marks a module that the host loads by itself.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoRegisterAttribute : Attribute;

public enum RuntimeCriticality
{
    Optional
}

public sealed record RuntimeParticipantDescriptor(
    string Id,
    string Name,
    RuntimeCriticality Criticality,
    IReadOnlyList<string> DependsOn);

public interface ISdmRuntimeParticipant
{
    RuntimeParticipantDescriptor Descriptor { get; }

    Task InitializeAsync(CancellationToken ct);

    Task StartAsync(CancellationToken ct);

    Task OnApplicationReadyAsync(CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}
