/*
 * Starts the UI: Initialize loads the App markup, and once the framework is ready, a desktop run
 * gets a MainWindow whose view model wraps a new FlashingService.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Flasher.UI.Avalon.Services;
using Flasher.UI.Avalon.ViewModels;
using Flasher.UI.Avalon.Views;

namespace Flasher.UI.Avalon
{
    public class App : Application
    {
        public override void Initialize() =>
            AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            // Only a classic desktop lifetime gets a window here; any other lifetime goes straight
            // to the base call.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow
                {
                    DataContext = new MainWindowViewModel(new FlashingService()),
                };
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
