using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Flasher.Tests;
using Flasher.UI.Avalon;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// MessageBus.Current is shared by every view model, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flasher.Tests
{
    public static class TestApp
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();
    }
}
