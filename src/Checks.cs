/*
 * Gathers posture readings about the local machine and the running client, and returns each group
 * as a string-keyed dictionary of nullable values. Code-integrity flags come from
 * NtQuerySystemInformation. Secure Boot, the driver blocklist, Defender and BIOS vendor come from
 * the registry. Processes and kernel drivers come from Process and psapi, and present hardware
 * comes from SetupAPI. Callers pass in the watchlists. VirtualMachineVendor, ParseHardwareId and
 * DeviceMatches hold the parsing and matching rules and touch no system state. The only shared
 * state is the static Version string, which is set once before first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ClutchGuard;

public static class Checks
{
    public static readonly string Version;

    static Checks()
    {
        var v = typeof(Checks).Assembly.GetName().Version;
        Version = v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    // --- posture système ---------------------------------------------------

    // NtQuerySystemInformation(SystemCodeIntegrityInformation): associations
    // winternl.h / ntddk.
    private const int SystemCodeIntegrityInformation = 103;

    /// <summary>
    /// Single bits tested against CodeIntegrityInfo.Options after a successful query.
    /// </summary>
    private const uint CiTestSign = 0x0000_0002;      // testsigning actif
    private const uint CiHvciKmciEnabled = 0x0000_0400; // HVCI = VBS activé effectivement

    /// <summary>
    /// Sequential layout of two uints that the native query fills; Length must hold the struct size
    /// before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CodeIntegrityInfo
    {
        public uint Length;
        public uint Options;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, ref CodeIntegrityInfo info, int length, out int returnLength);

    [DllImport("kernel32.dll")]
    private static extern bool IsDebuggerPresent();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CheckRemoteDebuggerPresent(nint process, ref bool present);

    [DllImport("kernel32.dll")]
    private static extern bool IsProcessorFeaturePresent(int feature);

    private const int PfVirtFirmwareEnabled = 21; // IsProcessorFeaturePresent(21)

    // SMBIOS : fabricant/produit de la plateforme (via la base de registre,
    // pas de dépendance WMI). Mots-clés d'hyperviseurs installés nativement.
    private static readonly string[] VmMarkers =
        ["vmware", "virtualbox", "qemu", "kvm", "xen", "parallels", "virtual machine", "bochs"];

    /// <summary>
    /// Called twice in Drivers: first with a zero size to learn the byte count, then with a buffer
    /// of that size.
    /// </summary>
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumDeviceDrivers([Out] nint[] bases, uint size, out uint needed);

    [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDeviceDriverBaseNameW(nint imageBase, StringBuilder name, uint size);

    [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDeviceDriverFileNameW(nint imageBase, StringBuilder name, uint size);

    // --- postes USB (SetupAPI) ----------------------------------------------

    private const uint DigcfPresent = 0x2;
    /// <summary>
    /// Combined with DigcfPresent to list devices of every class that are currently connected.
    /// </summary>
    private const uint DigcfAllClasses = 0x4;
    private const uint SpdrpDeviceDesc = 0x0;
    private const uint SpdrpHardwareId = 0x1;
    private const uint SpdrpFriendlyName = 0x0000000C;

    /// <summary>
    /// Size must equal the marshalled struct size before enumeration; one instance is reused for
    /// every index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DevInfoData
    {
        public uint Size;
        public Guid ClassGuid;
        public uint DevInst;
        public nint Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevsW(nint classGuid, string? enumerator, nint parent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DevInfoData data);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(
        nint set, ref DevInfoData data, uint property, out uint type, byte[] buffer, uint size, out uint required);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    /// <summary>
    /// Each flag is tri-state: null means it could not be read. Code-integrity and Secure Boot
    /// failures are always reported through onError. For vdb and defender, a missing value leaves
    /// null silently and only exceptions are reported. virtualization and virtualMachine are never
    /// null.
    /// </summary>
    public static Dictionary<string, object?> SecurityState(Action<string, string> onError)
    {
        bool? testSigning = null, hvci = null, secureBoot = null;

        var info = new CodeIntegrityInfo { Length = (uint)Marshal.SizeOf<CodeIntegrityInfo>() };
        int status = NtQuerySystemInformation(SystemCodeIntegrityInformation, ref info,
            Marshal.SizeOf<CodeIntegrityInfo>(), out _);
        // Zero is the success status; any other value is reported in eight-digit hex and both
        // flags stay null.
        if (status == 0)
        {
            testSigning = (info.Options & CiTestSign) != 0;
            hvci = (info.Options & CiHvciKmciEnabled) != 0;
        }
        else
        {
            onError("codeIntegrity", $"NtQuerySystemInformation 0x{status:X8}");
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // DWORD registry values come back as int; a value of any other type is treated like a
            // missing key.
            if (key?.GetValue("UEFISecureBootEnabled") is int flag)
                secureBoot = flag == 1;
            else
                onError("secureBoot", "clé absente (BIOS hérité ou accès refusé)");
        }
        catch (Exception e) { onError("secureBoot", e.Message); }

        bool? vdb = null, defender = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\CI\Config");
            if (key?.GetValue("VulnerableDriverBlocklistEnable") is int flag)
                vdb = flag == 1;
        }
        catch (Exception e) { onError("vdb", e.Message); }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection");
            // Inverted: Defender counts as active when DisableRealtimeMonitoring is 0.
            if (key?.GetValue("DisableRealtimeMonitoring") is int flag)
                defender = flag == 0;
        }
        catch (Exception e) { onError("defender", e.Message); }

        string? vmVendor = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            // If the key is missing, both arguments are null and the combined text " " matches no
            // marker, so the vendor stays null.
            vmVendor = VirtualMachineVendor(
                key?.GetValue("SystemManufacturer") as string,
                key?.GetValue("SystemProductName") as string);
        }
        catch (Exception e) { onError("virtualMachine", e.Message); }

        return new Dictionary<string, object?>
        {
            ["secureBoot"] = secureBoot,
            ["hvci"] = hvci,
            ["testSigning"] = testSigning,
            ["vdb"] = vdb,
            ["defenderRealtime"] = defender,
            ["virtualization"] = IsProcessorFeaturePresent(PfVirtFirmwareEnabled),
            ["virtualMachine"] = vmVendor != null,
            ["vmVendor"] = vmVendor
        };
    }

    // Pur et testable : concaténation SMBIOS puis recherche ordinale insensible
    // à la casse des signatures connues.
    public static string? VirtualMachineVendor(string? manufacturer, string? product)
    {
        // The strings are joined with a space and matched as substrings, ignoring case. ("QEMU",
        // "Standard PC") gives "QEMU Standard PC", which contains "qemu" and is returned. (null,
        // "VMware7,1") gives " VMware7,1", which is trimmed to "VMware7,1".
        string text = $"{manufacturer} {product}";
        bool isVm = VmMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
        return isVm ? text.Trim() : null;
    }

    /// <summary>
    /// The executable is hashed as it is on disk. Any failure opening or reading it leaves
    /// exeSha256 null, lists "executable" under failed and sets ok to false. The debugger flag is
    /// true when any of three independent checks says so.
    /// </summary>
    public static Dictionary<string, object?> Integrity()
    {
        // Le fichier est décrit par le chemin réel du processus.
        var exe = Environment.ProcessPath!;
        string? hash = null;
        var failed = new List<string>();
        try
        {
            using var stream = File.OpenRead(exe);
            hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch
        {
            failed.Add("executable");
        }

        bool remote = false;
        // The call's return value is ignored, so remote stays false if the call itself fails.
        CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref remote);

        return new Dictionary<string, object?>
        {
            ["exeSha256"] = hash,
            ["ok"] = failed.Count == 0,
            ["failed"] = failed,
            ["debuggerAttached"] = Debugger.IsAttached || IsDebuggerPresent() || remote,
            ["clientVersion"] = Version
        };
    }

    /// <summary>
    /// An interface counts as VPN if it is up and either is a PPP link or has a marker in its name
    /// or description, e.g. a "WireGuard Tunnel" adapter. proxy is always reported as null.
    /// </summary>
    public static Dictionary<string, object?> Network()
    {
        string[] markers = ["vpn", "wireguard", "wintun", "tap-windows", "openvpn", "tailscale", "zerotier"];
        var vpnUp = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
            n.OperationalStatus == OperationalStatus.Up
            && (n.NetworkInterfaceType == NetworkInterfaceType.Ppp
                || markers.Any(m =>
                    n.Description.Contains(m, StringComparison.OrdinalIgnoreCase)
                    || n.Name.Contains(m, StringComparison.OrdinalIgnoreCase))));
        return new Dictionary<string, object?> { ["vpn"] = vpnUp, ["proxy"] = null };
    }

    // L'inventaire renvoie la liste des processus du watchlist.
    public static Dictionary<string, object?> Processes(IReadOnlySet<string> watchlist)
    {
        // Names arrive lowercased with ".exe" appended, so watchlist entries must use that form.
        // Distinct collapses several instances of one program, and sorting keeps the list order
        // stable between calls.
        var running = RunningProcessNames()
            .Where(watchlist.Contains)
            .Distinct()
            .Order()
            .ToList();

        return new Dictionary<string, object?> { ["processes"] = running };
    }

    public static Dictionary<string, object?> GameState(IReadOnlySet<string> gameProcesses)
    {
        // An empty set gives running = null, which tells "nothing configured" apart from false.
        if (gameProcesses.Count == 0)
            return new Dictionary<string, object?> { ["running"] = null };
        // FirstOrDefault stops the lazy enumeration at the first match, in whatever order
        // GetProcesses returned.
        var name = RunningProcessNames().FirstOrDefault(gameProcesses.Contains);
        return new Dictionary<string, object?> { ["running"] = name is not null, ["process"] = name };
    }

    private static IEnumerable<string> RunningProcessNames()
    {
        foreach (var process in Process.GetProcesses())
        {
            // "notepad" becomes "notepad.exe". Each Process is disposed once the consumer moves
            // past its name.
            using (process)
                yield return (process.ProcessName + ".exe").ToLowerInvariant();
        }
    }

    public static Dictionary<string, object?> Drivers(IReadOnlySet<string> watchlist)
    {
        // The first call only reports the needed byte count. Dividing by the pointer size gives
        // the array length, e.g. 1600 bytes on 64-bit gives 200 image bases.
        EnumDeviceDrivers(null!, 0, out uint needed);
        var bases = new nint[(int)needed / nint.Size];
        if (!EnumDeviceDrivers(bases, needed, out _))
            throw new InvalidOperationException($"EnumDeviceDrivers {Marshal.GetLastWin32Error()}");

        var drivers = new List<Dictionary<string, object?>>();
        foreach (var imageBase in bases)
        {
            var baseName = new StringBuilder(260);
            // A zero return means the base name could not be read, so that entry is skipped.
            if (GetDeviceDriverBaseNameW(imageBase, baseName, 260) == 0) continue;
            var name = baseName.ToString().ToLowerInvariant();
            // Base names are lowercased, so watchlist entries must be lowercase file names.
            if (!watchlist.Contains(name)) continue;
            var file = new StringBuilder(520);
            // The return value is ignored; an empty path later makes HashDriver return null.
            GetDeviceDriverFileNameW(imageBase, file, 520);
            drivers.Add(new Dictionary<string, object?>
            {
                ["name"] = name,
                ["sha256"] = HashDriver(file.ToString())
            });
        }

        return new Dictionary<string, object?> { ["drivers"] = drivers };
    }

    /// <summary>
    /// Rewrites kernel-style paths before hashing. "\SystemRoot\System32\drivers\a.sys" becomes
    /// "C:\Windows\System32\drivers\a.sys" when Windows lives there, and "\??\C:\x.sys" becomes
    /// "C:\x.sys". An unreadable file gives null instead of failing the whole list.
    /// </summary>
    private static string? HashDriver(string kernelPath)
    {
        // Chemin noyau « \SystemRoot\… » → chemin disque.
        var dos = kernelPath
            .Replace(@"\SystemRoot", Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)
            .Replace(@"\??\", "");
        try
        {
            using var stream = File.OpenRead(dos);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    // --- contrôleurs (SetupAPI) ---------------------------------------------

    // Postes actuellement présents dont le matériel figure dans le watchlist,
    // dédupliqués par couple VID:PID (les nœuds composites dupliquent la
    // désignation).
    public static Dictionary<string, object?> Devices(
        IReadOnlyCollection<string> ids, IReadOnlyCollection<string> keywords)
    {
        nint set = SetupDiGetClassDevsW(nint.Zero, null, nint.Zero, DigcfAllClasses | DigcfPresent);
        // -1 is the invalid-handle value this call returns on failure.
        if (set == new nint(-1))
            throw new InvalidOperationException($"SetupDiGetClassDevs {Marshal.GetLastWin32Error()}");

        // Keyed by VID:PID, so composite nodes of one device collapse into one entry, and the last
        // node seen supplies bus and name.
        var matched = new Dictionary<string, Dictionary<string, object?>>();
        try
        {
            var data = new DevInfoData { Size = (uint)Marshal.SizeOf<DevInfoData>() };
            // Enumeration ends when SetupDiEnumDeviceInfo returns false past the last device.
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref data); index++)
            {
                var hardwareId = Property(set, ref data, SpdrpHardwareId);
                // Devices whose hardware ID is not on a USB, HID or PCI bus are skipped before any
                // name lookup.
                if (ParseHardwareId(hardwareId) is not var (id, bus))
                    continue;
                // The friendly name is preferred, then the device description, then an empty
                // string, so matching never sees null.
                var name = Property(set, ref data, SpdrpFriendlyName) ?? Property(set, ref data, SpdrpDeviceDesc) ?? "";
                if (DeviceMatches(id, name, ids, keywords))
                    matched[id] = new Dictionary<string, object?> { ["id"] = id, ["bus"] = bus, ["name"] = name };
            }
        }
        finally
        {
            // The finally block frees the device set even if a property read or the matching
            // throws.
            SetupDiDestroyDeviceInfoList(set);
        }

        return new Dictionary<string, object?> { ["devices"] = matched.Values.ToList() };
    }

    /// <summary>
    /// Two-call pattern: a zero-length probe reports the required size, and 0 means the property is
    /// absent. The buffer is UTF-16 and may hold several NUL-separated strings, and only the first
    /// non-empty one is returned.
    /// </summary>
    private static string? Property(nint set, ref DevInfoData data, uint property)
    {
        SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out _, null!, 0, out uint required);
        if (required == 0)
            return null;
        var buffer = new byte[(int)required];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out _, buffer, required, out _))
            return null;
        return Encoding.Unicode.GetString(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
    }

    // « USB\VID_045E&PID_028E\… » → ("045E:028E", "USB"). Bus USB, HID et PCI
    // acceptés ; les autres sont ignorés.
    public static (string id, string bus)? ParseHardwareId(string? hardwareId)
    {
        if (hardwareId is null)
            return null;
        // Anchored at the start and case-insensitive. VEN/DEV covers the PCI form:
        // "pci\ven_10de&dev_1c82" gives ("10DE:1C82", "PCI"). IDs with fewer than four hex digits
        // after VID or PID do not match.
        var match = Regex.Match(hardwareId,
            @"^(USB|HID|PCI)\\(?:VID|VEN)_([0-9A-F]{4})&(?:PID|DEV)_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        return match.Success
            ? (match.Groups[2].Value.ToUpperInvariant() + ":" + match.Groups[3].Value.ToUpperInvariant(),
                match.Groups[1].Value.ToUpperInvariant())
            : null;
    }

    // Couple VID:PID contre le watchlist (exact ou « VID:* »), mots du nom
    // contre le lexique.
    public static bool DeviceMatches(
        string id, string name, IReadOnlyCollection<string> ids, IReadOnlyCollection<string> keywords)
    {
        // Normalises the name to lowercase alphanumeric words separated by single spaces, with a
        // space padded at each end. "Xbox 360 Controller (USB)" becomes " xbox 360 controller usb
        // ", so keyword "controller" matches but "troll" does not. Keywords must therefore be
        // lowercase whole words. In ids, "045E:*" is cut to "045E:" and matches every product of
        // that vendor.
        string words = " " + Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", " ") + " ";
        return ids.Any(f => f.Equals(id, StringComparison.OrdinalIgnoreCase)
                || (f.EndsWith(":*") && id.StartsWith(f[..^1], StringComparison.OrdinalIgnoreCase)))
            || keywords.Any(k => words.Contains(" " + k + " "));
    }

    // --- identité d'installation --------------------------------------------

    // SHA-256 d'un préfixe constant + MachineGuid (le GUID brut ne quitte pas
    // le poste) ; null si absent.
    public static string? DeviceId()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing or non-string MachineGuid gives null. Otherwise the result is 64 lowercase hex
        // characters, and the fixed prefix makes it differ from a plain hash of the GUID.
        return key?.GetValue("MachineGuid") is not string guid
            ? null
            : Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes("clutchguard-device-v1:" + guid))).ToLowerInvariant();
    }

    // --- auto-mesure --------------------------------------------------------

    public static Dictionary<string, object?> Performance(double lastCheckMs)
    {
        // CPU time is truncated to whole milliseconds. The working set uses integer division, so
        // 157286400 bytes gives 150. The caller-supplied check duration is rounded to one decimal.
        using var process = Process.GetCurrentProcess();
        return new Dictionary<string, object?>
        {
            ["clientVersion"] = Version,
            ["cpuMs"] = (long)process.TotalProcessorTime.TotalMilliseconds,
            ["workingSetMb"] = process.WorkingSet64 / (1024 * 1024),
            ["checkMs"] = Math.Round(lastCheckMs, 1)
        };
    }
}
