/*
 * Wraps one CIC_SDK Channel as a bindable view model whose setters raise change notification
 * through MvvmLight's Set. GetChannel copies the values back into a fresh Channel. MaxCurrent is
 * the one value that is neither read from nor written to a Channel, so callers supply it.
 */
using CIC_SDK;
using GalaSoft.MvvmLight;

namespace MiraDor.ViewModel
{
    public class ChannelVM : ViewModelBase
    {
        private int _current;
        private int _maxCurrent;
        private ChannelMode _mode;
        private int _pulseDelay;
        private int _pulseWidth;

        public ChannelVM()
        {
        }

        public ChannelVM(Channel channel, int maxCurrent)
        {
            Id = channel.Id;
            // The fields are assigned directly, so building the view model raises no
            // PropertyChanged.
            _current = channel.Current;
            _mode = channel.Mode;
            _pulseDelay = channel.PulseDelay;
            _pulseWidth = channel.PulseWidth;
            // Channel has no field for a limit, so this comes from the caller; EventVM passes 0.
            _maxCurrent = maxCurrent;
        }

        /// <summary>
        /// Builds the copy from GetChannel, which drops MaxCurrent, so MaxCurrent is passed on
        /// separately; the copy holds only value fields and shares nothing with the source.
        /// </summary>
        public ChannelVM(ChannelVM channel) : this(channel.GetChannel(), channel.MaxCurrent)
        {
        }

        public int Id { get; set; }

        public int Current
        {
            get => _current;
            set => Set(ref _current, value);
        }

        public int MaxCurrent
        {
            get => _maxCurrent;
            set => Set(ref _maxCurrent, value);
        }

        public ChannelMode Mode
        {
            get => _mode;
            set => Set(ref _mode, value);
        }

        public int PulseDelay
        {
            get => _pulseDelay;
            set => Set(ref _pulseDelay, value);
        }

        public int PulseWidth
        {
            get => _pulseWidth;
            set => Set(ref _pulseWidth, value);
        }

        public Channel GetChannel()
        {
            return new Channel() { Id = Id, Current = Current, Mode = Mode, PulseDelay = PulseDelay, PulseWidth = PulseWidth };
        }
    }
}
