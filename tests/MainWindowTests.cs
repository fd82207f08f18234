/*
 * Runs the main window view model against the simulator and against nothing. Picking the
 * simulator's port connects and fills the identification text. A missing port, or no port at all,
 * leaves the window disconnected with an error. A shown window renders the page chosen in the
 * menu.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Flasher.UI.Avalon.Services;
using Flasher.UI.Avalon.ViewModels;
using Flasher.UI.Avalon.Views;
using Ms4xSimulator;
using Xunit;

namespace Flasher.Tests
{
    public class MainWindowTests
    {
        [AvaloniaFact]
        public async Task ChoosingTheStandInsPortConnectsAndIdentifiesTheUnit()
        {
            string port = Unit.NewPortPath();
            // Set before the view model is built, as the Devices assertion below expects this port
            // to be listed; it stays set for the rest of the test run.
            Environment.SetEnvironmentVariable("FLASHER_PORT", port);
            using var simulator = new Simulator(port);
            var window = new MainWindowViewModel(new FlashingService());
            Assert.Contains(port, window.Devices);

            window.SelectedDevice = port;
            await window.SelectedPortChangedCommand.Execute(null);

            Assert.True(window.IsConnected);
            // Built from the simulator's answer to request 00: MS42, hardware 1430844, software
            // read from 0x70010 and firmware read from 0x100 of its blank image, then serial, date
            // and VIN.
            Assert.Equal("MS42  HW 1430844  SW 75193080  FW 0110C6  SN 00012345  Date 20040315  VIN VIN0STANDIN000001", window.EcuStatusText);
        }

        [AvaloniaFact]
        public async Task APortWithNothingAnsweringOrNoPortShowsAnErrorAndStaysDisconnected()
        {
            var window = new MainWindowViewModel(new FlashingService());
            await window.IdentifyButtonClickedCommand.Execute();
            Assert.Equal("No port selected", window.Get<string>("StatusText"));

            string port = Unit.NewPortPath();
            // Nothing is linked at this fresh path, so opening it fails.
            window.SelectedDevice = port;
            await window.SelectedPortChangedCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();

            Assert.False(window.IsConnected);
            Assert.Contains($"Access to the port '{port}' is denied", window.Get<string>("StatusText"));
        }

        [AvaloniaFact]
        public void TheWindowShowsThePageChosenInTheMenu()
        {
            var viewModel = new MainWindowViewModel(new FlashingService());
            var window = new MainWindow { DataContext = viewModel };
            window.Show();

            viewModel.SelectedPage = viewModel.Pages.OfType<SettingsViewModel>().Single();
            // Lets the UI thread apply the selection before the visual tree is searched.
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(new[] { "Read", "Write", "Checksum correction", "Command Sender", "Reset adaptations", "Settings" },
                viewModel.Pages.Select(page => page.DisplayName));
            Assert.Single(window.GetVisualDescendants().OfType<SettingsView>());
        }
    }
}
