/*
 * Runs ConvertToCqrsCodeFix inside an AdhocWorkspace with three documents: a bare request, its
 * handler in a separate file, and an unrelated Ping request with its handler. Diagnostics come
 * either from the real analyzer (DSOFT006) or are built by hand (DSOFT107) with a placeholder
 * descriptor, so only the id and the location reach the fix. Every applied action must rewrite
 * both the request and its handler to the chosen interface, leave Ping.cs unchanged and produce a
 * project that compiles without errors.
 */
using Basic.Reference.Assemblies;
using MelneLix.Mediator.Diagnostics.Analyzers;
using MelneLix.Mediator.Diagnostics.CodeFixes;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.Text;

namespace MelneLix.Mediator.Tests.CodeFixes;

public class ConvertToCqrsCodeFixTests
{
    private const string Request = """
        using MelneLix.Mediator.Abstractions;
        namespace App;
        public sealed class GetUser : IRequest<string> { }
        """;

    /// <summary>
    /// The handler file has no using for the abstractions, and its base type is fully qualified
    /// with a comment in front of it. The rewrite therefore has to keep both the qualification and
    /// the comment trivia.
    /// </summary>
    private const string Handler = """
        using System.Threading;
        using System.Threading.Tasks;
        namespace App;
        public sealed class GetUserHandler : /* kept */ MelneLix.Mediator.Abstractions.IRequestHandler<GetUser, string>
        {
            public ValueTask<string> Handle(GetUser request, CancellationToken ct) => new("u");
        }
        """;

    /// <summary>
    /// Ping is also a bare IRequest, so the analyzer flags it as well. The check that Ping.cs stays
    /// unchanged proves that a fix touches only the request it was offered for.
    /// </summary>
    private const string Other = """
        using System.Threading;
        using System.Threading.Tasks;
        using MelneLix.Mediator.Abstractions;
        namespace App;
        public sealed class Ping : IRequest<int> { }
        public sealed class PingHandler : IRequestHandler<Ping, int>
        {
            public ValueTask<int> Handle(Ping request, CancellationToken ct) => new(1);
        }
        """;

    /// <summary>
    /// The title, message and category are placeholders, and the descriptor is enabled with Info
    /// severity.
    /// </summary>
    private static DiagnosticDescriptor Descriptor(string id) => new(id, "t", "m", "c", DiagnosticSeverity.Info, true);

