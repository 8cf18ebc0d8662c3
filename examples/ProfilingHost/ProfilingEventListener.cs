// Listens on the generated EventSource "MelneLix-Mediator-Pipeline" and hands each event, mapped by
// 006's MediatorEventMapper, to a callback. Shared by the ProfilingHost example and the tests.
using System.Diagnostics.Tracing;
using MelneLix.Mediator.Profiling.Telemetry;

namespace MediatorHost;

public sealed class ProfilingEventListener(Action<ProfilingEventDto> onEvent) : EventListener
{
    // Set before the base constructor runs, which already reports the sources that exist.
    private readonly Action<ProfilingEventDto> _onEvent = onEvent;

    protected override void OnEventSourceCreated(EventSource eventSource)
    {
        if (eventSource.Name == "MelneLix-Mediator-Pipeline")
            EnableEvents(eventSource, EventLevel.Verbose);
    }

    protected override void OnEventWritten(EventWrittenEventArgs eventData) =>
        _onEvent(MediatorEventMapper.Map(eventData.EventName ?? "", eventData.EventId, eventData.TimeStamp,
            eventData.PayloadNames?.ToArray() ?? Array.Empty<string>(), eventData.Payload?.ToArray() ?? Array.Empty<object>()));
}
