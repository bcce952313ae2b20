using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("bravato")]
[assembly: InternalsVisibleTo("bravato-controller")]
[assembly: InternalsVisibleTo("nvtool")]
