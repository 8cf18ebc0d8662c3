/*
 * Decides whether a type lists a generic ICommand or IQuery among its written base types, by
 * matching the base type text in each partial declaration rather than binding symbols. Interfaces
 * reached only through another base type are not seen.
 */
using System;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace MelneLix.Mediator.Diagnostics.CodeFixes
{
    internal static class CommandQueryDetector
    {
        /// <summary>
        /// Needs the name at the start or after a dot, followed directly by "&lt;":
        /// "Foo.ICommand&lt;Bar&gt;" matches, "ICommandHandler&lt;T&gt;" does not.
        /// </summary>
        private static readonly Regex HandlerPattern = new Regex(@"(^|\.)(ICommand|IQuery)<", RegexOptions.Compiled);

        public static bool ImplementsCommandOrQuery(INamedTypeSymbol symbol, CancellationToken ct)
        {
            try
            {
                foreach (var sref in symbol.DeclaringSyntaxReferences)
                {
                    // Each declaration is read from the compilation's own tree, so unsaved edits and
                    // documents without a file on disk count as they stand.
                    var type = sref.GetSyntax(ct) as TypeDeclarationSyntax;
                    // A partial part without a base list is skipped, because another part may
                    // carry it.
                    if (type?.BaseList == null)
                        continue;

                    foreach (var bt in type.BaseList.Types)
                    {
                        if (HandlerPattern.IsMatch(bt.Type.ToString()))
                            return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation still reaches the caller.
                throw;
            }
            catch
            {
                // Any other failure reads as "not a command or query".
                return false;
            }

            return false;
        }
    }
}
