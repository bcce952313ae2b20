using System.Collections.Generic;
using System.IO;

namespace Bravato.Client {
internal static class PortalLoginDialog {
    /// <summary>
    /// The login answer must carry the account's native ID: a JSON number of exactly six digits,
    /// 100000–999999. A text value, a missing one or any other length throws.
    /// </summary>
    internal static int ValidateIdentity(Dictionary<string, object> answer) {
        object value = J.Get(answer, "account"); long number = value is int ? (int)value : value is long ? (long)value : -1;
        if (number < 100000 || number > 999999) throw new IOException("网页群控返回的账号编号无效");
        return (int)number;
    }
}
}
