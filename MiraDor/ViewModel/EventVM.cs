/*
 * Bindable view of a CIC_SDK Event. The constructor wraps each of the event's channels in a
 * ChannelVM, and GetEvent builds a new Event with one new Channel for each ChannelVM, in
 * collection order.
 */
using CIC_SDK;
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using System.Linq;

namespace MiraDor.ViewModel
{
    public class EventVM : ViewModelBase
    {
        private string _name;

        public EventVM()
        {
        }

        /// <summary>
        /// An event as the device stores it; its channels' limits are set when the event is shown.
        /// </summary>
        public EventVM(Event e)
        {
            Id = e.Id;
            _name = e.Name;
            foreach (var c in e.Channels)
            {
                Channels.Add(new ChannelVM(c, 0));
            }
        }

        public int Id { get; set; }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public ObservableCollection<ChannelVM> Channels { get; } = new ObservableCollection<ChannelVM>();

        public Event GetEvent()
        {
            // Channels added to or removed from the collection, and edits made through it, all
            // show up in the returned event.
            return new Event() { Id = Id, Name = Name, Channels = Channels.Select(c => c.GetChannel()).ToList() };
        }
    }
}
