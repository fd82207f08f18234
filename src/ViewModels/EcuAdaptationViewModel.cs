/*
 * One selectable row of the Reset adaptations list, holding a channel number and its display name.
 */
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    /// <summary>
    /// One adaptation channel in the Reset adaptations list.
    /// </summary>
    public class EcuAdaptationViewModel : ReactiveObject
    {
        private bool _isSelected;

        internal EcuAdaptationViewModel(byte channel, string name)
        {
            Channel = channel;
            Name = name;
        }

        /// <summary>
        /// The channel number sent with the reset request.
        /// </summary>
        internal byte Channel { get; }

        public string Name { get; }

        public bool IsSelected
        {
            get => _isSelected;
            // Raises a change notification only when the value actually differs, so setting the
            // same value again does not update bindings.
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }
    }
}
