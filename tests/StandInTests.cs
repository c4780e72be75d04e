/*
 * Tests the Windows-reading checks by writing a machine file and pointing STANDIN_MACHINE at it
 * before each call, so each fact describes the whole machine it expects. The variable and the file
 * are process-wide, so the facts share one class. xUnit runs facts of one class one after another,
 * whereas facts in separate classes could run in parallel and overwrite each other's machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ClutchGuard;
using Xunit;

namespace ClutchGuard.Tests;

// The checks that read Windows, run against the stand-in machine of stubs/ (process-wide, so one class).
public class StandInTests
{
    /// <summary>
    /// On Unix, Environment.SetEnvironmentVariable changes only the runtime's own copy, so libc
    /// setenv is called as well. This way anything reading the variable through getenv sees the
    /// same path.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);

    private static void Machine(string text)
    {
        // There is one path per process, and each call overwrites it, so every later check reads
        // the most recent machine text.
        var path = Path.Combine(Path.GetTempPath(), $"cg-machine-{Environment.ProcessId}.txt");
        File.WriteAllText(path, text);
        Environment.SetEnvironmentVariable("STANDIN_MACHINE", path);
        SetNativeEnvironment("STANDIN_MACHINE", path, 1);
    }

    private static string Sha256(string path) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    [Fact]
    public void SecurityState_ReadsEveryValueOfTheMachine()
    {
        // Bracketed sections and their quoted values form registry keys, and the bare lines above
        // them are other machine facts. The test expects all eight values with no errors, and
        // vmVendor joins manufacturer and product.
        Machine("""
            codeintegrity 0x00000400
            processorfeature 21
            [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State]
            "UEFISecureBootEnabled"=dword:00000001
            [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CI\Config]
            "VulnerableDriverBlocklistEnable"=dword:00000001
            [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows Defender\Real-Time Protection]
            "DisableRealtimeMonitoring"=dword:00000000
            [HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS]
            "SystemManufacturer"="QEMU"
            "SystemProductName"="Standard PC (Q35 + ICH9, 2009)"
            """);
        var errors = new List<string>();
        var state = Checks.SecurityState((check, _) => errors.Add(check));

        Assert.Empty(errors);
        Assert.Equal(true, state["secureBoot"]);
        Assert.Equal(true, state["hvci"]);
        Assert.Equal(false, state["testSigning"]);
        Assert.Equal(true, state["vdb"]);
        Assert.Equal(true, state["defenderRealtime"]);
        Assert.Equal(true, state["virtualization"]);
        Assert.Equal(true, state["virtualMachine"]);
        Assert.Equal("QEMU Standard PC (Q35 + ICH9, 2009)", state["vmVendor"]);
    }

    [Fact]
    public void SecurityState_EmptyMachineReportsErrorsAndLeavesNulls()
    {
        Machine("");
        var errors = new List<string>();
        var state = Checks.SecurityState((check, _) => errors.Add(check));

        // An empty machine is expected to make exactly codeIntegrity and secureBoot report errors,
        // in that order, and to leave their values null. Virtualization and virtualMachine fall
        // back to false, not null.
        Assert.Equal(new[] { "codeIntegrity", "secureBoot" }, errors);
        Assert.Null(state["secureBoot"]);
        Assert.Null(state["hvci"]);
        Assert.Null(state["testSigning"]);
        Assert.Equal(false, state["virtualization"]);
        Assert.Equal(false, state["virtualMachine"]);
    }

    [Fact]
    public void Integrity_HashesTheRunningExecutable()
    {
        Machine("");
        // An empty machine is enough here. The hash must equal the lowercase-hex SHA-256 of the
        // running test host executable.
        var result = Checks.Integrity();

        Assert.Equal(Sha256(Environment.ProcessPath!), result["exeSha256"]);
        Assert.Equal(true, result["ok"]);
        Assert.Equal(false, result["debuggerAttached"]);
        Assert.Equal(Checks.Version, result["clientVersion"]);
    }

    [Fact]
    public void Drivers_HashesWatchlistedDriversThatAreLoaded()
    {
        // A fresh GUID keeps concurrent runs from sharing a driver file.
        var file = Path.Combine(Path.GetTempPath(), $"cg{Guid.NewGuid():N}.sys");
        File.WriteAllText(file, "driver image");
        Machine($"""
            driver \??\{file}
            driver \SystemRoot\System32\drivers\missing-cg.sys
            driver \??\/nowhere/other.sys
            """);
        // missing-cg.sys is listed and loaded but has no file, so it is expected with a null hash.
        // other.sys is loaded but unlisted and is left out.
        var result = Checks.Drivers(new HashSet<string> { Path.GetFileName(file), "missing-cg.sys" });

        var drivers = (List<Dictionary<string, object?>>)result["drivers"]!;
        Assert.Equal(new[] { Path.GetFileName(file), "missing-cg.sys" }, drivers.Select(d => d["name"]));
        Assert.Equal(new[] { Sha256(file), null }, drivers.Select(d => d["sha256"]));
    }

    [Fact]
    public void Devices_MatchesPresentDevicesOncePerId()
    {
        Machine("""
            device USB\VID_045E&PID_028E\6&2a1b&0&1 Xbox 360 Controller for Windows
            device HID\VID_045E&PID_028E&IG_00\7&1 HID-compliant game controller
            device USB\VID_2508&PID_0001\5&1 Cronus Zen
            device ROOT\VID_045E&PID_028E\0000 Root device
            device USB\VID_046D&PID_C077\5&2 USB Optical Mouse
            """);
        // Both 045E:028E entries give one result whose bus and name are those of the later HID
        // line. The ROOT line is ignored, and the mouse matches neither list.
        var result = Checks.Devices(["045E:028E"], ["cronus"]);

        var devices = (List<Dictionary<string, object?>>)result["devices"]!;
        Assert.Equal(new[] { "045E:028E", "2508:0001" }, devices.Select(d => d["id"]));
        Assert.Equal(new[] { "HID", "USB" }, devices.Select(d => d["bus"]));
        Assert.Equal(new[] { "HID-compliant game controller", "Cronus Zen" }, devices.Select(d => d["name"]));
    }

    [Fact]
    public void DeviceId_HashesMachineGuidOrIsNull()
    {
        Machine("""
            [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography]
            "MachineGuid"="4c4c4544-0042-3510-8052-b4c04f4e4d32"
            """);
        // The expected value is a fixed digest derived from the MachineGuid. With no Cryptography
        // key the id is null.
        Assert.Equal("7206c2a8c1e7d04ecbce48ec5f482867dbbaff8888d1a3bbc9c716b31de7a3d2", Checks.DeviceId());

        Machine("");
        Assert.Null(Checks.DeviceId());
    }
}
