using System;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Licence tokens shared by the drivers.
	/// </summary>
	public static class SOLNOTECLicensePaths
	{
		// bundle tokens, a bundle's SKU is "bundle" + token
		public static readonly String[] cBundles = { "lighting", "shading", "climate", "media", "security" };
	}
}
