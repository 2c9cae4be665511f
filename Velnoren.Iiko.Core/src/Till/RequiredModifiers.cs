/*
 * Plans how to bring a position's modifier groups up to their minimums. Plan compares each group
 * schema with the modifiers already chosen and records the amounts to add as ModifierFill entries.
 * Groups it still cannot fill are recorded as ModifierShortGroup entries. RequiredModifiersPlan
 * gathers both lists, and Describe turns them into one line of text. The plan only describes
 * changes; the chosen list is not modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velnoren.Iiko.Core.Orders;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Группа модификаторов позиции из номенклатуры: минимум, максимум и дочерние.
    /// </summary>
    internal sealed class ModifierGroupSchema
    {
        public Guid GroupId { get; set; }
        public string Name { get; set; } = "";
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public List<ModifierChildSchema> Children { get; set; } = new List<ModifierChildSchema>();
    }

    internal sealed class ModifierChildSchema
    {
        public Guid ProductId { get; set; }
        public string Name { get; set; } = "";
        public int DefaultAmount { get; set; }
        public int MaximumAmount { get; set; }
    }

    /// <summary>Правка состава: какой обязательный дочерний предмет сколько добавил.</summary>
    internal sealed class ModifierFill
    {
        public Guid GroupId { get; set; }
        public string GroupName { get; set; } = "";
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public int Amount { get; set; }
    }

    /// <summary>
    /// Группа, где до минимума недостало.
    /// </summary>
    internal sealed class ModifierShortGroup
    {
        public Guid GroupId { get; set; }
        public string GroupName { get; set; } = "";
        public int Amount { get; set; }
        public int MinimumAmount { get; set; }
    }

    internal sealed class RequiredModifiersPlan
    {
        public List<ModifierFill> Fills { get; } = new List<ModifierFill>();
        public List<ModifierShortGroup> Short { get; } = new List<ModifierShortGroup>();
        public bool IsEmpty => Fills.Count == 0 && Short.Count == 0;

        /// <summary>
        /// The two parts are joined with "; " only when both exist, and an empty plan gives an
        /// empty string.
        /// </summary>
        public string Describe() =>
            (Fills.Count > 0
                ? "added " + string.Join(", ", Fills.Select(f =>
                    $"«{f.GroupName}»: «{f.ProductName}» x{f.Amount}")) : "") +
            (Fills.Count > 0 && Short.Count > 0 ? "; " : "") +
            (Short.Count > 0
                ? "still short " + string.Join(", ", Short.Select(s =>
                    $"«{s.GroupName}» {s.Amount}/{s.MinimumAmount}")) : "");
    }

    /// <summary>
    /// Наполнение групп модификаторов до минимумов по номенклатуре: сначала
    /// дочерние с количеством по умолчанию, затем первые дочерние до минимума,
    /// в пределах максимумов группы и дочернего. Что добрать нельзя — в <c>Short</c>.
    /// </summary>
    internal static class RequiredModifiers
    {
        public static RequiredModifiersPlan Plan(
            IReadOnlyList<ModifierGroupSchema> groups, IReadOnlyList<OrderModifier> chosen)
        {
            var plan = new RequiredModifiersPlan();
            foreach (var group in groups)
            {
                // Groups with no minimum, or already at it, are left as they are, even when a
                // default child is missing.
                if (group.MinimumAmount <= 0) continue;
                var existing = chosen.Where(m => m.GroupId == group.GroupId).ToList();
                var total = existing.Sum(m => m.Amount);
                if (total >= group.MinimumAmount) continue;
                var have = new Dictionary<Guid, int>();
                // have counts the chosen amount per product, so several entries of one product add
                // up.
                foreach (var m in existing) have[m.ProductId] = Have(have, m.ProductId) + m.Amount;
                // A maximum of 0 means no group limit; when the chosen total already exceeds the
                // maximum, room is negative and nothing is added.
                var room = group.MaximumAmount > 0 ? group.MaximumAmount - total : int.MaxValue;
                // Add limits the wanted amount by the group room and by the child's maximum less
                // what it already has, then updates total and room so that later calls see them;
                // repeated adds of one product merge into one fill.
                void Add(ModifierChildSchema child, int wanted)
                {
                    var amount = Math.Min(wanted, room);
                    if (child.MaximumAmount > 0)
                        amount = Math.Min(amount, child.MaximumAmount - Have(have, child.ProductId));
                    if (amount <= 0) return;
                    have[child.ProductId] = Have(have, child.ProductId) + amount;
                    total += amount; room -= amount;
                    var fill = plan.Fills.FirstOrDefault(f =>
                        f.GroupId == group.GroupId && f.ProductId == child.ProductId);
                    if (fill != null) fill.Amount += amount;
                    else plan.Fills.Add(new ModifierFill
                    {
                        GroupId = group.GroupId, GroupName = group.Name,
                        ProductId = child.ProductId, ProductName = child.Name, Amount = amount
                    });
                }
                // Default children are topped up to their default amount first, even past the
                // group minimum when there is room.
                foreach (var child in group.Children.Where(c => c.DefaultAmount > 0))
                    Add(child, child.DefaultAmount - Have(have, child.ProductId));
                // Children are then taken in schema order, each asked for the whole remaining gap:
                // with minimum 2, maximum 3, one A already chosen and A capped at 1, A gets
                // nothing and B gets 1.
                foreach (var child in group.Children)
                {
                    if (total >= group.MinimumAmount) break;
                    Add(child, group.MinimumAmount - total);
                }
                // Any gap left after both passes, for lack of room or because of child maximums,
                // is reported together with the total reached.
                if (total < group.MinimumAmount)
                    plan.Short.Add(new ModifierShortGroup
                    {
                        GroupId = group.GroupId, GroupName = group.Name,
                        Amount = total, MinimumAmount = group.MinimumAmount
                    });
            }
            return plan;
        }

        private static int Have(Dictionary<Guid, int> have, Guid productId) =>
            have.TryGetValue(productId, out var amount) ? amount : 0;
    }
}
