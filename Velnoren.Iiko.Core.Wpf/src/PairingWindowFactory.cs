/*
 * Opens the «Привязать официанта» window for WaiterPairing. IikoTill loads this type by name, so
 * the core does not reference WPF.
 */
using System;
using Velnoren.Iiko.Core.Waiter;

namespace Velnoren.Iiko.Core.Wpf
{
    public sealed class PairingWindowFactory : IPairingViewFactory
    {
        /// <summary>
        /// Blocks until the window is shown. It throws TimeoutException or
        /// InvalidOperationException from Start, and closed runs later, at most once.
        /// </summary>
        public IPairingView Open(Action renew, Action closed)
        {
            return PairingWindowView.Start(renew, closed);
        }
    }
}
