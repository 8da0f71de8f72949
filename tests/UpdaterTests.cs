/*
 * Integration tests that run the Updater against test controllers on their own network, and are
 * skipped unless DCS_CONTROLLERS is set. They cover discovery of every controller's details, a
 * full firmware transfer with progress events, aborting an update that nobody answers, and
 * choosing the local endpoint for a remote address. The folder named in DCS_CONTROLLERS is shared:
 * the test writes firmware into it and reads the controller's received file back from it.
 */
using Device_Update;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// A test against the controller stand-ins: it runs only inside the network namespaces that tests/run.sh makes,
/// which hands their output folder on in DCS_CONTROLLERS.
/// </summary>
public sealed class NetworkFactAttribute : FactAttribute
{
    public NetworkFactAttribute()
    {
        // Setting Skip makes xUnit report the test as skipped instead of running it, so a plain
        // test run still passes without the test network.
        if (Environment.GetEnvironmentVariable("DCS_CONTROLLERS") == null) Skip = "runs only through tests/run.sh";
    }
}

public class UpdaterTests
{
    /// <summary>
    /// This is null when the variable is unset; only the network tests read it, and they are
    /// skipped in that case.
    /// </summary>
    private static readonly string Controllers = Environment.GetEnvironmentVariable("DCS_CONTROLLERS");

    [NetworkFact]
    public async Task DiscoverFindsEachController()
    {
        var devices = await new Updater().GetDCSDevices();
        // Sorting the strings makes the check independent of the order in which controllers
        // answer.
        Assert.Equal(new[]
            {
                "10.77.1.2 Line_3 DCS-400 038008 12 0022FEFACADE 10.77.1.1",
                "10.77.2.2 Line_5 DCS-800 038012 4 020000000002 10.77.2.1",
                "10.77.3.2 Spare DCS-400 038012 0 020000000003 10.77.3.1",
            },
            devices.Select(d => $"{d.Address} {d.Name} {d.Device} {d.Firmware} {d.Revision} {d.MAC} {d.LocalEndPoint.Address}").OrderBy(s => s));
    }

    [NetworkFact]
    public async Task UpdateSendsTheFileToTheController()
    {
        var updater = new Updater();
        var device = (await updater.GetDCSDevices()).Single(d => d.Firmware == "038008");
        // 512 * 3 + 100 = 1636 bytes fills three full 512-byte blocks plus a short fourth, so both
        // full and final blocks are exercised. Seed 1 makes the contents repeatable.
        var firmware = new byte[512 * 3 + 100];
        new Random(1).NextBytes(firmware);
        var file = Path.Combine(Controllers, "038008_12.bin");
        File.WriteAllBytes(file, firmware);
        double progress = 0;
        var complete = new ManualResetEventSlim();
        updater.RaiseUpdateEvent += (s, e) =>
        {
            if (e.PercentageComplete.HasValue) progress = e.PercentageComplete.Value;
            // Completion is detected by the exact status text, so changing that wording breaks the
            // test.
            if (e.Status == "Firmware update complete!") complete.Set();
        };

        updater.DoUpdate(device, file);

        Assert.True(complete.Wait(20000));
        // Progress must be exactly 100 in the last event that carried a percentage.
        Assert.Equal(100, progress);
        // Byte-for-byte equality with 1.bin shows that no block was lost, repeated or reordered.
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(Controllers, "1.bin")));
    }

    [NetworkFact]
    public void AbortStopsAnUnansweredUpdateAndFreesItsPorts()
    {
        var updater = new Updater();
        var aborted = new ManualResetEventSlim();
        updater.RaiseUpdateEvent += (s, e) => { if (e.Status == "Update aborted") aborted.Set(); };
        var nobody = IPAddress.Parse("10.77.1.9");
        var device = new DCSDevice { Address = nobody, MAC = PhysicalAddress.Parse("02-00-00-00-00-09"), LocalEndPoint = Updater.GetLocalEndpoint(nobody) };

        updater.DoUpdate(device, "none.bin");
        // The pause gives the update time to start before Abort is called.
        Thread.Sleep(500);
        updater.Abort();

        Assert.True(aborted.Wait(5000));
        // Starting again on the same Updater checks that the aborted run released its ports; this
        // second run is aborted at once.
        updater.DoUpdate(device, "none.bin");
        updater.Abort();
    }

    [NetworkFact]
    public void LocalEndpointIsOnTheRemoteAddressesSubnet()
    {
        Assert.Equal(IPAddress.Parse("10.77.2.1"), Updater.GetLocalEndpoint(IPAddress.Parse("10.77.2.2")).Address);
        Assert.Throws<ArgumentException>(() => Updater.GetLocalEndpoint(IPAddress.Parse("10.78.0.1")));
    }
}
