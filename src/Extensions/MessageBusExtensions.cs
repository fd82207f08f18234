using System.Reactive.Concurrency;
using ReactiveUI;

namespace Flasher.UI.Avalon.Extensions
{
    internal static class MessageBusExtensions
    {
        /// <summary>
        /// Sends on the UI thread, so a message sent from a worker thread reaches bound properties
        /// there.
        /// </summary>
        internal static void SendOnUiThread<T>(this IMessageBus messageBus, T message) =>
            RxApp.MainThreadScheduler.Schedule(() => messageBus.SendMessage(message));
    }
}
