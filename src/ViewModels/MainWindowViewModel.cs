  /*
   * Drives the main window: it builds the page list, tracks the chosen serial port and whether the
   * unit is connected, and turns window, combo-box and button events into ReactiveUI commands. The
   * commands run flashing-service calls on thread-pool threads through Task.Run, then catch any
   * exception and post its text as a status message on the message bus. IsConnected and
   * ConnectionStatusColor are kept in step by ConnectedAction, which rebroadcasts the service each
   * time it runs. Connect and disconnect requests, status text and view-enable changes reach this
   * class from elsewhere through the same bus.
   */
  using System;
  using System.Collections.ObjectModel;
  using System.Reactive;
  using System.Threading.Tasks;
  using Avalonia.Controls;
  using Avalonia.Controls.Platform;
  using Avalonia.Input;
  using Avalonia.Media;
  using Flasher.UI.Avalon.Enums;
  using Flasher.UI.Avalon.Extensions;
  using Flasher.UI.Avalon.Messages;
  using Flasher.UI.Avalon.Models;
  using Flasher.UI.Avalon.Services;
  using ReactiveUI;

  namespace Flasher.UI.Avalon.ViewModels;

  public class MainWindowViewModel : ViewModelBase
  {
      private readonly ReactiveCommand<EventArgs, Unit> _windowOpenedCommand;
      private readonly ReactiveCommand<SelectionChangedEventArgs, Unit> _selectedPortChangedCommand;
      private readonly ReactiveCommand<PointerReleasedEventArgs,Unit> _comboBoxPointerReleasedCommand;
      private readonly ReactiveCommand<Unit, Unit> _identifyButtonClickedCommand;
      private readonly ObservableCollection<INavigationViewModel> _pages;
      private readonly ObservableCollection<string> _devices;
      private string _selectedDevice;
      private bool _isMenuOpen;
      private IBrush _connectionStatusColor;
      /// <summary>
      /// Brush for the connected status; _disconnectedColor is used when disconnected and also
      /// at startup.
      /// </summary>
      private readonly SolidColorBrush _connectedColor = new(Color.Parse("#ff5ec6c2"));
      private readonly SolidColorBrush _disconnectedColor = new(Color.Parse("#ffcccccc"));
      /// <summary>
      /// Holds the text last returned by the service's unit-info read; a failed read leaves the
      /// previous text in place.
      /// </summary>
      internal string EcuStatusText
      {
          get => _ecuStatusText;
          set => this.RaiseAndSetIfChanged(ref _ecuStatusText, value);
      }

      private ViewModelBase? _currentPage;

      public ReactiveCommand<EventArgs, Unit> WindowOpenedCommand => _windowOpenedCommand;
      public ReactiveCommand<SelectionChangedEventArgs, Unit> SelectedPortChangedCommand => _selectedPortChangedCommand;
      public ReactiveCommand<PointerReleasedEventArgs, Unit> ComboBoxPointerReleasedCommand => _comboBoxPointerReleasedCommand;
      public ReactiveCommand<Unit, Unit> IdentifyButtonClickedCommand => _identifyButtonClickedCommand;
      public ObservableCollection<INavigationViewModel> Pages => _pages;
      /// <summary>
      /// The serial ports the unit's port is chosen from.
      /// </summary>
      public ObservableCollection<string> Devices => _devices;

      public string SelectedDevice
      {
          get => _selectedDevice;
          set => this.RaiseAndSetIfChanged(ref _selectedDevice, value);
      }

      /// <summary>
      /// Choosing a page in the menu shows it and resets it.
      /// </summary>
      public INavigationViewModel? SelectedPage
      {
          get => CurrentPage as INavigationViewModel;
          set
          {
              // A value that is not a ViewModelBase leaves CurrentPage null, and the getter
              // likewise yields null when the current page does not implement
              // INavigationViewModel.
              CurrentPage = value as ViewModelBase;
              value?.Navigate();
          }
      }

      public IBrush ConnectionStatusColor
      {
          get => _connectionStatusColor;
          set => this.RaiseAndSetIfChanged(ref _connectionStatusColor, value);
      }

      public ViewModelBase? CurrentPage
      {
          get => _currentPage;
          set => this.RaiseAndSetIfChanged(ref _currentPage, value);
      }

      private string _ecuStatusText;

      public bool IsConnected
      {
          get => _isConnected;
          set => this.RaiseAndSetIfChanged(ref _isConnected, value);
      }
      public bool IsMenuOpen
      {
          get => _isMenuOpen;
          set => this.RaiseAndSetIfChanged(ref _isMenuOpen, value);
      }
      private bool _isConnected;
      private readonly IFlashingService _flashingService;

      /// <summary>
      /// Sets the colour and the flag together so they never disagree, then rebroadcasts the
      /// service in both branches, so listeners hear of every call, including a repeated false.
      /// </summary>
      private void ConnectedAction(bool isConnected)
      {
          if (isConnected)
          {
              ConnectionStatusColor = _connectedColor;
              IsConnected = true;
              SendFlashingServiceMessage();
          }
          else
          {
              ConnectionStatusColor = _disconnectedColor;
              IsConnected = false;
              SendFlashingServiceMessage();
          }
      }
      private async Task WindowOpened(EventArgs args)
    {
            // Tries the port selection as soon as the window opens; ExecuteSelectPort catches any
            // failure, marks the state disconnected and logs it, so nothing is thrown from here.
            await ExecuteSelectPort();
    }

      private async Task SelectedPortChanged(SelectionChangedEventArgs args)
    {
            try
            {
                // The order matters here. ExecuteOnReadECU always ends by marking the state
                // disconnected. ExecuteSelectPort then selects the port and sets it back to
                // connected only if that succeeds. The unit info is read last, against the freshly
                // selected port.
                await ExecuteOnReadECU();
                await ExecuteSelectPort();
                await ExecuteOnReadECUInfoAndUpdateStatus();
            }
            catch (Exception ex)
            {
                SendMessage(ex.Message);
            }
    }

      private async Task ComboBoxPointerReleased(PointerReleasedEventArgs args)
    {
            // Only while disconnected does releasing the pointer on the port combo box run a unit
            // read. The boolean result is discarded, and while connected the switch just yields
            // IsConnected without calling the service.
            _ = !IsConnected switch
            {
                true => await DoComboBoxPointerReleased(),
                false => IsConnected
            };
    }

      private async Task IdentifyButtonClicked()
      {
          await ExecuteOnReadECUInfoAndUpdateStatus();
      }

      public MainWindowViewModel(IFlashingService flashingService)
      {
          _flashingService = flashingService;
          _pages = new ObservableCollection<INavigationViewModel>();
          // Port names are read once here; nothing in this class refreshes the list later.
          _devices = new ObservableCollection<string>(flashingService.GetPortNames());

          ConnectionStatusColor = _disconnectedColor;

          // The subscription disposables are dropped, so these handlers stay attached for the life
          // of the bus. A DeviceConnectionStatus message goes through ConnectedAction, so a
          // connect made elsewhere also updates the colour and rebroadcasts the service.
          MessageBus.Current.Listen<ConnectionMessage>()
              .Subscribe(m => _flashingService.Connection.Connect(m.ConnectionConfig));
          MessageBus.Current.Listen<DisconnectMessage>()
              .Subscribe(_ => _flashingService.Connection.Disconnect());
          MessageBus.Current.Listen<DeviceConnectionStatus>()
              .Subscribe(b => ConnectedAction(b.IsConnected));
          MessageBus.Current.Listen<RaiseIsViewEnabledChangedEventMessage>()
              .Subscribe(IsViewEnabledChangedAction);
          // SendMessage below posts this same message type, so this class's own error text reaches
          // AppendStatus by way of the bus.
          MessageBus.Current.Listen<StatusUpdateEventMessage>()
              .Subscribe(m => AppendStatus(m.Status));

          // Insertion order is the order in which the pages appear in Pages.
          _pages.Add(new ReadViewModel());
          _pages.Add(new WriteViewModel());
          _pages.Add(new ChecksumCorrectionViewModel());
          _pages.Add(new CommandSenderViewModel());
          _pages.Add(new ResetAdaptationViewModel());
          _pages.Add(new SettingsViewModel());

          // The command fields are readonly, so they can only be assigned in this constructor.
          _windowOpenedCommand = ReactiveCommand.CreateFromTask<EventArgs>(WindowOpened);
          _selectedPortChangedCommand = ReactiveCommand.CreateFromTask<SelectionChangedEventArgs>(SelectedPortChanged);
          _comboBoxPointerReleasedCommand = ReactiveCommand.CreateFromTask<PointerReleasedEventArgs>(ComboBoxPointerReleased);
          _identifyButtonClickedCommand = ReactiveCommand.CreateFromTask(IdentifyButtonClicked);
      }

      private void IsViewEnabledChangedAction(RaiseIsViewEnabledChangedEventMessage message)
      {
          // The enable flag is copied only while connected, so a disconnected window keeps its
          // current state; the menu flag follows CanNavigateBack either way.
          if(IsConnected)
            IsViewEnabled = message.IsViewEnabled;

          IsMenuOpen = message.CanNavigateBack;
      }

      private async Task ExecuteSelectPort()
      {
          try
          {
              // An exception thrown by SelectPort inside Task.Run surfaces at this await and is
              // caught below, so ConnectedAction(true) runs only after a selection that did not
              // throw.
              await Task.Run(DoSelectedPortChanged);
              ConnectedAction(true);
          }
          catch (Exception ex)
          {
              ConnectedAction(false);
              SendMessage(ex.Message);
          }
      }

      private void DoSelectedPortChanged()
      {
          _flashingService.SelectPort(SelectedDevice);
      }

      private void OnReadECU()
      {
          _flashingService.OnReadECU();
      }

      private string OnReadECUInfo()
      {
          return _flashingService.OnReadECUInfo();
      }

      private async Task ExecuteOnReadECUInfoAndUpdateStatus()
      {
          try
          {
              // The read runs on a thread-pool thread and its result is assigned after the await;
              // the finally block rebroadcasts the service whether the read worked or not.
              EcuStatusText = await Task.Run(OnReadECUInfo);
          }
          catch (Exception ex)
          {
              SendMessage(ex.Message);
          }
          finally
          {
              SendFlashingServiceMessage();
          }
      }

      /// <summary>
      /// Returns true when the read did not throw, and false after logging the error.
      /// </summary>
      private async Task<bool> DoComboBoxPointerReleased()
      {
          try
          {
              await Task.Run(OnReadECU);
          }
          catch (Exception ex)
          {
              SendMessage(ex.Message);
              return false;
          }

          return true;
      }

      private async Task ExecuteOnReadECU()
      {
          try
          {
              await Task.Run(OnReadECU);
          }
          catch (Exception ex)
          {
              SendMessage(ex.Message);
          }
          finally
          {
              // Because ConnectedAction broadcasts, a port change through SelectedPortChanged
              // sends the service three times: here, after the selection, and in the info read's
              // finally block.
              ConnectedAction(false);
          }
      }

      private void SendFlashingServiceMessage()
      {
          // The service instance itself goes into the message, so receivers get the same object
          // this class calls.
          MessageBus.Current.SendMessage(new RequestFlasherPorts(_flashingService));
      }

      private void SendMessage(string message)
      {
          // Each call builds a new message, hands the text to its Log method and broadcasts it.
          var logMessage = new StatusUpdateEventMessage();
          logMessage.Log(message);
          MessageBus.Current.SendMessage(logMessage);
      }
  }
