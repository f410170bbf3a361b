/*
 * Applies coding-function edits sent over the web: funmod selects a module, funvar a variant, and
 * fun with val stages or unstages a value for one function in mapPending, after which
 * UpdateFunPending runs. The edits run on the window thread through UiPost and are refused
 * outright while busy or op is nonzero. The caller gets null when none of these keys is present,
 * "" on success or an ok:false JSON error.
 */
using System;

internal partial class BackupApp {
    private string ApiSetFun(System.Collections.Generic.Dictionary<string, string> q, System.Collections.Generic.List<string> done) {
        if (!q.ContainsKey("funmod") && !q.ContainsKey("funvar") && !q.ContainsKey("fun")) return null;
        if (busy || op != 0) return "{\"ok\":false,\"error\":\"идёт операция — кодирование не трогаю\"}";
        string err = null;
        IAsyncResult ia;
        bool posted = UiPost(delegate() {
            try {
                if (q.ContainsKey("funmod")) {
                    string want = q["funmod"];
                    int modIdx = cmbFunMod.Items.IndexOf(want);
                    if (modIdx < 0) { err = "нет такого модуля (см. /api/fun)"; return; }
                    if (cmbFunMod.SelectedIndex != modIdx) cmbFunMod.SelectedIndex = modIdx;
                    done.Add("funmod=" + want);
                }
                if (q.ContainsKey("funvar")) {
                    int varIdx;
                    // funVars and editFns are read at this point, after any module or variant
                    // selection made earlier in the same request.
                    if (!int.TryParse(q["funvar"], out varIdx) || funVars == null || varIdx < 0 || varIdx >= funVars.Count) { err = "нет такого варианта"; return; }
                    if (cmbFunVar.SelectedIndex != varIdx) cmbFunVar.SelectedIndex = varIdx;
                    done.Add("funvar=" + varIdx);
                }
                if (q.ContainsKey("fun")) {
                    int fnIdx;
                    if (!int.TryParse(q["fun"], out fnIdx) || editFns == null || fnIdx < 0 || fnIdx >= editFns.Count) { err = "нет такой функции"; return; }
                    CFn fn = editFns[fnIdx];
                    string nm = q.ContainsKey("val") ? q["val"] : "";
                    // An empty val, MAP_KEEP or MAP_OTHER removes the function from mapPending
                    // instead of staging a value.
                    if (string.IsNullOrEmpty(nm) || nm == MAP_KEEP || nm == MAP_OTHER) { mapPending.Remove(fn); }
                    else {
                        CVal v = null;
                        foreach (CVal cv in fn.vals) if (cv.name == nm) { v = cv; break; }
                        if (v == null) { err = "нет такого значения у функции"; return; }
                        byte[] cb = null; bool have = fn.blk != null && mapBlockCur.TryGetValue(fn.blk, out cb);
                        int off = fn.blk != null ? fn.addr - fn.blk.bas : -1;
                        // nochange holds only for kind 0, with the current block bytes at hand and
                        // off inside them; it compares whether the masked bits are clear now with
                        // whether the chosen value's masked is 0. Example: mask 0x04 with cb[off]
                        // 0x05 and v.masked 0x04 are both set, so the pending entry is dropped.
                        // Other kinds are always staged.
                        bool nochange = fn.kind == 0 && have && off >= 0 && off < cb.Length &&
                            (((cb[off] & fn.mask) == 0) == (v.masked == 0));
                        if (nochange) mapPending.Remove(fn); else mapPending[fn] = v;
                    }
                    UpdateFunPending();
                    done.Add("fun=" + fnIdx);
                }
            } catch (System.Exception ex) { err = ex.Message; }
        }, out ia);
        if (!posted) return "{\"ok\":false,\"error\":\"окно программы недоступно\"}";
        // The wait is capped at 3 s; an edit still running then is reported as not finished, and
        // err and done are no longer read.
        if (ia != null && !ia.AsyncWaitHandle.WaitOne(3000)) return "{\"ok\":false,\"error\":\"окно программы занято — команда ещё выполняется\"}";
        if (err != null) return "{\"ok\":false,\"error\":" + JStr(err) + "}";
        return "";
    }
}
