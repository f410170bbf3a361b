/*
 * Keeps the latest live measurements for /api/live: LiveStore turns a found map into a list sorted
 * by priority and name and publishes it by replacing lastLive and its kind, cycle and stamp
 * fields. ApiLiveJson serialises whichever list is current, together with the run, busy and ELM
 * flags.
 */
using System;

internal partial class BackupApp {
    // Запись измерений для /api/live. Мин/макс — как переданы в mm.
    private void LiveStore(System.Collections.Generic.Dictionary<string, string[]> found, System.Collections.Generic.Dictionary<string, double[]> mm, string kind, int cycle) {
        System.Collections.Generic.List<LiveVal> list = new System.Collections.Generic.List<LiveVal>();
        foreach (System.Collections.Generic.KeyValuePair<string, string[]> kv in found) {
            // Each found value is [value, unit, priority text]; a null unit becomes "", and an
            // unparsable priority keeps the default 99.
            LiveVal lv = new LiveVal { name = kv.Key, val = kv.Value[0], unit = kv.Value[1] ?? "", pr = 99 };
            int pp; if (int.TryParse(kv.Value[2], out pp)) lv.pr = pp;
            lv.grp = LiveGroup(lv.pr);
            double[] a;
            if (mm != null && mm.TryGetValue(kv.Key, out a)) { lv.min = a[0]; lv.max = a[1]; }
            list.Add(lv);
        }
        // Priority ascending, then ordinal name comparison, so parameters of equal priority come
        // out in a culture-independent order.
        list.Sort(delegate(LiveVal a, LiveVal b) { return a.pr != b.pr ? a.pr.CompareTo(b.pr) : string.CompareOrdinal(a.name, b.name); });
        lastLive = list; lastLiveKind = kind; lastLiveCycle = cycle; lastLiveStamp = DateTime.Now.ToString("HH:mm:ss");
    }
    private string ApiLiveJson() {
        System.Collections.Generic.List<LiveVal> list = lastLive;   // список не мутируется — достаточно взять ссылку
        System.Text.StringBuilder sb = new System.Text.StringBuilder("{\"ok\":true");
        sb.Append(",\"run\":").Append(liveMonRun ? "true" : "false");   // идёт ли сейчас опрос
        sb.Append(",\"busy\":").Append(busy ? "true" : "false");
        sb.Append(",\"elm\":").Append(elmMode ? "true" : "false");
        sb.Append(",\"kind\":").Append(JStr(lastLiveKind));
        sb.Append(",\"stamp\":").Append(JStr(lastLiveStamp));
        sb.Append(",\"cycle\":").Append(lastLiveCycle);
        sb.Append(",\"params\":[");
        if (list != null) for (int i = 0; i < list.Count; i++) {
            LiveVal v = list[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"name\":").Append(JStr(v.name)).Append(",\"val\":").Append(JStr(v.val))
              .Append(",\"unit\":").Append(JStr(v.unit)).Append(",\"grp\":").Append(JStr(v.grp)).Append(",\"pr\":").Append(v.pr);
            // min and max are written only when min is a number, with up to two decimals in
            // invariant format: 3.14159 gives "3.14", 5 gives "5".
            if (!double.IsNaN(v.min)) sb.Append(",\"min\":").Append(v.min.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
                                        .Append(",\"max\":").Append(v.max.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append('}');
        }
        return sb.Append("]}").ToString();
    }
}
