// Stands in for Plukit.Base.JsonHelper (the maker's base library): writes text as a JSON string
// literal. Written from the callers in src/ (BrowserRenderSurface builds script calls with it).
using System;
using System.Text;

namespace Plukit.Base
{
	public static class JsonHelper
	{
		/// <summary>Appends value as a quoted JSON string (quotes, backslashes and control characters
		/// escaped; U+2028/U+2029 too, so the result is also a valid script literal).</summary>
		public static void JsonEscapeString(string value, StringBuilder target)
		{
			if (value == null) throw new ArgumentNullException("value");
			if (target == null) throw new ArgumentNullException("target");
			BlobJson.WriteString(target, value);
		}
	}
}
