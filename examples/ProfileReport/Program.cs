// Prints the profiling model (005) of a JSONL file of profiling events as indented JSON:
//   dotnet run --project examples/ProfileReport -- <file.jsonl> [budgetMs]
using System.Globalization;
using System.Text.Json;
using MelneLix.Mediator.Profiling.Stats;
using MelneLix.Mediator.Profiling.Stats.Model;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ProfileReport <file.jsonl> [budgetMs]");
    return 1;
}

var budgetMs = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0;
var model = ProfilerAnalyzer.Load(args[0], new ProfilerOptions(budgetMs, DateTime.UtcNow));
Console.WriteLine(JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true }));
return 0;
