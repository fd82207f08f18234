/*
 * Sets up each test's connected unit and reaches members that tests cannot click. ConnectAsync
 * starts a simulator on a fresh link path, then builds a main window view model and chooses that
 * port, so the window's pages talk to the simulator. Page picks one of those pages by type. The
 * reflection helpers read, write and call members by name, trying fields before properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Threading;
using Flasher.UI.Avalon.Services;
using Flasher.UI.Avalon.ViewModels;
using Ms4xSimulator;

namespace Flasher.Tests
{
    /// <summary>
    /// The in-process stand-in with its port chosen in a new main window view model, as a user
    /// chooses it; the pages are the main window's own.
    /// </summary>
    internal sealed class Unit : IDisposable
    {
        private Unit(Simulator simulator, MainWindowViewModel window)
        {
            Simulator = simulator;
            Window = window;
        }

        internal Simulator Simulator { get; }

        internal MainWindowViewModel Window { get; }

        /// <summary>
        /// The N format gives 32 hex digits, so each simulator links its own path under the temp
        /// folder.
        /// </summary>
        internal static string NewPortPath() => Path.Combine(Path.GetTempPath(), "ms4x-test-" + Guid.NewGuid().ToString("N"));

        internal static async Task<Unit> ConnectAsync(byte[] image = null, decimal voltage = 12.6M)
        {
            string port = NewPortPath();
            // The simulator makes the link in its constructor, so the link exists before the
            // window opens the port.
            var simulator = new Simulator(port, image, voltage);
            var window = new MainWindowViewModel(new FlashingService()) { SelectedDevice = port };
            await window.SelectedPortChangedCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            return new Unit(simulator, window);
        }

        internal T Page<T>() => Window.Pages.OfType<T>().Single();

        /// <summary>
        /// Only the simulator stops and removes its link; the window is left as it is.
        /// </summary>
        public void Dispose() => Simulator.Dispose();
    }

    /// <summary>
    /// Reaches the members a view shows or a file dialog fills, which tests cannot reach by
    /// clicking.
    /// </summary>
    internal static class Members
    {
        /// <summary>
        /// Without DeclaredOnly, private members declared in a base class of the target's type are
        /// not found.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static T Get<T>(this object target, string name) =>
            (T)(target.GetType().GetField(name, Any) is FieldInfo field ? field.GetValue(target) : target.GetType().GetProperty(name, Any).GetValue(target));

        internal static void Set(this object target, string name, object value)
        {
            if (target.GetType().GetField(name, Any) is FieldInfo field)
            {
                field.SetValue(target, value);
            }
            else
            {
                target.GetType().GetProperty(name, Any).SetValue(target, value);
            }
        }

        internal static void Call(this object target, string name, params object[] arguments)
        {
            try
            {
                // Single throws when overloads share both the name and the argument count.
                target.GetType().GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == arguments.Length).Invoke(target, arguments);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows what the method itself threw, so Assert.Throws sees that exception and
                // not a TargetInvocationException.
                throw e.InnerException;
            }
        }
    }
}
