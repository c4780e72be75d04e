/*
 * Tests the checks that read the live Linux host, giving them something real to find by starting a
 * sleep process or creating a veth pair. The finally blocks kill or delete these so a failed
 * assertion leaves nothing behind. The remaining facts call the pure helpers with fixed strings.
 */
using System.Collections.Generic;
using System.Diagnostics;
using ClutchGuard;
using Xunit;

namespace ClutchGuard.Tests;

// The checks that run on Linux as they are, and the pure rules of Devices and SecurityState.
public class ChecksTests
{
    private static Process Sleep() => Process.Start("sleep", "30");

    /// <summary>
    /// Fails the test on a nonzero exit, so the network fact needs a user allowed to add and delete
    /// links.
    /// </summary>
    private static void Ip(string args)
    {
        using var ip = Process.Start("ip", args);
        ip.WaitForExit();
        Assert.Equal(0, ip.ExitCode);
    }

    [Fact]
    public void Processes_ListsOnlyWatchlistedNamesThatRun()
    {
        using var child = Sleep();
        try
        {
            // The process runs as sleep, yet the test expects it reported under the listed name
            // sleep.exe, while the listed name that runs nothing is dropped.
            var result = Checks.Processes(new HashSet<string> { "sleep.exe", "not-running-cg.exe" });
            Assert.Equal(new[] { "sleep.exe" }, (List<string>)result["processes"]!);
        }
        finally { child.Kill(); }
    }

    [Fact]
    public void GameState_RunningNotRunningAndNoGames()
    {
        using var child = Sleep();
        try
        {
            // An empty game list is expected to give null rather than false, which keeps "nothing
            // to watch" apart from "no game running".
            var running = Checks.GameState(new HashSet<string> { "not-running-cg.exe", "sleep.exe" });
            Assert.Equal(true, running["running"]);
            Assert.Equal("sleep.exe", running["process"]);
            Assert.Equal(false, Checks.GameState(new HashSet<string> { "not-running-cg.exe" })["running"]);
            Assert.Null(Checks.GameState(new HashSet<string>())["running"]);
        }
        finally { child.Kill(); }
    }

    [Fact]
    public void Network_VpnAdapterCountsOnlyWhenUp()
    {
        // Both ends are brought up because a veth link has no carrier until its peer is up.
        // Deleting one end in finally removes the whole pair.
        Ip("link add vpn-ct0 type veth peer name vpn-ct1");
        try
        {
            Assert.Equal(false, Checks.Network()["vpn"]);
            Ip("link set vpn-ct0 up");
            Ip("link set vpn-ct1 up");
            Assert.Equal(true, Checks.Network()["vpn"]);
        }
        finally { Ip("link delete vpn-ct0"); }
    }

    [Fact]
    public void Performance_ReportsOwnProcessAndRoundedCheckTime()
    {
        // 12.345 ms is expected back as 12.3. cpuMs is bounded by this process's processor time
        // read afterwards. The working set gets twice its current size as slack, since it moves
        // between the two reads.
        var result = Checks.Performance(12.345);
        using var self = Process.GetCurrentProcess();
        Assert.Equal(Checks.Version, result["clientVersion"]);
        Assert.Equal(12.3, result["checkMs"]);
        Assert.InRange((long)result["cpuMs"]!, 1, (long)self.TotalProcessorTime.TotalMilliseconds);
        Assert.InRange((long)result["workingSetMb"]!, 1, self.WorkingSet64 / (1024 * 1024) * 2);
    }

    [Fact]
    public void ParseHardwareId_AcceptsUsbHidPciOnly()
    {
        Assert.Equal(("045E:028E", "USB"), Checks.ParseHardwareId(@"USB\VID_045E&PID_028E\6&2a1b&0&1"));
        Assert.Equal(("10DE:2484", "PCI"), Checks.ParseHardwareId(@"PCI\VEN_10DE&DEV_2484&SUBSYS_1"));
        Assert.Equal(("054C:0CE6", "HID"), Checks.ParseHardwareId(@"hid\vid_054c&pid_0ce6"));
        // The VID and PID here are valid, but a ROOT enumerator is expected to give null.
        Assert.Null(Checks.ParseHardwareId(@"ROOT\VID_045E&PID_028E"));
        Assert.Null(Checks.ParseHardwareId(null));
    }

    [Fact]
    public void DeviceMatches_IdsWildcardAndWholeKeywords()
    {
        // Ids match ignoring case, and 2341:* accepts any product of vendor 2341, so 2342 misses.
        // Keywords match whole words: Cronus-Zen matches cronus, but Zenith does not match zen.
        string[] ids = ["045E:028E", "2341:*"], keywords = ["cronus", "zen"];
        Assert.True(Checks.DeviceMatches("045e:028e", "Controller", ids, []));
        Assert.True(Checks.DeviceMatches("2341:0043", "Arduino Uno", ids, []));
        Assert.True(Checks.DeviceMatches("1234:5678", "Cronus-Zen Device", [], keywords));
        Assert.False(Checks.DeviceMatches("1234:5678", "Zenith Keyboard", [], keywords));
        Assert.False(Checks.DeviceMatches("2342:0043", "Mouse", ids, keywords));
    }

    [Fact]
    public void VirtualMachineVendor_FindsMarkerInEitherString()
    {
        // The marker may be in either string. The result joins both with a space, and a null
        // manufacturer is left out.
        Assert.Equal("QEMU Standard PC", Checks.VirtualMachineVendor("QEMU", "Standard PC"));
        Assert.Equal("innotek GmbH VirtualBox", Checks.VirtualMachineVendor("innotek GmbH", "VirtualBox"));
        Assert.Equal("VMware7,1", Checks.VirtualMachineVendor(null, "VMware7,1"));
        Assert.Null(Checks.VirtualMachineVendor("Dell Inc.", "XPS 15"));
    }
}
