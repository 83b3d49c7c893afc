/*
 * Builds an ordered install plan from a mod catalog. Resolve expands the selected IDs by
 * depth-first search into a list where requirements come first. WithRequiredServices puts the
 * catalog's mandatory components, resolved the same way and paired with their packages, ahead of
 * that list. Each search tracks keys as Visiting or Resolved, so a shared dependency is listed
 * once and a cycle is detected. An invalid catalog, a bad requirement or a cycle ends in
 * DependencyResolutionException.
 */
using System.Linq;

namespace Renmeren.Modpack.Core;

public static class DependencyResolver
{
    public static IReadOnlyList<CatalogMod> ResolveForInstaller(CatalogDocument catalog, IEnumerable<string> selectedModIds)
    {
        return WithRequiredServices(catalog, Resolve(catalog, selectedModIds));
    }

    /// <summary>
    /// Returns the required components first, then each plan entry whose ModKey is not already
    /// among them. For required [A] and plan [A, B], the result is [A with its package, B].
    /// </summary>
    public static IReadOnlyList<CatalogMod> WithRequiredServices(
        CatalogDocument catalog,
        IReadOnlyList<CatalogMod> plan)
    {
        // An empty plan is returned unchanged, so no required component is added or even
        // validated.
        if (plan.Count == 0)
        {
            return plan;
        }

        var withServices = RequiredComponentPlan(catalog).ToList();
        var included = withServices.Select(mod => mod.ModKey)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var selected in plan)
        {
            if (included.Add(selected.ModKey))
            {
                withServices.Add(selected);
            }
        }

        return withServices;
    }

    internal static IReadOnlyList<CatalogMod> RequiredComponentPlan(CatalogDocument catalog)
    {
        // A null list, a blank entry or a key listed twice (ordinal comparison) rejects the whole
        // catalog.
        if (catalog.RequiredComponents is null
            || catalog.RequiredComponents.Any(string.IsNullOrWhiteSpace)
            || catalog.RequiredComponents.Distinct(StringComparer.Ordinal).Count()
            != catalog.RequiredComponents.Count)
        {
            throw new DependencyResolutionException("Некоректний список обов’язкових компонентів модпака.");
        }

        if (catalog.RequiredComponents.Count == 0)
        {
            return [];
        }

        // ToDictionary throws ArgumentException if two mods or two packages share a ModKey.
        var byId = catalog.Mods.ToDictionary(mod => mod.ModKey, StringComparer.Ordinal);
        var packages = catalog.Packages.ToDictionary(package => package.ModKey, StringComparer.Ordinal);
        var state = new Dictionary<string, VisitState>(StringComparer.Ordinal);
        var result = new List<CatalogMod>();

        // Post-order depth-first walk: every requirement is appended before the component that
        // needs it. Each key is re-checked on every visit, before its state is consulted.
        void Required(string key)
        {
            // A required key must name a mod whose Role is exactly "dependency" (case-sensitive),
            // that is active and that has a package entry.
            if (!byId.TryGetValue(key, out var mod)
                || mod.Role != "dependency"
                || !IsActive(mod)
                || !packages.TryGetValue(key, out var package))
            {
                throw new DependencyResolutionException("Обов’язковий компонент модпака недоступний. Спробуйте встановлення пізніше.");
            }

            if (state.TryGetValue(key, out var current))
            {
                if (current == VisitState.Visiting)
                {
                    throw new DependencyResolutionException("Цикл у залежностях обов’язкових компонентів модпака.");
                }
                return;
            }

            state[key] = VisitState.Visiting;
            foreach (var requirement in mod.Requires)
            {
                Required(requirement);
            }
            state[key] = VisitState.Resolved;
            // The record copy carries the matching package; the mod held in the catalog is not
            // modified.
            result.Add(mod with { Package = package });
        }

        foreach (var key in catalog.RequiredComponents)
        {
            Required(key);
        }
        return result;
    }

    /// <summary>
    /// Selected IDs that are blank, repeated, unknown, inactive or not of role feature are skipped
    /// silently. Because the visit state is shared, a mod reached from two selections appears once.
    /// </summary>
    public static IReadOnlyList<CatalogMod> Resolve(
        CatalogDocument catalog,
        IEnumerable<string> selectedModIds)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(selectedModIds);

        var byId = new Dictionary<string, CatalogMod>(StringComparer.Ordinal);
        foreach (var mod in catalog.Mods)
        {
            if (!byId.TryAdd(mod.ModKey, mod))
            {
                throw new DependencyResolutionException($"Duplicate mod ID '{mod.ModKey}'.");
            }
        }

        var state = new Dictionary<string, VisitState>(StringComparer.Ordinal);
        var resolved = new List<CatalogMod>();
        foreach (var id in selectedModIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
        {
            if (byId.TryGetValue(id, out var mod) && IsActiveFeature(mod))
            {
                Visit(mod, byId, state, resolved);
            }
        }

        return resolved;
    }

    /// <summary>
    /// Appends mod after all its transitive requirements, which must exist and be active but may
    /// have any role. Example: A requires B and B requires C, giving [C, B, A]. If C also required
    /// A, reaching A while it is still Visiting throws.
    /// </summary>
    private static void Visit(
        CatalogMod mod,
        IReadOnlyDictionary<string, CatalogMod> byId,
        IDictionary<string, VisitState> state,
        ICollection<CatalogMod> resolved)
    {
        if (state.TryGetValue(mod.ModKey, out var current))
        {
            if (current == VisitState.Visiting)
            {
                throw new DependencyResolutionException($"Dependency cycle detected at '{mod.ModKey}'.");
            }
            return;
        }

        state[mod.ModKey] = VisitState.Visiting;
        foreach (var requirement in mod.Requires)
        {
            if (!byId.TryGetValue(requirement, out var dependency))
            {
                throw new DependencyResolutionException(
                    $"Mod '{mod.ModKey}' requires unknown mod '{requirement}'.");
            }

            if (!IsActive(dependency))
            {
                throw new DependencyResolutionException(
                    $"Mod '{mod.ModKey}' requires inactive mod '{requirement}'.");
            }

            Visit(dependency, byId, state, resolved);
        }

        state[mod.ModKey] = VisitState.Resolved;
        resolved.Add(mod);
    }

    /// <summary>
    /// Availability is compared without regard to case, so "Active" also counts.
    /// </summary>
    private static bool IsActive(CatalogMod mod)
    {
        return string.Equals(mod.Availability, "active", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsActiveFeature(CatalogMod mod)
    {
        return IsActive(mod) && string.Equals(mod.Role, "feature", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A key that is absent from the state map has not been visited yet.
    /// </summary>
    private enum VisitState
    {
        Visiting,
        Resolved
    }
}

#pragma warning disable CA1032 // Public catalog/package API owns this domain exception.
/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch resolution
/// failures.
/// </summary>
public sealed class DependencyResolutionException : InvalidOperationException
{
    public DependencyResolutionException(string message) : base(message)
    {
    }
}
#pragma warning restore CA1032
