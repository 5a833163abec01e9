using EvvoVio.Core;

// Пример: загрузить сценарий, проверить его и вывести строки дерева шагов входной функции.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <scenario.json>");
    return 2;
}

var scenario = ScenarioJson.Deserialize(File.ReadAllText(args[0]));

var problems = ScenarioValidator.Validate(scenario);
if (problems.Count == 0)
    Console.WriteLine("check: no problems");
foreach (var problem in problems)
    Console.WriteLine("problem: " + problem);
Console.WriteLine($"needs capture: {ScenarioValidator.RequiresScreenCapture(scenario)}");

// The entry is chosen as the validator does: by EntryFunctionId or by the IsEntryPoint flag.
var entry = scenario.Functions.FirstOrDefault(function => function.Id == scenario.EntryFunctionId)
            ?? scenario.Functions.FirstOrDefault(function => function.IsEntryPoint);
if (entry is null)
    return 1;

Console.WriteLine($"{entry.Name}:");
var rows = ScenarioTree.Flatten(entry.Steps);
for (var i = 0; i < rows.Count; i++)
{
    rows[i].DisplayNumber = i + 1;
    Console.WriteLine($"{rows[i].DisplayTitle,-8} {rows[i].DisplayDetails}");
}
return 0;
