/*
 * Keeps each owner's items apart and rebuilds the merged set on every Set, so the merge always
 * reflects the latest calls.
 */
using System.Collections.Immutable;

namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>
/// Merges what each owner watches into one set, so one owner dropping an item
/// does not end another owner's watch of it. Held under the owning connection's
/// own lock.
///
/// Generic over the item so sim variable reads (<c>SimReading</c>) and client data
/// areas (<c>ClientDataArea</c>) share one implementation.
/// </summary>
public sealed class WatchList<T>
{
	/// <summary>
	/// Owners are compared by reference, so two distinct owners that compare equal still keep
	/// separate entries.
	/// </summary>
	private readonly Dictionary<object, ImmutableHashSet<T>> _byOwner = new(ReferenceEqualityComparer.Instance);

	public ImmutableHashSet<T> All { get; private set; } = ImmutableHashSet<T>.Empty;

	/// <returns>The merged set: what has to actually change on the sim.</returns>
	public ImmutableHashSet<T> Set(object owner, IReadOnlyCollection<T> items)
	{
		// An empty list removes the owner entirely, so its items leave All unless another owner
		// also holds them.
		if (items.Count == 0) _byOwner.Remove(owner);
		else _byOwner[owner] = ImmutableHashSet.Create(items.ToArray());
		All = _byOwner.Values.SelectMany(static set => set).ToImmutableHashSet();
		return All;
	}
}
