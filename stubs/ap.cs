// Stand-in for the obfuscator's hidden string table, which is not part of this source.
// The strings are not decoded: each id gives its own digits, e.g. "-837164360", so every
// Format, Replace and concatenation still runs. A controller's requests cannot reach a device.
#pragma warning disable CS8981 // the obfuscator's own name
using System;

internal static class ap
{
	// the id's own digits in place of the hidden string
	internal static String lb(Int32 id)
	{
		return id.ToString();
	}
}
