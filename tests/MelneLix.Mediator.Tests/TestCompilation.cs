/*
 * Builds in-memory C# compilations and runs incremental generators over them for the generator
 * tests. Create parses every source with the latest language version and compiles it as a library
 * with nullable enabled, referencing the framework reference assemblies, the abstractions assembly
 * and any extra references. Run wraps each generator for the driver and supplies build properties
 * through an options provider that adds the build_property. prefix to each key, which is where
 * generators read MSBuild properties from the global options.
 */
using System.Collections.Immutable;
using Basic.Reference.Assemblies;
using MelneLix.Mediator.Abstractions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;

namespace MelneLix.Mediator.Tests;

/// <summary>Compiles test sources against the framework's reference assemblies and the stub abstractions.</summary>
internal static class TestCompilation
{
    /// <summary>
    /// The assembly that defines IRequest&lt;&gt; is referenced by every compilation Create builds.
    /// </summary>
    public static readonly MetadataReference Abstractions =
        MetadataReference.CreateFromFile(typeof(IRequest<>).Assembly.Location);

    public static CSharpCompilation Create(IEnumerable<string> sources, string assemblyName = "TestAssembly", params MetadataReference[] extra) =>
        CSharpCompilation.Create(assemblyName,
            sources.Select(s => CSharpSyntaxTree.ParseText(s, new CSharpParseOptions(LanguageVersion.Latest))),
            Net100.References.All.Concat(new[] { Abstractions }).Concat(extra),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));

    /// <summary>Runs generators with the given build properties (names without the build_property. prefix).</summary>
    public static GeneratorDriverRunResult Run(Compilation compilation, IDictionary<string, string>? buildProperties, params IIncrementalGenerator[] generators)
    {
        // Generated trees are parsed with the same latest language version as the sources in
        // Create.
        GeneratorDriver driver = CSharpGeneratorDriver.Create(
            generators.Select(g => g.AsSourceGenerator()),
            parseOptions: new CSharpParseOptions(LanguageVersion.Latest),
            optionsProvider: new BuildProperties(buildProperties ?? new Dictionary<string, string>()));
        // The driver returns a new driver; GetRunResult exposes the generated trees and
        // diagnostics, and the input compilation is not changed.
        return driver.RunGenerators(compilation).GetRunResult();
    }

    private sealed class BuildProperties(IDictionary<string, string> properties) : AnalyzerConfigOptionsProvider
    {
        /// <summary>
        /// Keys get the build_property. prefix here, so callers pass plain property names.
        /// </summary>
        private readonly Options global = new(properties.ToImmutableDictionary(p => "build_property." + p.Key, p => p.Value));

        public override AnalyzerConfigOptions GlobalOptions => global;
        /// <summary>
        /// Only global options carry values; per-tree and per-file lookups always find nothing.
        /// </summary>
        public override AnalyzerConfigOptions GetOptions(SyntaxTree tree) => Options.Empty;
        public override AnalyzerConfigOptions GetOptions(AdditionalText textFile) => Options.Empty;

        private sealed class Options(ImmutableDictionary<string, string> values) : AnalyzerConfigOptions
        {
            public static readonly Options Empty = new(ImmutableDictionary<string, string>.Empty);
            /// <summary>
            /// On a miss TryGetValue leaves value null, which the null-forgiving operator lets
            /// through the non-nullable out parameter.
            /// </summary>
            public override bool TryGetValue(string key, out string value) => values.TryGetValue(key, out value!);
        }
    }
}
