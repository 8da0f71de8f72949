/*
 * Unit tests that need no network. One checks how DCSDevice.Parse splits an identification reply
 * into its parts. The other checks that a BootpMessage comes back unchanged after ToBytes and
 * ParseBytes, and that a short buffer is rejected.
 */
using Device_Update;
using System;
using System.Net;
using System.Net.NetworkInformation;
using Xunit;

public class RulesTests
{
    [Fact]
    public void ParseReadsModelNameFirmwareAndRevision()
    {
        var named = DCSDevice.Parse("Advanced illumination DCS-400: Line 3, spare unit\nFirmware version 038008_12");
        Assert.Equal(new[] { "DCS-400", "Line 3", "038008" }, new[] { named.Device, named.Name, named.Firmware });
        Assert.Equal(12, named.Revision);

        // With no colon after the model, the name is expected to fall back to Unnamed.
        var unnamed = DCSDevice.Parse("Advanced illumination DCS-800\nFirmware version 038010_7");
        Assert.Equal(new[] { "DCS-800", "Unnamed", "038010" }, new[] { unnamed.Device, unnamed.Name, unnamed.Firmware });
        Assert.Equal(7, unnamed.Revision);

        // A suffix that is not a number, or no suffix at all, is expected to give revision 0 while
        // the firmware part is still read.
        var development = DCSDevice.Parse("Advanced illumination DCS-400: Line 3\nFirmware version 038008_XX");
        Assert.Equal(new object[] { "038008", 0 }, new object[] { development.Firmware, development.Revision });
        Assert.Equal(0, DCSDevice.Parse("Advanced illumination DCS-800\nFirmware version 038010").Revision);
    }

    [Fact]
    public void BootpMessageRoundTripsAndRejectsOtherLengths()
    {
        var message = new BootpMessage
        {
            Opcode = 1,
            TransactionID = 0x12345678,
            SecondsElapsed = 3,
            Flags = 0x8000,
            ClientIP = IPAddress.Parse("10.1.2.3"),
            YourIP = IPAddress.Parse("10.1.2.4"),
            NextServerIP = IPAddress.Parse("10.1.2.5"),
            ClientMAC = PhysicalAddress.Parse("00-22-FE-FA-CA-DE"),
            BootFileName = "update.bin",
        };
        var bytes = message.ToBytes();
        // Whatever the field values, the message is expected to serialize to exactly 300 bytes.
        Assert.Equal(300, bytes.Length);

        var parsed = BootpMessage.ParseBytes(bytes);
        // ServerHostName was never set yet is expected back as tiva, so serializing or parsing
        // supplies it. RelayIP, also unset, is expected to read back as IPAddress.Any.
        Assert.Equal(new object[] { (byte)1, 0x12345678u, (ushort)3, (ushort)0x8000, "tiva", "update.bin" },
            new object[] { parsed.Opcode, parsed.TransactionID, parsed.SecondsElapsed, parsed.Flags, parsed.ServerHostName, parsed.BootFileName });
        Assert.Equal(new[] { message.ClientIP, message.YourIP, message.NextServerIP, IPAddress.Any },
            new[] { parsed.ClientIP, parsed.YourIP, parsed.NextServerIP, parsed.RelayIP });
        Assert.Equal(message.ClientMAC, parsed.ClientMAC);
        // Serializing the parsed message again must give identical bytes, so nothing is lost or
        // altered in either direction.
        Assert.Equal(bytes, parsed.ToBytes());

        // A buffer one byte short is expected to throw a plain Exception; Assert.Throws needs the
        // exact type, so a subclass would fail the test.
        Assert.Throws<Exception>(() => BootpMessage.ParseBytes(new byte[299]));
    }
}
