/*
 * Message sent on the ReactiveUI MessageBus to tell listeners whether the view accepts input and
 * whether back navigation is allowed. ViewModelBase.OnIsViewEnabledChanged always sends it with
 * CanNavigateBack false.
 */
namespace Flasher.UI.Avalon.ViewModels
{
    internal class RaiseIsViewEnabledChangedEventMessage
    {
        private bool _isViewEnabled;
        private bool _canNavigateBack;

        public RaiseIsViewEnabledChangedEventMessage()
        {
        }

        internal bool IsViewEnabled
        {
            get => _isViewEnabled;
            set => _isViewEnabled = value;
        }

        internal bool CanNavigateBack
        {
            get => _canNavigateBack;
            set => _canNavigateBack = value;
        }
    }
}
