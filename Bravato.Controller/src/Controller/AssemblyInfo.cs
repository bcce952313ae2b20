using System.Reflection;
// SelfUpdate reads these from the executable's version resource: the product name and a file version of at least 5.0.50.
[assembly: AssemblyTitle("bravato-controller")]
[assembly: AssemblyProduct("Bravato Controller Replica")]
[assembly: AssemblyVersion("5.0.50.0")]
[assembly: AssemblyFileVersion("5.0.50.0")]
