/*
 * Sets up the incremental pipeline that adds the mediator profiling sources to a compilation. One
 * provider turns the build property NorteNixMediatorProfilingEnabled into an on/off flag. Another
 * reads three facts from the compilation: whether the abstractions' IPipelineBehavior`2 resolves,
 * whether IPipelineHandlerTypeAccessor resolves, and whether any forwarder name does. The output
 * step combines both and emits nothing unless the abstractions are present and the flag is on.
 * Otherwise it adds the sources, filling their placeholders from the accessor flag and adding the
 * bootstrap only when a forwarder resolves.
 */
using System;
using Microsoft.CodeAnalysis;

namespace MelneLix.Mediator.Profiling;

public sealed partial class ProfilingSourceGenerator
{
    private const string AbstractionsNamespace = "MelneLix.Mediator.Abstractions";

    /// <summary>
    /// Every name that <c>new MediatorProfilerForwarder()</c> in namespace
    /// MelneLix.Mediator.Profiling.Generated can bind to, innermost namespace first.
    /// </summary>
    private static readonly string[] ForwarderNames =
    {
        "MelneLix.Mediator.Profiling.Generated.MediatorProfilerForwarder",
        "MelneLix.Mediator.Profiling.MediatorProfilerForwarder",
        "MelneLix.Mediator.MediatorProfilerForwarder",
        "MelneLix.MediatorProfilerForwarder",
        "MediatorProfilerForwarder",
    };

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // Only "false", in any letter case, turns profiling off; a missing property keeps it on.
        IncrementalValueProvider<bool> enabled = context.AnalyzerConfigOptionsProvider
            .Select(static (provider, _) =>
                !provider.GlobalOptions.TryGetValue("build_property.NorteNixMediatorProfilingEnabled", out string? value)
                || !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase));

        // The generated code is written against the abstractions, so without them nothing is emitted.
        IncrementalValueProvider<(bool HasAbstractions, bool HasAccessor, bool HasForwarder)> shape = context.CompilationProvider
            .Select(static (compilation, _) =>
            {
                // The result is true when any listed name resolves; every name is checked, so
                // their order does not change the result.
                bool hasForwarder = false;
                foreach (string name in ForwarderNames)
                {
                    hasForwarder |= compilation.GetTypeByMetadataName(name) != null;
                }

                // The `2 suffix is the metadata arity, so only the two-parameter generic
                // IPipelineBehavior matches.
                return (compilation.GetTypeByMetadataName(AbstractionsNamespace + ".IPipelineBehavior`2") != null,
                    compilation.GetTypeByMetadataName(AbstractionsNamespace + ".IPipelineHandlerTypeAccessor") != null,
                    hasForwarder);
            });

        // Combine puts the shape in pair.Left and the flag in pair.Right, so the step runs again
        // when either one changes.
        context.RegisterSourceOutput(shape.Combine(enabled), static (spc, pair) =>
        {
            var (hasAbstractions, hasAccessor, hasForwarder) = pair.Left;
            // Example: NorteNixMediatorProfilingEnabled=False makes pair.Right false, so nothing
            // is added even when the abstractions are referenced.
            if (!hasAbstractions || !pair.Right)
            {
                return;
            }

            // The request and stream profiling behaviors name the real handler behind `next`.
            string handlerName = hasAccessor
                ? "(next is global::" + AbstractionsNamespace + ".IPipelineHandlerTypeAccessor __accessor ? __accessor.HandlerType : next.GetType()).Name"
                : "next.GetType().Name";

            // Hint names must differ from one another within this generator's output, because
            // AddSource rejects a duplicate.
            spc.AddSource("ProfilingContext.g.cs", ProfilingContextSource);
            spc.AddSource("ComponentObservation.g.cs", ComponentObservationSource);
            spc.AddSource("TimedChainCore.g.cs", TimedChainCoreSource);
            spc.AddSource("MediatorEventSource.g.cs", EventSourceSource);
            // The handler name expression is pasted as code text into both behavior sources at
            // __HANDLER_NAME_EXPR__, so it has to stay a valid C# expression over next.
            spc.AddSource("EventSourceProfilingBehavior.g.cs", BehaviorSource.Replace("__HANDLER_NAME_EXPR__", handlerName));
            spc.AddSource("EventSourceStreamProfilingBehavior.g.cs", StreamBehaviorSource.Replace("__HANDLER_NAME_EXPR__", handlerName));
            spc.AddSource("TimedStreamBehaviorDispatcher.g.cs", StreamBehaviorDispatcherSource);
            spc.AddSource("TimedPipelineBehaviorDispatcher.g.cs", RequestBehaviorDispatcherSource);
            spc.AddSource("TimedExceptionHandler.g.cs", ExceptionHandlerSource);
            spc.AddSource("TimedPreProcessor.g.cs", TimedPreProcessorSource);
            spc.AddSource("TimedPostProcessor.g.cs", TimedPostProcessorSource);
            // The three placeholders follow hasAccessor together: with it, the publisher gains the
            // accessor base and member and reads HandlerType; without it, both become empty and
            // the type comes from _inner.GetType().
            spc.AddSource("ProfilingNotificationPublisher.g.cs", NotificationPublisherSource
                .Replace("__ACCESSOR_BASE__", hasAccessor ? NotificationHandlerAccessorBase : string.Empty)
                .Replace("__ACCESSOR_MEMBER__", hasAccessor ? NotificationHandlerAccessorMember : string.Empty)
                .Replace("__REAL_HANDLER_TYPE__", hasAccessor ? "HandlerType" : "_inner.GetType()"));
            spc.AddSource("MediatorProfilingRegistration.g.cs", RegistrationSource);

            // The bootstrap starts a forwarder that these sources do not hold.
            if (hasForwarder)
            {
                spc.AddSource("MediatorProfilerForwarderBootstrap.g.cs", ForwarderBootstrapSource);
            }
        });
    }
}
