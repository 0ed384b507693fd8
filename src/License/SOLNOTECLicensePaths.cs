/*
 * Constants shared by the license code: folders under the driver root, marker and flag file names,
 * the sku prefix for bundles, and the separator and key values used in entry names.
 */
namespace SOLNOTEC.License
{
	// Driver file constants
	public static class SOLNOTECLicensePaths
	{
		// SKU prefix
		public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
		public static readonly string[] cBundles =
		{
			"SOLNOTEC",
		};
		// Toolkit folder
		public const string cToolkit = "Toolkit";
		// Driver IO
		public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";
		public const string cExtensions = cRoot + "/extensions";
		public const string cForce = cRoot + "/force";
		public const string cDebug = cRoot + "/debug";
		public const string cDevelopment = "SOLNOTEC.Development.flag";
		public const string cSiteSku = cBundlePrefix + "Site";
		/// <summary>
		/// File name that stands for every module or sku in the debug and flag folders.
		/// </summary>
		public const string cAll = "ALL";
		// Driver encoding
		public const char cSep = '~';
		// Driver KEY status
		public const string cBadKey = "INVALID";
		public const string cFreeKey = "FREE";
	}
}
