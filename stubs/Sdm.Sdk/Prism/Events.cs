// Stand-in for Prism's event aggregator (Prism is not served here): one shared event per type.
using System.Collections.Concurrent;

namespace Prism.Events;

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : class, new();
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly ConcurrentDictionary<Type, object> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : class, new() =>
        (TEvent)_events.GetOrAdd(typeof(TEvent), _ => new TEvent());
}

public class PubSubEvent<TPayload>
{
    private readonly List<Action<TPayload>> _subscribers = [];

    /// <summary>
    /// Unlike Prism, returns no SubscriptionToken and keeps the handler strongly referenced, not
    /// weakly.
    /// </summary>
    public void Subscribe(Action<TPayload> handler)
    {
        lock (_subscribers) _subscribers.Add(handler);
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] current;
        lock (_subscribers) current = [.. _subscribers];
        foreach (var handler in current)
            handler(payload);
    }
}
