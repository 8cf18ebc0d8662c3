using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace MelneLix.Mediator.Diagnostics.CodeFixes;

/// <summary>
/// Reads a handler's <c>IRequestHandler&lt;TRequest, TResponse&gt;</c> base and the CQRS markers of its
/// request, and rewrites that base in place.
/// </summary>
internal static class InterfaceBaseFixer
{
    internal const string AbstractionsNamespace = "MelneLix.Mediator.Abstractions";

    /// <summary>
    /// The first base-list entry that resolves to the abstractions' IRequestHandler`2, with its request
    /// (when a named type) and response; null when there is none.
    /// </summary>
    public static (BaseTypeSyntax, INamedTypeSymbol, ITypeSymbol)? FindGenericBaseType(
        TypeDeclarationSyntax typeDecl, SemanticModel semanticModel, CancellationToken cancellationToken)
    {
        if (typeDecl.BaseList == null)
            return null;

        foreach (var baseType in typeDecl.BaseList.Types)
        {
            if (semanticModel.GetSymbolInfo(baseType.Type, cancellationToken).Symbol is INamedTypeSymbol symbol
                && IsAbstraction(symbol, "IRequestHandler`2")
                && symbol.TypeArguments[0] is INamedTypeSymbol request)
            {
                return (baseType, request, symbol.TypeArguments[1]);
            }
        }

        return null;
    }

    /// <summary>"ICommand" or "IQuery" for the first CQRS marker the request implements, else null.</summary>
    public static string? GetRequestInterfaceName(INamedTypeSymbol request)
    {
        foreach (var iface in request.AllInterfaces)
        {
            if (IsAbstraction(iface, "ICommand`1") || IsAbstraction(iface, "ICommand"))
                return "ICommand";
            if (IsAbstraction(iface, "IQuery`1") || IsAbstraction(iface, "IQuery"))
                return "IQuery";
        }

        return null;
    }

    /// <summary>True when the request implements any interface of the abstractions namespace.</summary>
    public static bool HasMediatorInterface(INamedTypeSymbol request)
    {
        foreach (var iface in request.AllInterfaces)
        {
            if (iface.ContainingNamespace?.ToDisplayString() == AbstractionsNamespace)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Renames the handler's IRequestHandler base to <paramref name="newInterfaceName"/>, keeping its
    /// qualification, type arguments and trivia.
    /// </summary>
    public static async Task<Document> ApplyUpgradeAsync(
        Document document,
        TypeDeclarationSyntax typeDecl,
        INamedTypeSymbol classSymbol,
        BaseTypeSyntax baseTypeSyntax,
        string newInterfaceName,
        string kind,
        CancellationToken cancellationToken)
    {
        var root = await document.GetSyntaxRootAsync(cancellationToken).ConfigureAwait(false);
        if (root == null)
            return document;

        return document.WithSyntaxRoot(root.ReplaceNode(baseTypeSyntax.Type, WithGenericName(baseTypeSyntax.Type, newInterfaceName)));
    }

    /// <summary>
    /// Gives the generic name at the end of <paramref name="type"/> a new identifier; any qualifier,
    /// type arguments and trivia stay as they are.
    /// </summary>
    internal static TypeSyntax WithGenericName(TypeSyntax type, string newName) => type switch
    {
        GenericNameSyntax generic => generic.WithIdentifier(
            SyntaxFactory.Identifier(generic.Identifier.LeadingTrivia, newName, generic.Identifier.TrailingTrivia)),
        QualifiedNameSyntax qualified => qualified.WithRight((SimpleNameSyntax)WithGenericName(qualified.Right, newName)),
        AliasQualifiedNameSyntax alias => alias.WithName((SimpleNameSyntax)WithGenericName(alias.Name, newName)),
        _ => type,
    };

    internal static bool IsAbstraction(INamedTypeSymbol symbol, string metadataName) =>
        symbol.OriginalDefinition.MetadataName == metadataName
        && symbol.ContainingNamespace?.ToDisplayString() == AbstractionsNamespace;
}
