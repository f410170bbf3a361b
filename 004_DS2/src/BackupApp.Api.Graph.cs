/*
 * Exposes the trip graph to the web interface as hand-built JSON strings. ApiGraphJson reads the
 * recording state and the parameter checklist on the window thread and reports each parameter's
 * name, colour, group, priority and checked flag. ApiGraphData turns the from, to and max query
 * values into a call to scope.WebJson. ApiGraphLogs lists CSV logs in the desktop graphs folder,
 * and the names it returns are what ApiSetGraph accepts as triplog. ApiSetGraph applies graph
 * commands through UiPost on the window thread and waits up to 5 s for them.
 */
using System;
using System.Drawing;

internal partial class BackupApp {
    // ===================================================================
    //  ВЕБ-ИНТЕРФЕЙС — график
    // ===================================================================
    private string ApiGraphJson() {
        try {
            // Invoke runs the builder on the window thread and blocks until it returns, so the
            // controls are read there; an exception thrown inside comes back out of Invoke and the
            // catch below turns it into ok:false JSON.
            return (string)this.Invoke((Func<string>)(delegate() {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("{\"ok\":true");
                sb.Append(",\"run\":").Append(tripRun ? "true" : "false");
                sb.Append(",\"mode\":").Append(tripMode);
                sb.Append(",\"preset\":").Append(tripPreset);
                sb.Append(",\"stat\":").Append(JStr(lblTripStat != null ? lblTripStat.Text : ""));
                sb.Append(",\"elm\":").Append(elmMode ? "true" : "false");
                sb.Append(",\"params\":[");
                bool first = true;
                if (clbTrip != null) {
                    for (int i = 0; i < clbTrip.Items.Count; i++) {
                        string nm = clbTrip.Items[i].ToString();
                        if (!first) sb.Append(',');
                        first = false;
                        Color cc = scope != null ? scope.ColorOf(nm) : Color.Gray;
                        sb.Append("{\"name\":").Append(JStr(nm));
                        // Colour is written as #RRGGBB with alpha dropped, two uppercase hex
                        // digits per channel: R=255, G=128, B=0 gives "#FF8000".
                        sb.Append(",\"color\":\"#").Append(cc.R.ToString("X2")).Append(cc.G.ToString("X2"))
                          .Append(cc.B.ToString("X2")).Append('"');
                        sb.Append(",\"grp\":").Append(JStr(TripGroupOf(nm)));
                        sb.Append(",\"pr\":").Append(PrioOf(nm));
                        sb.Append(",\"on\":").Append(clbTrip.GetItemChecked(i) ? "true" : "false").Append('}');
                    }
                }
                return sb.Append("]}").ToString();
            }));
        } catch (System.Exception ex) { return "{\"ok\":false,\"error\":" + JStr(ex.Message) + "}"; }
    }

    // все измерения окна (или ?from=<сек>, ?to=<сек>); прореживание до ?max= точек
    private string ApiGraphData(System.Collections.Generic.Dictionary<string, string> q) {
        // Fails before any query parsing when no graph has been built, since there is nothing to
        // slice.
        if (scope == null) return "{\"ok\":false,\"error\":\"график не построен\"}";
        double from = 0, to = -1;
        int max = 1200;
        double d2;
        // from and to use the invariant culture, so "12.5" reads the same on any system locale; a
        // negative from is raised to 0, while to keeps -1 when absent or unparsable and any parsed
        // value is passed on unchanged.
        if (q.ContainsKey("from") && double.TryParse(q["from"], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d2)) from = Math.Max(0d, d2);
        if (q.ContainsKey("to") && double.TryParse(q["to"], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d2)) to = d2;
        int mi;
        // Decimation target is clamped to 100..4000; the default is 1200 points when max is
        // absent or unparsable.
        if (q.ContainsKey("max") && int.TryParse(q["max"], out mi)) max = Math.Max(100, Math.Min(4000, mi));
        string json = scope.WebJson(from, to, max);
        // The WebJson text is spliced in after the run flag inside the same braces, so it has to
        // be a run of members without outer braces of its own.
        return "{\"ok\":true,\"run\":" + (tripRun ? "true" : "false") + "," + json + "}";
    }

