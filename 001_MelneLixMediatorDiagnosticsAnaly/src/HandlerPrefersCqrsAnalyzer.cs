using System;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace MelneLix.Mediator.Diagnostics.Analyzers;

/// <summary>
/// Fires DSOFT107 whenever a handler class implements bare
/// <c>IRequestHandler&lt;TRequest, TResponse&gt;</c> — CQRS-aligned codebases
/// should prefer the explicit write/read handler tags
/// <c>ICommandHandler&lt;TCommand, TResponse&gt;</c> /
/// <c>IQueryHandler&lt;TQuery, TResponse&gt;</c>, which
/// extend <c>IRequestHandler&lt;TRequest, TResponse&gt;</c> with zero runtime cost.
/// </summary>
/// <remarks>
/// <para>
/// Detection walks <c>handler.BaseList.Types</c>, matches the
/// <c>GenericNameSyntax</c> with 2 type arguments named <c>IRequestHandler</c>,
/// resolves the underlying <c>INamedTypeSymbol</c>, confirms it lives under
/// <c>MelneLix.Mediator.Abstractions</c> namespace, and classifies the request
/// through its full <c>AllInterfaces</c> tree.
/// Suggestion text is marker-aware: <c>ICommandHandler&lt;T, R&gt;</c> or
/// <c>IQueryHandler&lt;T, R&gt;</c> when the request's kind is known, or both
/// alternatives otherwise.
/// </para>
/// <para>
/// DSOFT006 is the symmetric request-side rule.
/// </para>
/// </remarks>
[Generator]
public sealed class HandlerPrefersCqrsAnalyzer : IIncrementalGenerator
{
    /// <summary>
    /// Compared against the resolved interface's namespace so that a user-defined IRequestHandler
    /// elsewhere does not match.
    /// </summary>
    private const string AbstractionsNamespace = "MelneLix.Mediator.Abstractions";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // Same candidate filter as the request-side rule: only classes and records with a base
        // list reach the transform.
        IncrementalValuesProvider<HandlerCandidate> handlerClasses = context.SyntaxProvider
            .CreateSyntaxProvider(
                predicate: static (node, _) =>
                    (node is ClassDeclarationSyntax classDecl && classDecl.BaseList != null)
                    || (node is RecordDeclarationSyntax recordDecl && recordDecl.BaseList != null),
                transform: static (ctx, ct) =>
                {
                    TypeDeclarationSyntax typeDecl = (TypeDeclarationSyntax)ctx.Node;
                    INamedTypeSymbol? typeSymbol = ctx.SemanticModel.GetDeclaredSymbol(typeDecl, ct) as INamedTypeSymbol;

                    // Abstract handlers are skipped; a default candidate has a null location and
                    // is dropped by the Where below.
                    if (typeSymbol == null || typeSymbol.IsAbstract)
                    {
                        return default;
                    }

                    // Only syntactic bare-IRequestHandler<,> matters; CQRS-tagged handlers and
                    // non-Handler classes are untouched.
                    foreach (BaseTypeSyntax baseType in typeDecl.BaseList!.Types)
                    {
                        ct.ThrowIfCancellationRequested();

                        // Only a generic name written directly in the base list is checked, so an
                        // interface inherited through a base class is not seen here.
                        if (baseType.Type is not GenericNameSyntax genericName)
                            continue;

                        if (genericName.Identifier.Text != "IRequestHandler")
                            continue;

                        // The arity check on syntax is cheap and rules out other IRequestHandler
                        // forms before the semantic lookup.
                        if (genericName.TypeArgumentList.Arguments.Count != 2)
                            continue;

                        // Resolve semantically to confirm MelneLix.Mediator.Abstractions
                        // origin and reject user types with the same metadata name.
                        INamedTypeSymbol? handlerInterfaceSymbol =
                            ctx.SemanticModel.GetSymbolInfo(baseType.Type, ct).Symbol as INamedTypeSymbol;

                        // An unresolved type, such as one from a missing reference, comes back as
                        // an error type and is skipped rather than reported.
                        if (handlerInterfaceSymbol == null || handlerInterfaceSymbol is IErrorTypeSymbol)
                            continue;

                        if (handlerInterfaceSymbol.ContainingNamespace?.ToDisplayString() != AbstractionsNamespace)
                            continue;

                        // "IRequestHandler`2" is the metadata name with generic arity 2,
                        // confirming the symbol matches the syntax check.
                        if (handlerInterfaceSymbol.MetadataName != "IRequestHandler`2")
                            continue;

                        // The request must be a named type; a type parameter or array in that
                        // position is skipped.
                        if (handlerInterfaceSymbol.TypeArguments[0] is not INamedTypeSymbol tRequest)
                            continue;

                        (bool hasMarker, string? markerKind) = ClassifyRequest(tRequest);

                        // When the request's kind is unknown, both
                        // ICommandHandler<T,R> (write) and IQueryHandler<T,R> (read) are valid;
                        // the suggestion message reads as disjunction so the author picks by
                        // intent. If the request's kind is known the suggestion is unambiguous.
                        if (!hasMarker)
                            continue;

                        // IRequestHandler`2 has two type arguments, so index 1 is the response.
                        // For example, IRequestHandler<GetUser, UserDto> gives "UserDto".
                        string responseName = handlerInterfaceSymbol.TypeArguments[1]
                            .ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);

                        // A null or unrecognised kind falls through to the discard arm, which
                        // offers both handler forms.
                        string suggestion = markerKind switch
                        {
                            "Command" => $"ICommandHandler<{tRequest.Name}, {responseName}>",
                            "Query" => $"IQueryHandler<{tRequest.Name}, {responseName}>",
                            _ => $"ICommandHandler<{tRequest.Name}, {responseName}> (write) or IQueryHandler<{tRequest.Name}, {responseName}> (read)"
                        };

                        // The first matching base type decides the result; later base types are
                        // not examined.
                        return new HandlerCandidate(
                            LocationHelper.CreateTypeLocation(typeDecl),
                            typeSymbol.Name,
                            tRequest.Name,
                            responseName,
                            suggestion);
                    }

                    // Reached when no base type matches; the default value is filtered out.
                    return default;
                })
            .Where(static (HandlerCandidate c) => c.SourceLocation != null);

        // Only an explicit "false" (any case) for this build property suppresses the rule; absent
        // or other values leave it on.
        IncrementalValueProvider<bool> diagnosticsEnabled = context.AnalyzerConfigOptionsProvider
            .Select(static (provider, _) =>
            {
                // Global option: DSoftMediatorDiagnosticsEnabled (default true; set = false to suppress).
                return !provider.GlobalOptions.TryGetValue(
                        "build_property.DSoftMediatorDiagnosticsEnabled",
                        out string? val)
                    || !string.Equals(val, "false", StringComparison.OrdinalIgnoreCase);
            });

        // Unlike the request-side rule, this output does not depend on which assemblies the
        // compilation references.
        context.RegisterSourceOutput(
            handlerClasses.Combine(diagnosticsEnabled).Where(static p => p.Item2),
            static (spc, pair) =>
            {
                HandlerCandidate result = pair.Item1;
                spc.ReportDiagnostic(Diagnostic.Create(
                    DiagnosticDescriptors.HandlerInterfaceRule,
                    result.SourceLocation,
                    result.HandlerName,
                    result.RequestName,
                    result.ResponseName,
                    result.Suggestion));
            });
    }

    /// <summary>
    /// Classifies the request's implemented CQRS markers: whether the request is
    /// relevant at all, and which handler kind it points to ("Command", "Query",
    /// or null when both handler interfaces fit).
    /// </summary>
    private static (bool HasMarker, string? MarkerKind) ClassifyRequest(INamedTypeSymbol tRequest)
    {
        bool hasMarker = false;
        string? markerKind = null;

        // AllInterfaces covers interfaces reached through base types and inherited interfaces, so
        // an indirect marker still classifies the request.
        foreach (INamedTypeSymbol iface in tRequest.AllInterfaces)
        {
            if (iface.ContainingNamespace?.ToDisplayString() != StringCipher.Decrypt(new byte[] { 158, 13, 56, 50, 75, 219, 237, 225, 230, 165, 136, 81, 42, 28, 255, 105, 92, 69, 194, 0, 241, 33, 215, 220, 30, 170, 41, 237, 239, 0, 111, 7, 151, 171, 123, 80, 121, 111, 230, 123, 198, 65, 84, 97, 37, 162, 194, 157, 206, 108, 197, 217, 149, 128, 21, 181, 28, 48, 90, 143, 76, 223, 210, 78, 33, 85, 229, 101, 18, 247, 104, 80, 92, 131, 96, 4, 113, 248, 226, 20 }, 13))
                continue;

            string metadata = iface.MetadataName;

            if (metadata == StringCipher.Decrypt(new byte[] { 37, 63, 217, 54, 146, 22, 93, 2, 170, 234, 1, 134, 176, 232, 250, 107, 172, 113, 60, 250, 23, 68, 231, 56, 98, 142, 123, 184, 14, 164, 226, 235, 114, 143, 250, 154, 181, 75, 146, 102, 105, 227, 193, 37, 131, 4, 10, 132 }, 14))
            {
                hasMarker = true;
                // This match sets hasMarker without touching markerKind, so it alone leaves the
                // kind null.
                continue;
            }

            if (metadata == StringCipher.Decrypt(new byte[] { 25, 58, 105, 67, 221, 211, 61, 239, 66, 12, 10, 247, 89, 252, 140, 239, 129, 220, 43, 123, 5, 1, 68, 57, 105, 88, 146, 193, 231, 168, 42, 26, 221, 88, 207, 28, 93, 156, 43, 12, 145, 138, 63, 202, 83, 155, 171, 243 }, 15)
                || metadata == StringCipher.Decrypt(new byte[] { 255, 208, 178, 140, 184, 94, 164, 178, 47, 176, 250, 10, 188, 80, 58, 9, 4, 210, 44, 11, 137, 159, 26, 123, 35, 194, 35, 98, 183, 187, 50, 147, 101, 52, 241, 167, 59, 106, 155, 1, 86, 218, 143, 152, 223, 12, 121, 52 }, 16))
            {
                markerKind = StringCipher.Decrypt(new byte[] { 99, 223, 19, 60, 36, 65, 92, 124, 99, 105, 228, 193, 68, 231, 201, 86, 237, 203, 238, 14, 149, 252, 17, 125, 33, 12, 117, 112, 109, 108, 154, 90, 123, 132, 169, 165, 202, 52, 50, 133, 137, 185, 215, 29, 244, 56, 25, 35 }, 18);
                // If several interfaces match, the last one enumerated decides markerKind, since
                // each match overwrites the previous value.
                continue;
            }

            if (metadata == StringCipher.Decrypt(new byte[] { 50, 4, 87, 222, 194, 105, 239, 8, 92, 19, 41, 99, 86, 5, 38, 0, 56, 27, 33, 41, 149, 40, 142, 99, 90, 185, 48, 73, 84, 235, 212, 31, 141, 208, 206, 160, 176, 7, 113, 133, 123, 233, 187, 51, 219, 64, 19, 163 }, 17))
            {
                markerKind = StringCipher.Decrypt(new byte[] { 163, 249, 27, 103, 217, 130, 201, 225, 148, 78, 191, 96, 230, 169, 152, 220, 243, 8, 5, 193, 95, 218, 245, 243, 180, 210, 195, 169, 238, 143, 248, 253, 145, 1, 82, 137, 197, 51, 175, 180, 15, 192, 112, 223, 244, 195, 88, 143 }, 19);
            }
        }

        // A request counts as marked when any matching interface was found; markerKind may still
        // be null.
        return (hasMarker || markerKind != null, markerKind);
    }

    /// <summary>
    /// Incremental analysis result data. Explicit equality so Roslyn can
    /// detect unchanged inputs and skip re-running downstream.
    /// </summary>
    private readonly struct HandlerCandidate : IEquatable<HandlerCandidate>
    {
        /// <summary>
        /// Location is part of equality, so the cached value changes whenever the declaration
        /// moves.
        /// </summary>
        public readonly Location SourceLocation;
        public readonly string HandlerName;
        public readonly string RequestName;
        public readonly string ResponseName;
        public readonly string Suggestion;

        public HandlerCandidate(Location location, string handlerName, string requestName, string responseName, string suggestion)
        {
            SourceLocation = location;
            HandlerName = handlerName;
            RequestName = requestName;
            ResponseName = responseName;
            Suggestion = suggestion;
        }

        public bool Equals(HandlerCandidate other)
        {
            return Equals(SourceLocation, other.SourceLocation)
                && HandlerName == other.HandlerName
                && RequestName == other.RequestName
                && ResponseName == other.ResponseName
                && Suggestion == other.Suggestion;
        }

        public override bool Equals(object? obj)
        {
            return obj is HandlerCandidate other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing; each field's hash is folded in with multiplier
            // 31 from seed 17.
            unchecked
            {
                int hash = 17;
                hash = (hash * 31) + (SourceLocation?.GetHashCode() ?? 0);
                hash = (hash * 31) + (HandlerName?.GetHashCode() ?? 0);
                hash = (hash * 31) + (RequestName?.GetHashCode() ?? 0);
                hash = (hash * 31) + (ResponseName?.GetHashCode() ?? 0);
                hash = (hash * 31) + (Suggestion?.GetHashCode() ?? 0);
                return hash;
            }
        }
    }
}
