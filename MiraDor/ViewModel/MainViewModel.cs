/*
 * View model for a WPF window that finds devices on the network, connects to one, and edits its
 * events and sequences. An event holds settings for up to eight channels, and a sequence is an
 * ordered list of event ids. Connect reads the device configuration into the Events and Sequences
 * collections. It also fills two working copies that the view edits: OpChannels holds the selected
 * event's channels and OpSequence holds the selected sequence's events. Changing the selection
 * first writes the working copy back into the previously selected item, then loads the new one.
 * Saving copies the view-model collections into _device.Events and _device.Sequences and then
 * saves each item by id. A ten-second timer polls the device after connecting and marks it
 * disconnected when a poll fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DCS_Firmware_Updater.Model;
using CIC_SDK;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Timers;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Threading.Tasks;

namespace MiraDor.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        
        private readonly IDataService _dataService;

        /// <summary>
        /// Index into Events of the event whose channels are loaded into OpChannels; -1 means no
        /// event is selected.
        /// </summary>
        private int _selectedEvent;
        private int _selectedDevice;
        private Device _device = null;
        private string _status;
        private bool _isConnected = false;
        /// <summary>
        /// Index into Sequences of the sequence whose events are loaded into OpSequence; -1 means
        /// none.
        /// </summary>
        private    int _selectedSequence;
        /// <summary>
        /// Holds a device sequence id, not an index into Sequences.
        /// </summary>
        private int _activeSequence;
        /// <summary>
        /// Holds a device event id, not an index into Events.
        /// </summary>
        private int _activeEvent;
        /// <summary>
        /// Bit mask of channels shown for editing: bit i set means channel i+1 is shown. Connect
        /// builds it from the lights reported by the device.
        /// </summary>
        private byte _validChannels;
        private bool _isUnsaved = false;
        private bool _eventActive = false;
        private bool _lightsConnected = false;
        private bool _isRisingEdge;
        private string _lights = "";
        private bool _isSequenced = true;
        private string _opEventName = "";
        private string _opSequenceName = "";
        /// <summary>
        /// Index into Events of the event picked for appending to OpSequence.
        /// </summary>
        private int _opSeqSelEvent = -1;
        /// <summary>
        /// Index of the selected row in OpSequence, used by the move and remove commands.
        /// </summary>
        private int _opSeqEvListSelItem = -1;

        /// <summary>
        /// Interval is 10000 ms. It stays stopped until Connect succeeds, and Timer_Elapsed stops
        /// it again when a poll fails.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer(10000);

        public ObservableCollection<EventVM> Events { get; } = new ObservableCollection<EventVM>();
        public ObservableCollection<Device_Info> Devices { get; } = new ObservableCollection<Device_Info>();
        public ObservableCollection<ChannelVM> OpChannels { get; } = new ObservableCollection<ChannelVM>();
        public ObservableCollection<SequenceVM> Sequences { get; } = new ObservableCollection<SequenceVM>();
        public ObservableCollection<EventVM> OpSequence { get; } = new ObservableCollection<EventVM>();

        public RelayCommand AddEventCommand { get; private set; }
        public RelayCommand RefreshCommand { get; private set; }
        public RelayCommand ConnectCommand { get; private set; }
        public RelayCommand AddSequenceCommand { get; private set; }
        public RelayCommand RemoveSequenceCommand { get; private set; }
        public RelayCommand DeleteEventCommand { get; private set; }
        public RelayCommand SetActiveSequenceCommand { get; private set; }
        public RelayCommand SaveSequencesCommand { get; private set; }
        public RelayCommand SaveEventsCommand { get; private set; }
        public RelayCommand RunSequenceCommand { get; private set; }
        public RelayCommand OpenNetworkSettingsCommand { get; private set; }
        public RelayCommand StopCommand { get; private set; }
        public RelayCommand SetActiveEventCommand { get; private set; }
        public RelayCommand RenameEventCommand { get; private set; }
        public RelayCommand DeleteSequenceCommand { get; private set; }
        public RelayCommand AddEventToSequenceCommand { get; private set; }
        public RelayCommand SaveSettingsCommand { get; private set; }
        public RelayCommand LoadSettingsCommand { get; private set; }
        public RelayCommand MoveEventUpCommand { get; private set; }
        public RelayCommand MoveEventDownCommand { get; private set; }
        public RelayCommand RemoveEventFromSequenceCommand { get; private set; }
        public RelayCommand<int> PulseChannelCommand { get; private set; }
        public RelayCommand UploadRecipeCommand { get; private set; }
        public RelayCommand EraseSettingsCommand { get; private set; }
        public RelayCommand RenameSequenceCommand { get; private set; }

        private void OpenNetworkWindow()
        {
            // The window is shown modelessly, and the message then asks it to load the current
            // network values.
            var win = new NetworkSettings() {Owner= Application.Current.MainWindow };
            win.Show();
            Messenger.Default.Send(new FetchNetworkMessage());
        }

        /// <summary>
        /// Rebuilds OpChannels for event e. It first awaits the device's per-channel current limits
        /// for the event, then rebuilds the list on the UI thread. Each valid channel uses the
        /// event's own channel when present and a blank channel otherwise. Its MaxCurrent comes
        /// from limits, indexed by channel id minus one.
        /// </summary>
        private async void setOpChannels(EventVM e)
        {
            var limits = await _device.GetEventLimitsAsync(e.Id);
            IEnumerable<ChannelVM> channels = e.Channels.AsEnumerable();
            Application.Current.Dispatcher.Invoke(() =>
            {
                OpChannels.Clear();
                for (int i = 0; i < 8; i++)
                {
                    // Example: with the mask 0b11110000 and i = 5, 1<<5 is 32 and 32 & 240 is not
                    // zero, so channel 6 is shown.
                    if ((((1 << i) & _validChannels)) != 0)
                    {
                        var chan = channels.FirstOrDefault(c => { return c.Id == i + 1; });
                        ChannelVM ch;
                        if (chan == null)
                        {
                            // A channel the event doesn't define is still shown, with its current
                            // limit filled in.
                            ch = new ChannelVM() { Id = i + 1, MaxCurrent = limits[i] };
                        }
                        else
                        {
                            ch = new ChannelVM(chan.GetChannel(), limits[chan.Id - 1]);
                        }
                        // Handlers are attached after each channel is built, so loading itself
                        // never marks the event unsaved.
                        ch.PropertyChanged += OpChannelPropChanged;
                        OpChannels.Add(ch);
                    }
                }
                // When nothing is selected yet, this event becomes the selection. That assignment
                // runs the SelectedEvent setter, which also loads this event's channels.
                if (SelectedEvent == -1)
                {
                    SelectedEvent = Events.IndexOf(e);
                }
                // Freshly loaded channels match the event, so the unsaved flag is cleared.
                IsUnsaved = false;
            });
            OpEventName = e.Name;
        }

        /// <summary>
        /// Channel edits count as unsaved only in direct mode.
        /// </summary>
        private void OpChannelPropChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!IsSequenced)
            {
                IsUnsaved = true;
            }
        }

        /// <summary>
        /// Builds a new EventVM from the working channels. Each channel is copied, so the result
        /// doesn't share ChannelVM objects with OpChannels.
        /// </summary>
        private EventVM makeEventFromOp(int id)
        {
            EventVM ev = new EventVM();
            ev.Id = id;
            ev.Name = OpEventName;
            ev.Channels.Clear();
            foreach(ChannelVM c in OpChannels)
            {
                // The working channel itself is clamped too, not just the copy. Example: Current
                // 1200 with MaxCurrent 1000 becomes 1000 in both.
                if(c.Current > c.MaxCurrent)
                {
                    c.Current = c.MaxCurrent;
                }
                ev.Channels.Add(new ChannelVM(c));
            }
            return ev;
        }

        public int ActiveEvent
        {
            get => _activeEvent;
            set => Set(ref _activeEvent, value);
        }

        public bool IsEventActive
        {
            get => _eventActive;
            set => Set(ref _eventActive, value);
        }

        /// <summary>
        /// Index of the event being edited. Moving to a new index of 0 or more first writes the
        /// working channels back into the previous slot, then loads the new event. Setting -1 only
        /// stores the value and writes nothing back.
        /// </summary>
        public int SelectedEvent
        {
            get
            {
                return _selectedEvent;
            }
            set
            {
                var old = _selectedEvent;
                if (Set(ref _selectedEvent, value))
                {
                    if (value >= 0)
                    {
                        if (old >= 0)
                        {
                            // The previous slot gets a new EventVM object, so it must still be a
                            // valid index. AddEvent adjusts _selectedEvent directly to keep this
                            // true.
                            Events[old] = makeEventFromOp(Events[old].Id);
                            Events[old].Name = OpEventName;
                        }
                        setOpChannels(Events[value]);
                        OpEventName = Events[value].Name;
                        // An event is shown as active only in direct mode and only when its id
                        // equals the device's active event id.
                        IsEventActive = (!IsSequenced && Events[value].Id == ActiveEvent);
                    }
                }
            }
        }

        public string OpEventName
        {
            get => _opEventName;
            set => Set(ref _opEventName, value);
        }

        public string OpSequenceName
        {
            get => _opSequenceName;
            set => Set(ref _opSequenceName, value);
        }

        /// <summary>
        /// Picking another device drops the current connection state and clears the loaded data, so
        /// Connect has to run again.
        /// </summary>
        public int SelectedDevice
        {
            get
            {
                return _selectedDevice;
            }
            set
            {
                if (Set(ref _selectedDevice, value))
                {
                    IsConnected = false;
                    Disconnect();
                    Status = "";
                }
            }
        }


        public string Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public bool IsConnected
        {
            get => _isConnected;
            set => Set(ref _isConnected, value);
        }

        public bool AreLightsConnected
        {
            get => _lightsConnected;
            set => Set(ref _lightsConnected, value);
        }

        /// <summary>
        /// The trigger mode is only sent to the device when connected. Connect assigns this after
        /// Disconnect has cleared IsConnected, so a value loaded from the device isn't sent back to
        /// it.
        /// </summary>
        public bool IsRisingEdge
        {
            get => _isRisingEdge;
            set
            {
                if(Set(ref _isRisingEdge, value))
                    if(IsConnected)
                        _device.SetTrigger(value ? TriggerMode.RisingEdge : TriggerMode.FallingEdge);
            }
        }

        /// <summary>
        /// Writes OpSequence back into the sequence at _selectedSequence, then loads the sequence
        /// at index value. SelectedSequence calls this before storing the new index, so the
        /// write-back lands in the old sequence. With value -1 the list is only cleared and
        /// OpSequenceName keeps its text.
        /// </summary>
        private void fillOpSequence(int value)
        {
            if (Sequences.Count == 0)
            {
                // With no sequences there is nothing to write back or load.
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                WriteOPSequenceToList();
                OpSequence.Clear();
                if (value >= 0)
                {
                    foreach (int i in Sequences[value].Events)
                    {
                        try
                        {
                            // First throws when no event has the id, so an id with no matching
                            // event is skipped.
                            OpSequence.Add(Events.First((EventVM ev) => { return ev.Id == i; }));
                        }
                        catch (Exception)
                        {
                            //if we can't find an event, don't add it
                        }
                    }
                    OpSequenceName = Sequences[value].Name;
                }
            });
        }

        /// <summary>
        /// Loads OpSequence from the selected sequence without writing the old contents back.
        /// Connect uses it after Sequences has been replaced, when the previous OpSequence belongs
        /// to no current sequence. _selectedSequence must be a valid index here.
        /// </summary>
        private void ForceFillOpSequence()
        {
            OpSequence.Clear();
            foreach (int i in Sequences[_selectedSequence].Events)
            {
                var q = Events.FirstOrDefault((EventVM ev) => { return ev.Id == i; });
                if (q != null)
                {
                    OpSequence.Add(q);
                }
            }
            OpSequenceName = Sequences[_selectedSequence].Name;
        }

        /// <summary>
        /// Replaces the selected sequence's id list with the ids of OpSequence, in display order.
        /// Duplicate entries stay duplicated.
        /// </summary>
        private void WriteOPSequenceToList()
        {
            if (_selectedSequence >= 0 && Sequences.Count > 0)
            {
                Sequences[_selectedSequence].Events.Clear();
                foreach (EventVM ev in OpSequence)
                {
                    Sequences[_selectedSequence].Events.Add(ev.Id);
                }
            }
        }

        /// <summary>
        /// Index of the sequence being edited. It doesn't use Set, because fillOpSequence must run
        /// while _selectedSequence still holds the old index.
        /// </summary>
        public int SelectedSequence
        {
            get => _selectedSequence;
            set
            {
                if (value == _selectedSequence)
                {
                    return;
                }
                fillOpSequence(value);
                _selectedSequence = value;
                RaisePropertyChanged("SelectedSequence");
            }
        }

        public int ActiveSequence
        {
            get => _activeSequence;
            set => Set(ref _activeSequence, value);
        }

        public string Lights
        {
            get => _lights;
            set => Set(ref _lights, value);
        }

        /// <summary>
        /// In sequenced mode the device runs sequences, and in direct mode it runs one active
        /// event. When connected, the change is sent to the device.
        /// </summary>
        public bool IsSequenced
        {
            get => _isSequenced;
            set
            {
                if (Set(ref _isSequenced, value))
                {
                    if (IsConnected)
                        _device.SetMode(value ? DeviceMode.Sequenced : DeviceMode.Direct);
                    // ElementAtOrDefault returns null for -1 or an out-of-range index. The
                    // comparison is then false and no event shows as active.
                    IsEventActive = (!IsSequenced && Events.ElementAtOrDefault(SelectedEvent)?.Id == ActiveEvent);
                }
            }
        }

        public bool IsUnsaved
        {
            get => _isUnsaved;
            set => Set(ref _isUnsaved, value);
        }

        public int OpSequenceSelectedEvent
        {
            get => _opSeqSelEvent;
            set => Set(ref _opSeqSelEvent, value);
        }

        public int OpSequenceEventListSelectedIndex
        {
            get => _opSeqEvListSelItem;
            set => Set(ref _opSeqEvListSelItem, value);
        }

        /// <summary>
        /// Shows any unhandled UI-thread exception and marks it handled, so the application keeps
        /// running.
        /// </summary>
        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "Error");
            e.Handled = true;
        }

        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel(IDataService dataService)
        {
            _dataService = dataService;
            // The data service is called with a callback that ignores its result.
            _dataService.GetData(
                (item, error) =>
                {
                }
            );

            AddEventCommand = new RelayCommand(AddEvent);
            RefreshCommand = new RelayCommand(FillDevices);
            ConnectCommand = new RelayCommand(Connect);
            AddSequenceCommand = new RelayCommand(AddSequence);
            // RemoveSequenceCommand and DeleteSequenceCommand both run DeleteSequence.
            RemoveSequenceCommand = new RelayCommand(DeleteSequence);
            DeleteEventCommand = new RelayCommand(DeleteEvent);
            SetActiveSequenceCommand = new RelayCommand(SetActiveSequence);
            SaveSequencesCommand = new RelayCommand(async () => await SaveSequences());
            SaveEventsCommand = new RelayCommand(async () => await SaveAllEvents());
            RunSequenceCommand = new RelayCommand(RunSequence);
            OpenNetworkSettingsCommand = new RelayCommand(OpenNetworkWindow);
            SetActiveEventCommand = new RelayCommand(setActiveEvent);
            // Renames the selected event in Events and in Common.EventNames at the same index.
            RenameEventCommand = new RelayCommand(() => 
            {
                Events[SelectedEvent].Name = OpEventName;
                Common.EventNames[SelectedEvent] = OpEventName;
                foreach (var seq in Sequences)
                {
                    // For each sequence containing the event's id, the id is removed and
                    // reinserted at the same index, so the order stays intact.
                    int i = seq.Events.IndexOf(Events[SelectedEvent].Id);
                    if (i >= 0)
                    {
                        seq.Events.RemoveAt(i);
                        seq.Events.Insert(i, Events[SelectedEvent].Id);
                    }
                }
            });
            RenameSequenceCommand = new RelayCommand(() => 
            {
                // Only the view-model name changes; nothing reaches the device until the sequences
                // are saved.
                Sequences[SelectedSequence].Name = OpSequenceName;
            });
            SaveSettingsCommand = new RelayCommand(saveSettings);
            LoadSettingsCommand = new RelayCommand(loadSettings);
            DeleteSequenceCommand = new RelayCommand(DeleteSequence);
            AddEventToSequenceCommand = new RelayCommand(AddEventToSequence);
            MoveEventUpCommand = new RelayCommand(MoveEventUp);
            MoveEventDownCommand = new RelayCommand(MoveEventDown);
            RemoveEventFromSequenceCommand = new RelayCommand(RemoveEventFromSequence);
            // The pulse request is started without being awaited.
            PulseChannelCommand = new RelayCommand<int>((c) => { _device.PulseChannelAsync(c); });
            UploadRecipeCommand = new RelayCommand(uploadRecipe);
            EraseSettingsCommand = new RelayCommand(eraseDevice);

            timer.Elapsed += Timer_Elapsed;
            timer.Stop();

            // Fills the device list once at startup; RefreshCommand repeats this.
            FillDevices();

            // Deletes the sequence on the device first, then clears the selection. Setting -1
            // writes OpSequence back into the old sequence and clears the list, and only then is
            // the sequence removed from Sequences.
            Messenger.Default.Register<DeleteSequenceCommand>(this, async (msg) =>
            {
                await _device.DeleteSequenceByID(msg.ChoppingBlock.Id);
                SelectedSequence = -1;
                Sequences.Remove(msg.ChoppingBlock);
            });

            Messenger.Default.Register<SetMeActiveMessage>(this, (msg) => 
            {
                // Selects the sequence named in the message, then sends it to the device as the
                // active one.
                SelectedSequence = Sequences.IndexOf(msg.PickMe);
                SetActiveSequence();
            });

            StopCommand = new RelayCommand(() =>
            {
                // The stop request is sent without being awaited.
                _device.StopSequenceAsync();
            });

            Application.Current.Dispatcher.UnhandledException += Dispatcher_UnhandledException;
        }

        /// <summary>
        /// System.Timers.Timer raises this event on a thread-pool thread. Any exception from
        /// reading the configuration counts as a lost connection and ends polling.
        /// </summary>
        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                await _device.GetDeviceConfigAsync();
            }
            catch (Exception){ 
                Status = "Device timed out";
                IsConnected = false;
                timer.Stop();
            }
        }

        /// <summary>
        /// Device discovery runs asynchronously, and the list is replaced on the UI thread where
        /// the bound collection lives.
        /// </summary>
        private async void FillDevices()
        {
            var devs = await DeviceFinder.GetDevicesAsync();
            Application.Current.Dispatcher.Invoke(() =>
            {
                Devices.Clear();
                foreach (var i in devs)
                {
                    Devices.Add(i);
                }
            });
        }

        /// <summary>
        /// Resets the view model to its unconnected state and clears Common.Device, so code reading
        /// it sees no device.
        /// </summary>
        private void Disconnect()
        {
            Events.Clear();
            Sequences.Clear();
            OpChannels.Clear();
            _validChannels = 0;
            ActiveSequence = 0;
            Status = "Disconnected";
            IsConnected = false;
            AreLightsConnected = false;
            Common.Device = null;
        }

        /// <summary>
        /// Connects to the selected device and loads its configuration, events and sequences into
        /// the view model. On a failed connection the view model stays in the state Disconnect left
        /// it in.
        /// </summary>
        private async void Connect()
        {
            Application.Current.Dispatcher.Invoke(Disconnect);
            if (SelectedDevice == -1 || Devices.Count == 0)
            {
                return;
            }
            _device = new Device();
            if (await _device.Connect(Devices[SelectedDevice].Address))
            {
                var conf = await _device.GetDeviceConfigAsync();
                // A light entry that is null or empty is treated as absent. If every entry is
                // absent, no lights are reported.
                if (conf.Lights.All(x => string.IsNullOrEmpty(x)))
                {
                    Status = "No lights connected";
                    AreLightsConnected = false;
                }
                else
                {
                    Status = "Connected";
                    // Builds a display such as "[X] [None]", one bracketed entry per light.
                    Lights = string.Join(" ", conf.Lights.Select(x => string.IsNullOrEmpty(x) ? "[None]" : $"[{x}]"));
                    AreLightsConnected = true;
                }
                IsRisingEdge = (conf.Trigger == TriggerMode.RisingEdge);
                ActiveSequence = conf.ActiveSequence;
                ActiveEvent = conf.ActiveEvent;
                IsConnected = true;
                // The field is set directly, and the change is raised by hand, so the setter
                // doesn't send the mode back to the device. IsConnected is already true here.
                _isSequenced = (conf.Mode == DeviceMode.Sequenced);
                RaisePropertyChanged("IsSequenced");
                // The first light enables channels 1–4 (low nibble) and the second enables
                // channels 5–8. Example: only the second present gives 0b11110000. With no lights,
                // all eight channels are shown (255).
                if (AreLightsConnected)
                {
                    if (!string.IsNullOrWhiteSpace(conf.Lights[0]))
                    {
                        _validChannels |= 0b00001111;
                    }

                    if (!string.IsNullOrWhiteSpace(conf.Lights[1]))
                    {
                        _validChannels |= 0b11110000;
                    }
                }
                else
                {
                    _validChannels = 255;
                }
                if (_device.Events.Count > 0)
                {
                    // Events are loaded in id order, and the first one goes into OpChannels.
                    SetEvents(_device.Events.OrderBy(x => x.Id));
                    setOpChannels(Events[0]);
                    setEventLimits();
                }
                else if (_device.Mode == DeviceMode.Direct)
                {
                    var ch = await _device.GetAllChannelConfigsAsync();
                    EventVM ev = new EventVM();
                    ev.Channels.Clear();
                    ev.Id = 1;
                    foreach (var c in
                        ch.Select(
                            (x, i) => {
                                // Null configuration fields become their defaults. 10000 is passed
                                // as the limit, and setEventLimits then requests the device's
                                // per-channel limits.
                                return new ChannelVM(new Channel() {
                                                         Id = i + 1,
                                                       Current = x.current.GetValueOrDefault(),
                                                          Mode = x.mode.GetValueOrDefault(),
                                                    PulseDelay = x.pulseDelay.GetValueOrDefault(),
                                                    PulseWidth = x.pulseWidth.GetValueOrDefault()},
                                                    10000);}).ToArray())
                    {
                        ev.Channels.Add(c);
                    }
                    Events.Add(ev);
                    setOpChannels(ev);
                    setEventLimits();
                    IsUnsaved = false;
                }
                if (_device.Sequences.Count > 0)
                {
                    // Sequences are loaded in id order. SetSequences selects index 0 when none is
                    // selected, and ForceFillOpSequence then shows that sequence without writing
                    // old contents back.
                    SetSequences(_device.Sequences.OrderBy(x => x.Id));
                    ForceFillOpSequence();
                }
                if(SelectedEvent >= 0)
                {
                    IsEventActive = (!IsSequenced && Events[SelectedEvent].Id == ActiveEvent);
                }
                else
                {
                    IsEventActive = false;
                }
                IsUnsaved = false;
                // Publishing the device lets saveSettings serialize it. Starting the timer begins
                // polling.
                Common.Device = _device;
                timer.Start();
            }
        }

        /// <summary>
        /// Asks the device for every channel's limit and applies it to the working channels,
        /// indexed by channel id minus one.
        /// </summary>
        private async void setEventLimits()
        {
            var s = await _device.GetAllChannelLimitsAsync();
            foreach (var c in OpChannels)
            {
                c.MaxCurrent = s[c.Id - 1];
            }
        }

        /// <summary>
        /// Add a new event with the lowest available valid ID
        /// </summary>
        public void AddEvent()
        {
            // The symmetric difference with 1..10 leaves the unused ids in 1..10, plus any
            // existing ids outside that range. Example: existing {1,2,4} leaves 3 and 5–10. When
            // it is empty, FirstOrDefault gives id 0.
            var u = new HashSet<int>(Enumerable.Range(1, 10));
            u.SymmetricExceptWith(new HashSet<int>(Events.Select(x => x.Id)));
            var t = new EventVM() { Id = u.FirstOrDefault() };
            var newid = u.FirstOrDefault();
            // The new event goes before the first event with a larger id. Example: new id 3 and
            // ids [1,2,4] gives index 2. With no larger id, index is Count+1 and the event is
            // appended.
            var ch = Events.FirstOrDefault(x => newid < x.Id);
            int index = (ch == null) ? Events.Count + 1 : Events.IndexOf(ch);
            if (index > Events.Count)
            {
                Events.Add(t);
            }
            else
            {
                // The field is bumped directly, not through the setter. The same event stays
                // selected, and the setter's write-back and reload don't run against shifted
                // indexes.
                if(_selectedEvent >= index)
                {
                    _selectedEvent++;
                }
                Events.Insert(index, t);
            }
            // When the first event is added, its channels are loaded. setOpChannels then selects
            // it if nothing was selected.
            if (Events.Count == 1)
            {
                setOpChannels(Events[0]);
            }
        }

        /// <summary>
        /// Replaces Events on the UI thread with view models wrapping the given events, in the
        /// order given.
        /// </summary>
        private void SetEvents(IEnumerable<Event> evs)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Events.Clear();
                foreach (var e in evs)
                {
                    Events.Add(new EventVM(e));
                }
            });
        }

        /// <summary>
        /// Replaces Sequences on the UI thread. When no sequence is selected, index 0 is selected
        /// through the setter, which writes back and clears OpSequence before loading it.
        /// </summary>
        private void SetSequences(IEnumerable<Sequence> seqs)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Sequences.Clear();
                foreach (var s in seqs)
                {
                    Sequences.Add(new SequenceVM(s));
                }
                if(_selectedSequence < 0)
                {
                    SelectedSequence = 0;
                }
            });
        }

        private void AddSequence()
        {
            //add a new sequence with the lowest available valid ID
            var i = new HashSet<int>(Enumerable.Range(1, 10));
            // Same id search as AddEvent: unused ids in 1..10, or 0 when all ten are taken.
            i.SymmetricExceptWith(new HashSet<int>(Sequences.Select(x => x.Id)));
            SequenceVM s = new SequenceVM() { Id = i.FirstOrDefault() };
            var newid = i.FirstOrDefault();
            var ch = Sequences.FirstOrDefault(x => newid < x.Id);
            int index = (ch == null) ? Sequences.Count + 1 : Sequences.IndexOf(ch);
            if (index > Sequences.Count)
            {
                Sequences.Add(s);
                return;
            }
            // As in AddEvent, the index field is shifted directly so the selection keeps pointing
            // at the same sequence.
            if(_selectedSequence >= index)
            {
                _selectedSequence++;
            }
            Sequences.Insert(index, s);
        }

        /// <summary>
        /// Writes OpSequence into its sequence, copies every sequence to the device model, and
        /// saves each one by id. It refuses only when every sequence is empty. A lone sequence is
        /// then made active.
        /// </summary>
        private async Task SaveSequences()
        {
            if (Sequences.Count == 0)
            {
                return;
            }
            WriteOPSequenceToList();
            if (Sequences.All(x => x.Events.Count == 0))
            {
                MessageBox.Show("No sequences have events, none will be saved", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            writeSequences();

            foreach (var i in _device.Sequences)
            {
                await _device.SaveSequence(i.Id);
            }
            if (Sequences.Count == 1)
            {
                SelectedSequence = 0;
                SetActiveSequence();
            }
        }

        /// <summary>
        /// Adds an event to the currently displayed sequence
        /// </summary>
        private void AddEventToSequence()
        {
            if (_opSeqSelEvent < 0)
            {
                return;
            }
            // The selected Events item itself is added, so the same event can appear in the list
            // more than once.
            Application.Current.Dispatcher.Invoke(() =>
            {
                OpSequence.Add(Events[_opSeqSelEvent]);
            });
        }

        /// <summary>
        /// Sets the selected event to active
        /// </summary>
        private void setActiveEvent()
        {
            if (IsSequenced)
            {
                return;
            }
            if(SelectedEvent < 0)
            {
                return;
            }
            // The request isn't awaited; ActiveEvent is updated locally right after it is started.
            _device.SetActiveEventAsync(Events[SelectedEvent].Id);
            ActiveEvent = Events[SelectedEvent].Id;
            IsEventActive = !IsSequenced;
        }

        /// <summary>
        /// This copies the view model sequences to the model list. Operational sequence needs to be written to Sequences list prior to this call being made
        /// </summary>
        private void writeSequences()
        {
            _device.Sequences.Clear();
            _device.Sequences.AddRange(Sequences.Select(x => x.GetSequence()));
        }

        /// <summary>
        /// Deleted the currently selected sequence from the view model and device
        /// </summary>
        private async void DeleteSequence()
        {
            if (SelectedSequence < 0)
            {
                return;
            }
            // The id and index are captured first because setting -1 writes OpSequence back into
            // this sequence and clears the list.
            var seqID = Sequences[SelectedSequence].Id;
            var deleted = SelectedSequence;
            SelectedSequence = -1;
            // The sequence is removed locally even if the device delete then fails.
            Sequences.RemoveAt(deleted);
            try
            {
                await _device.DeleteSequenceByID(seqID);
            } 
            catch(ArgumentException)
            {
                MessageBox.Show("No such sequence on device", "No sequence", MessageBoxButton.OK, MessageBoxImage.Error);
            } 
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Error deleting sequence", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            if(Sequences.Count == 0)
            {
                OpSequence.Clear();
            }
        }

        private async void DeleteEvent()
        {
            if (SelectedEvent < 0)
            {
                return;
            }
            int evID = Events[SelectedEvent].Id;
            // Sequences referring to the event aren't changed. Their ids just stop matching, and
            // fillOpSequence skips them.
            if (Sequences.Any(x => x.Events.Any(y => y == evID)))
            {
                if(MessageBox.Show("There are sequences using this event. Really delete?", "Event still in use", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            };
            // The event is removed locally before the device call, so it stays removed even when
            // that call fails.
            Events.RemoveAt(SelectedEvent);
            try
            {
                await _device.DeleteEventByID(evID);
            }
            catch (ArgumentException)
            {
                MessageBox.Show("No such event on device", "No such event", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Error deleting event", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the selected event to the model and writes it to the device
        /// </summary>
        private void writeEvents()
        {
            if(SelectedEvent >= 0 && Events.Count > 0)
            {
                Events[SelectedEvent] = makeEventFromOp(Events[SelectedEvent].Id);
            }
            _device.Events.Clear();
            foreach (var i in Events)
            {
                _device.Events.Add(i.GetEvent());
            }
        }

        /// <summary>
        /// Writes all events to the device
        /// </summary>
        private async Task SaveAllEvents()
        {
            if (Events.Count == 0)
            {
                return;
            }
            var old = SelectedEvent;
            writeEvents();

            // Events are saved one at a time, in Events order.
            foreach (var i in _device.Events)
            {
               await _device.SaveEvent(i.Id);
            }
            SelectedEvent = old;
            IsUnsaved = false;
        }

        private void SetActiveSequence()
        {
            if(SelectedSequence < 0)
            {
                return;
            }
            // Copies Sequences to the device model without writing OpSequence back first.
            writeSequences();
            _device.SetActiveSequenceAsync(Sequences[SelectedSequence].Id);
            ActiveSequence = Sequences[SelectedSequence].Id;
            // The device's first event is taken to be the sequence's first id; an empty sequence
            // gives 0.
            ActiveEvent = Sequences[SelectedSequence].Events.FirstOrDefault();
        }

        private void RunSequence()
        {
            _device.RunSequenceAsync();
        }

        private void MoveEventUp()
        {
            // Row 0, or no selection, can't move up.
            if (OpSequenceEventListSelectedIndex <= 0)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(() => {
                OpSequence.Move(OpSequenceEventListSelectedIndex, OpSequenceEventListSelectedIndex - 1);
            });
        }

        private void MoveEventDown()
        {
            // Example: with three rows, index 2 is the last and can't move down.
            if (OpSequenceEventListSelectedIndex < 0 || OpSequenceEventListSelectedIndex >= OpSequence.Count - 1)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(() => {
                OpSequence.Move(OpSequenceEventListSelectedIndex, OpSequenceEventListSelectedIndex + 1);
            });
        }

        private void RemoveEventFromSequence()
        {
            if (OpSequenceEventListSelectedIndex < 0)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(() => {
                OpSequence.RemoveAt(OpSequenceEventListSelectedIndex);
            });
        }

        private void saveSettings()
        {
            if (!IsConnected)
            {
                MessageBox.Show("Cannot save settings when a device is not connected", "Not connected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var s = new SaveFileDialog();
            s.DefaultExt = ".json";
            s.Filter = "DCS-400/800 Settings (.json)|*.json";
            if (s.ShowDialog().GetValueOrDefault())
            {
                // Serializes the whole device object published by Connect as indented JSON.
                File.WriteAllText(s.FileName, JsonConvert.SerializeObject(Common.Device, Formatting.Indented));
            }
        }

        private void loadSettings()
        {
            if (!IsConnected)
            {
                MessageBox.Show("Cannot save settings when a device is not connected", "Not connected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var o = new OpenFileDialog();
            o.DefaultExt = ".json";
            o.Filter = "DCS-400/800 Settings (.json)|*.json";
            o.CheckFileExists = true;
            if (o.ShowDialog().GetValueOrDefault())
            {
                // Replaces Events and Sequences from the Events and Sequences arrays of the file's
                // top-level object. Nothing is sent to the device until the events and sequences
                // are saved.
                Events.Clear();
                Sequences.Clear();
                OpChannels.Clear();
                var s = JObject.Parse(File.ReadAllText(o.FileName));
                var j = s["Events"];
                foreach (var i in j)
                {
                    Events.Add(new EventVM(i.ToObject<Event>()));
                }
                var k = s["Sequences"];
                foreach (var i in k)
                {
                    Sequences.Add(new SequenceVM(i.ToObject<Sequence>()));
                }
            }
        }

        /// <summary>
        /// Erases the device's events and then saves all events, then erases its sequences and
        /// saves them. A failed erase shows an error and stops before the later steps.
        /// </summary>
        private async void uploadRecipe()
        {
            if(await _device.EraseEventsAsync())
            {
                await SaveAllEvents();
            } else
            {
                MessageBox.Show("Unable to delete events currently on the device", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (await _device.EraseSequencesAsync())
            {
                await SaveSequences();
            }
            else
            {
                MessageBox.Show("Unable to delete sequences currently on the device", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            MessageBox.Show("Reciped uploded to device");
        }

        private async void eraseDevice()
        {
            // Runs only after the user confirms with Yes.
            if (MessageBox.Show("This will erase all settings (including IP address assignment) on the device. Proceed?", "Erasing device", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                if (await _device.EraseSettingsAsync())
                {
                    MessageBox.Show("All device settings were erased.", "Device reset", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("A network error occurred when sending the reset command.", "Network error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // When the reset command fails, the view model is reset to the unconnected
                    // state.
                    Disconnect();
                }
            }
        }
    }
}
