/*
 * Maps each element with List<T>.ConvertAll. The argument must be a List<T>, or the cast throws.
 */
namespace LoadManagementPv.Extensions;

public static class IListExtensions
{
	public static IList<TOutput> ConvertAll<T, TOutput>(this IList<T> @this, Converter<T, TOutput> converter) =>
		((List<T>)@this).ConvertAll(converter);
}
