using System.Reflection;

// Driver release, read back from this embedded file by SOLNOTECLicenseFiles.
// LicenseRequired = true
[assembly: AssemblyInformationalVersion("1.0.0")]
