using System.Collections.ObjectModel;

namespace Mmorpg.Launcher;

/// <summary>A list that cannot be changed once built.</summary>
public sealed class FixedList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
