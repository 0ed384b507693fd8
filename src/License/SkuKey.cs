using System;

namespace SOLNOTEC.License
{
	// A licence file name, parsed
	public class SkuKey
	{
		public string sku = String.Empty;
		public string key = String.Empty;
		public string id = String.Empty;
		public string version = String.Empty;
		public string bundle = String.Empty;
		// The name had two to five parts
		public bool isEntry;
	}
}
