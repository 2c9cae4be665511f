// Stand-in for the till front program's plug-in API: only the members this project calls.
// The plug-in's entry points: the context a plug-in reads the till through, and the notifications it subscribes to.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>What the till front program creates from a plug-in assembly and disposes on its stop.</summary>
    public interface IFrontPlugin : IDisposable { }

    /// <summary>The till's services, set by the till (here: by Host.FrontState) before any plug-in starts.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
    }

    public interface IIntegrationService
    {
        string GetApplicationVersion();
    }

    public interface INotificationService
    {
        /// <summary>An order was created, changed or removed (the entity is a copy taken after the change).</summary>
        Notification<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        /// <summary>An order of a past shift, or a closed one, was storned.</summary>
        Notification<StornedPastOrderInfo> PastOrderStorned { get; }
        Notification<VoidValue> StopListProductsRemainingAmountsChanged { get; }
        /// <summary>Fired before a bill is printed; a subscriber that throws stops the bill.</summary>
        Notification<(IOrder order, IOperationService operations, IViewManager viewManager)> BeforeOrderBill { get; }
        /// <summary>A barcode scanned while an order is on screen; a subscriber answering true takes the scan.</summary>
        Notification<(string barcode, IOrder order, IOperationService operations, IViewManager viewManager)> OrderEditBarcodeScanned { get; }
        Notification<(CardSlideInfo card, IOrder order, IOperationService operations, IViewManager viewManager)> OrderEditCardSlided { get; }
    }

    /// <summary>The payload of notifications that carry nothing.</summary>
    public readonly struct VoidValue
    {
        public static readonly VoidValue Instance = default;
    }

    /// <summary>
    /// A plain observable of till events. Subscribers given as Func answer whether they took the
    /// event (used by scans); Fire reports whether any did.
    /// </summary>
    public sealed class Notification<T> : IObservable<T>
    {
        private readonly List<Func<T, bool>> _handlers = new List<Func<T, bool>>();

        public IDisposable Subscribe(IObserver<T> observer) => Subscribe(v => { observer.OnNext(v); return false; });

        public IDisposable Subscribe(Action<T> onNext) => Subscribe(v => { onNext(v); return false; });

        public IDisposable Subscribe(Func<T, bool> onNext)
        {
            lock (_handlers) _handlers.Add(onNext);
            return new Disposer(() => { lock (_handlers) _handlers.Remove(onNext); });
        }

        internal bool Fire(T value)
        {
            Func<T, bool>[] handlers;
            lock (_handlers) handlers = _handlers.ToArray();
            var taken = false;
            foreach (var handler in handlers) taken |= handler(value);
            return taken;
        }
    }

    /// <summary>Runs its action on the first Dispose only.</summary>
    internal sealed class Disposer : IDisposable
    {
        private Action _action;
        public Disposer(Action action) { _action = action; }
        public void Dispose() => System.Threading.Interlocked.Exchange(ref _action, null)?.Invoke();
    }
}
