using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace MelneLix.Mediator.Diagnostics.CodeFixes
{
    internal static class CommandQueryDetector
    {
        private static readonly Regex HandlerPattern = new Regex(@"(^|\.)(ICommand|IQuery)<", RegexOptions.Compiled);

        public static bool ImplementsCommandOrQuery(INamedTypeSymbol symbol, CancellationToken ct)
        {
            try
            {
                foreach (var sref in symbol.DeclaringSyntaxReferences)
                {
                    var path = sref.SyntaxTree.FilePath;
                    // Trees without a readable file on disk are skipped, so in-memory documents
                    // yield false.
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        continue;

                    var tree = CSharpSyntaxTree.ParseText(File.ReadAllText(path), path: "", cancellationToken: ct);
                    // Takes the first type with this simple name anywhere in the file, so a nested
                    // or same-named type earlier in the file can be checked instead.
                    var type = tree.GetRoot(ct)
                        .DescendantNodes()
                        .OfType<TypeDeclarationSyntax>()
                        .FirstOrDefault(t => t.Identifier.Text == symbol.Name);
                    if (type?.BaseList == null)
                        continue;

                    foreach (var bt in type.BaseList.Types)
                    {
                        // Matches the base type's source text, not its symbol, so a bare or dotted
                        // ICommand< or IQuery< counts whatever namespace it resolves to; the
                        // non-generic ICommand never matches.
                        if (HandlerPattern.IsMatch(bt.Type.ToString()))
                            return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the catch-all, which would otherwise turn it
                // into false.
                throw;
            }
            catch
            {
                return false;
            }

            return false;
        }
    }
}
