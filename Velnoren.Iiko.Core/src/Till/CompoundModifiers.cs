/*
 * Builds the modifier catalog of a compound dish and tells whether an order modifier is shared by
 * all its components. Schema gathers the common group ids and ungrouped product ids into sets and
 * lists the common groups followed by the splittable groups that are not already common. It then
 * applies the product's parameters to those listed groups and their children. IsCommon reads only
 * the two sets: a grouped modifier is judged by its group alone, and an ungrouped one by its
 * product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velnoren.Iiko.Core.Orders;

namespace Velnoren.Iiko.Core.Till;

/// <summary>
/// Which of a compound's modifiers every component carries.
///
/// A modifier in a group is common when its group is one of the common
/// groups; a modifier without a group is common when its product is one of
/// the common simple modifiers.
/// </summary>
internal static class CompoundModifiers
{
    /// <summary>True when the modifier belongs to every component.</summary>
    public static bool IsCommon(OrderModifier mod, CompoundSchema schema)
        => mod.GroupId is Guid group
            ? schema.CommonGroups.Contains(group)
            : schema.CommonSimple.Contains(mod.ProductId);

    /// <summary>
    /// A compound's modifier catalog: the common groups, then the splittable
    /// groups that are not common, with the product's own parameters applied
    /// on top. A parameter without a product sets its group's bounds; one with
    /// a product sets that child's default amount and, when declared, its
    /// maximum. Parameters naming an unknown group or child are ignored.
    /// </summary>
    /// <param name="commonGroups">Client-authored modifier groups shared by every component.</param>
    /// <param name="splittableGroups">Product-authored groups eligible to split by client-selected parents.</param>
    /// <param name="commonSimple">Client-authored product modifiers that are not group children.</param>
    /// <param name="productParams">Product-authored minimum and maximum constraints.</param>
    public static CompoundSchema Schema(
        IReadOnlyList<ModifierGroupSchema> commonGroups,
        IReadOnlyList<ModifierGroupSchema> splittableGroups,
        IEnumerable<Guid> commonSimple,
        IReadOnlyList<TemplatedParam> productParams)
    {
        var schema = new CompoundSchema();
        // The sets drop repeated ids. The common set must be filled before the splittable filter
        // below reads it.
        schema.CommonGroups.UnionWith(commonGroups.Select(g => g.GroupId));
        schema.CommonSimple.UnionWith(commonSimple);
        schema.Groups.AddRange(commonGroups);
        // A group in both lists appears once, in its common place. For example, common [A] and
        // splittable [A, B] give Groups [A, B].
        schema.Groups.AddRange(splittableGroups.Where(g => !schema.CommonGroups.Contains(g.GroupId)));

        foreach (var p in productParams)
        {
            // Parameters without a group are skipped entirely, even ones naming a product.
            if (!p.GroupId.HasValue)
            {
                continue;
            }
            // Only the listed groups are searched, so a parameter for a group in neither input
            // list changes nothing.
            var group = schema.Groups.FirstOrDefault(g => g.GroupId == p.GroupId.Value);
            if (group == null)
            {
                continue;
            }

            if (!p.ProductId.HasValue)
            {
                // For example, {Group G, no product, Min 1, no Max} sets G's minimum to 1 and
                // leaves its maximum as it was.
                if (p.MinimumAmount.HasValue) group.MinimumAmount = p.MinimumAmount.Value;
                if (p.MaximumAmount.HasValue) group.MaximumAmount = p.MaximumAmount.Value;
                continue;
            }

            var child = group.Children.FirstOrDefault(c => c.ProductId == p.ProductId.Value);
            if (child == null)
            {
                continue;
            }
            // DefaultAmount is always written, so a parameter left at 0 resets the child's default
            // to 0. A child's minimum is never taken from parameters. When several parameters hit
            // the same group or child, the last one in the list wins.
            child.DefaultAmount = p.DefaultAmount;
            if (p.MaximumAmount.HasValue) child.MaximumAmount = p.MaximumAmount.Value;
        }

        return schema;
    }
}

/// <summary>Boundaries and weights for a compound's component modifiers.</summary>
internal sealed class CompoundSchema
{
    /// <summary>Every group of the compound: the common ones, then the splittable ones.</summary>
    public List<ModifierGroupSchema> Groups { get; } = new();

    /// <summary>Groups shared by every component.</summary>
    public HashSet<Guid> CommonGroups { get; } = new();

    /// <summary>Ungrouped product modifiers shared by every component.</summary>
    public HashSet<Guid> CommonSimple { get; } = new();
}

/// <summary>
/// One line of a compound product's modifier catalog, shaped like OrderModifier
/// with the weight iiko attributes to the child product.
/// </summary>
internal sealed class TemplatedParam
{
    /// <summary>Modifier group, or null for a parent that is not grouped.</summary>
    public Guid? GroupId { get; set; }

    /// <summary>Modifier product, or null when only the group's bounds are declared.</summary>
    public Guid? ProductId { get; set; }

    /// <summary>The child's default amount.</summary>
    public int DefaultAmount { get; set; }

    /// <summary>Lower bound, when declared.</summary>
    public int? MinimumAmount { get; set; }

    /// <summary>Upper bound, when declared.</summary>
    public int? MaximumAmount { get; set; }
}
