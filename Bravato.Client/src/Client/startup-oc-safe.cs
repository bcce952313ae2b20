/*
 * Decides whether a startup overclock failure only means the card or driver lacks the feature. If
 * so, Apply swallows the error and returns a notice instead of stopping startup.
 */
using System;
using NvAPIWrapper.Native.Exceptions;
using NvAPIWrapper.Native.General;

namespace Bravato.Client {
// No overclock/fan capability: skip the tuning but keep the current card settings and mining online.
// Other errors are rethrown.
sealed class GpuFeatureUnsupportedException : NotSupportedException {
    internal GpuFeatureUnsupportedException(string message) : base(message) {}
}

internal static class StartupOverclock {
    internal static bool Unsupported(Exception error) {
        var tx = error as OcTransactionFailure;
        // A wrapped failure counts as unsupported only if its rollback succeeded and its inner
        // cause is itself unsupported. A failed rollback always propagates.
        if (tx != null) return !tx.RollbackFailed && Unsupported(tx.InnerException);
        var oc = error as Bravato.Overclock.OcFailure;
        if (oc != null) return !oc.RollbackFailed && Unsupported(oc.InnerException);
        var api = error as NVIDIAApiException;
        // Only these three API status codes mean a missing feature; every other NVAPI status is
        // treated as a real error.
        if (api != null) return api.Status == Status.NotSupported || api.Status == Status.NoImplementation || api.Status == Status.FunctionNotFound;
        return error is NVIDIANotSupportedException || error is GpuFeatureUnsupportedException;
    }
    internal static string Apply(Action apply) {
        // An empty string means the tuning was applied; the skip notice is returned only for
        // unsupported errors.
        try { apply(); return ""; }
        catch (Exception error) {
            if (!Unsupported(error)) throw;
            return "显卡/驱动不支持当前超频或风扇控制，已跳过本次启动的自动应用；按现有显卡设置启动挖矿，保存的超频方案未生效。";
        }
    }
}
}
