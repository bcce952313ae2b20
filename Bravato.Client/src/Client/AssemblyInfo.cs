using System.Reflection;
// ClientUpdate checks the product name and the file version of a staged bravato.exe.
[assembly: AssemblyTitle("Bravato Windows Client")]
[assembly: AssemblyProduct("Bravato Windows Client")]
[assembly: AssemblyVersion("5.0.34.0")]
[assembly: AssemblyFileVersion("5.0.34")]
