using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace MelneLix.Mediator.Diagnostics.CodeFixes;

/// <summary>
/// Moves a request from bare <c>IRequest&lt;T&gt;</c> to <c>ICommand&lt;T&gt;</c> or <c>IQuery&lt;T&gt;</c>
/// across a solution, together with every handler that names it in <c>IRequestHandler&lt;,&gt;</c>.
/// </summary>
internal static class CommandHandlerMigrator
{
    /// <summary>
    /// <paramref name="targetInterface"/> is "ICommand" or "IQuery". The request's IRequest&lt;T&gt; bases
    /// become targetInterface&lt;T&gt; and its handlers' IRequestHandler bases targetInterface + "Handler";
    /// documents with nothing to change are left as they are.
    /// </summary>
    public static async Task<Solution> MigrateAsync(
        Solution solution, INamedTypeSymbol request, string targetInterface, CancellationToken cancellationToken)
    {
        // Symbols from another compilation of the same solution are matched by their full name.
        var requestName = request.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        var result = solution;

        foreach (var project in solution.Projects)
        {
            foreach (var document in project.Documents)
            {
                var root = await document.GetSyntaxRootAsync(cancellationToken).ConfigureAwait(false);
                var model = await document.GetSemanticModelAsync(cancellationToken).ConfigureAwait(false);
                if (root == null || model == null)
                    continue;

                var replacements = new Dictionary<TypeSyntax, TypeSyntax>();
                foreach (var typeDecl in root.DescendantNodes().OfType<TypeDeclarationSyntax>())
                {
                    if (typeDecl.BaseList == null)
                        continue;

                    var isRequest = model.GetDeclaredSymbol(typeDecl, cancellationToken) is INamedTypeSymbol declared
                        && declared.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) == requestName;

                    foreach (var baseType in typeDecl.BaseList.Types)
                    {
                        if (model.GetSymbolInfo(baseType.Type, cancellationToken).Symbol is not INamedTypeSymbol symbol)
                            continue;

                        if (isRequest && InterfaceBaseFixer.IsAbstraction(symbol, "IRequest`1"))
                        {
                            replacements[baseType.Type] = InterfaceBaseFixer.WithGenericName(baseType.Type, targetInterface);
                        }
                        else if (InterfaceBaseFixer.IsAbstraction(symbol, "IRequestHandler`2")
                            && symbol.TypeArguments[0].ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) == requestName)
                        {
                            replacements[baseType.Type] = InterfaceBaseFixer.WithGenericName(baseType.Type, targetInterface + "Handler");
                        }
                    }
                }

                if (replacements.Count > 0)
                {
                    result = result.WithDocumentSyntaxRoot(document.Id, root.ReplaceNodes(replacements.Keys, (original, _) => replacements[original]));
                }
            }
        }

        return result;
    }
}
