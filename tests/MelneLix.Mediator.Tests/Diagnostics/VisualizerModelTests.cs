/*
 * Checks the defaults, limits and equality rules of the visualizer model types. The helpers build
 * minimal records with fixed values, so each case varies only the part under test: request and
 * response names, behavior lists or stream names.
 */
using MelneLix.Mediator.Diagnostics.Visualizer;
using MelneLix.Mediator.Diagnostics.Visualizer.Models;
using Microsoft.Extensions.DependencyInjection;

namespace MelneLix.Mediator.Tests.Diagnostics;

public class VisualizerModelTests
{
    /// <summary>
    /// All pipelines share this one handler, so any difference between them comes from the request,
    /// the response or the behaviors.
    /// </summary>
    private static readonly HandlerInfo Handler = new("App.GetUserHandler", "GetUserHandler", null, null, false, null, false, ServiceLifetime.Scoped);

    private static ImmutableSequence<BehaviorInfo> Behaviors(params string[] names) =>
        new(names.Select(n => new BehaviorInfo(n, n, PipelineInterfaceKind.PipelineBehavior, true, 0, null, ServiceLifetime.Transient, null, null)));

    /// <summary>
    /// The request name is also passed as the third argument. The other collections are left
    /// default, the mode is BehaviorsOnly and the flags are false.
    /// </summary>
    private static RequestPipelineInfo Request(string request, string response, ImmutableSequence<BehaviorInfo> behaviors) =>
        new(request, response, request, CqrsType.Query, Handler, default, behaviors, default, default, default,
            PipelineMode.BehaviorsOnly, false, false, null, null);

    private static StreamPipelineInfo Stream(string request, ImmutableSequence<BehaviorInfo> behaviors) =>
        new(request, "int", request, Handler, behaviors, false);

    /// <summary>
    /// The model always has the GetUser pipeline with a Log behavior and a CountTo stream, followed
    /// by one stream for each argument. Model() has one stream, and Model("ListUsers") has two.
    /// </summary>
    private static PipelineModel Model(params string[] streamBehaviors) =>
        new("App", new ImmutableSequence<RequestPipelineInfo>(new[] { Request("GetUser", "string", Behaviors("Log")) }),
            ImmutableSequence<NotificationDispatchInfo>.Empty,
            new ImmutableSequence<StreamPipelineInfo>(new[] { Stream("CountTo", Behaviors()) }.Concat(streamBehaviors.Select(s => Stream(s, Behaviors())))),
            default);

    [Fact]
    public void PipelineMapStyle_defaults_limits_and_equality()
    {
        // A limit of 0 or below falls back to 500, while a positive limit such as 1 is kept.
        Assert.Equal(500, new PipelineMapStyle("Html", "Absolute", 0).HtmlMaxPipelines);
        Assert.Equal(500, new PipelineMapStyle("Html", "Absolute", -5).HtmlMaxPipelines);
        Assert.Equal(1, new PipelineMapStyle("Html", "Absolute", 1).HtmlMaxPipelines);
        // A null format and path style become "Text,Json" and "Relative".
        var defaults = new PipelineMapStyle(null, null, 10);
        Assert.Equal(("Text,Json", "Relative"), (defaults.Format, defaults.PathStyle));

        var style = new PipelineMapStyle("Text", "Relative", 10, licenseToken: "Key");
        var otherCase = new PipelineMapStyle("TEXT", "relative", 10, licenseToken: "Key");
        // Format and path style compare without regard to letter case, and the hash codes agree
        // for such pairs. The license token compares with case, so "Key" and "KEY" differ.
        Assert.Equal(style, otherCase);
        Assert.Equal(style.GetHashCode(), otherCase.GetHashCode());
        Assert.NotEqual(style, new PipelineMapStyle("Text", "Relative", 10, licenseToken: "KEY"));
    }

    [Fact]
    public void Pipelines_are_equal_by_request_and_response_type_alone()
    {
        // Behaviors are left out of pipeline equality: lists A and B, C still compare equal when
        // the request and response match.
        Assert.Equal(Request("GetUser", "string", Behaviors("A")), Request("GetUser", "string", Behaviors("B", "C")));
        Assert.NotEqual(Request("GetUser", "string", Behaviors()), Request("GetUser", "int", Behaviors()));
        Assert.Equal(Stream("CountTo", Behaviors("A")), Stream("CountTo", Behaviors()));
        Assert.NotEqual(Stream("CountTo", Behaviors()), Stream("CountDown", Behaviors()));
    }

    [Fact]
    public void PipelineModel_compares_its_sequences_element_by_element()
    {
        Assert.Equal(Model("ListUsers"), Model("ListUsers"));
        Assert.Equal(Model("ListUsers").GetHashCode(), Model("ListUsers").GetHashCode());
        // The two models differ only in one stream name, so equality goes into the sequence
        // elements rather than comparing references.
        Assert.NotEqual(Model("ListUsers"), Model("ListOrders"));
        // Sequences of different length, one stream against two, compare unequal.
        Assert.NotEqual(Model(), Model("ListUsers"));
    }

    [Fact]
    public void StreamPipelineInfo_without_call_sites_has_an_empty_sequence()
    {
        var stream = Stream("CountTo", Behaviors());

        // Leaving the call sites out gives a usable empty sequence: it reports IsEmpty, enumerates
        // nothing and equals ImmutableSequence<CallSiteInfo>.Empty.
        Assert.True(stream.CallSites.IsEmpty);
        Assert.Empty(stream.CallSites);
        Assert.Equal(ImmutableSequence<CallSiteInfo>.Empty, stream.CallSites);
    }
}
