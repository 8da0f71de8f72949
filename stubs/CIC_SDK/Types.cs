// Stand-in for the device maker's CIC_SDK, which is not to be had: the data types that MiraDor's view model uses.
using System.Collections.Generic;
using System.Net;

namespace CIC_SDK
{
    public enum TriggerMode { RisingEdge, FallingEdge }

    public enum DeviceMode { Sequenced, Direct }

    public enum ChannelMode { Off, Continuous, Pulsed }

    public class Channel
    {
        public int Id { get; set; }
        public int Current { get; set; }
        public ChannelMode Mode { get; set; }
        public int PulseDelay { get; set; }
        public int PulseWidth { get; set; }
    }

    public class Event
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<Channel> Channels { get; set; } = new List<Channel>();
    }

    public class Sequence
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<int> Events { get; set; } = new List<int>();
    }

    /// <summary>One channel's settings as the controller reports them; null where it has none.</summary>
    public class ChannelConfig
    {
        public int? current;
        public ChannelMode? mode;
        public int? pulseDelay;
        public int? pulseWidth;
    }

    public class DeviceConfig
    {
        /// <summary>The light heads on channels 1-4 and 5-8, empty where none is connected.</summary>
        public string[] Lights { get; set; } = { "", "" };
        public TriggerMode Trigger { get; set; }
        public DeviceMode Mode { get; set; }
        public int ActiveEvent { get; set; }
        public int ActiveSequence { get; set; }
    }

    public class Device_Info
    {
        public IPAddress Address { get; set; }
    }
}