    // список прошлых логов графиков — CSV из «Рабочий стол\graphs», до 40 самых свежих;
    // имя потом передаётся в ?triplog= (путь собирается свой)
    private string ApiGraphLogs() {
        System.Text.StringBuilder sb = new System.Text.StringBuilder("{\"ok\":true,\"logs\":[");
        try {
            string dir = System.IO.Path.Combine(DesktopRoot(), "graphs");
            if (System.IO.Directory.Exists(dir)) {
                string[] fs = System.IO.Directory.GetFiles(dir, "*.csv");
                // Newest first: b is compared with a on last write time, and the 40-file cap below
                // is applied after sorting, so the freshest logs are the ones kept.
                System.Array.Sort(fs, delegate(string a, string b) {
                    return System.IO.File.GetLastWriteTimeUtc(b).CompareTo(System.IO.File.GetLastWriteTimeUtc(a));
                });
                for (int i = 0; i < fs.Length && i < 40; i++) {
                    if (i > 0) sb.Append(',');
                    System.IO.FileInfo fi = new System.IO.FileInfo(fs[i]);
                    // kb is whole kilobytes by integer division, so 1500 bytes gives 1 and
                    // anything under 1024 gives 0; date is the local last write time to the
                    // minute.
                    sb.Append("{\"name\":").Append(JStr(fi.Name)).Append(",\"kb\":").Append(fi.Length / 1024)
                      .Append(",\"date\":").Append(JStr(fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"))).Append('}');
                }
            }
        } catch (System.Exception ex) { return "{\"ok\":false,\"error\":" + JStr("список логов не прочитан: " + ex.Message) + "}"; }
        return sb.Append("]}").ToString();
    }

    // графиковые команды — через UiPost в потоке окна, ожидание до 5 с
    private string ApiSetGraph(System.Collections.Generic.Dictionary<string, string> q, System.Collections.Generic.List<string> done) {
        // null means the query carries no graph command at all; otherwise the result is "" on
        // success or an ok:false JSON error.
        if (!q.ContainsKey("tripmode") && !q.ContainsKey("trippreset") && !q.ContainsKey("tripcheck") &&
            !q.ContainsKey("tripsolo") && !q.ContainsKey("tripgroup") && !q.ContainsKey("tripall") && !q.ContainsKey("triplog")) return null;
        string err = null;
        IAsyncResult ia;
        // Keys are handled in the fixed order below; the first failing key sets err and returns,
        // so later keys are skipped while earlier ones stay applied and listed in done.
        bool posted = UiPost(delegate() {
            try {
                if (q.ContainsKey("tripmode")) {
                    int mj;
                    if (!int.TryParse(q["tripmode"], out mj) || mj < 0 || mj > 2) { err = "tripmode 0..2"; return; }
                    if (cmbTripMode.SelectedIndex != mj) cmbTripMode.SelectedIndex = mj;
                    done.Add("tripmode=" + mj);
                }
                if (q.ContainsKey("trippreset")) {
                    int pj;
                    if (!int.TryParse(q["trippreset"], out pj) || pj < 0 || pj > 2) { err = "trippreset 0..2"; return; }
                    // Assigning the index that is already selected changes nothing, so in that
                    // case ApplyTripPreset is called directly to reapply the preset.
                    if (cmbTripPreset.SelectedIndex != pj) cmbTripPreset.SelectedIndex = pj;
                    else ApplyTripPreset(pj);
                    done.Add("trippreset=" + pj);
                }
                if (q.ContainsKey("tripcheck")) {
                    string nm = q["tripcheck"];
                    // on is shared by tripcheck and tripgroup: absent or any value other than "0"
                    // checks, "0" unchecks.
                    bool on = !q.ContainsKey("on") || q["on"] != "0";
                    int j = clbTrip.Items.IndexOf(nm);
                    if (j < 0) { err = "нет такого параметра"; return; }
                    clbTrip.SetItemChecked(j, on);
                    done.Add("tripcheck=" + nm);
                }
                if (q.ContainsKey("tripsolo")) {
                    string nm = q["tripsolo"];
                    int j = clbTrip.Items.IndexOf(nm);
                    if (j < 0) { err = "нет такого параметра"; return; }
                    // Solo leaves exactly item j checked and unchecks every other item.
                    for (int k = 0; k < clbTrip.Items.Count; k++) clbTrip.SetItemChecked(k, k == j);
                    done.Add("tripsolo=" + nm);
                }
                if (q.ContainsKey("tripgroup")) {
                    string g = q["tripgroup"];
                    bool on = !q.ContainsKey("on") || q["on"] != "0";
                    int cnt = 0;
                    for (int k = 0; k < clbTrip.Items.Count; k++)
                        if (TripGroupOf(clbTrip.Items[k].ToString()) == g) { clbTrip.SetItemChecked(k, on); cnt++; }
                    if (cnt == 0) { err = "нет такой группы"; return; }
                    done.Add("tripgroup=" + g);
                }
                if (q.ContainsKey("tripall")) {
                    // tripall unchecks everything for "0" and checks everything for any other
                    // value.
                    bool on = q["tripall"] != "0";
                    for (int k = 0; k < clbTrip.Items.Count; k++) clbTrip.SetItemChecked(k, on);
                    done.Add("tripall=" + (on ? "1" : "0"));
                }
                if (q.ContainsKey("triplog")) {
                    if (busy || tripRun) { err = "идёт запись/операция — лог не открыт"; return; }
                    string lf = System.IO.Path.GetFileName(q["triplog"]);   // только имя — путь собирается свой
                    // GetFileName keeps only the last path segment, so "..\\x.csv" becomes "x.csv"
                    // and the lookup stays inside the graphs folder.
                    string p = System.IO.Path.Combine(System.IO.Path.Combine(DesktopRoot(), "graphs"), lf);
                    if (!System.IO.File.Exists(p)) { err = "нет такого лога"; return; }
                    try { LoadTripCsv(p); done.Add("triplog=" + lf); }
                    catch (System.Exception ex) { err = "лог не открылся: " + ex.Message; }
                }
            } catch (System.Exception ex) { err = ex.Message; }
        }, out ia);
        if (!posted) return "{\"ok\":false,\"error\":\"окно программы недоступно\"}";
        // The wait is capped at 5 s; a slow CSV load still running then is reported as not finished,
        // and err and done are no longer read.
        if (ia != null && !ia.AsyncWaitHandle.WaitOne(5000)) return "{\"ok\":false,\"error\":\"окно программы занято — команда ещё выполняется\"}";
        if (err != null) return "{\"ok\":false,\"error\":" + JStr(err) + "}";
        return "";
    }
}
