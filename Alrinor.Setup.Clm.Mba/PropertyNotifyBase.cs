/*
 * Base for bindable objects: SetProperty stores a new value only when it differs by default
 * equality, runs an optional callback, then raises PropertyChanged. Notification from a thread
 * other than the WPF dispatcher's is posted to the dispatcher. Each notification also asks
 * CommandManager to requery commands, which makes RelayCommand instances recheck CanExecute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace Alrinor.Setup.Clm.Mba
{
    internal  abstract class PropertyNotifyBase : INotifyPropertyChanged
    {
        protected PropertyNotifyBase()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        protected void VerifyCallerIsProperty(string propertyName)
        {
            new StackTrace().GetFrames()[2].GetMethod().Name.Equals("set_" + propertyName,
                StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Equal values return early, so neither the callback nor PropertyChanged runs; the
        /// callback runs after the field is updated and before listeners are notified.
        /// </summary>
        protected void SetProperty<T>(T value, string propertyName, ref T backingStore, Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
            {
                return;
            }

            backingStore = value;

            if (onChanged != null)
            {
                onChanged();
            }

            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// For properties without a field here: reads the current value by reflection through the
        /// named property's getter, then applies the new value through the change delegate.
        /// </summary>
        protected void SetProperty<T>(T value, string propertyName, Action<T> change, Action onChanged = null)
        {
            // The name must match a readable public property whose value casts to T; otherwise
            // GetProperty yields null or the cast fails and this throws.
            var oldValue = (T) GetType().GetProperty(propertyName).GetValue(this, null);
            if (EqualityComparer<T>.Default.Equals(oldValue, value))
            {
                return;
            }

            change(value);

            if (onChanged != null)
            {
                onChanged();
            }

            OnPropertyChanged(propertyName);
        }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        protected void VerifyPropertyName(string propertyName)
        {
            var myPropertyDescriptors = TypeDescriptor.GetProperties(this);

            var contains = (myPropertyDescriptors[propertyName] != null);
        }

        /// <summary>
        /// When no WPF application exists, the event is raised on the calling thread.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the notification, so listeners run after this call returns
                // rather than before.
                Application.Current.Dispatcher.BeginInvoke(new Action<string>(RaisePropertyChanged), propertyName);
                return;
            }


            RaisePropertyChanged(propertyName);
        }

        private void RaisePropertyChanged(string propertyName)
        {
            // Copied to a local so a handler removed between the check and the call cannot leave a
            // null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
            // Makes WPF recheck CanExecute on bound commands, so command state follows property
            // changes.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
