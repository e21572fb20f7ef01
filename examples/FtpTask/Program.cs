// The host's part, in short: runs a task file's steps in order through the FTP plug-in, as AutoMate would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoMate.Plugins.Ftp.Runtime;
using AutoMate.Plugins.Runtime;

// Takes exactly one argument, the task file; otherwise it exits with 2, kept apart from the 1 of a
// failed step.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: FtpTask <task file>");
    return 2;
}

// Lets binder properties name enum members as text; only Properties is read with these options,
// since TaskStep has no enums.
var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
var steps = JsonSerializer.Deserialize<List<TaskStep>>(File.ReadAllText(args[0]));
var runtime = new FtpPluginRuntime();
var types = runtime.GetType().Assembly.GetTypes();
var exitCode = 0;
foreach (var step in steps)
{
    Console.WriteLine($"== {step.Activity} ({step.Session})");
    try
    {
        // Types are matched by simple name in the plug-in's assembly; Single throws on no match or
        // on several, and the catch turns that into a failed step.
        var activity = types.Single(t => t.Name == step.Activity);
        var binder = step.Properties.Deserialize(types.Single(t => t.Name == step.Binder), options);
        runtime.Execute(activity, new ExecuteArgs { Binder = binder, SessionName = step.Session });
    }
    catch (Exception e)
    {
        Console.WriteLine("Error: " + e.Message);
        exitCode = 1;
        break;
    }
    finally
    {
        // Runs on failure too, so a failing step's log prints before the break; clearing keeps
        // each step to its own lines.
        runtime.Action.LogLines.ForEach(line => Console.WriteLine("   " + line));
        runtime.Action.LogLines.Clear();
    }
}

// The shared Action state prints even after a failed step.
foreach (var variable in runtime.Action.Variables)
    Console.WriteLine($"Variable {variable.Key} = {variable.Value}");
foreach (var dataset in runtime.Action.Datasets)
{
    Console.WriteLine($"Dataset {dataset.Key}: {string.Join(" | ", dataset.Value.Columns)}");
    dataset.Value.Rows.ForEach(row => Console.WriteLine("   " + string.Join(" | ", row)));
}
return exitCode;

/// <summary>One step of a task file: the activity, its session, its binder class and the binder's properties.</summary>
internal class TaskStep
{
    public string Activity { get; set; }
    public string Session { get; set; }
    public string Binder { get; set; }
    public JsonElement Properties { get; set; }
}
