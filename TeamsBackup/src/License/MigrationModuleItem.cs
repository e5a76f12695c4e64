/*
 * Holds one module choice with a fixed name, index and description and a changeable selection
 * flag. A real change of the flag raises PropertyChanged and then calls the callback the owner
 * passed in.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace License
{
    /// <summary>
    /// MigrationModuleItem
    /// 
    /// Description:
    ///     Selectable migration module entry with a name, position and
    ///     description. Changing the selection raises PropertyChanged
    ///     and invokes the supplied selection-changed callback.
    /// </summary>
    public class MigrationModuleItem : INotifyPropertyChanged
    {
        private readonly Action _onSelectionChanged;
        private bool _isSelected;

        /// <summary>
        /// Constructor for a single migration module entry. ModuleIndex is
        /// the zero-based position in the owning list.
        /// </summary>
        public MigrationModuleItem(string moduleName, int index, string moduleDescription, bool isSelected, Action onSelectionChanged)
        {
            ModuleName = moduleName;
            ModuleIndex = index;
            ModuleDescription = moduleDescription;
            // The starting value goes straight into the field, so construction raises no event and
            // does not call the callback.
            _isSelected = isSelected;
            _onSelectionChanged = onSelectionChanged;
        }

        /// <summary>
        /// Zero-based position of the module in the owning list.
        /// </summary>
        public int ModuleIndex { get; }

        /// <summary>
        /// The name of the migration module for the UI.
        /// </summary>
        public string ModuleName { get; }

        /// <summary>
        /// Short description of the module.
        /// </summary>
        public string ModuleDescription { get; }

        /// <summary>
        /// Controls the state of the module selector check box on the UI.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value again returns here, so neither the event nor the callback
                // runs.
                if (_isSelected == value)
                    return;

                _isSelected = value;
                OnPropertyChanged();
                // Runs after PropertyChanged, so by then IsSelected already holds the new value; a
                // null callback is skipped.
                _onSelectionChanged?.Invoke();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
