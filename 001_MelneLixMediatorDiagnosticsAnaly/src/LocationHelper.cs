using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace MelneLix.Mediator.Diagnostics.Analyzers;

/// <summary>
/// Builds diagnostic locations for type declarations.
/// </summary>
internal static class LocationHelper
{
    /// <summary>
    /// Returns a location spanning from the type's identifier to the end of its base list,
    /// or just the identifier when the type has no base list.
    /// </summary>
    public static Location CreateTypeLocation(TypeDeclarationSyntax typeDecl)
    {
        BaseListSyntax? baseList = typeDecl.BaseList;

        if (baseList != null)
        {
            SyntaxTree tree = typeDecl.SyntaxTree;
            // Starting at the identifier leaves out modifiers and attributes. For "public class
            // Foo : IRequest<int>" the span covers "Foo : IRequest<int>".
            int start = typeDecl.Identifier.SpanStart;
            TextSpan baseSpan = baseList.Span;
            return Location.Create(tree, TextSpan.FromBounds(start, baseSpan.End));
        }

        // A type without a base list is underlined on its name alone.
        return typeDecl.Identifier.GetLocation();
    }
}
