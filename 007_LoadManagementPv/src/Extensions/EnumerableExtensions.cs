/*
 * Adds ForEach helpers for sequences and key/value collections, with or without a running index.
 * The indexed overloads wrap the action in a lambda that carries a counter and hand it to the
 * plain overloads, so a null collection does nothing in every overload.
 */
namespace LoadManagementPv.Extensions;

public static class EnumerableExtensions
{
	public static void ForEach<T>(this IEnumerable<T>? list, Action<T>? action)
	{
		if (list is null)
			return;

		foreach (var item in list)
			action?.Invoke(item);
	}


	public static void ForEach<T>(this IEnumerable<T>? list, Action<T, int>? action)
	{
		// The lambda captures this counter and post-increments it, so the first item gets 0, the
		// second 1, and so on.
		var index = 0;

		list.ForEach<T>(item => action!.Invoke(item, index++));
	}


	// ReSharper disable once UnusedMember.Global
	public static void ForEach<TKey, TValue>(this ICollection<KeyValuePair<TKey, TValue>>? list,
		Action<TKey, TValue>? action)
	{
		if (list is null)
			return;

		foreach (var (key, value) in list)
			action?.Invoke(key, value);
	}


	// ReSharper disable once UnusedMember.Global
	public static void ForEach<TKey, TValue>(this ICollection<KeyValuePair<TKey, TValue>>? list,
		Action<TKey, TValue, int>? action)
	{
		var index = 0;

		list.ForEach(item => action!.Invoke(item.Key, item.Value, index++));
	}
}
