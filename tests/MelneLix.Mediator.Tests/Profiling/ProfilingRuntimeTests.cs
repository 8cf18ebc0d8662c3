/*
 * Sends real requests, a stream and a notification through a small mediator whose container was
 * set up by AddMediatorProfiling, then checks the events a ProfilingEventListener captured. The
 * fixture builds the container once and queues every event; because the queue is shared by all
 * tests, each test filters it by its own request or notification type. The tests check what the
 * caller sees (results and the logs components append to their request) and the event names and
 * type fields. The last test snapshots the static TimedProcessorRegistry to show that calling
 * AddMediatorProfiling again, on the same or on a new collection, changes neither the
 * registrations nor the captured types.
 */
using System.Collections.Concurrent;
using MediatorHost;
using MelneLix.Mediator.Abstractions;
using MelneLix.Mediator.Profiling.Generated;
using MelneLix.Mediator.Profiling.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using ProfiledApp;

namespace MelneLix.Mediator.Tests.Profiling;

/// <summary>
/// The processor registry is static and events are process-wide, so AddMediatorProfiling runs once
/// here and each test asserts on its own request type.
/// </summary>
public sealed class ProfilingFixture : IDisposable
{
    /// <summary>
    /// Events can be added while tests read, so a concurrent queue lets Enqueue and the filtering
    /// queries below run side by side.
    /// </summary>
    private readonly ConcurrentQueue<ProfilingEventDto> _events = new();
    private readonly ProfilingEventListener _listener;

    public ProfilingFixture()
    {
        // The listener exists before any request is sent, so events from the first test are not
        // missed.
        _listener = new ProfilingEventListener(_events.Enqueue);
        // Profiling is added after every component is registered, so it sees the full set listed
        // in AddComponents.
        AddComponents(Services).AddMediatorProfiling();
        Mediator = new MiniMediator(Services.BuildServiceProvider());
    }

    /// <summary>
    /// Public and static so the last test can build a second, identical collection; registration
    /// order matters, since the tests expect components to run and be reported in this order.
    /// </summary>
    public static IServiceCollection AddComponents(IServiceCollection services)
    {
        services.AddTransient<IRequestHandler<Greet, string>, GreetHandler>();
        // The open generic behavior applies to every request type; its events name it with the
        // arity suffix, AuditBehavior`2.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(AuditBehavior<,>));
        services.AddTransient<IRequestPreProcessor<Greet>, FirstPreProcessor>();
        services.AddTransient<IRequestPreProcessor<Greet>, SecondPreProcessor>();
        services.AddTransient<IRequestPostProcessor<Greet, string>, GreetPostProcessor>();
        services.AddTransient<IRequestPostProcessor<Greet, string>, LastPostProcessor>();
        services.AddTransient<IRequestHandler<Explode, int>, ExplodeHandler>();
        // Three exception handlers in this order: the Explode test expects the first to only log,
        // the second to handle, and the third never to run.
        services.AddTransient<IRequestExceptionHandler<Explode, int>, LogOnlyExceptionHandler>();
        services.AddTransient<IRequestExceptionHandler<Explode, int>, HandlingExceptionHandler>();
        services.AddTransient<IRequestExceptionHandler<Explode, int>, LateExceptionHandler>();
        services.AddTransient<IStreamRequestHandler<CountTo, int>, CountToHandler>();
        services.AddTransient<IStreamPipelineBehavior<CountTo, int>, PassThroughStreamBehavior>();
        services.AddTransient<INotificationHandler<Joined>, WelcomeHandler>();
        services.AddTransient<INotificationHandler<Joined>, AuditJoinHandler>();
        return services;
    }

    public ServiceCollection Services { get; } = new();

    public MiniMediator Mediator { get; }

    /// <summary>
    /// Request events are matched by their RequestType; notification events carry NotificationType
    /// instead, which EventsOfNotification reads.
    /// </summary>
    public ProfilingEventDto[] EventsOf(string requestType) => _events.Where(e => e.RequestType == requestType).ToArray();

    public ProfilingEventDto[] EventsOfNotification(string notificationType) => _events.Where(e => e.NotificationType == notificationType).ToArray();

    public void Dispose() => _listener.Dispose();
}

public class ProfilingRuntimeTests(ProfilingFixture fixture) : IClassFixture<ProfilingFixture>
{
    /// <summary>
    /// Keeps events with one name and projects one field, turning null into "" so a missing field
    /// fails the equality check as an empty entry.
    /// </summary>
    private static string[] Names(IEnumerable<ProfilingEventDto> events, string eventName, Func<ProfilingEventDto, string?> field) =>
        events.Where(e => e.EventName == eventName).Select(e => field(e) ?? "").ToArray();

