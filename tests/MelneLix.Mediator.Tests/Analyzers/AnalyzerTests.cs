/*
 * Compiles C# snippets with TestCompilation and runs CqrsSemanticAnalyzerEnterprise and
 * QuerySideEffectsAnalyzer over them, checking the id, message and exact source span of each
 * diagnostic. The Requests snippet should give DSOFT006 for types that implement bare IRequest<T>,
 * and the Handlers snippet should give DSOFT104 for a query handler that writes state. Two further
 * cases check that a referenced assembly named MelneLix.Mediator silences DSOFT006, and how the
 * DSoftMediatorDiagnosticsEnabled property switches both rules off.
 */
using MelneLix.Mediator.Diagnostics.Analyzers;
using Microsoft.CodeAnalysis;

namespace MelneLix.Mediator.Tests.Analyzers;

public class AnalyzerTests
{
    /// <summary>
    /// Only GetUser and CreateUser are expected to be flagged here. Ping and Find go through
    /// ICommand and IQuery, and BaseRequest is abstract.
    /// </summary>
    private const string Requests = """
        using MelneLix.Mediator.Abstractions;
        namespace App;
        public class GetUser : IRequest<string> { }
        public record CreateUser(string Name) : IRequest<System.Guid>;
        public class Ping : ICommand<int> { }
        public class Find : IQuery<int> { }
        public abstract class BaseRequest : IRequest<int> { }
        """;

    /// <summary>
    /// The three handlers differ in a single point each. GetUsersHandler writes and serves a query
    /// through plain IRequestHandler. SaveUserHandler writes but serves a command.
    /// CountUsersHandler serves a query and only reads.
    /// </summary>
    private const string Handlers = """
        using System.Threading;
        using System.Threading.Tasks;
        using MelneLix.Mediator.Abstractions;
        namespace App;
        public class GetUsers : IQuery<int> { }
        public class SaveUser : ICommand<int> { }
        public class CountUsers : IQuery<int> { }
        public class GetUsersHandler : IRequestHandler<GetUsers, int>
        {
            private readonly System.Collections.Generic.List<int> _log = new();
            public ValueTask<int> Handle(GetUsers request, CancellationToken ct) { _log.Add(1); return new(_log.Count); }
        }
        public class SaveUserHandler : IRequestHandler<SaveUser, int>
        {
            private readonly System.Collections.Generic.List<int> _log = new();
            public ValueTask<int> Handle(SaveUser request, CancellationToken ct) { _log.Add(1); return new(_log.Count); }
        }
        public class CountUsersHandler : IQueryHandler<CountUsers, int>
        {
            private readonly System.Collections.Generic.List<int> _log = new();
            public ValueTask<int> Handle(CountUsers request, CancellationToken ct) => new(_log.Count);
        }
        """;

    /// <summary>
    /// The properties go to TestCompilation.Run as analyzer options, and the extra references are
    /// added to the compilation named App.
    /// </summary>
    private static Diagnostic[] Run(string source, IDictionary<string, string>? properties = null, params MetadataReference[] extra) =>
        TestCompilation.Run(TestCompilation.Create(new[] { source }, "App", extra), properties,
            new CqrsSemanticAnalyzerEnterprise(), new QuerySideEffectsAnalyzer()).Diagnostics.ToArray();

    [Fact]
    public void DSOFT006_on_a_class_and_a_record_on_bare_IRequest_only()
    {
        // The diagnostics are sorted by span start, so found[0] is GetUser, which comes first in
        // the source, whatever order the analyzer reports them in.
        var found = Run(Requests).OrderBy(d => d.Location.SourceSpan.Start).ToArray();

        Assert.Equal(new[] { "DSOFT006", "DSOFT006" }, found.Select(d => d.Id));
        Assert.Contains("Type 'GetUser' implements IRequest<string> directly", found[0].GetMessage());
        // The message gives the short name Guid, although the source writes System.Guid.
        Assert.Contains("Type 'CreateUser' implements IRequest<Guid> directly", found[1].GetMessage());
        // The span runs from the type name through its base list, so for the record it also takes
        // in the parameter list.
        Assert.Equal("GetUser : IRequest<string>", Requests.Substring(found[0].Location.SourceSpan.Start, found[0].Location.SourceSpan.Length));
        Assert.Equal("CreateUser(string Name) : IRequest<System.Guid>", Requests.Substring(found[1].Location.SourceSpan.Start, found[1].Location.SourceSpan.Length));
    }

    [Fact]
    public void DSOFT006_is_silent_when_the_mediator_runtime_is_referenced()
    {
        // The referenced compilation has no sources. Only its assembly name, MelneLix.Mediator,
        // can cause the silence checked below.
        var runtime = TestCompilation.Create(Array.Empty<string>(), "MelneLix.Mediator").ToMetadataReference();
        Assert.Empty(Run(Requests, null, runtime));
    }

    [Fact]
    public void DSOFT104_on_a_query_handler_that_writes_only()
    {
        // Only one diagnostic is expected. SaveUserHandler's Add is not reported because SaveUser
        // is a command, and CountUsersHandler never writes.
        var found = Assert.Single(Run(Handlers));

        Assert.Equal("DSOFT104", found.Id);
        Assert.Equal("Query handler 'GetUsersHandler' invokes write method 'Add'. Query handlers should be read-only and free of side effects.", found.GetMessage());
        Assert.Equal("_log.Add(1)", Handlers.Substring(found.Location.SourceSpan.Start, found.Location.SourceSpan.Length));
    }

    [Theory]
    [InlineData("false", 0)]
    [InlineData("FALSE", 0)]
    [InlineData("true", 3)]
    [InlineData("no", 3)]
    [InlineData(null, 3)]
    public void DSoftMediatorDiagnosticsEnabled_turns_both_rules_off_only_when_false(string? value, int expected)
    {
        // A null value leaves the property out entirely, which must behave like any value other
        // than false.
        var properties = value is null ? null : new Dictionary<string, string> { ["DSoftMediatorDiagnosticsEnabled"] = value };
        var found = TestCompilation.Run(TestCompilation.Create(new[] { Requests, Handlers }, "App"), properties,
            new CqrsSemanticAnalyzerEnterprise(), new QuerySideEffectsAnalyzer()).Diagnostics;

        // With the switch on, the count is 3: two DSOFT006 from Requests and one DSOFT104 from
        // Handlers. Only "false", in any letter case, drops it to 0, while "no" or a missing
        // property keeps all 3.
        Assert.Equal(expected, found.Length);
    }
}
