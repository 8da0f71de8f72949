// Stand-in for the device maker's CIC_SDK, which is not to be had: the controller is found and asked through
// Device_Update's *IDN?; on UDP 7777; the settings it stores are a plain in-memory stand-in, kept per address while the
// program runs.
using Device_Update;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CIC_SDK
{
    public static class DeviceFinder
    {
        public static async Task<List<Device_Info>> GetDevicesAsync()
        {
            return (await new Updater().GetDCSDevices()).Select(d => new Device_Info { Address = d.Address }).ToList();
        }
    }

    public class Device
    {
        private class StoredSettings : DeviceConfig
        {
            public List<Event> Events { get; } = new List<Event>();
            public List<Sequence> Sequences { get; } = new List<Sequence>();
            public int[] ChannelLimits { get; } = Enumerable.Repeat(1000, 8).ToArray();
            public bool Running { get; set; }
        }

        private static readonly Dictionary<string, StoredSettings> Stored = new Dictionary<string, StoredSettings>();
        private IPAddress _address;
        private StoredSettings _stored;

        public string Address => _address?.ToString();
        public List<Event> Events { get; } = new List<Event>();
        public List<Sequence> Sequences { get; } = new List<Sequence>();
        public DeviceMode Mode { get; private set; }

        public async Task<bool> Connect(IPAddress address)
        {
            _address = address;
            if (!await Answers()) return false;
            lock (Stored)
            {
                if (!Stored.TryGetValue(Address, out _stored)) Stored[Address] = _stored = new StoredSettings();
                Events.AddRange(_stored.Events);
                Sequences.AddRange(_stored.Sequences);
                Mode = _stored.Mode;
            }
            return true;
        }

        public async Task<DeviceConfig> GetDeviceConfigAsync()
        {
            if (!await Answers()) throw new TimeoutException("The device did not answer");
            return _stored;
        }

        private Task<bool> Answers() => Task.Run(() =>
        {
            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 2000;
                udp.Send(Encoding.UTF8.GetBytes("*IDN?;"), 6, new IPEndPoint(_address, 7777));
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    return Encoding.UTF8.GetString(udp.Receive(ref from)).StartsWith("Advanced illumination");
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        });

        private Task<T> Read<T>(Func<StoredSettings, T> read)
        {
            try
            {
                lock (Stored) return Task.FromResult(read(_stored));
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        private Task Change(Action<StoredSettings> change) => Read(s => { change(s); return true; });

        public Task SaveEvent(int id) => Change(s =>
        {
            s.Events.RemoveAll(e => e.Id == id);
            s.Events.Add(Events.First(e => e.Id == id));
        });

        public Task SaveSequence(int id) => Change(s =>
        {
            s.Sequences.RemoveAll(q => q.Id == id);
            s.Sequences.Add(Sequences.First(q => q.Id == id));
        });

        public Task DeleteEventByID(int id) => Change(s =>
        {
            if (s.Events.RemoveAll(e => e.Id == id) == 0) throw new ArgumentException("No such event", nameof(id));
            Events.RemoveAll(e => e.Id == id);
        });

        public Task DeleteSequenceByID(int id) => Change(s =>
        {
            if (s.Sequences.RemoveAll(q => q.Id == id) == 0) throw new ArgumentException("No such sequence", nameof(id));
            Sequences.RemoveAll(q => q.Id == id);
        });

        public Task<bool> EraseEventsAsync() => Read(s => { s.Events.Clear(); return true; });

        public Task<bool> EraseSequencesAsync() => Read(s => { s.Sequences.Clear(); return true; });

        public Task<bool> EraseSettingsAsync() => Read(s => { Stored[Address] = _stored = new StoredSettings(); return true; });

        public void SetTrigger(TriggerMode trigger) => Change(s => s.Trigger = trigger);

        public void SetMode(DeviceMode mode) => Change(s => s.Mode = Mode = mode);

        public Task SetActiveEventAsync(int id) => Change(s => s.ActiveEvent = id);

        public Task SetActiveSequenceAsync(int id) => Change(s => s.ActiveSequence = id);

        public Task RunSequenceAsync() => Change(s => s.Running = true);

        public Task StopSequenceAsync() => Change(s => s.Running = false);

        // The stand-in has no light to pulse.
        public Task PulseChannelAsync(int channel) => Task.CompletedTask;

        // The stand-in keeps one limit per channel, the same for every event.
        public Task<int[]> GetEventLimitsAsync(int id) => GetAllChannelLimitsAsync();

        public Task<int[]> GetAllChannelLimitsAsync() => Read(s => s.ChannelLimits.ToArray());

        /// <summary>The active event's channels, as the controller runs them in direct mode.</summary>
        public Task<ChannelConfig[]> GetAllChannelConfigsAsync() => Read(s =>
        {
            var active = s.Events.FirstOrDefault(e => e.Id == s.ActiveEvent);
            return Enumerable.Range(1, 8).Select(id => active?.Channels.FirstOrDefault(c => c.Id == id))
                .Select(c => new ChannelConfig { current = c?.Current, mode = c?.Mode, pulseDelay = c?.PulseDelay, pulseWidth = c?.PulseWidth })
                .ToArray();
        });
    }
}
