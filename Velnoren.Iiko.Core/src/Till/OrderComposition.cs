/*
 * Checks positions before they go into an order and returns a message for the first modifier
 * minimum not met, or null when every position is complete.
 */
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Состав позиции для проверки минимумов модификаторов до вставки в заказ.
    /// </summary>
    internal sealed class PositionComposition
    {
        public string Name { get; set; } = "";
        public List<GroupComposition> Groups { get; set; } = new List<GroupComposition>();
        public List<ChildComposition> Simple { get; set; } = new List<ChildComposition>();
    }

    internal sealed class GroupComposition
    {
        public string Name { get; set; } = "";
        public int Minimum { get; set; }
        public decimal Chosen { get; set; }
        public List<ChildComposition> Children { get; set; } = new List<ChildComposition>();
    }

    internal sealed class ChildComposition
    {
        public string Name { get; set; } = "";
        public int Minimum { get; set; }
        public decimal Chosen { get; set; }
    }

    internal static class OrderComposition
    {
        /// <summary>Первое нарушение для текста ошибки, null — состав полон.</summary>
        public static string FirstProblem(IEnumerable<PositionComposition> positions)
        {
            // Checks run in input order and stop at the first failure: for each position, its
            // groups come first, each group's total before its children, and then its simple
            // modifiers.
            foreach (var p in positions)
            {
                foreach (var g in p.Groups)
                {
                    // Chosen is a decimal printed without decimals, while the comparison uses its
                    // exact value.
                    if (g.Chosen < g.Minimum)
                        return $"«{p.Name}»: в группе «{g.Name}» выбрано {g.Chosen:0}, нужно минимум {g.Minimum}";
                    foreach (var c in g.Children)
                        if (c.Chosen < c.Minimum)
                            return $"«{p.Name}»: «{c.Name}» — нужно минимум {c.Minimum}";
                }
                foreach (var c in p.Simple)
                    if (c.Chosen < c.Minimum)
                        return $"«{p.Name}»: обязательный «{c.Name}» не выбран";
            }
            // Also returned for an empty sequence and for positions that have no groups and no
            // simple modifiers.
            return null;
        }
    }
}
