/*
 * Prints the loaded module's identity fields, then parses three arguments and reports whether the
 * production splitter filter policy allows the item. Exit code is 2 for bad arguments, 1 for an
 * out-of-range argument and 0 otherwise.
 */
using System;
using Norretro.Bridge.Core.Diagnostics;

// Usage: dotnet run --project example -- <filterItemId> <priority true|false> <itemId>
Console.WriteLine(LoadedModuleIdentity.Capture(typeof(LoadedModuleIdentity).Assembly).ToLogFields());
// bool.TryParse accepts only true or false, in any letter case, so "yes" falls through to the
// usage message.
if (args.Length != 3 || !int.TryParse(args[0], out var filter) || !bool.TryParse(args[1], out var priority)
    || !int.TryParse(args[2], out var item))
{
    Console.Error.WriteLine("usage: <filterItemId> <priority true|false> <itemId>");
    return 2;
}
try
{
    var allowed = ProductionSplitterFilterPolicy.AllowsItem(filter, priority, item);
    Console.WriteLine($"filter={filter} priority={priority} item={item}: {(allowed ? "allow" : "deny")}");
    return 0;
}
catch (ArgumentOutOfRangeException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
