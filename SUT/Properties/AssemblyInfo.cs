using System.Reflection;
using System.Runtime.InteropServices;

// App.GetCompanyName/GetProductName (registry key of the recent files, application data folder) and
// SUTDomain.SUTSettings.Version (the appVersion resource) are read from these attributes.
[assembly: AssemblyTitle("Software Update Tool")]
[assembly: AssemblyDescription("Loads software packages (.vcx) onto the drive.")]
[assembly: AssemblyCompany("Welvovia")]
[assembly: AssemblyProduct("Software Update Tool")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
