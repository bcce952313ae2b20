using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bravato.Client {
/// <summary>
/// The working GPUs chosen on page 1 ("devices", card indices joined by commas) and how they reach
/// the miner's command line.
/// </summary>
public static class MinerDeviceSelection {
    /// <summary>
    /// Blanks are skipped, repeats dropped and the rest sorted: " 2,0,,2" gives 0, 2. Anything but
    /// a card index 0–255 throws. Empty means every card.
    /// </summary>
    public static int[] Parse(string value) {
        var ids = new SortedSet<int>();
        foreach (string part in (value ?? "").Split(',')) {
            string text = part.Trim(); int id; if (text == "") continue;
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) || id > 255) throw new ArgumentException("工作显卡编号无效：" + text);
            ids.Add(id);
        }
        return ids.ToArray();
    }
    /// <summary>
    /// The core name up to its first underscore, lower-cased: "SRBMiner_multi_2.5" gives
    /// "srbminer" and "wildrig_ng_0.40" gives "wildrig".
    /// </summary>
    public static string Family(string core) { return (core ?? "").Split('_')[0].ToLowerInvariant(); }
    public static void ValidateAvailable(string devices, IEnumerable<int> available) {
        var missing = Parse(devices).Except(available).ToArray();
        if (missing.Length > 0) throw new InvalidOperationException("工作显卡 " + string.Join(",", missing) + " 不存在，请重新选择工作显卡");
    }
    /// <summary>
    /// No selection leaves the command as it is. Otherwise the core's "devices" option is
    /// appended, with {devices} replaced by the list, or the list after it when it has no
    /// placeholder: "--gpu-id" and 0,2 give "--gpu-id 0,2". A core without the option cannot
    /// limit its cards, so a selection then refuses to start.
    /// </summary>
    public static string Apply(string cmd, Dictionary<string, object> launch, string devices) {
        int[] ids = Parse(devices); if (ids.Length == 0) return cmd;
        string option = J.S(launch, "devices", "").Trim(), list = string.Join(",", ids);
        if (option == "") throw new InvalidOperationException("当前核心不支持选择工作显卡，请清空工作显卡后再开始挖矿");
        return cmd + " " + (option.Contains("{devices}") ? option.Replace("{devices}", list) : option + " " + list);
    }
}
}
