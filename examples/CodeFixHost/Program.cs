// Does the IDE's part for the code fix: loads the given files into a workspace project that references
// the stub abstractions, runs the analyzers of 001, lists each diagnostic with the actions that
// ConvertToCqrsCodeFix offers, applies the ICommand conversion (IQuery with --query) to each DSOFT006
// and prints every changed document.
using Basic.Reference.Assemblies;
using MelneLix.Mediator.Abstractions;
using MelneLix.Mediator.Diagnostics.Analyzers;
using MelneLix.Mediator.Diagnostics.CodeFixes;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

var wanted = args.Contains("--query") ? "ConvertToIQuery" : "ConvertToICommand";
var files = args.Where(a => a != "--query").ToArray();
if (files.Length == 0)
{
    Console.Error.WriteLine("usage: CodeFixHost <file.cs>... [--query]");
    return 1;
}

var project = new AdhocWorkspace().AddProject("Sample", LanguageNames.CSharp)
    .WithCompilationOptions(new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
    .WithParseOptions(new CSharpParseOptions(LanguageVersion.Latest))
    .WithMetadataReferences(Net100.References.All.Append(MetadataReference.CreateFromFile(typeof(IRequest<>).Assembly.Location)));
foreach (var file in files)
    project = project.AddDocument(Path.GetFileName(file), SourceText.From(File.ReadAllText(file)), filePath: Path.GetFullPath(file)).Project;

var original = project.Solution;
var solution = original;
var fix = new ConvertToCqrsCodeFix();

var diagnostics = await Analyze(solution.GetProject(project.Id)!);
foreach (var diagnostic in diagnostics)
{
    var at = diagnostic.Location.GetLineSpan();
    Console.WriteLine($"{at.Path}({at.StartLinePosition.Line + 1},{at.StartLinePosition.Character + 1}): {diagnostic.Id}: {diagnostic.GetMessage()}");
    // As in an IDE, only the ids the fix declares reach it.
    if (!fix.FixableDiagnosticIds.Contains(diagnostic.Id))
        continue;
    foreach (var action in await Actions(solution, diagnostic))
        Console.WriteLine($"    fix: {action.Title}");
}

// Each conversion changes the documents, so the analyzers run again before the next one.
for (var remaining = diagnostics.Count(d => d.Id == "DSOFT006"); remaining > 0; remaining--)
{
    var next = (await Analyze(solution.GetProject(project.Id)!)).FirstOrDefault(d => d.Id == "DSOFT006");
    var action = next == null ? null : (await Actions(solution, next)).FirstOrDefault(a => a.EquivalenceKey == wanted);
    if (action == null)
        break;
    solution = (await action.GetOperationsAsync(CancellationToken.None)).OfType<ApplyChangesOperation>().Single().ChangedSolution;
}

foreach (var document in solution.GetProject(project.Id)!.Documents)
{
    var text = (await document.GetTextAsync()).ToString();
    if (text != (await original.GetDocument(document.Id)!.GetTextAsync()).ToString())
        Console.WriteLine($"--- {document.Name} (changed)\n{text}");
}

return 0;

static async Task<Diagnostic[]> Analyze(Project project)
{
    var compilation = await project.GetCompilationAsync();
    var driver = CSharpGeneratorDriver.Create(new IIncrementalGenerator[]
    {
        new CqrsSemanticAnalyzerEnterprise(), new QuerySideEffectsAnalyzer(), new HandlerPrefersCqrsAnalyzer(),
    }.Select(g => g.AsSourceGenerator()));
    return driver.RunGenerators(compilation!).GetRunResult().Diagnostics.ToArray();
}

async Task<List<CodeAction>> Actions(Solution current, Diagnostic diagnostic)
{
    var actions = new List<CodeAction>();
    var document = current.GetDocument(diagnostic.Location.SourceTree)!;
    await fix.RegisterCodeFixesAsync(new CodeFixContext(document, diagnostic, (a, _) => actions.Add(a), CancellationToken.None));
    return actions;
}
