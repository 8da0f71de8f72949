// Stand-in for a DCS light controller, one process per simulated controller, for the tests:
// answers *IDN?; on UDP 7777, and on a wake packet carrying its MAC asks for BOOTP, then reads the boot file by TFTP
// and writes the bytes to its output file.
// Usage: mono Controller.exe MODEL NAME FIRMWARE OUTPUT-FILE
using Device_Update;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Controller
{
    static void Main(string[] args)
    {
        var mac = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).GetPhysicalAddress();
        var idn = Encoding.UTF8.GetBytes($"Advanced illumination {args[0]}: {args[1]}\nFirmware version {args[2]}");
        new Thread(() =>
        {
            var udp = new UdpClient(7777);
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                if (Encoding.UTF8.GetString(udp.Receive(ref from)) == "*IDN?;") udp.Send(idn, idn.Length, from);
            }
        }) { IsBackground = true }.Start();

        var wake = new UdpClient(9);
        var magic = Enumerable.Repeat((byte)0xAA, 6).Concat(Enumerable.Repeat(mac.GetAddressBytes(), 4).SelectMany(b => b)).ToArray();
        Console.WriteLine($"{args[0]} {args[1]} {args[2]} ready, MAC {mac}");
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            if (wake.Receive(ref from).SequenceEqual(magic)) Boot(mac, from.Address, args[3]);
        }
    }

    static void Boot(PhysicalAddress mac, IPAddress updater, string output)
    {
        Console.WriteLine($"Wake packet from {updater}");
        BootpMessage reply = null;
        using (var bootp = new UdpClient(68))
        {
            bootp.Client.ReceiveTimeout = 5000;
            var request = new BootpMessage { Opcode = 1, ClientIP = IPAddress.Any, YourIP = IPAddress.Any, ClientMAC = mac }.ToBytes();
            bootp.Send(request, request.Length, new IPEndPoint(updater, 67));
            try
            {
                while (reply == null || reply.Opcode != 2 || !reply.ClientMAC.Equals(mac))
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    reply = BootpMessage.ParseBytes(bootp.Receive(ref from));
                }
            }
            catch (SocketException)
            {
                Console.WriteLine("No BOOTP reply");
                return;
            }
        }
        Console.WriteLine($"BOOTP reply: {reply.BootFileName} from {reply.NextServerIP}");
        ReadByTftp(new IPEndPoint(reply.NextServerIP, 69), reply.BootFileName, output);
    }

    // A TFTP read (RFC 1350): resends its last packet on time-out, ACKs each DATA block, writes the file on the last one.
    static void ReadByTftp(IPEndPoint server, string file, string output)
    {
        using (var tftp = new UdpClient(0))
        {
            tftp.Client.ReceiveTimeout = 1000;
            var packet = new byte[] { 0, 1 }.Concat(Encoding.ASCII.GetBytes(file + "\0octet\0")).ToArray();
            var data = new MemoryStream();
            int expected = 1;
            for (int timeouts = 0; timeouts < 10;)
            {
                tftp.Send(packet, packet.Length, server);
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] got;
                try { got = tftp.Receive(ref from); }
                catch (SocketException) { timeouts++; continue; }
                timeouts = 0;
                if (got[1] == 5)
                {
                    Console.WriteLine("TFTP error: " + Encoding.ASCII.GetString(got, 4, got.Length - 4).TrimEnd('\0'));
                    return;
                }
                if (got[1] != 3) continue;
                // Any DATA sender is taken as the server from here on. In TFTP a client instead
                // answers packets from an unexpected port with an error.
                server = from;
                if ((got[2] << 8 | got[3]) == expected)
                {
                    data.Write(got, 4, got.Length - 4);
                    expected++;
                    if (got.Length < 516)
                    {
                        File.WriteAllBytes(output, data.ToArray());
                        tftp.Send(new byte[] { 0, 4, got[2], got[3] }, 4, server);
                        Console.WriteLine($"Received {data.Length} bytes of {file}");
                        return;
                    }
                }
                packet = new byte[] { 0, 4, got[2], got[3] };
            }
            Console.WriteLine("TFTP timed out");
        }
    }
}
