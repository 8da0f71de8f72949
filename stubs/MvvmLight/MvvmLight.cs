// Stand-in for the MVVM Light package (GalaSoft.MvvmLight), which is not served here:
// only the members that the firmware updater and MiraDor call.
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace GalaSoft.MvvmLight
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public static bool IsInDesignModeStatic => DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // broadcast: nothing in the project listens for property change messages, so only PropertyChanged is raised.
        protected bool Set<T>(ref T field, T newValue, bool broadcast = false, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, newValue)) return false;
            field = newValue;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Empty in this stub, whereas MVVM Light's ViewModelBase unregisters the view model from
        /// its Messenger on cleanup.
        /// </summary>
        public virtual void Cleanup()
        {
        }
    }
}

namespace GalaSoft.MvvmLight.Command
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute((T)parameter);
    }

    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action execute) : base(_ => execute())
        {
        }
    }
}

namespace GalaSoft.MvvmLight.Ioc
{
    public class SimpleIoc : ServiceLocatorImplBase
    {
        public static SimpleIoc Default { get; } = new SimpleIoc();
        private readonly Dictionary<Type, Type> _classes = new Dictionary<Type, Type>();
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public void Register<TInterface, TClass>() where TClass : class, TInterface
        {
            lock (_instances) _classes[typeof(TInterface)] = typeof(TClass);
        }

        public void Register<TClass>() where TClass : class => Register<TClass, TClass>();

        /// <summary>
        /// The key is ignored here, so each type gets one shared instance, whereas SimpleIoc keeps
        /// one instance per key.
        /// </summary>
        protected override object DoGetInstance(Type serviceType, string key)
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(serviceType, out var instance))
                {
                    var constructor = _classes[serviceType].GetConstructors()[0];
                    instance = constructor.Invoke(constructor.GetParameters().Select(p => DoGetInstance(p.ParameterType, key)).ToArray());
                    _instances[serviceType] = instance;
                }
                return instance;
            }
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            yield return DoGetInstance(serviceType, null);
        }
    }
}

namespace GalaSoft.MvvmLight.Messaging
{
    public class Messenger
    {
        public static Messenger Default { get; } = new Messenger();
        private readonly List<Delegate> _actions = new List<Delegate>();

        /// <summary>
        /// The recipient is ignored and the action is held strongly for good, unlike MVVM Light,
        /// which holds weak references per recipient so they can be unregistered.
        /// </summary>
        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            lock (_actions) _actions.Add(action);
        }

        public void Send<TMessage>(TMessage message)
        {
            Action<TMessage>[] actions;
            lock (_actions) actions = _actions.OfType<Action<TMessage>>().ToArray();
            foreach (var action in actions) action(message);
        }
    }
}

namespace GalaSoft.MvvmLight.Threading
{
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher { get; private set; }

        public static void Initialize()
        {
            UIDispatcher = Dispatcher.CurrentDispatcher;
        }
    }
}
