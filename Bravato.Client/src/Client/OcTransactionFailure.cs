/*
 * An IOException that wraps the underlying error and records whether the rollback after it also
 * failed.
 */
using System;

namespace Bravato.Client {
public sealed class OcTransactionFailure : System.IO.IOException {
    public readonly bool RollbackFailed;
    public OcTransactionFailure(string message, Exception inner, bool rollbackFailed) : base(message, inner) { RollbackFailed = rollbackFailed; }
}
}
