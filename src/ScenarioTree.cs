/*
 * Walks the step tree formed by Children and ElseChildren. It flattens the tree for display, tests
 * ancestry, finds a step's owning collection and index, and reduces a selection to its topmost
 * members. Every search compares by reference, so a copy of a step is never matched.
 */
using System.Collections.ObjectModel;

namespace EvvoVio.Core;

/// <summary>Operations on the nested scenario tree (Children / ElseChildren).</summary>
public static class ScenarioTree
{
    /// <summary>Flattens the visible tree pre-order; honours <see cref="ScenarioStep.IsCollapsed"/> and computes depth/else flags.</summary>
    public static List<ScenarioStep> Flatten(IEnumerable<ScenarioStep> roots)
    {
        var result = new List<ScenarioStep>();
        FlattenInto(roots, 0, false, result);
        return result;
    }

    private static void FlattenInto(
        IEnumerable<ScenarioStep> steps,
        int depth,
        bool isElse,
        List<ScenarioStep> list)
    {
        foreach (var step in steps)
        {
            // Display fields are written on each visited step as a side effect. Steps hidden
            // inside collapsed containers keep whatever values they had before.
            step.DisplayDepth = depth;
            step.DisplayIsElse = isElse;
            list.Add(step);

            if (!step.IsContainer || step.IsCollapsed)
                continue;

            FlattenInto(step.Children, depth + 1, false, list);
            // Else branches are listed only for If steps, after the Children, at the same depth
            // and marked DisplayIsElse. IsDescendantOf and TryFindParent still search ElseChildren
            // for every step type.
            if (step.Type == ScenarioStepType.If)
                FlattenInto(step.ElseChildren, depth + 1, true, list);
        }
    }

    public static bool IsDescendantOf(ScenarioStep ancestor, ScenarioStep possibleDescendant)
    {
        foreach (var child in ancestor.Children)
        {
            if (ReferenceEquals(child, possibleDescendant))
                return true;
            if (IsDescendantOf(child, possibleDescendant))
                return true;
        }

        foreach (var child in ancestor.ElseChildren)
        {
            if (ReferenceEquals(child, possibleDescendant))
                return true;
            if (IsDescendantOf(child, possibleDescendant))
                return true;
        }

        return false;
    }

    public static bool TryFindParent(
        ObservableCollection<ScenarioStep> roots,
        ScenarioStep target,
        out ObservableCollection<ScenarioStep> parent,
        out int index)
    {
        // Steps at the current level are checked before any subtree is searched.
        for (var i = 0; i < roots.Count; i++)
        {
            if (!ReferenceEquals(roots[i], target))
                continue;
            parent = roots;
            index = i;
            return true;
        }

        foreach (var root in roots)
        {
            if (TryFindParent(root.Children, target, out parent, out index))
                return true;
            if (TryFindParent(root.ElseChildren, target, out parent, out index))
                return true;
        }

        // On failure, parent is set to roots and index to -1, so callers must check the return
        // value before using them.
        parent = roots;
        index = -1;
        return false;
    }

    public static List<ScenarioStep> TopLevelOf(IReadOnlyList<ScenarioStep> selected)
    {
        // Keeps the steps that no other selected step contains. For example, selecting an If and
        // one of its children returns only the If. The cost grows with selection size squared
        // times subtree size.
        return selected.Where(step =>
                selected.All(other => ReferenceEquals(other, step) || !IsDescendantOf(other, step)))
            .ToList();
    }
}
