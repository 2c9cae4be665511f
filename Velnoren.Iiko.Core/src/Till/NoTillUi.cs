/*
 * Does nothing for every till dialog. Each prompt returns null, false or nothing, so a caller
 * reads it as the cashier cancelling or declining. The one shared Instance holds no state.
 */
using Velnoren.Iiko.Hosting;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{

    /// <summary>Диалоги воркера, пока Ui не назначен или окно уже закрылось.</summary>
    internal sealed class NoTillUi : ITillUi
    {
        /// <summary>Общий экземпляр.</summary>
        public static readonly NoTillUi Instance = new NoTillUi();
        public int? Choose(string title, IReadOnlyList<string> options) => null;
        public void Message(string title, string text) { }
        public void Error(string text) { }
        public GuestInput AskGuest(string title, string hint) => null;
        public decimal? AskAmount(string title, string hint, decimal max) => null;
        /// <summary>
        /// Always false, so any yes or no question is answered with no.
        /// </summary>
        public bool Confirm(string title, string text, string yes, string no) => false;
        public string AskCode(string title, string hint) => null;
    }
}
