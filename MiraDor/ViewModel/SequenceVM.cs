/*
 * Bindable view of a CIC_SDK Sequence that holds the ids of its events rather than the events
 * themselves. Its two commands send this view model through the default MvvmLight messenger.
 * Whichever recipient is registered for DeleteSequenceCommand or SetMeActiveMessage decides what
 * deleting or activating does.
 */
using CIC_SDK;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.ObjectModel;
using System.Linq;

namespace MiraDor.ViewModel
{
    public class SequenceVM : ViewModelBase
    {
        private string _name;

        public SequenceVM()
        {
            // Each lambda captures this instance, so a recipient can tell which sequence in a list
            // was acted on.
            DeleteCommand = new RelayCommand(() => Messenger.Default.Send(new DeleteSequenceCommand() { ChoppingBlock = this }));
            SetActiveCommand = new RelayCommand(() => Messenger.Default.Send(new SetMeActiveMessage() { PickMe = this }));
        }

        /// <summary>
        /// Chains to the parameterless constructor so that sequences built from device data also
        /// get their commands.
        /// </summary>
        public SequenceVM(Sequence s) : this()
        {
            Id = s.Id;
            _name = s.Name;
            foreach (var e in s.Events)
            {
                Events.Add(e);
            }
        }

        public int Id { get; set; }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        /// <summary>
        /// The ids of the sequence's events, in order.
        /// </summary>
        public ObservableCollection<int> Events { get; } = new ObservableCollection<int>();

        public RelayCommand DeleteCommand { get; private set; }
        public RelayCommand SetActiveCommand { get; private set; }

        public Sequence GetSequence()
        {
            // ToList copies the ids, so later edits to Events leave the returned Sequence
            // unchanged.
            return new Sequence() { Id = Id, Name = Name, Events = Events.ToList() };
        }
    }
}
