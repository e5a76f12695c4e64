/*
 * Base for bindable objects that raises PropertyChanged by name; when no name is passed, the
 * calling member's name is filled in.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TeamsBackup.ViewModels.BaseViewModel
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Compares with object.Equals, so an equal value leaves the field alone, raises nothing
        /// and returns false; callers can use the result to run follow-up work only on real
        /// changes.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
