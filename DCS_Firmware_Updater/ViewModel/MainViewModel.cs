/*
 * Drives the firmware-update screen. It loads the device list from an Updater, lets the user pick
 * a device and a .bin file, checks the file name against the device's firmware number, and then
 * starts the update. Progress and status come back through the Updater's RaiseUpdateEvent and are
 * mapped onto bindable properties. NotifyTaskCompletion wraps the first device-list load, and its
 * IsCompleted notification makes FillList fill DeviceList. After a completed update, a one-shot
 * timer resets the status and reloads the list.
 */
using DCS_Firmware_Updater.Model;
using Device_Update;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace DCS_Firmware_Updater.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private readonly IDataService _dataService;
        public ObservableCollection<DCSDevice> DeviceList { get; } = new ObservableCollection<DCSDevice>();
        private double _percentageComplete = 0;
        private int _selectedIndex = 0;
        /// <summary>
        /// Backs both IsUpdating and CanUpdate, so setting either property changes the value the
        /// other returns.
        /// </summary>
        private bool _updating = false;
        private string _copyrightText = "Copyright © 2018 Ralderia, inc. Do not redistribute.";
        private Color _crColor = Colors.Black;
        String TheFile;
        /// <summary>
        /// Single Updater for the view model's lifetime: it lists devices, runs updates, reports
        /// through RaiseUpdateEvent and is stopped by Abort.
        /// </summary>
        Updater updater = new Updater();
        OpenFileDialog _fileDialog;
        bool _indeterm = false;
        string _status;
        /// <summary>
        /// Kept in a field so the one-shot timer stays referenced until it fires; each completed
        /// update replaces it with a new timer.
        /// </summary>
        Timer StatusClearTimer;

        public MainViewModel(IDataService dataService)
        {
            _dataService = dataService;
            UpdateCommand = new RelayCommand(UpdateDevice);
            CancelCommand = new RelayCommand(Cancel);
            RefreshCommand = new RelayCommand(Refresh);
            // Starts the first device-list load; FillList copies the result into DeviceList once
            // the wrapper reports IsCompleted.
            DeviceListUpdater = new NotifyTaskCompletion<System.Collections.Generic.List<DCSDevice>>(updater.GetDCSDevices());
            DeviceListUpdater.PropertyChanged += FillList;
            _fileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Multiselect = false,
                DefaultExt = "*.bin",
                Filter = "Firmware files (.bin)|*.bin"
            };
            updater.RaiseUpdateEvent += Updater_RaiseUpdateEvent;
        }

        /// <summary>
        /// Handles events in priority order: a percentage wins, then a bare Working flag switches
        /// to indeterminate progress, then a status text. The status tests are case-sensitive
        /// substring checks, so "Update complete" ends the update and schedules a refresh, while
        /// any text containing "Error" only resets the progress and flags.
        /// </summary>
        private void Updater_RaiseUpdateEvent(object sender, UpdateEventArgs e)
        {
            if (e.PercentageComplete.HasValue)
            {
                PercentageComplete = (double)e.PercentageComplete;
                Indeterminate = false;
                Status = "Updating...";
            }
            else if (e.Working) Indeterminate = true;
            else if (e.Status != null)
            {
                Status = e.Status;
                if (e.Status.Contains("complete"))
                {
                    PercentageComplete = 0;
                    Indeterminate = false;
                    IsUpdating = false;
                    // A period of -1 makes the timer fire only once, 5000 ms later; it runs on a
                    // thread-pool thread, so Refresh, which rewrites DeviceList, goes through the
                    // application dispatcher.
                    StatusClearTimer = new Timer((_) =>
                    {
                        Status = "Idle";
                        System.Windows.Application.Current.Dispatcher.Invoke(Refresh);
                    }, null, 5000, -1);

                }
                else if (e.Status.Contains("Error"))
                {
                    PercentageComplete = 0;
                    Indeterminate = false;
                    IsUpdating = false;
                }

            }
        }

        public NotifyTaskCompletion<System.Collections.Generic.List<DCSDevice>> DeviceListUpdater { get; set; }

        public double PercentageComplete
        {
            get { return _percentageComplete; }
            // Passes true for broadcast, so MvvmLight also sends a property-changed message
            // through its messenger; the other setters pass false.
            set { Set(ref _percentageComplete, value, true); }
        }
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { Set(ref _selectedIndex, value, false); }
        }
        /// <summary>
        /// Reacts only to the IsCompleted notification, then replaces the contents of DeviceList
        /// with the wrapped task's Result.
        /// </summary>
        private void FillList(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsCompleted") return;
            DeviceList.Clear();
            foreach (var i in DeviceListUpdater.Result)
            {
                DeviceList.Add(i);
            }
            // Clears the selection, so UpdateDevice does nothing until the user picks a device.
            SelectedIndex = -1;
        }
        private void Init()
        {

        }

        /// <summary>
        /// Reloads the list by awaiting a fresh GetDCSDevices call; the refresh command and the
        /// post-completion timer both use it.
        /// </summary>
        async void Refresh()
        {
            var deviceList = await updater.GetDCSDevices();
            DeviceList.Clear();
            foreach (var i in deviceList)
            {
                DeviceList.Add(i);
            }
        }

        public bool CanUpdate
        {
            get { return _updating; }
            set { Set(ref _updating, value, false); }
        }
        public string Status
        {
            get { return _status; }
            set { Set(ref _status, value, false); }
        }
        public bool Indeterminate
        {
            get { return _indeterm; }
            set { Set(ref _indeterm, value, false); }
        }
        public bool IsUpdating
        {
            get { return _updating; }
            set { Set(ref _updating, value, false); }
        }

        public string CopyrightText
        {
            get { return _copyrightText; }
            set { Set(ref _copyrightText, value, false); }
        }

        public Color CopyrightColor
        {
            get { return _crColor; }
            set { Set(ref _crColor, value, false); }
        }

        public RelayCommand UpdateCommand { get; private set;}
        public RelayCommand CancelCommand { get; private set;}
        public RelayCommand RefreshCommand { get; private set;}

        /// <summary>
        /// Clean up any resources being used.
        /// Extra cleanup, in particular for terminating the device update thread
        /// if it's running at app shutdown.
        /// </summary>
        public override void Cleanup()
        {
            updater.Abort();
            base.Cleanup();
        }

        public void UpdateDevice()
        {
            // Guards against no selection (-1) and against an index left over from a list that has
            // since shrunk.
            if (SelectedIndex < 0 || SelectedIndex >= DeviceList.Count) return;
            DCSDevice theDevice = DeviceList[SelectedIndex];
            if (_fileDialog.ShowDialog() == false) return;
            else CanUpdate = false;
            TheFile = _fileDialog.FileName;
            // Matches 03 plus four digits, then an optional underscore with two or three digits,
            // then .bin; for example, 031234_12.bin gives group 1 = 031234. The pattern is not
            // anchored, so it can also match inside a longer name.
            var name = Regex.Match(Path.GetFileName(TheFile), @"(03[0-9]{4})(_([0-9]{2,3}))?\.bin");
            if (!name.Success)
            {
                
                // Declining restores the idle flags and returns before any update starts.
                if (MessageBox.Show("This file doesn't match a Contoso firmware file name pattern. Update with it anyway?", "Wrong file?", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    IsUpdating = false;
                    CanUpdate = true;
                    return;
                }
            }
            else if (name.Groups[1].Success && name.Groups[1].Value != theDevice.Firmware)
            {
                if (MessageBox.Show("This appears to be the wrong firmware number for this device. Update with it anyway?", "Wrong file?", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    IsUpdating = false;
                    CanUpdate = true;
                    return;
                }
            }

            IsUpdating = true;
            updater.DoUpdate(theDevice, TheFile);
        }

        /// <summary>
        /// Resets the progress display and flags first, then aborts the updater and forgets the
        /// chosen file.
        /// </summary>
        private void Cancel()
        {
            PercentageComplete = 0;
            Indeterminate = false;
            Status = "Update canceled";
            CanUpdate = true;
            updater.Abort();
            TheFile = null;
            IsUpdating = false;
        }

    }

    /// <summary>
    /// Wraps a task and raises PropertyChanged for its status properties when it finishes, so
    /// handlers can react without awaiting it. If the task is already complete when wrapped, no
    /// notifications are raised at all.
    /// </summary>
    public sealed class NotifyTaskCompletion<TResult> : INotifyPropertyChanged
    {
        public NotifyTaskCompletion(Task<TResult> task)
        {
            Task = task;
            if (!task.IsCompleted)
                WatchTaskAsync(task);
        }

        /// <summary>
        /// Exceptions are swallowed because the outcome is exposed through IsFaulted, Exception and
        /// ErrorMessage instead; if there are no subscribers, nothing is raised.
        /// </summary>
        private async Task WatchTaskAsync(Task task)
        {
            try
            {
                await task;
            }
            catch { }
            var propertyChanged = PropertyChanged;
            if (propertyChanged == null)
                return;
            propertyChanged(this, new PropertyChangedEventArgs("Status"));
            propertyChanged(this, new PropertyChangedEventArgs("IsCompleted"));
            propertyChanged(this, new PropertyChangedEventArgs("IsNotCompleted"));
            // Besides the general status, only the outcome-specific properties are announced:
            // canceled, faulted with its error details, or success with Result.
            if (task.IsCanceled)
            {
                propertyChanged(this, new PropertyChangedEventArgs("IsCanceled"));
            }
            else if (task.IsFaulted)
            {
                propertyChanged(this, new PropertyChangedEventArgs("IsFaulted"));
                propertyChanged(this, new PropertyChangedEventArgs("Exception"));
                propertyChanged(this, new PropertyChangedEventArgs("InnerException"));
                propertyChanged(this, new PropertyChangedEventArgs("ErrorMessage"));
            }
            else
            {
                propertyChanged(this, new PropertyChangedEventArgs("IsSuccessfullyCompleted"));
                propertyChanged(this, new PropertyChangedEventArgs("Result"));
            }
        }

        public Task<TResult> Task { get; private set; }
        public TResult Result
        {
            get
            {
                // Reads Task.Result only after RanToCompletion, so it never blocks or rethrows;
                // otherwise it returns the default of TResult.
                return (Task.Status == TaskStatus.RanToCompletion) ? Task.Result : default(TResult);
            }
        }


        public TaskStatus Status { get { return Task.Status; } }
        public bool IsCompleted { get { return Task.IsCompleted; } }
        public bool IsNotCompleted { get { return !Task.IsCompleted; } }
        public bool IsSuccessfullyCompleted
        {
            get { return Task.Status == TaskStatus.RanToCompletion; }
        }
        public bool IsCanceled { get { return Task.IsCanceled; } }
        public bool IsFaulted { get { return Task.IsFaulted; } }
        public AggregateException Exception { get { return Task.Exception; } }
        public Exception InnerException
        {
            // Takes the first inner exception of the AggregateException; this, and ErrorMessage,
            // are null when the task did not fault.
            get { return (Exception == null) ? null : Exception.InnerException; }
        }
        public string ErrorMessage
        {
            get { return (InnerException == null) ? null : InnerException.Message; }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
