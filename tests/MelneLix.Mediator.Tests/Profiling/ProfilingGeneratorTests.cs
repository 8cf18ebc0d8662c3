/*
 * Runs the profiling source generator over small in-memory compilations and checks both what it
 * emits and that the emitted code compiles. Run passes the generator to TestCompilation.Run, then
 * adds the generated trees to the unchanged input, so each test can count or name trees and also
 * inspect the combined compilation's diagnostics. The cases cover the default output, an extra
 * bootstrap tree when a forwarder type is declared, and no output at all when the abstractions
 * reference is missing or a build property turns profiling off.
 */
using MelneLix.Mediator.Profiling;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace MelneLix.Mediator.Tests.Profiling;

public class ProfilingGeneratorTests
{
    /// <summary>
    /// The generated code uses service collection types, so any compilation that should produce
    /// output adds these two assemblies next to the abstractions reference that
    /// TestCompilation.Create always adds.
    /// </summary>
    private static readonly MetadataReference[] DependencyInjection =
    {
        MetadataReference.CreateFromFile(typeof(ServiceCollection).Assembly.Location),
        MetadataReference.CreateFromFile(typeof(IServiceCollection).Assembly.Location),
    };

    /// <summary>
    /// The driver result only carries the new trees; adding them to the input gives the compilation
    /// whose errors show whether generated and user code compile together.
    /// </summary>
    private static (GeneratorDriverRunResult Result, Compilation Output) Run(Compilation input, IDictionary<string, string>? properties = null)
    {
        var result = TestCompilation.Run(input, properties, new ProfilingSourceGenerator());
        return (result, input.AddSyntaxTrees(result.GeneratedTrees));
    }

    [Fact]
    public void Generated_code_compiles_against_the_abstractions()
    {
        var (result, output) = Run(TestCompilation.Create(Array.Empty<string>(), "App", DependencyInjection));

        // The exact count pins the default set of emitted files, so adding or removing one means
        // changing this number.
        Assert.Equal(13, result.GeneratedTrees.Length);
        // Only errors fail the test; warnings in generated code are allowed.
        Assert.Empty(output.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
    }

    [Fact]
    public void Forwarder_bootstrap_only_when_a_forwarder_type_exists()
    {
        // The stub declares a type with the namespace and name that trigger the bootstrap tree;
        // the error check below shows the bootstrap compiles against this shape of type.
        const string forwarder = "namespace MelneLix.Mediator.Profiling { internal sealed class MediatorProfilerForwarder { public void Start() { } } }";
        var (result, output) = Run(TestCompilation.Create(new[] { forwarder }, "App", DependencyInjection));

        Assert.Contains(result.GeneratedTrees, t => t.FilePath.EndsWith("MediatorProfilerForwarderBootstrap.g.cs"));
        Assert.Empty(output.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
    }

    [Fact]
    public void Nothing_without_the_abstractions_or_when_switched_off()
    {
        // This compilation has only the framework reference assemblies and no abstractions
        // reference, which makes the generator emit nothing.
        var withoutAbstractions = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create("App", references: Basic.Reference.Assemblies.Net100.References.All);
        Assert.Empty(Run(withoutAbstractions).Result.GeneratedTrees);

        // The key has no build_property. prefix because TestCompilation's options provider adds
        // it.
        var off = new Dictionary<string, string> { ["NorteNixMediatorProfilingEnabled"] = "False" };
        Assert.Empty(Run(TestCompilation.Create(Array.Empty<string>(), "App", DependencyInjection), off).Result.GeneratedTrees);
    }
}
