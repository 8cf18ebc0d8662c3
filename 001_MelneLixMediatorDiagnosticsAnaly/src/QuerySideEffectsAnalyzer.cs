/*
 * Reports a diagnostic for a non-abstract class or record that implements a two-argument
 * IRequestHandler from the abstractions namespace, when its request type implements IQuery or
 * IQuery`1 from that namespace and the declaration contains a call named like a write method. The
 * syntax provider keeps only declarations with a base list. The transform resolves the symbol,
 * checks the interfaces and scans the calls. Declarations that fail a check become a default
 * candidate with a null location, which the final Where removes. A global build property set to
 * "false" suppresses every report.
 */
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace MelneLix.Mediator.Diagnostics.Analyzers;

/// <summary>
/// IIncrementalGenerator that flags handlers implementing IQuery / IQuery&lt;TResponse&gt;
/// whose handler body calls a likely write method (SaveChanges, Add/Remove, ExecuteNonQuery, ...).
/// CQRS would say "queries don't write".
/// </summary>
[Generator]
public sealed class QuerySideEffectsAnalyzer : IIncrementalGenerator
{
    private const string AbstractionsNamespace = "MelneLix.Mediator.Abstractions";
    /// <summary>
    /// Metadata names carry the generic arity after a backtick, so this matches only the
    /// two-argument handler interface.
    /// </summary>
    private const string RequestHandlerMetadataName = "IRequestHandler`2";

    /// <summary>
    /// Matching uses names only, with no check of the receiver's type, so any method with one of
    /// these names counts.
    /// </summary>
    private static readonly string[] WriteMethods =
    {
        "SaveChanges", "SaveChangesAsync",
        "Add", "AddAsync", "AddRange", "AddRangeAsync",
        "Remove", "RemoveRange",
        "Update", "UpdateRange",
        "Delete", "DeleteAsync",
        "Insert", "InsertAsync",
        "ExecuteNonQuery", "ExecuteNonQueryAsync",
        "ExecuteDelete", "ExecuteDeleteAsync",
        "ExecuteUpdate", "ExecuteUpdateAsync",
    };

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // Structs and interfaces are not matched, and neither are classes or records without a
        // base list.
        var withDiagnostics = context.SyntaxProvider
            .CreateSyntaxProvider(
                static (node, _) =>
                    node is ClassDeclarationSyntax cds && cds.BaseList is not null ||
                    node is RecordDeclarationSyntax rds && rds.BaseList is not null,
                static (ctx, ct) =>
                {
                    var typeDecl = (TypeDeclarationSyntax)ctx.Node;
                    var symbol = ctx.SemanticModel
                        .GetDeclaredSymbol(typeDecl, ct);
                    // Returning default gives a candidate whose Location is null, which the Where
                    // on the pipeline filters out.
                    if (symbol is null)
                        return default;
                    if (symbol.IsAbstract)
                        return default;

                    // Does it implement IRequestHandler<TRequest, TResponse> where TRequest : IQuery?
                    ITypeSymbol? query = null;
                    var isQueryHandler = false;
                    // The loop never breaks, so when several handler interfaces match, the last
                    // one in AllInterfaces sets query.
                    foreach (var iface in symbol.AllInterfaces)
                    {
                        ct.ThrowIfCancellationRequested();
                        if ((iface.ContainingNamespace?.ToDisplayString() ?? "") != AbstractionsNamespace)
                            continue;
                        if (iface.MetadataName != RequestHandlerMetadataName)
                            continue;
                        isQueryHandler = true;
                        // The first type argument is the request type, whose interfaces are
                        // checked below.
                        query = iface.TypeArguments[0];
                    }

                    if (!isQueryHandler || query is null) return default;

                    // Is the query an IQuery / IQuery<TResponse>?
                    var queryIsQuery = false;
                    foreach (var iface in query.AllInterfaces)
                    {
                        if ((iface.ContainingNamespace?.ToDisplayString() ?? "") != AbstractionsNamespace)
                            continue;
                        var md = iface.MetadataName;
                        if (md == "IQuery" || md == "IQuery`1")
                        {
                            queryIsQuery = true;
                            break;
                        }
                    }

                    if (!queryIsQuery) return default;

                    // Scan handler body for write-method invocations.
                    var found = FindWriteMethodCall(typeDecl, ctx.SemanticModel, ct);
                    if (found is null) return default;

                    return new QuerySideEffectCandidate(
                        found.Value.Location,
                        symbol.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat),
                        found.Value.MethodName);
                })
            .Where(static c => c.Location is not null);

        // Reporting is on by default. Any value other than "false", in any casing, keeps it on;
        // for example, "0" leaves it enabled.
        var opts = context.AnalyzerConfigOptionsProvider
            .Select(static (provider, _) =>
            {
                var enabled = true;
                if (provider.GlobalOptions.TryGetValue(
                    "build_property.DSoftMediatorDiagnosticsEnabled", out var v))
                {
                    enabled = !string.Equals(v, "false",
                        System.StringComparison.OrdinalIgnoreCase);
                }
                return enabled;
            });

        context.RegisterSourceOutput(
            withDiagnostics.Combine(opts).Where(static pair => pair.Right),
            static (spc, pair) =>
            {
                var c = pair.Left;
                spc.ReportDiagnostic(Diagnostic.Create(
                    DiagnosticDescriptors.QueryHasSideEffectsRule,
                    c.Location,
                    c.HandlerName,
                    c.WriteMethodName));
            });
    }

    /// <summary>
    /// Walks every invocation inside the declaration in document order, nested types included, and
    /// returns the first whose simple name is in WriteMethods.
    /// </summary>
    private static (Location Location, string MethodName)? FindWriteMethodCall(
        TypeDeclarationSyntax typeDecl, SemanticModel semanticModel, CancellationToken ct)
    {
        foreach (var inv in typeDecl.DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            ct.ThrowIfCancellationRequested();
            // Simple identifier name or member access name.
            string? simpleName = inv.Expression switch
            {
                MemberAccessExpressionSyntax mem => mem.Name.Identifier.Text,
                IdentifierNameSyntax id => id.Identifier.Text,
                _ => null,
            };
            // A bare generic call such as Add<T>() is a GenericNameSyntax, not an
            // IdentifierNameSyntax, so it yields null and is skipped. A member access like
            // x.Add<T>() still matches through mem.Name.
            if (simpleName is null) continue;

            foreach (var wm in WriteMethods)
            {
                if (string.Equals(simpleName, wm, System.StringComparison.Ordinal))
                {
                    // The location spans the whole invocation, receiver and arguments included.
                    return (inv.GetLocation(), simpleName);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Value equality on this record struct lets the incremental pipeline compare candidates
    /// between runs.
    /// </summary>
    private readonly record struct QuerySideEffectCandidate(
        Location Location, string HandlerName, string WriteMethodName);
}
