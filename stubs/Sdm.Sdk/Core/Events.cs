// Stand-in for the SDM host's toast event: the shell shows what is published on it.
using Prism.Events;

namespace SDM.Core.Events;

public enum ToastLevel
{
    Info,
    Warning
}

public sealed record ToastMessage(string Text, ToastLevel Level, int DurationMs);

public sealed class ToastEvent : PubSubEvent<ToastMessage>;

public static class ToastExtensions
{
    public static void PublishToast(this IEventAggregator events, string text, ToastLevel level, int durationMs) =>
        events.GetEvent<ToastEvent>().Publish(new ToastMessage(text, level, durationMs));
}
