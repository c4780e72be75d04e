using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using ClutchGuard;

// Runs every check once on the watchlist file named by the only argument, as the client does, and prints
// the report as one JSON object.
var watchlist = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(args[0]))!;
// A list absent from the file gives an empty set rather than failing, so its check still runs with
// nothing to watch.
HashSet<string> List(string name) => watchlist.TryGetValue(name, out var items) ? [.. items] : [];

var errors = new Dictionary<string, string>();
var timer = Stopwatch.StartNew();
var report = new Dictionary<string, object?>
{
    ["deviceId"] = Checks.DeviceId(),
    ["securityState"] = Checks.SecurityState((check, message) => errors[check] = message),
    ["integrity"] = Checks.Integrity(),
    ["network"] = Checks.Network(),
    ["processes"] = Checks.Processes(List("processes")),
    ["gameState"] = Checks.GameState(List("games")),
    ["drivers"] = Checks.Drivers(List("drivers")),
    ["devices"] = Checks.Devices(List("deviceIds"), List("deviceKeywords"))
};
// Set after the initializer so the elapsed time covers every check above; the Performance call
// itself is not counted.
report["performance"] = Checks.Performance(timer.Elapsed.TotalMilliseconds);
report["errors"] = errors;

Console.WriteLine(JsonSerializer.Serialize(report, new JsonSerializerOptions
{
    WriteIndented = true,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
}));
