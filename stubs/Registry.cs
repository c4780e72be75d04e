// Stand-in for the Windows registry on Linux, not the registry itself: the members of Registry and
// RegistryKey that src/Checks.cs calls, read from the .reg sections of the stand-in machine, the text file
// named by STANDIN_MACHINE, read again at every OpenSubKey. Compiled into the library only when the build
// is not on Windows (stubs/Windows.targets), where it takes the framework's place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
}

internal sealed class RegistryKey(string path) : IDisposable
{
    private readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

    // [HKEY_LOCAL_MACHINE\path] is a key; "Name"=dword:hex an int, "Name"="text" a string.
    public RegistryKey? OpenSubKey(string name)
    {
        var machine = Environment.GetEnvironmentVariable("STANDIN_MACHINE");
        if (!File.Exists(machine))
            return null;
        RegistryKey? key = null;
        bool inside = false;
        foreach (var line in File.ReadLines(machine))
        {
            var text = line.Trim();
            if (text.StartsWith('[') && text.EndsWith(']'))
            {
                inside = text[1..^1].Equals($@"{path}\{name}", StringComparison.OrdinalIgnoreCase);
                if (inside)
                    key ??= new RegistryKey(text[1..^1]);
            }
            else if (inside && Regex.Match(text, "^\"(.+)\"=(?:dword:([0-9A-Fa-f]{1,8})|\"(.*)\")$") is { Success: true } value)
            {
                key!.values[value.Groups[1].Value] = value.Groups[2].Success
                    ? Convert.ToInt32(value.Groups[2].Value, 16)
                    : value.Groups[3].Value;
            }
        }
        return key;
    }

    public object? GetValue(string name) => values.GetValueOrDefault(name);

    /// <summary>
    /// Dispose releases nothing in this stub, unlike the framework's RegistryKey, which closes its
    /// registry handle.
    /// </summary>
    public void Dispose()
    {
    }
}
