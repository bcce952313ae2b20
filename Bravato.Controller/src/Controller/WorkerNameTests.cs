/*
 * Checks worker-name rules through a caller-supplied check(label, passed). Each of nine names that
 * is empty or contains leading, trailing or embedded whitespace must make Commands.Validate throw
 * ArgumentException for both set and set_worker. Four ordinary names must come back unchanged from
 * OsCompatibility.Parse with either flag value.
 */
using System;
using System.Linq;

namespace Bravato.Controller
{
    public static class WorkerNameTests
    {
        static bool Rejected(Action action)
        {
            // Only ArgumentException counts as a rejection. Any other exception escapes to the
            // caller.
            try { action(); return false; }
            catch (ArgumentException) { return true; }
        }

        public static void Run(Action<string, bool> check)
        {
            foreach (string name in new[] { "", "rig one", " rig", "rig ", "rig\tone",
                "rig\none", "rig\u3000one", "rig\u00A0one", "rig\u0085one" })
                foreach (string command in new[] { "set", "set_worker" }) check("worker whitespace rejected before dispatch: " + command,
                    Rejected(() => Commands.Validate(new System.Collections.Generic.Dictionary<string, object>
                        {{"cmd", command}, {"worker", name}}, null)));

            var parameter = Commands.Parameters.First(v => v.Key == "worker");
            foreach (string name in new[] { "矿机01", "rig-1", "rig_1", "192.168.1.2" })
                check("valid worker supported by Windows and Linux",
                    (string)OsCompatibility.Parse(parameter, name, true) == name &&
                    (string)OsCompatibility.Parse(parameter, name, false) == name);
        }

    }
}
