/*
 * Joins text with " and ". The separator is written only when the builder already holds more than
 * one character.
 */
using System.Text;

namespace LoadManagementPv.Extensions;

public static class StringBuilderExtensions
{
	public static StringBuilder AppendWithAnd(this StringBuilder builder, string value)
	{
		if (builder.Length > 1)
			builder.Append(" and ");
		return builder.Append(value);
	}

	/// <summary>
	/// When check is false nothing is appended, but the builder is still returned for chaining.
	/// </summary>
	public static StringBuilder AppendWithAnd(this StringBuilder builder, bool check, string value) =>
		check ? builder.AppendWithAnd(value) : builder;
}
