/*
 * Entry point that builds the Avalonia app with platform detection and ReactiveUI, then runs it
 * until the last window closes.
 */
using Avalonia;
using System;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using System.IO;

namespace Flasher.UI.Avalon
{
    class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnLastWindowClose);
            }
            catch (Exception ex)
            {
                // Any exception from startup or the run appends only its message to error.log in
                // the working directory; if that write fails as well, the error is dropped.
                try
                {
                    File.AppendAllText("error.log", ex.Message);
                }
                catch (Exception)
                {
                }
            }
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .UseReactiveUI();
    }
}