    private static Project CreateProject()
    {
        var workspace = new AdhocWorkspace();
        // The project references Net100 plus TestCompilation.Abstractions so the interfaces bind.
        // The library output kind means no entry point is needed.
        var project = workspace.AddProject("App", LanguageNames.CSharp)
            .WithMetadataReferences(Net100.References.All.Append(TestCompilation.Abstractions))
            .WithCompilationOptions(new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        project = project.AddDocument("GetUser.cs", SourceText.From(Request)).Project;
        project = project.AddDocument("GetUserHandler.cs", SourceText.From(Handler)).Project;
        return project.AddDocument("Ping.cs", SourceText.From(Other)).Project;
    }

    private static Document Doc(Solution solution, string name) =>
        solution.Projects.Single().Documents.Single(d => d.Name == name);

    private static async Task<List<CodeAction>> ActionsFor(Document document, Diagnostic diagnostic)
    {
        var actions = new List<CodeAction>();
        // The callback collects the actions in the order the fix registers them and ignores the
        // diagnostics argument.
        var context = new CodeFixContext(document, diagnostic, (action, _) => actions.Add(action), CancellationToken.None);
        await new ConvertToCqrsCodeFix().RegisterCodeFixesAsync(context);
        return actions;
    }

    /// <summary>
    /// Exactly one ApplyChangesOperation is expected. Single throws otherwise.
    /// </summary>
    private static async Task<Solution> Apply(CodeAction action) =>
        (await action.GetOperationsAsync(CancellationToken.None)).OfType<ApplyChangesOperation>().Single().ChangedSolution;

    private static async Task<string> Text(Solution solution, string name) =>
        (await Doc(solution, name).GetTextAsync()).ToString();

    private static async Task AssertMigrated(Solution changed, string target)
    {
        // For target "IQuery", the request must read "public sealed class GetUser :
        // IQuery<string>" and the handler must read "IQueryHandler<GetUser, string>", with the
        // qualification and comment kept.
        Assert.Contains($"public sealed class GetUser : {target}<string>", await Text(changed, "GetUser.cs"));
        Assert.Contains($"GetUserHandler : /* kept */ MelneLix.Mediator.Abstractions.{target}Handler<GetUser, string>", await Text(changed, "GetUserHandler.cs"));
        Assert.Equal(Other, await Text(changed, "Ping.cs"));
        var compilation = await changed.Projects.Single().GetCompilationAsync();
        // The error-free compile checks that the request and handler rewrites agree. A handler
        // interface whose constraint names the other request interface would not compile.
        Assert.DoesNotContain(compilation!.GetDiagnostics(), d => d.Severity == DiagnosticSeverity.Error);
    }

    [Theory]
    [InlineData("Convert to ICommand<T> (write operation)", "ICommand")]
    [InlineData("Convert to IQuery<T> (read operation)", "IQuery")]
    public async Task DSOFT006_converts_the_request_and_its_handler_across_documents(string title, string target)
    {
        var project = CreateProject();
        var compilation = await project.GetCompilationAsync();
        var found = TestCompilation.Run(compilation!, null, new CqrsSemanticAnalyzerEnterprise()).Diagnostics;
        // The analyzer reports both GetUser and Ping, so the GetUser diagnostic is picked by its
        // message.
        var diagnostic = found.Single(d => d.GetMessage().Contains("'GetUser'"));

        var actions = await ActionsFor(project.GetDocument(diagnostic.Location.SourceTree)!, diagnostic);

        // The command conversion is registered first and the query conversion second.
        Assert.Equal(new[] { "Convert to ICommand<T> (write operation)", "Convert to IQuery<T> (read operation)" }, actions.Select(a => a.Title));
        var changed = await Apply(actions.Single(a => a.Title == title));
        await AssertMigrated(changed, target);

        // The converted request lives only in memory, and is offered no second conversion.
        var converted = Doc(changed, "GetUser.cs");
        // The original span is reused on the converted tree. Its start still points at GetUser,
        // because only the base type after the name changed.
        var again = Diagnostic.Create(diagnostic.Descriptor, Location.Create((await converted.GetSyntaxTreeAsync())!, diagnostic.Location.SourceSpan));
        Assert.Empty(await ActionsFor(converted, again));
    }

    [Fact]
    public async Task DSOFT107_on_a_bare_request_handler_offers_both_migrations()
    {
        var project = CreateProject();
        var document = Doc(project.Solution, "GetUserHandler.cs");
        // The diagnostic starts at the offset of "GetUserHandler :". Its length of 14 covers
        // exactly the type name GetUserHandler.
        var span = (await document.GetTextAsync()).ToString().IndexOf("GetUserHandler :", StringComparison.Ordinal);
        var diagnostic = Diagnostic.Create(Descriptor("DSOFT107"), Location.Create((await document.GetSyntaxTreeAsync())!, new TextSpan(span, 14)));

        var actions = await ActionsFor(document, diagnostic);

        // Each action is applied to the unchanged original project, since Apply returns a new
        // solution and leaves the workspace as it was. The first action is expected to give
        // ICommand and the second IQuery.
        Assert.Equal(2, actions.Count);
        await AssertMigrated(await Apply(actions[0]), "ICommand");
        await AssertMigrated(await Apply(actions[1]), "IQuery");
    }

    [Fact]
    public async Task A_diagnostic_outside_any_type_gets_no_action()
    {
        var document = Doc(CreateProject().Solution, "GetUser.cs");
        // Span 0 to 5 covers the word "using" of the using directive, which lies outside every
        // type declaration. Both rule ids must then yield no action.
        var diagnostic = Diagnostic.Create(Descriptor("DSOFT107"), Location.Create((await document.GetSyntaxTreeAsync())!, new TextSpan(0, 5)));

        Assert.Empty(await ActionsFor(document, diagnostic));
        Assert.Empty(await ActionsFor(document, Diagnostic.Create(Descriptor("DSOFT006"), diagnostic.Location)));
    }
}
