/*
 * Renders optional values as text for debug output, printing null as the word null and byte arrays
 * only by their length.
 */
using System;

namespace telbetia
{
	static class ValueFormatter
	{
		public static string FormatString(string s)
		{
			return s != null ? "\"" + s + "\"" : "null";
		}

		public static string FormatNullableBool(bool? b)
		{
			if (b == null)
				return "null";
			return !b.Value ? "false" : "true";
		}

		public static string FormatNullableInt(int? n)
		{
			return n == null ? "null" : n.Value.ToString();
		}

		public static string FormatNullableDouble(double? d)
		{
			return d == null ? "null" : d.Value.ToString();
		}

		public static string FormatBytes(byte[] b)
		{
			return b != null ? "<" + b.Length +" bytes>" : "null";
		}

		/// <summary>
		/// Only lines after a newline get two extra spaces; the first line is left as is.
		/// </summary>
		public static string Indent(string text)
		{
			return text.Replace("\n", "\n  ");
		}
	}
}
