// Stand-in for NVIDIA's driver installer (setup.exe), which the cloud stand-in serves as a driver
// package and the Client's install_app starts (DriverInstaller, nvtool.cs). It installs nothing: it
// records its arguments in $BRAVATO_STUB_LOG and exits 0. A .NET program, so that Mono starts it as
// Windows starts an .exe, with no execute permission on the downloaded file.
using System;
using System.IO;

static class Installer {
 static int Main(string[] args) {
  File.AppendAllText(Environment.GetEnvironmentVariable("BRAVATO_STUB_LOG") ?? "calls.log", "nvidia-installer " + string.Join(" ", args) + Environment.NewLine);
  return 0;
 }
}
