using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Net.Sockets;
using System.Security.Principal;
using System.Management;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Bravato.Overclock{public interface IOcBackend{string[] Inventory();object Prepare(string pci,Dictionary<string,int> values);void Apply(object prepared);void Verify(object prepared);void Rollback(object prepared);}}