    [Fact]
    public async Task Request_gives_handler_and_component_events_under_one_pipeline_id()
    {
        var request = new Greet();

        Assert.Equal("hello", await fixture.Mediator.Send<Greet, string>(request));

        // The log order shows both pre-processors running first, then the behavior wrapping the
        // handler, then both post-processors.
        Assert.Equal(new[] { "first", "second", "behavior", "handler", "post", "last" }, request.Log);
        var events = fixture.EventsOf(nameof(Greet));
        Assert.Equal(new[] { "GreetHandler" }, Names(events, "HandlerStart", e => e.HandlerType));
        Assert.Equal(new[] { "GreetHandler" }, Names(events, "HandlerStop", e => e.HandlerType));
        // Pre-processors, post-processors and the behavior all report as BehaviorStart and
        // BehaviorStop, in the order they ran.
        var components = new[] { "FirstPreProcessor", "SecondPreProcessor", "AuditBehavior`2", "GreetPostProcessor", "LastPostProcessor" };
        Assert.Equal(components, Names(events, "BehaviorStart", e => e.BehaviorType));
        Assert.Equal(components, Names(events, "BehaviorStop", e => e.BehaviorType));
        // Every event of this single send carries the same pipeline execution id.
        Assert.Single(events.Select(e => e.PipelineExecutionId).Distinct());
    }

    [Fact]
    public async Task Throwing_handler_gives_HandlerException_and_the_first_handling_exception_handler_wins()
    {
        var request = new Explode();

        // The exception is handled, so Send completes with 0 instead of throwing.
        Assert.Equal(0, await fixture.Mediator.Send<Explode, int>(request));

        // Only two entries: once the second handler has handled the exception, the third handler
        // adds nothing.
        Assert.Equal(new[] { "log", "handle" }, request.Log);
        // Exactly one HandlerException event, naming the handler and the exception type by short
        // name.
        var failure = Assert.Single(fixture.EventsOf(nameof(Explode)), e => e.EventName == "HandlerException");
        Assert.Equal(("ExplodeHandler", "InvalidOperationException"), (failure.HandlerType, failure.ExceptionType));
    }

    [Fact]
    public async Task Stream_gives_started_completed_and_stream_behavior_events()
    {
        var items = new List<int>();
        await foreach (var item in fixture.Mediator.CreateStream<CountTo, int>(new CountTo(3)))
            items.Add(item);

        Assert.Equal(new[] { 1, 2, 3 }, items);
        var events = fixture.EventsOf(nameof(CountTo));
        Assert.Equal(new[] { "CountToHandler" }, Names(events, "StreamStarted", e => e.HandlerType));
        // StreamCompleted carries the item count, matching the three items yielded.
        Assert.Equal(3, Assert.Single(events, e => e.EventName == "StreamCompleted").ItemCount);
        // The stream behavior reports its own completion with the same count of 3.
        var behavior = Assert.Single(events, e => e.EventName == "StreamBehaviorCompleted");
        Assert.Equal(("PassThroughStreamBehavior", 3), (behavior.BehaviorType, behavior.ItemCount));
    }

    [Fact]
    public async Task Notification_gives_dispatch_and_per_handler_events_with_the_real_handler_types()
    {
        await fixture.Mediator.Publish(new Joined("ann"));

        // Notification events are keyed by the full type name, unlike request events, which use
        // the short name.
        var events = fixture.EventsOfNotification(typeof(Joined).FullName!);
        // HandlerCount is 2 because two handlers are registered for Joined.
        Assert.Equal(2, Assert.Single(events, e => e.EventName == "NotificationDispatchStarted").HandlerCount);
        var handlers = new[] { typeof(WelcomeHandler).FullName, typeof(AuditJoinHandler).FullName };
        // Per-handler events name the concrete handler types in full, in registration order.
        Assert.Equal(handlers, Names(events, "NotificationHandlerStart", e => e.HandlerType));
        Assert.Equal(handlers, Names(events, "NotificationHandlerStop", e => e.HandlerType));
        Assert.Equal(2, Assert.Single(events, e => e.EventName == "NotificationPublished").HandlerCount);
    }

    /// <summary>
    /// Concatenates the five static registry lists in a fixed order, so two snapshots compared with
    /// Assert.Equal must match in both content and order.
    /// </summary>
    private static Type[] Captured() =>
    [
        .. TimedProcessorRegistry.PreProcessorTypes, .. TimedProcessorRegistry.PostProcessorTypes, .. TimedProcessorRegistry.PipelineBehaviorTypes,
        .. TimedProcessorRegistry.StreamBehaviorTypes, .. TimedProcessorRegistry.ExceptionHandlerTypes,
    ];

    [Fact]
    public void AddMediatorProfiling_twice_or_on_a_second_collection_changes_nothing()
    {
        // ToArray copies the descriptors now, so later additions to the collection cannot change
        // this snapshot.
        var before = fixture.Services.ToArray();
        var captured = Captured();

        fixture.Services.AddMediatorProfiling();
        // A second collection with the same components: because the registry is static, any type
        // it recorded again would lengthen the Captured snapshot.
        ProfilingFixture.AddComponents(new ServiceCollection()).AddMediatorProfiling();

        Assert.Equal(before, fixture.Services);
        Assert.Equal(captured, Captured());
    }
}
