/*
 * Declares an overclock backend contract: Prepare turns a PCI string and named integer values into
 * an untyped object, which Apply, Verify and Rollback each accept.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace Bravato.Overclock {
    public interface IOcBackend {
        string[] Inventory();
        object Prepare(string pci, Dictionary<string, int> values);
        void Apply(object prepared);
        void Verify(object prepared);
        void Rollback(object prepared);
    }
}
