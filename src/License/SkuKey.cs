using System;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Tokens of a licence file name KEY~SKU~ID~VERSION~BUNDLE.
	/// </summary>
	public class SkuKey
	{
		public String key		= String.Empty;
		public String sku		= String.Empty;
		public String id		= String.Empty;
		public String version	= String.Empty;
		public String bundle	= String.Empty;

		// the name is an entry of 2 to 5 tokens
		public Boolean isEntry;
	}
}
