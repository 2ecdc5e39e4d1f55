using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Module.Base.Model
{
    /// <summary>Base of the bound models: property change notification and a check mark.</summary>
    public class ModelBase : INotifyPropertyChanged
    {
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChecked
        {
            get { return isChecked; }
            set { SetProperty(ref isChecked, value); }
        }

        /// <summary>Stores value and notifies when it differs from the field.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
