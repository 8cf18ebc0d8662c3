using System;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace MelneLix.Mediator.Diagnostics.Analyzers;

/// <summary>
/// Semantic analyzer that detects commands and queries
/// implementing bare <c>IRequest&lt;T&gt;</c> instead of the semantically
/// richer <c>ICommand&lt;T&gt;</c> or <c>IQuery&lt;T&gt;</c> markers.
///
/// <para>
/// <c>ICommand&lt;T&gt;</c> and <c>IQuery&lt;T&gt;</c> extend
/// <c>IRequest&lt;T&gt;</c> with zero runtime overhead and give pipeline
/// behaviors a runtime type check on the request kind.
/// Adopting the specific marker also makes intent explicit at the type level.
/// </para>
/// </summary>
[Generator]
public sealed class CqrsSemanticAnalyzerEnterprise : IIncrementalGenerator
{
    /// <summary>
    /// Compared against the interface's containing namespace display string, so a same-named
    /// interface declared in any other namespace is ignored.
    /// </summary>
    private const string AbstractionsNamespace = "MelneLix.Mediator.Abstractions";

    // Assembly name of the mediator runtime. Diagnostics are only reported
    // when the compilation does not reference this assembly.
    private const string OssMediatorRuntimeAssemblyName = "MelneLix.Mediator";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // Classes and records that declare a base list are the only candidates; a type with no
        // base list cannot implement IRequest<T>.
        IncrementalValuesProvider<RequestCandidate> handlerClasses = context.SyntaxProvider
            .CreateSyntaxProvider(
                predicate: static (node, _) =>
                    (node is ClassDeclarationSyntax classDecl && classDecl.BaseList != null)
                    || (node is RecordDeclarationSyntax recordDecl && recordDecl.BaseList != null),
                transform: static (ctx, ct) =>
                {
                    TypeDeclarationSyntax typeDecl = (TypeDeclarationSyntax)ctx.Node;
                    INamedTypeSymbol? typeSymbol = ctx.SemanticModel.GetDeclaredSymbol(typeDecl, ct) as INamedTypeSymbol;

                    // Abstract types are skipped because only concrete request types are reported.
                    // A default candidate has a null location and is removed by the Where filter
                    // below.
                    if (typeSymbol == null || typeSymbol.IsAbstract)
                    {
                        return default;
                    }

                    const string RequestInterface = "IRequest`1";

                    // Track whether a bare IRequest<T> is implemented and whether a
                    // CQRS marker (ICommand / IQuery, generic or not) is present.
                    bool hasBareIRequestT = false;
                    string? responseType = null;
                    bool hasMarkerInterface = false;

                    // AllInterfaces includes interfaces inherited through base types and other
                    // interfaces, so a marker reached indirectly still counts.
                    foreach (INamedTypeSymbol iface in typeSymbol.AllInterfaces)
                    {
                        ct.ThrowIfCancellationRequested();

                        string ns = iface.ContainingNamespace?
                            .ToDisplayString() ?? "";

                        if (ns != AbstractionsNamespace)
                            continue;

                        string name = iface.MetadataName;

                        // "IRequest`1" is the metadata form of IRequest<T>; the backtick suffix is
                        // the generic arity, so a non-generic IRequest does not match here.
                        if (name == RequestInterface)
                        {
                            hasBareIRequestT = true;
                            // IRequest`1 always has exactly one type argument, so index 0 is in
                            // range. For example, IRequest<Guid> gives "Guid".
                            responseType = iface.TypeArguments[0]
                                .ToDisplayString(
                                    SymbolDisplayFormat.MinimallyQualifiedFormat);
                            // The continue keeps the IRequest<T> interface itself from being
                            // tested against the marker names.
                            continue;
                        }

                        // Both generic and non-generic ICommand and IQuery count, so any one of
                        // them silences the diagnostic.
                        if (name == "ICommand" || name == "IQuery" || name == "ICommand`1" || name == "IQuery`1")
                        {
                            hasMarkerInterface = true;
                        }
                    }

                    // Diagnose: DSOFT006 fires when the type implements IRequest<T> directly
                    // and does not implement any marker interface (ICommand/IQuery family).
                    if (!hasBareIRequestT || hasMarkerInterface)
                    {
                        return default;
                    }

                    // The fallback "TResponse" is used only if no response type was captured; with
                    // hasBareIRequestT set it is always captured.
                    return new RequestCandidate(
                        LocationHelper.CreateTypeLocation(typeDecl),
                        typeSymbol.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat),
                        responseType ?? "TResponse");
                })
            .Where(static (RequestCandidate c) => c.SourceLocation != null);

        // This yields a single value per compilation, so every candidate is paired with the same
        // flag.
        IncrementalValueProvider<bool> hasMediatorRuntimeRef = context.CompilationProvider
            .Select(static (compilation, _) =>
            {
                foreach (AssemblyIdentity reference in compilation.ReferencedAssemblyNames)
                {
                    // Ordinal comparison: the assembly name must match exactly, including case.
                    if (string.Equals(reference.Name, OssMediatorRuntimeAssemblyName, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }

                return false;
            });

        // A missing property or any value other than "false" (case-insensitive) keeps diagnostics
        // on. Only an explicit false turns them off.
        IncrementalValueProvider<bool> diagnosticsEnabled = context.AnalyzerConfigOptionsProvider
            .Select(static (provider, _) =>
            {
                // Global option: DSoftMediatorDiagnosticsEnabled (default true; set = false to suppress).
                return !provider.GlobalOptions.TryGetValue(
                        "build_property.DSoftMediatorDiagnosticsEnabled",
                        out string? val)
                    || !string.Equals(val, "false", StringComparison.OrdinalIgnoreCase);
            });

        // Reports only when the runtime assembly is not referenced (Item1.Item2 false) and
        // diagnostics are enabled (Item2 true).
        context.RegisterSourceOutput(
            handlerClasses
                .Combine(hasMediatorRuntimeRef)
                .Combine(diagnosticsEnabled)
                .Where(static p => !p.Item1.Item2 && p.Item2),
            static (spc, triple) =>
            {
                RequestCandidate result = triple.Item1.Item1;

                spc.ReportDiagnostic(Diagnostic.Create(
                    DiagnosticDescriptors.PreferCommandQueryRule,
                    result.SourceLocation,
                    result.TypeName,
                    result.ResponseType));
            });
    }

    /// <summary>
    /// Data flowed through the incremental pipeline for each analyzed class.
    /// Must use explicit equality so Roslyn can detect when inputs are unchanged.
    /// </summary>
    private readonly struct RequestCandidate : IEquatable<RequestCandidate>
    {
        /// <summary>
        /// Location takes part in equality, so moving a declaration yields a new value and the
        /// diagnostic is reported again.
        /// </summary>
        public readonly Location SourceLocation;
        public readonly string TypeName;
        public readonly string ResponseType;

        public RequestCandidate(Location location, string typeName, string responseType)
        {
            SourceLocation = location;
            TypeName = typeName;
            ResponseType = responseType;
        }

        public bool Equals(RequestCandidate other)
        {
            return Equals(SourceLocation, other.SourceLocation)
                && TypeName == other.TypeName
                && ResponseType == other.ResponseType;
        }

        public override bool Equals(object? obj)
        {
            return obj is RequestCandidate other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing, as usual for combined hashes; 17 and 31 seed and
            // spread the field hashes.
            unchecked
            {
                int hash = 17;
                hash = (hash * 31) + (SourceLocation?.GetHashCode() ?? 0);
                hash = (hash * 31) + (TypeName?.GetHashCode() ?? 0);
                hash = (hash * 31) + (ResponseType?.GetHashCode() ?? 0);
                return hash;
            }
        }
    }
}
