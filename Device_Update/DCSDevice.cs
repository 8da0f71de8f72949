/*
 * Finds devices on the local IPv4 subnets and updates their firmware. GetDCSDevices broadcasts an
 * identification query on every active interface and turns each matching reply into a DCSDevice
 * with its address, MAC and receiving local address. DoUpdate needs those three values. It sends
 * wake packets to the device every five seconds and starts a background BOOTP responder. The
 * responder answers the device's BOOTP request with the device's own IP and this host as next
 * server, and the TFTP server then hands out the chosen file. The Updater fields are shared
 * between DoUpdate, the BOOTP thread and the transfer handlers, and STAHP tells the BOOTP loop to
 * stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Tftp.Net;

namespace Device_Update
{
    /// <summary>
    /// A device found by discovery. Equality and hashing go only by the MAC text, so two replies
    /// from the same hardware count as one device.
    /// </summary>
    public class DCSDevice
    {
        public IPAddress Address { get; set; }
        public string Name { get; set; }
        public System.Net.NetworkInformation.PhysicalAddress MAC { get; set; }
        public string Firmware { get; set; }
        public int Revision { get; set; }
        /// <summary>
        /// The address of the local interface the reply arrived on, with port 0. DoUpdate binds the
        /// wake sender, the BOOTP socket and the TFTP server to this address.
        /// </summary>
        public IPEndPoint LocalEndPoint { get; set; }
        public string Device { get; set; }
        /// <summary>
        /// Group 1 is the model token, group 3 the optional name after ": ", group 8 the
        /// six-or-more-character firmware, and group 10 the revision digits or XX. Example: if the
        /// text after the prefix is "ABC: Lab\nFirmware version 123456_7", the result has Device
        /// "ABC", Name "Lab", Firmware "123456" and Revision 7. A revision of "XX" fails TryParse
        /// and becomes 0. If the regex does not match, every group is empty.
        /// </summary>
        public static DCSDevice Parse(string idn)
        {
            Match r = Regex.Match(idn, @"Advanced illumination ([A-Za-z0-9-_]+)(: ([^,]+))?(, (.*))?(, |\n)Firmware version (([0-9X]{6,})(_([0-9]{1,4}|XX))?)");
            DCSDevice ud = new DCSDevice()
            {
                Firmware = r.Groups[8].Value,
                Revision = int.TryParse(r.Groups[10].Value, out int revision) ? revision : 0,
                Name = r.Groups[3]?.Value ?? "Unnamed"
            };
            // Regex groups are never null; a group that took no part has an empty Value. So this
            // check, not the ?? above, is what supplies the default name.
            if (String.IsNullOrEmpty(ud.Name))
            {
                ud.Name = "Unnamed";
            }
            ud.Device = r.Groups[1].Value;
            return ud;
        }
        /// <summary>
        /// Another DCSDevice equals this one when the MAC strings match. Any other object falls
        /// back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is DCSDevice)
            {
                return (obj as DCSDevice).MAC.ToString() == MAC.ToString();
            }
            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return MAC.ToString().GetHashCode();
        }
    }
    /// <summary>
    /// BOOTP packet in a fixed 300-byte layout. Op, htype, hlen and hops sit at 0–3, xid at 4, secs
    /// at 8, flags at 10. The four addresses follow at 12, 16, 20 and 24, then the hardware address
    /// at 28, the server name at 44 (64 bytes) and the boot file at 108 (128 bytes). The defaults
    /// describe a reply for a 6-byte Ethernet address.
    /// </summary>
    public class BootpMessage
    {
        public byte Opcode { get; set; } = 2;
        public byte HardwareType { get; set; } = 1;
        public byte HardwareAddressLength { get; set; } = 6;
        public byte HopCount { get; set; }
        public uint TransactionID { get; set; }
        public UInt16 SecondsElapsed { get; set; }
        public UInt16 Flags { get; set; }
        public IPAddress ClientIP { get; set; }
        public IPAddress YourIP { get; set; }
        public System.Net.NetworkInformation.PhysicalAddress ClientMAC { get; set; }
        public IPAddress NextServerIP { get; set; } = new IPAddress(0);
        public IPAddress RelayIP { get; set; } = new IPAddress(0);
        public string ServerHostName { get; set; } = "tiva";
        public string BootFileName { get; set; } = "firmware.bin";
        /// <summary>
        /// Neither ToBytes nor ParseBytes reads or writes this, so bytes 236–299 of the output are
        /// always zero.
        /// </summary>
        public UInt64 VendorSpecific { get; }
        /// <summary>
        /// Returns the MAC of the first up, non-loopback, sending interface whose first unicast
        /// address equals the given address. First throws InvalidOperationException when no
        /// interface qualifies.
        /// </summary>
        public static System.Net.NetworkInformation.PhysicalAddress GetLocalMAC(IPAddress adapter)
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && !x.IsReceiveOnly && x.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .Where(y => y.GetIPProperties().UnicastAddresses.First().Address.Equals(adapter))
            .First().GetPhysicalAddress();
        }
        public byte[] ToBytes()
        {
            byte[] ret = new byte[300];
            ret[0] = Opcode;
            ret[1] = HardwareType;
            ret[2] = HardwareAddressLength;
            ret[3] = HopCount;

            // BitConverter uses host byte order. ParseBytes reads with the same order, so a
            // transaction ID received in DoBootpStuff goes back out byte-for-byte unchanged.
            Array.Copy(BitConverter.GetBytes(TransactionID), 0, ret, 4, 4);
            Array.Copy(BitConverter.GetBytes(SecondsElapsed), 0, ret, 8, 2);
            Array.Copy(BitConverter.GetBytes(Flags), 0, ret, 10, 2);

            // ClientIP and YourIP have no defaults, so both must be set before calling ToBytes.
            Array.Copy(ClientIP.GetAddressBytes(), 0, ret, 12, 4);
            Array.Copy(YourIP.GetAddressBytes(), 0, ret, 16, 4);
            Array.Copy(NextServerIP.GetAddressBytes(), 0, ret, 20, 4);
            Array.Copy(RelayIP.GetAddressBytes(), 0, ret, 24, 4);

            // Copies HardwareAddressLength bytes, so ClientMAC must hold at least that many bytes.
            Array.Copy(ClientMAC.GetAddressBytes(), 0, ret, 28, HardwareAddressLength);
            var encoded = Encoding.ASCII.GetBytes(ServerHostName);
            // Bytes after the name stay zero, which ends the string; ParseBytes trims those zeros
            // off again.
            Array.Copy(encoded, 0, ret, 44, encoded.Length);
            encoded = Encoding.ASCII.GetBytes(BootFileName);
            Array.Copy(encoded, 0, ret, 108, encoded.Length);
            return ret;
        }
        /// <summary>
        /// Accepts exactly 300 bytes, the size ToBytes writes and DoBootpStuff receives. Any other
        /// length throws.
        /// </summary>
        public static BootpMessage ParseBytes(byte[] msg)
        {
            if (msg.Length != 300)
                throw new Exception("Invalid BOOTP message");

            BootpMessage ret = new BootpMessage
            {
                Opcode = msg[0],
                HardwareType = msg[1],
                HardwareAddressLength = msg[2],
                HopCount = msg[3],
                TransactionID = BitConverter.ToUInt32(msg, 4),
                SecondsElapsed = BitConverter.ToUInt16(msg, 8),
                Flags = BitConverter.ToUInt16(msg, 10),
            };
            byte[] b = new byte[4];
            Array.Copy(msg, 12, b, 0, 4);
            ret.ClientIP = new IPAddress(b);
            Array.Copy(msg, 16, b, 0, 4);
            ret.YourIP = new IPAddress(b);
            Array.Copy(msg, 20, b, 0, 4);
            ret.NextServerIP = new IPAddress(b);
            Array.Copy(msg, 24, b, 0, 4);
            ret.RelayIP = new IPAddress(b);
            // The client hardware address is read at the length the packet itself states in byte
            // 2, not a fixed 6.
            b = new byte[ret.HardwareAddressLength];
            Array.Copy(msg, 28, b, 0, ret.HardwareAddressLength);
            ret.ClientMAC = new System.Net.NetworkInformation.PhysicalAddress(b);
            // Each field is read at its full width and trailing zeros are stripped. For example,
            // "tiva" followed by 60 zero bytes becomes "tiva".
            ret.ServerHostName = Encoding.ASCII.GetString(msg, 44, 64).TrimEnd('\0');
            ret.BootFileName = Encoding.ASCII.GetString(msg, 108, 128).TrimEnd('\0');
            return ret;
        }
    }
    /// <summary>
    /// Carries either a status text or a completion percentage. Working is false on final events:
    /// abort, socket error, transfer error and completion.
    /// </summary>
    public class UpdateEventArgs : EventArgs
    {
        public string Status { get; private set; }
        public double? PercentageComplete { get; private set; }
        public bool Working { get; private set; }
        public bool Error { get; private set; }
        public UpdateEventArgs(string stat, bool work = true)
        {
            Status = stat;
            Working = work;
        }
        public UpdateEventArgs(double pcg, bool work = true)
        {
            PercentageComplete = pcg;
            Working = work;
        }
    }
    public
        class Updater
    {
        public delegate void UpdateEventHandler(object sender, UpdateEventArgs e);
        public event UpdateEventHandler RaiseUpdateEvent;

        /// <summary>
        /// Copying the delegate to a local means an unsubscribe on another thread between the null
        /// check and the call cannot null it. Events are raised from the BOOTP thread and the TFTP
        /// transfer callbacks as well as from callers.
        /// </summary>
        protected virtual void OnRaiseUpdateEvent(UpdateEventArgs e)
        {
            UpdateEventHandler handler = RaiseUpdateEvent;
            handler?.Invoke(this, e);
        }
        /// <summary>
        /// State for one update run. DoUpdate sets these fields and the BOOTP thread and transfer
        /// handlers read them. MyIP is the local address advertised as next server, and updateFile
        /// is the path served to every TFTP read request.
        /// </summary>
        private TftpServer server;
        private Socket _bootpServer;
        private System.Net.NetworkInformation.PhysicalAddress YourMAC;
        private IPAddress YourIP;
        private Thread BootpServerThread;
        /// <summary>
        /// Set to true by Abort, transfer error and completion, and reset to false by DoUpdate
        /// before the BOOTP thread starts.
        /// </summary>
        private bool STAHP = false;
        private UdpClient starter;
        private byte[] magicMessage;
        private Timer StarterTimer;
        private IPAddress MyIP;
        private string updateFile;
        /// <summary>
        /// Creates an unbound socket so Abort's IsBound check has an object even before DoUpdate
        /// replaces it with a bound one.
        /// </summary>
        public Updater()
        {
            _bootpServer = new Socket(AddressFamily.InterNetwork,
                     SocketType.Dgram, ProtocolType.Udp);
            _bootpServer.EnableBroadcast = true;
        }
        /// <summary>
        /// Probes the interfaces one after another, waiting 200 ms on each, so one call takes at
        /// least 200 ms per active interface. Only replies already queued when the wait ends are
        /// read. A reply that fails to parse or whose MAC lookup throws is dropped.
        /// </summary>
        public async Task<List<DCSDevice>> GetDCSDevices()
        {
            //Get all the network interfaces
            var Interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            HashSet<DCSDevice> ipList = new HashSet<DCSDevice>();
            foreach (var nif in Interfaces)
            {
                if (nif.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    nif.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                    !nif.Name.Contains("Loopback"))
                {
                    // Only the first IPv4 address of each interface is probed.
                    var localAddress = nif.GetIPProperties().UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault();
                    if (localAddress != null)
                    {
                        UdpClient checker = new UdpClient(new IPEndPoint(localAddress.Address, 0));
                        var udpbroad = new IPEndPoint(localAddress.Address.GetSubnetBroadcast(localAddress.IPv4Mask), 7777);
                        checker.EnableBroadcast = true;
                        // 6 is the byte length of "*IDN?;".
                        checker.Send(Encoding.UTF8.GetBytes("*IDN?;"), 6, udpbroad);
                        await Task.Delay(200);
                        // Available counts only data already queued, so the loop ends as soon as
                        // the queue is drained instead of blocking on Receive.
                        while (checker.Available > 0)
                        {
                            // Receive overwrites this with the sender's address, which becomes the
                            // device's Address.
                            IPEndPoint com = new IPEndPoint(0, 0);
                            string idn = Encoding.UTF8.GetString(checker.Receive(ref com));
                            if (idn.StartsWith("Advanced illumination"))
                            {
                                try
                                {
                                    //Got one
                                    var dev = DCSDevice.Parse(idn);
                                    dev.Address = com.Address;
                                    dev.LocalEndPoint = new IPEndPoint(localAddress.Address, 0);
                                    if (dev.Firmware == "038008")
                                    {
                                        //The initial firmware has the wrong mac in the ARP tables, use the hardcoded one
                                        dev.MAC = new System.Net.NetworkInformation.PhysicalAddress(new byte[] { 0x00, 0x22, 0xfe, 0xfa, 0xca, 0xde });
                                    }
                                    else
                                    {
                                        // Runs ping and arp, so discovery waits for two external
                                        // processes per reply.
                                        dev.MAC = await GetPhysicalAddress(com.Address);
                                    }
                                    // A device whose MAC text matches one already in the set is
                                    // not added again.
                                    ipList.Add(dev);
                                }
                                catch (Exception)
                                {
                                    //Couldn't parse, but nothing we can do here.
                                }
                            }
                        }
                    }
                }
            }
            return ipList.ToList();
        }
        public static IPEndPoint GetLocalEndpoint(IPAddress remote)
        {
            var intf = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                     !ni.Name.Contains("Loopback"))
            .Where(nif =>
                nif.GetIPProperties().UnicastAddresses
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                .Any(ua => Extensions.IsInSameSubnet(ua.Address, remote, ua.IPv4Mask))).FirstOrDefault();
            if (intf == null)
            {
                throw new ArgumentException("No interface for remote IP");
            }
            // The matching address is selected again because the chosen interface may carry
            // several IPv4 addresses.
            return new IPEndPoint(intf.GetIPProperties().UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                .Where(ua => ua.Address.IsInSameSubnet(remote, ua.IPv4Mask))
                .FirstOrDefault().Address, 0);

        }
        /// <summary>
        /// Sends one IPv4 echo so the system's ARP table holds an entry for the device. It then
        /// runs "arp -a" for that address and takes the first run of six dash-separated hex pairs
        /// from the output. The text is uppercased before PhysicalAddress.Parse. If there is no
        /// match, it throws.
        /// </summary>
        public async Task<System.Net.NetworkInformation.PhysicalAddress> GetPhysicalAddress(IPAddress device)
        {
            //Prime the ARP cache with a ping:
            var ping = new System.Diagnostics.Process()
            {
                StartInfo = { FileName = "ping.exe", Arguments = String.Format("{0} -n 1 -4", device), UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }
            };
            ping.Start();
            await ping.WaitForExitAsync();
            //Then fetch it with arp
            System.Diagnostics.Process arp = new System.Diagnostics.Process();
            arp.StartInfo.FileName = "arp.exe";
            arp.StartInfo.CreateNoWindow = true;
            arp.StartInfo.UseShellExecute = false;
            arp.StartInfo.Arguments = "-a " + device.ToString();
            arp.StartInfo.RedirectStandardOutput = true;
            arp.Start();
            await arp.WaitForExitAsync();
            var output = arp.StandardOutput.ReadToEndAsync();
            Match m = Regex.Match(await output, "([0-9a-fA-F-]{2})-([0-9a-fA-F-]{2})-([0-9a-fA-F-]{2})-([0-9a-fA-F-]{2})-([0-9a-fA-F-]{2})-([0-9a-fA-F-]{2})");
            if (m.Success)
            {
                return System.Net.NetworkInformation.PhysicalAddress.Parse(m.Groups[0].Value.ToUpper());
            }
            throw new Exception("Invalid or no MAC address");
        }
        /// <summary>
        /// Runs on BootpServerThread. Every datagram of exactly 300 bytes is answered with a BOOTP
        /// reply that puts the device's IP in both client and your fields, its MAC in the hardware
        /// field, and MyIP as next server. Datagrams of any other size are ignored. STAHP is
        /// checked only after ReceiveFrom returns or throws, and closing the socket is what makes a
        /// blocked ReceiveFrom return.
        /// </summary>
        private void DoBootpStuff()
        {
            EndPoint where = new IPEndPoint(0, 0);
            byte[] recv = new byte[300];
            try
            {
                while (!STAHP)
                {
                    try
                    {
                    if (_bootpServer.ReceiveFrom(recv, 300, SocketFlags.None, ref where) == 300)
                    {
                        var bt = BootpMessage.ParseBytes(recv);
                        // The transaction ID, seconds and flags stay as received, so the reply
                        // carries the request's own transaction ID.
                        bt.Opcode = 2;
                        bt.YourIP = YourIP;
                        bt.ClientIP = YourIP;
                        bt.ClientMAC = YourMAC;
                        bt.NextServerIP = MyIP;
                        bt.ServerHostName = "tiva";
                        bt.BootFileName = "firmware.bin";
                        var b = bt.ToBytes();
                        // The reply goes to the limited broadcast address on client port 68, not
                        // back to the sender's endpoint.
                        _bootpServer.SendTo(b, new IPEndPoint(IPAddress.Broadcast, 68));
                        // The first request stops the wake packets. Later requests dispose the
                        // same timer again, which Timer allows.
                        StarterTimer.Dispose();
                        OnRaiseUpdateEvent(new UpdateEventArgs("Doing BOOTP"));
                    }
                    }
                    catch (SocketException ex)
                    {
                        // Socket errors whose message text contains "large" or "interrupted" are
                        // swallowed and the loop goes on. Any other error reaches the outer
                        // handler, which reports "Socket Error" and closes the socket.
                        if (!(ex.Message.Contains("large") || ex.Message.Contains("interrupted")))
                        {
                            throw;
                        }
                    }
                    Array.Clear(recv, 0, 300);
                }
            }
            catch (ThreadAbortException)
            {
                // Reached when Abort calls Thread.Abort on this thread.
                OnRaiseUpdateEvent(new UpdateEventArgs("Update aborted", false));
                _bootpServer.Close();
            }
            catch (SocketException)
            {
                OnRaiseUpdateEvent(new UpdateEventArgs("Socket Error", false));
                _bootpServer.Close();
            }
        }
        /// <summary>
        /// Returns as soon as everything is started; progress and the outcome arrive only through
        /// RaiseUpdateEvent. The device must already carry Address, MAC and LocalEndPoint, as
        /// GetDCSDevices sets them. The BOOTP socket binds to port 67 and the TFTP server to port
        /// 69 on that local address.
        /// </summary>
        public void DoUpdate(DCSDevice device, string file)
        {
            YourIP = device.Address;
            YourMAC = device.MAC;
            MyIP = device.LocalEndPoint.Address;
            //Send the magic packets
            starter = new UdpClient(device.LocalEndPoint);
            starter.EnableBroadcast = true;
            // The packet is 30 bytes: six bytes of 0xAA, then the MAC at offsets 6, 12, 18 and 24.
            // For MAC 00-11-22-33-44-55, bytes 6–11 are 00 11 22 33 44 55 and the pattern repeats
            // up to byte 29.
            magicMessage = new byte[30];
            for (int i = 0; i < 6; i++)
            {
                magicMessage[i] = 0xAA;
            }
            var macbytes = device.MAC.GetAddressBytes();
            for (int i = 1; i <= 4; i++)
            {
                Array.Copy(macbytes, 0, magicMessage, i * 6, 6);
            }
            // Connect sets the default destination, so the timer's Send needs no endpoint and
            // always goes to UDP port 9 on the device.
            starter.Connect(device.Address, 9);
            //Do it every 5 seconds so that the device hopefully tries to boot
            StarterTimer = new Timer((_) =>
            {
                // Runs on a thread-pool thread. A due time of 0 sends the first packet at once and
                // then every 5000 ms, until a BOOTP request or Abort disposes the timer.
                starter.Send(magicMessage, 30);
            }, null, 0, 5000);
            OnRaiseUpdateEvent(new UpdateEventArgs("Awaiting connection..."));
            updateFile = file;
            //Wait for bootp, send bootp stuff then initiate tftp
            _bootpServer = new Socket(AddressFamily.InterNetwork,
                     SocketType.Dgram, ProtocolType.Udp);
            _bootpServer.Bind(new IPEndPoint(device.LocalEndPoint.Address, 67));
            _bootpServer.EnableBroadcast = true;
            BootpServerThread = new Thread(new ThreadStart(DoBootpStuff));
            // Must happen before Start, or a true left over from an earlier run would end the new
            // loop at once.
            STAHP = false;
            BootpServerThread.Start();
            //Start the TFTP server
            server = new TftpServer(device.LocalEndPoint.Address, 69);
            server.OnReadRequest += new TftpServerEventHandler(Server_OnReadRequest);
            server.Start();
        }

        /// <summary>
        /// Every read request gets the file at updateFile, whatever file name the client asks for.
        /// </summary>
        private void Server_OnReadRequest(ITftpTransfer transfer, EndPoint client)
        {
            transfer.Start(System.IO.File.OpenRead(updateFile));
            OnRaiseUpdateEvent(new UpdateEventArgs("Updating..."));
            transfer.OnFinished += new TftpEventHandler(Transfer_OnFinished);
            transfer.OnProgress += new TftpProgressHandler(Transfer_OnProgress);
            transfer.OnError += new TftpErrorHandler(Transfer_OnError);
        }

        /// <summary>
        /// Ends the BOOTP loop and closes its socket. On this path the TFTP server is disposed only
        /// by Abort.
        /// </summary>
        private void Transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            OnRaiseUpdateEvent(new UpdateEventArgs("Error updating firmware", false));
            updateFile = null;
            STAHP = true;
            if (_bootpServer.IsBound)
                _bootpServer.Close();
        }

        private void Transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            // Example: 51,200 of 204,800 bytes gives 25.0.
            OnRaiseUpdateEvent(new UpdateEventArgs(100.0 * progress.TransferredBytes / progress.TotalBytes));
        }

        /// <summary>
        /// Closing the bound socket unblocks ReceiveFrom so the BOOTP thread sees STAHP and exits.
        /// </summary>
        private void Transfer_OnFinished(ITftpTransfer transfer)
        {
            OnRaiseUpdateEvent(new UpdateEventArgs("Firmware update complete!", false));
            server.Dispose();
            STAHP = true;
            updateFile = null;
            if (_bootpServer.IsBound)
                _bootpServer.Close();
        }

        /// <summary>
        /// Can be called before DoUpdate: the null-conditional calls skip objects that don't exist
        /// yet, and the constructor's socket is unbound, so the close is skipped.
        /// </summary>
        public void Abort()
        {
            STAHP = true;
            server?.Dispose();
            StarterTimer?.Dispose();
            BootpServerThread?.Abort();
            if (_bootpServer.IsBound)
                _bootpServer.Close();
        }
    }
    internal static class Extensions
    {
        public static IPAddress GetSubnetBroadcast(this IPAddress me, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = me.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();
            byte[] broadcastAddress = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
            }
            return new IPAddress(broadcastAddress);
        }
        /// <summary>
        /// Asynchronously wait for a process to exit the system
        /// in a non-blocking TPL-friendly way.
        /// </summary>
        /// <param name="process">Process to wait for</param>
        /// <param name="cancellationToken">Allow for cancellation of the operation</param>
        /// <returns>Task</returns>
        public static Task WaitForExitAsync(this System.Diagnostics.Process process,
                                                   CancellationToken cancellationToken = default(CancellationToken))
        {
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
            process.EnableRaisingEvents = true;
            // TrySetResult lets Exited fire after a cancellation without throwing.
            process.Exited += (sender, args) => tcs.TrySetResult(null);
            // With the default token no registration is made, so the task completes only when the
            // process exits.
            if (cancellationToken != default(CancellationToken))
            {
                cancellationToken.Register(tcs.SetCanceled);
            }
            return tcs.Task;
        }

        public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] broadcastAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(broadcastAddress);
        }

        public static bool IsInSameSubnet(this IPAddress address2, IPAddress address, IPAddress subnetMask)
        {
            var network1 = address.GetNetworkAddress(subnetMask);
            var network2 = address2.GetNetworkAddress(subnetMask);

            try { return network1.Equals(network2); }
            catch (Exception) { return false; }
        }
    }
}
