using System;
using System.Globalization;

namespace Library {
	/// <summary>
	/// Conversions that read and write the same on any locale.
	/// </summary>
	public static class MyConvert {
		public static string ToString(float f) {
			return f.ToString(CultureInfo.InvariantCulture);
		}
	}
}
