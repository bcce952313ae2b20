/*
 * Declares four transport contracts whose calls all take a cancellation token: flight, hive
 * handoff, hive reclaim and hive uninstall. Members either return a string-keyed dictionary of
 * untyped values or return nothing, so callers must read results by key.
 */
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

namespace Bravato.Controller {
    public interface IFlightTransport {
        Dictionary<string, object> Status(CancellationToken token);
        Dictionary<string, object> Read(CancellationToken token);
        /// <summary>
        /// Post takes its request body in the same loosely typed dictionary shape that it returns.
        /// </summary>
        Dictionary<string, object> Post(Dictionary<string, object> body, CancellationToken token);
    }

    public interface IHiveHandoffTransport {
        Dictionary<string, object> Status(CancellationToken token);
        void StopFlight(CancellationToken token);
        void Submit(CancellationToken token);
    }

    public interface IHiveReclaimTransport {
        Dictionary<string, object> Status(CancellationToken token);
        void Submit(CancellationToken token);
    }

    public interface IHiveUninstallTransport {
        Dictionary<string, object> Submit(CancellationToken token);
        Dictionary<string, object> Operation(CancellationToken token);
    }
}
