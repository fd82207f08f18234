/*
 * Lets the user tick adaptations of the unit and reset the ticked ones. SelectAll pushes its value
 * to every item in Adaptations. The clear command runs DoResetAdaptations on a worker with the
 * selected items, then deselects everything whatever the result. Clearing needs the view enabled,
 * ECUType set, at least one item ticked and no work ongoing. The constructor subscribes to three
 * MessageBus message types.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Flasher.UI.Avalon.Messages;
using Flasher.UI.Avalon.Properties;
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class ResetAdaptationViewModel : ViewModelBase, INavigationViewModel
    {
        private bool selectAll;
        private string? icon, displayName;
        public string? Icon { get => icon; set => icon = value; }
        public string? DisplayName { get => displayName; set => displayName = value; }
        public bool SelectAll
        {
            get => selectAll;
            set
            {
                this.RaiseAndSetIfChanged(ref selectAll, value);
                // This check is needed because the constructor calls Initialize, which sets
                // SelectAll to false, before Adaptations is assigned.
                if (Adaptations != null)
                {
                    foreach (var adaptationViewModel in Adaptations)
                    {
                        adaptationViewModel.IsSelected = value;
                    }
                }
            }
        }

        private readonly ReactiveCommand<PointerPressedEventArgs, Unit> userControlPointerPressedCommand;
        public ReactiveCommand<PointerPressedEventArgs, Unit> UserControlPointerPressedCommand { get => userControlPointerPressedCommand; }

        private readonly ReactiveCommand<Unit, Unit> clearButtonClickedCommand;
        public ReactiveCommand<Unit, Unit> ClearButtonClickedCommand { get => clearButtonClickedCommand; }

        private ObservableCollection<EcuAdaptationViewModel> adaptations;
        public ObservableCollection<EcuAdaptationViewModel> Adaptations { get => adaptations; set => adaptations = value; }

        public ResetAdaptationViewModel()
        {
            Icon = Resources.RemoveAdaptationsIcon;
            DisplayName = Resources.RemoveAdaptations;

            Initialize();
            // While ECUType is null, IsResettingAdaptationsAllowed stays false until something
            // sets it.
            ECUType = null;

            Adaptations = new ObservableCollection<EcuAdaptationViewModel>();

            userControlPointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(OnUserControlPointerPressedCommand);
            // The button's enabled state follows IsViewEnabled; the handler checks the remaining
            // conditions itself.
            clearButtonClickedCommand = ReactiveCommand.CreateFromTask(OnClearButtonClickedCommand, this.WhenAnyValue(s => s.IsViewEnabled));

            MessageBus.Current.Listen<FlasherMessages.dlgAdaptationResult>().Subscribe(msg => OnDialogResultAdaptationCommand(msg));
            MessageBus.Current.Listen<FlasherMessages.dlgAdaptationChannel>().Subscribe(msg => OnDialogChannelAdaptationCommand(msg));
            MessageBus.Current.Listen<RequestFlasherPorts>().Subscribe(msg => OnRequestFlasherPorts(msg));
        }

        public void Initialize()
        {
            SelectAll = false;
            WorkFinished();
        }

        #region CommandProcessing

        private void OnUserControlPointerPressedCommand(PointerPressedEventArgs obj)
        {
            OnIsViewEnabledChanged();
        }

        private void OnDialogResultAdaptationCommand(FlasherMessages.dlgAdaptationResult msg)
        {
            AppendStatus(msg.Result());
        }

        private async Task OnClearButtonClickedCommand()
        {
            if (!IsResettingAdaptationsAllowed)
            {
                return;
            }

            try
            {
                MayClearCancellationTokenSource();
                WorkFinished();
                IProgress<string> statusMessage = new Progress<string>(OnClearStatusMessage);

                // Where is lazy, so the worker reads IsSelected as it enumerates. Selections are
                // cleared only in the finally block after the await, so the worker still sees the
                // user's choices. CancellationToken.None means the reset cannot be aborted.
                await (WorkTask = Task.Run(() => DoResetAdaptations(statusMessage, Adaptations.Where(adaptation => adaptation.IsSelected), CancellationToken.None)));
            }
            catch (Exception resetException)
            {
                // Initialize also sets SelectAll to false, which unticks every item.
                Initialize();
                AppendStatus(Resources.CouldNotRead + resetException.Message);
            }
            finally
            {
                // Runs on every outcome, so a later reset needs a fresh selection.
                SelectAll = false;
                foreach (var adaptationViewModel in Adaptations)
                {
                    adaptationViewModel.IsSelected = false;
                }

                WorkFinished();
            }
        }

        private void OnClearStatusMessage(String message)
        {
            AppendStatus(message);
        }

        #endregion

        #region AllowedChecks

        private bool IsResettingAdaptationsAllowed
        {
            get
            {
                return IsViewEnabled && ECUType != null && IsAnAdaptationSelected && IsNoWorkOngoing;
            }
        }

        private bool IsAnAdaptationSelected
        {
            get
            {
                // True as soon as one item is ticked; an empty collection gives false.
                return Adaptations.FirstOrDefault(adaptation => adaptation.IsSelected) != null;
            }
        }

        #endregion

    }
}
