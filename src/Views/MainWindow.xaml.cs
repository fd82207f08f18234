/*
 * The application's main window; its constructor loads the window layout from XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Flasher.UI.Avalon.Views
{
    public class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
