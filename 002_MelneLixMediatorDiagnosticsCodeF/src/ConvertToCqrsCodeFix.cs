/*
 * Offers Roslyn code fixes for three diagnostic ids by finding the type declaration that encloses
 * each diagnostic. For DSOFT107 the work goes to RegisterHandlerFixes, which reads a generic base
 * type through InterfaceBaseFixer. Depending on the request type it finds, it either registers two
 * CommandHandlerMigrator migrations or one in-place upgrade of that base type. For the other two
 * ids it registers an ICommand action and an IQuery action, unless the type already implements a
 * command or query. Each of those actions runs CommandHandlerMigrator on the whole solution.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using CSharpExtensions = Microsoft.CodeAnalysis.CSharp.CSharpExtensions;

namespace MelneLix.Mediator.Diagnostics.CodeFixes;

[System.Composition.Shared]
[ExportCodeFixProvider("C#", Name = "ConvertToCqrsCodeFix")]
public sealed class ConvertToCqrsCodeFix : CodeFixProvider
{
    /// <summary>
    /// The host only passes diagnostics with these ids to RegisterCodeFixesAsync, so the loop below
    /// never sees other ids.
    /// </summary>
    private readonly ImmutableArray<string> fixableIds = ImmutableArray.Create("DSOFT006", "DSOFT103", "DSOFT107");

    public override System.Collections.Immutable.ImmutableArray<string> FixableDiagnosticIds => fixableIds;

    /// <summary>
    /// The batch fixer computes each selected diagnostic's fix separately and merges the results,
    /// using the equivalence keys given to CodeAction.Create to match actions across diagnostics.
    /// </summary>
    public override FixAllProvider GetFixAllProvider() => WellKnownFixAllProviders.BatchFixer;

    public override async System.Threading.Tasks.Task RegisterCodeFixesAsync(CodeFixContext context)
    {
        var document = context.Document;
        // With no syntax root no node can be located, so no fix is registered at all.
        var value = await document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (value == null)
        {
            return;
        }
        // A null model is not fatal here. DSOFT107 then returns early inside RegisterHandlerFixes,
        // and the other ids skip the already-implemented check and still get both actions.
        var model = await document.GetSemanticModelAsync(context.CancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Pairs each diagnostic with the nearest TypeDeclarationSyntax at or above the node
        // covering its span and drops diagnostics outside any type. Two diagnostics on the same
        // type each get their own registrations.
        foreach (var item in from d in context.Diagnostics
                             select (d: d, typeDecl: value.FindNode(d.Location.SourceSpan).FirstAncestorOrSelf<TypeDeclarationSyntax>()) into x
                             where x.typeDecl != null
                             select x)
        {
            // Handler diagnostics take a separate path and never reach the ICommand/IQuery pair
            // below.
            if (item.d.Id == "DSOFT107")
            {
                RegisterHandlerFixes(context, item.d, item.typeDecl, model);
                continue;
            }
            if (model != null)
            {
                // A type that already implements a command or query interface is skipped, so the
                // conversion is not offered for a type that no longer needs it.
                var declaredSymbol = CSharpExtensions.GetDeclaredSymbol(model, item.typeDecl, context.CancellationToken);
                if (declaredSymbol != null && CommandQueryDetector.ImplementsCommandOrQuery(declaredSymbol, context.CancellationToken))
                {
                    continue;
                }
            }
            // Both actions are attached to the same diagnostic with fixed titles and keys, letting
            // fix-all group them. The lambdas capture the original document and syntax node, which
            // are bound again when the action runs.
            context.RegisterCodeFix(CodeAction.Create("Convert to ICommand<T> (write operation)", ct => ConvertToInterfaceAcrossSolution(context.Document, item.typeDecl, "ICommand", ct), "ConvertToICommand"), item.d);
            context.RegisterCodeFix(CodeAction.Create("Convert to IQuery<T> (read operation)", ct => ConvertToInterfaceAcrossSolution(context.Document, item.typeDecl, "IQuery", ct), "ConvertToIQuery"), item.d);
        }
    }

    /// <summary>
    /// Each missing piece (semantic model, declared symbol, generic base type) ends the method
    /// silently, leaving this diagnostic without fixes.
    /// </summary>
    private static void RegisterHandlerFixes(CodeFixContext context, Microsoft.CodeAnalysis.Diagnostic diagnostic, TypeDeclarationSyntax typeDecl, SemanticModel? semanticModel)
    {
        if ((object?)semanticModel == null)
        {
            return;
        }
        var classSymbol = CSharpExtensions.GetDeclaredSymbol(semanticModel, typeDecl, context.CancellationToken);
        if ((object?)classSymbol == null)
        {
            return;
        }
        // The nullable result is a tuple of the base type syntax, the request type symbol and a
        // third type symbol. Only the third symbol's display string is used, and only in titles.
        var item = InterfaceBaseFixer.FindGenericBaseType(typeDecl, semanticModel, context.CancellationToken);
        if (!item.HasValue)
        {
            return;
        }
        var value = item.Value;
        var baseTypeSyntax = value.Item1;
        var tRequestSymbol = value.Item2;
        ITypeSymbol item2 = value.Item3;
        // The kind string drives the choice: null leads to the migration pair, any other value to
        // a single in-place upgrade.
        var kind = InterfaceBaseFixer.GetRequestInterfaceName(tRequestSymbol);
        // Minimally qualified form drops namespaces where they are not needed, keeping the titles
        // short.
        string minimallyQualifiedFormat = item2.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
        // Without a kind, fixes are offered only if the request type has a mediator interface and
        // does not already implement a command or query.
        if (kind == null)
        {
            if (!InterfaceBaseFixer.HasMediatorInterface(tRequestSymbol))
            {
                return;
            }
            if (CommandQueryDetector.ImplementsCommandOrQuery(tRequestSymbol, context.CancellationToken))
            {
                return;
            }
            // The title joins fixed text fragments with the display string, the request type's
            // name and the display string again. The action migrates the request type to ICommand
            // across the solution.
            context.RegisterCodeFix(CodeAction.Create(PayloadDecryptor.DecryptVerified(new byte[] { 53, 162, 138, 248, 202, 173, 111, 35, 121, 139, 86, 207, 95, 221, 114, 10, 11, 207, 87, 8, 170, 174, 252, 96, 211, 174, 121, 47, 125, 51, 223, 77, 91, 170, 168, 80, 24, 15, 163, 49, 80, 94, 115, 87, 45, 195, 252, 116, 17, 189, 151, 9, 66, 219, 63, 164, 122, 185, 46, 48, 41, 60, 94, 138, 49, 230, 236, 206, 204, 40, 30, 187, 141, 88, 168, 167, 175, 146, 9, 123 }, 0) + minimallyQualifiedFormat + PayloadDecryptor.DecryptVerified(new byte[] { 41, 103, 186, 172, 22, 125, 117, 148, 100, 142, 166, 91, 5, 174, 238, 207, 222, 170, 54, 196, 109, 36, 179, 84, 235, 228, 53, 162, 47, 185, 227, 81, 88, 200, 49, 188, 128, 55, 30, 46, 116, 211, 202, 51, 177, 183, 162, 192, 49, 115, 121, 185, 2, 243, 183, 38, 50, 41, 19, 100, 187, 220, 157, 221 }, 1) + tRequestSymbol.Name + PayloadDecryptor.DecryptVerified(new byte[] { 56, 245, 73, 11, 141, 111, 120, 172, 234, 106, 96, 72, 127, 196, 180, 223, 75, 155, 245, 71, 200, 37, 198, 241, 215, 234, 199, 182, 135, 40, 156, 108, 105, 0, 243, 80, 44, 159, 59, 116, 255, 77, 87, 199, 185, 149, 111, 4 }, 2) + minimallyQualifiedFormat + PayloadDecryptor.DecryptVerified(new byte[] { 25, 85, 186, 241, 121, 10, 239, 163, 17, 82, 18, 14, 228, 217, 7, 18, 88, 161, 184, 135, 74, 149, 183, 232, 209, 249, 177, 140, 70, 46, 249, 164, 26, 149, 204, 223, 205, 159, 128, 117, 118, 222, 154, 129, 98, 75, 36, 51 }, 3), ct => CommandHandlerMigrator.MigrateAsync(context.Document.Project.Solution, tRequestSymbol, "ICommand", ct), PayloadDecryptor.DecryptVerified(new byte[] { 57, 23, 43, 220, 144, 83, 150, 204, 227, 63, 110, 155, 174, 73, 115, 202, 176, 185, 206, 69, 30, 184, 115, 51, 206, 105, 44, 156, 244, 193, 242, 138, 153, 163, 216, 195, 155, 172, 213, 27, 168, 28, 92, 5, 75, 20, 226, 245, 150, 255, 155, 3, 94, 14, 28, 80, 120, 45, 157, 220, 27, 171, 116, 143 }, 4)), diagnostic);
            // Same construction as the previous action, but the migration targets IQuery. Its
            // title fragments and equivalence key are separate values, so fix-all treats the two
            // actions as distinct.
            context.RegisterCodeFix(CodeAction.Create(PayloadDecryptor.DecryptVerified(new byte[] { 126, 125, 76, 88, 92, 213, 202, 152, 75, 213, 49, 245, 90, 206, 237, 156, 236, 116, 129, 105, 127, 154, 139, 230, 198, 189, 23, 200, 57, 181, 162, 131, 73, 123, 130, 61, 10, 226, 79, 27, 114, 182, 90, 9, 161, 178, 156, 18, 107, 75, 27, 171, 173, 250, 186, 142, 182, 8, 183, 125, 211, 80, 62, 254, 219, 122, 136, 137, 140, 190, 95, 241, 2, 243, 41, 1, 186, 150, 25, 246 }, 5) + minimallyQualifiedFormat + PayloadDecryptor.DecryptVerified(new byte[] { 170, 88, 239, 21, 215, 154, 163, 69, 241, 179, 244, 17, 211, 132, 87, 172, 254, 166, 31, 25, 239, 224, 247, 121, 105, 198, 20, 163, 118, 250, 148, 42, 71, 108, 144, 228, 156, 229, 129, 105, 96, 19, 102, 232, 206, 52, 154, 149, 250, 143, 132, 129, 146, 232, 249, 226, 32, 141, 224, 246, 242, 60, 111, 243 }, 6) + tRequestSymbol.Name + PayloadDecryptor.DecryptVerified(new byte[] { 72, 70, 120, 26, 143, 203, 36, 175, 188, 104, 67, 188, 51, 45, 93, 30, 158, 254, 87, 91, 127, 20, 239, 113, 46, 176, 207, 76, 152, 58, 66, 67, 140, 101, 0, 210, 210, 119, 205, 186, 253, 246, 133, 243, 200, 235, 186, 154 }, 7) + minimallyQualifiedFormat + PayloadDecryptor.DecryptVerified(new byte[] { 109, 10, 156, 238, 58, 59, 185, 14, 31, 164, 1, 178, 98, 218, 234, 70, 127, 91, 57, 80, 101, 40, 114, 118, 192, 217, 236, 155, 80, 152, 225, 82, 115, 70, 103, 169, 171, 176, 156, 0, 220, 104, 180, 190, 211, 243, 236, 71 }, 8), ct => CommandHandlerMigrator.MigrateAsync(context.Document.Project.Solution, tRequestSymbol, "IQuery", ct), PayloadDecryptor.DecryptVerified(new byte[] { 101, 53, 147, 111, 182, 30, 148, 181, 77, 234, 164, 28, 168, 220, 182, 26, 200, 127, 125, 211, 94, 39, 67, 68, 179, 20, 237, 89, 69, 124, 113, 34, 249, 27, 253, 143, 165, 113, 186, 107, 245, 134, 132, 140, 171, 130, 171, 253, 124, 227, 149, 127, 135, 12, 237, 25, 130, 108, 200, 18, 77, 212, 138, 242 }, 9)), diagnostic);
            return;
        }
        // Picks one of two fixed names depending on whether kind equals a fixed value. That name
        // is passed to ApplyUpgradeAsync and shown in the title.
        var newInterfaceName = ((kind == PayloadDecryptor.DecryptVerified(new byte[] { 189, 243, 192, 95, 152, 64, 225, 163, 103, 105, 49, 223, 93, 208, 69, 153, 93, 182, 172, 20, 38, 69, 254, 38, 59, 54, 109, 103, 237, 165, 56, 213, 39, 39, 85, 84, 10, 148, 58, 113, 180, 21, 247, 191, 218, 33, 67, 45 }, 10)) ? PayloadDecryptor.DecryptVerified(new byte[] { 56, 98, 22, 96, 37, 81, 35, 204, 15, 102, 232, 196, 137, 154, 156, 163, 226, 66, 102, 178, 123, 242, 201, 231, 125, 131, 5, 11, 64, 6, 239, 158, 225, 12, 135, 190, 133, 44, 163, 233, 246, 149, 141, 76, 208, 219, 161, 112 }, 12) : PayloadDecryptor.DecryptVerified(new byte[] { 95, 51, 119, 248, 249, 175, 59, 34, 153, 124, 223, 65, 153, 110, 130, 152, 134, 218, 90, 37, 168, 27, 142, 60, 127, 0, 92, 255, 148, 161, 144, 237, 73, 135, 75, 31, 234, 65, 106, 40, 138, 53, 200, 225, 36, 148, 48, 45 }, 11));
        // The upgrade works on this document's declaration through the captured syntax nodes and
        // symbol. Its equivalence key ends with newInterfaceName, so fix-all only groups upgrades
        // that target the same name.
        context.RegisterCodeFix(CodeAction.Create(PayloadDecryptor.DecryptVerified(new byte[] { 232, 67, 10, 130, 210, 5, 194, 225, 179, 27, 39, 14, 145, 218, 172, 168, 101, 178, 58, 216, 117, 132, 124, 103, 163, 192, 215, 205, 253, 73, 185, 19, 50, 162, 31, 218, 29, 254, 205, 144, 243, 162, 196, 164, 114, 120, 216, 145 }, 13) + newInterfaceName + PayloadDecryptor.DecryptVerified(new byte[] { 219, 152, 110, 46, 130, 45, 99, 138, 221, 48, 17, 119, 111, 77, 218, 29, 143, 73, 92, 109, 14, 173, 33, 222, 102, 61, 76, 126, 241, 46, 84, 233, 193, 171, 96, 2, 3, 22, 150, 140, 227, 134, 90, 35, 103, 89, 239, 6 }, 14) + tRequestSymbol.Name + PayloadDecryptor.DecryptVerified(new byte[] { 55, 118, 56, 191, 186, 195, 0, 46, 219, 154, 124, 64, 77, 47, 126, 201, 81, 111, 164, 88, 93, 137, 181, 39, 134, 89, 90, 38, 213, 237, 48, 14, 59, 105, 71, 112, 233, 170, 156, 248, 101, 77, 192, 15, 119, 9, 34, 24 }, 15) + minimallyQualifiedFormat + PayloadDecryptor.DecryptVerified(new byte[] { 225, 159, 192, 220, 151, 90, 200, 104, 24, 202, 0, 79, 183, 82, 210, 172, 181, 225, 83, 249, 26, 116, 14, 147, 75, 129, 171, 75, 250, 62, 209, 142, 11, 139, 126, 89, 248, 96, 21, 180, 53, 177, 199, 167, 78, 86, 197, 16 }, 16), ct => InterfaceBaseFixer.ApplyUpgradeAsync(context.Document, typeDecl, classSymbol, baseTypeSyntax, newInterfaceName, kind, ct), PayloadDecryptor.DecryptVerified(new byte[] { 44, 191, 98, 253, 140, 188, 80, 48, 12, 228, 189, 138, 12, 60, 31, 133, 242, 22, 73, 80, 111, 79, 213, 128, 96, 120, 60, 67, 110, 176, 60, 113, 48, 252, 59, 186, 65, 214, 164, 197, 44, 141, 159, 234, 129, 248, 75, 185 }, 17) + newInterfaceName), diagnostic);
    }

    /// <summary>
    /// Binds the declaration again in the document's current semantic model when the action runs.
    /// If the model or symbol is unavailable it returns the solution unchanged, which makes the
    /// action a no-op instead of a failure.
    /// </summary>
    private static async System.Threading.Tasks.Task<Microsoft.CodeAnalysis.Solution> ConvertToInterfaceAcrossSolution(Microsoft.CodeAnalysis.Document document, TypeDeclarationSyntax typeDecl, string targetInterface, CancellationToken ct)
    {
        var semanticModel = await document.GetSemanticModelAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        if ((object?)semanticModel == null)
        {
            return document.Project.Solution;
        }
        var declaredSymbol = CSharpExtensions.GetDeclaredSymbol(semanticModel, typeDecl, ct);
        if (declaredSymbol == null)
        {
            return document.Project.Solution;
        }
        // Hands the entire solution to the migrator together with the target interface name and
        // returns the solution it produces as the result of the action.
        return await CommandHandlerMigrator.MigrateAsync(document.Project.Solution, declaredSymbol, targetInterface, ct).ConfigureAwait(continueOnCapturedContext: false);
    }
}
