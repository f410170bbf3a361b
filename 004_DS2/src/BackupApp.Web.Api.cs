using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows;
using System.Text;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;
using Windows.Storage.Streams;

partial class BackupApp : Form {
    // ---------- мост с веб-мордой: контракт /api/* ----------
    WebResp WebApi(WebReq r, string name) {
        // Checks run cheapest first, and the token is checked only after path, method and content
        // type pass, so a bad request gets 404/405/415 before any 401.
        if (Array.IndexOf(WEB_API, name) < 0) return WebResp.Err(404, "нет такого пути (см. /api/ops)");
        bool post = Array.IndexOf(WEB_POST, name) >= 0;
        if (post && r.Method != "POST") return WebResp.Err(405, "только POST: " + name);
        if (!post && r.Method != "GET") return WebResp.Err(405, "только GET: " + name);
        // Substring match, so "application/json; charset=utf-8" passes.
        if (post && r.Head("Content-Type").ToLowerInvariant().IndexOf("application/json") < 0) return WebResp.Err(415, "нужен Content-Type: application/json");
        if (!WebTokenOk(r)) {
            WebDenyLog("нет ключа доступа", r);
            return WebResp.Err(401, "нет ключа доступа — откройте " + WebUrl());
        }
        // Updated only after the token is accepted, so rejected requests never count as browser
        // activity.
        lastWebPoll = Environment.TickCount;
        // A body of two characters or less, such as "{}", has no fields worth parsing.
        if (post && r.Body.Length > 2) {
            foreach (string f in WEB_BODY_FIELDS) {
                // Query string wins: a body field is copied only when the same key is absent from
                // r.Q, and empty values are never copied.
                if (!r.Q.ContainsKey(f)) { string v = WebJsonField(r.Body, f); if (!string.IsNullOrEmpty(v)) r.Q[f] = v; }
            }
        }
        if (post)
            Log("[ВЕБ] " + name + (r.RawQuery.Length > 0 ? "?" + WebCut(r.RawQuery) : "") + "  — команда из браузера");
        // ApiHandle gets the same route name with a leading slash, plus the merged parameter map.
        return WebResp.Json(ApiHandle("/" + name, r.Q));
    }

    // ---------- страницы и ассеты ----------
    WebResp WebPage(WebReq r, string name) {
        if (r.Method != "GET") return WebResp.Err(405, "только GET");
        // An empty path maps to index.html.
        if (name.Length == 0) name = "index.html";
        string mime;
        byte[] body = WebAsset(name, out mime);
        if (body == null) return WebResp.Err(404, "нет такого файла");
        if (name == "index.html") {
            // Placeholders are replaced only in index.html, so other assets are served byte for
            // byte; a null token becomes an empty string.
            string html = Encoding.UTF8.GetString(body).Replace("__DIAGNOST_TOKEN__", webToken ?? "").Replace("__DIAGNOST_MODE__", apiMode.ToString()).Replace("__DIAGNOST_VER__", System.Windows.Forms.Application.ProductVersion);
            body = Encoding.UTF8.GetBytes(html);
            FLog("[ВЕБ] страница открыта (" + r.Host + ")");
        }
        return WebResp.Raw(200, mime, body);
    }
    void WebNewToken() {
        // 16 random bytes become 32 lowercase hex characters, e.g. byte 0x0A becomes "0a".
        byte[] b = new byte[16];
        using (System.Security.Cryptography.RNGCryptoServiceProvider g = new System.Security.Cryptography.RNGCryptoServiceProvider())
            g.GetBytes(b);
        StringBuilder sb = new StringBuilder(32);
        foreach (byte c in b) sb.Append(c.ToString("x2"));
        webToken = sb.ToString();
    }
    bool WebHostOk(string host) {
        if (string.IsNullOrEmpty(host)) return false;
        string h = host.Trim().ToLowerInvariant();
        string p = ":" + webPort;
        // With webPort 8080, "LOCALHOST:8080 " passes after trim and lowercasing, while
        // "localhost" and "localhost:80" fail.
        return h == "diagnost.localhost" + p || h == "localhost" + p || h == "127.0.0.1" + p || h == "[::1]" + p;
        // Host = одно из наших имён И РОВНО наш порт: конфликт порта (веб-служба иного инструмента) не проходит
    }
    // ---------- ключ веб-морды: случайный токен со СТАРТА, в заголовке ----------
    // Сохранение в конфиге переживало перезагрузку = тот же секрет навсегда: любая вредоносная вкладка
    // могла тихо дёргать железные тесты. Токен присылается только странице, открытой после запуска.
    bool WebTokenOk(WebReq r) {
        string h = r.Head("X-Diagnost-Token");
        // A missing token or a length mismatch fails at once; only equal-length headers reach the
        // loop.
        if (webToken == null || h.Length != webToken.Length) return false;
        int d = 0;
        // Every character is XOR-ed and OR-ed into d without stopping early, so d stays 0 only if
        // all characters match.
        for (int i = 0; i < h.Length; i++) d |= h[i] ^ webToken[i];
        return d == 0;
    }
    static bool WebFetchOk(WebReq r) {
        string s = r.Head("Sec-Fetch-Site").ToLowerInvariant();
        // An absent header or "none" or "same-origin" is accepted; "same-site" and "cross-site"
        // are not.
        return s.Length == 0 || s == "none" || s == "same-origin";
    }

    // ---------- сервисные функции без ?job: кнопки (регистрация АКБ…) ----------
    string ApiSvcDefsJson() {
        StringBuilder sb = new StringBuilder("{\"ok\":true,\"defs\":[");
        // The two built-in definitions come first, then each SvcDefs row, which must hold six
        // strings in the order id, name, mod, key, desc, risk.
        SvcDefJson(sb, "battreg", "Регистрация АКБ", "D_MOTOR", "BATT", "После замены батареи — кузова с IBS / Power Management (E60+, F/G). Типовые job'ы: STEUERN_BATT_REGISTRIEREN, STEUERN_BATTERIE_TAUSCHEN, STEUERN_BATTERIETAUSCH_REGISTRIEREN. Если у job'а есть параметры — в них ёмкость (Ah) и тип (AGM / EFB); у многих дизелей (M57) параметров нет.", "С");
        SvcDefJson(sb, "dpfregen", "Прожиг сажевого фильтра (принудительная регенерация)", "D_MOTOR", "REGENERATION", "Двигатель ПРОГРЕТ и РАБОТАЕТ, топлива больше 1/4 бака, на улице (выхлоп очень горячий, возможен дым), не глушить 10–30 мин. Обычно STEUERN_REGENERATION_CSF / STEUERN_…_REGENERATION. Контроль — «Сажевый фильтр»: перепад давления и масса сажи должны упасть.", "В");
        foreach (string[] d in SvcDefs) SvcDefJson(sb, d[0], d[1], d[2], d[3], d[4], d[5]);
        return sb.Append("]}").ToString();
    }
    void SvcDefJson(StringBuilder sb, string id, string name, string mod, string key, string desc, string risk) {
        // A '[' at the end means no element has been written yet, so only later elements get a
        // leading comma.
        if (sb[sb.Length - 1] != '[') sb.Append(',');
        sb.Append("{\"id\":").Append(JStr(id)).Append(",\"name\":").Append(JStr(name))
          .Append(",\"mod\":").Append(JStr(mod)).Append(",\"key\":").Append(JStr(key))
          .Append(",\"desc\":").Append(JStr(desc)).Append(",\"risk\":").Append(JStr(risk))
          .Append(",\"sgbd\":").Append(JStr(SvcResolveSgbd(mod))).Append('}');
    }
    string SvcResolveSgbd(string hint) {
        // Matching ignores case and surrounding spaces; null or blank input yields null.
        string m = (hint ?? "").Trim().ToUpperInvariant();
        if (m.Length == 0) return null;
        // Engine aliases go to the detected engineSgbd, falling back to "D_MOTOR" when none is
        // known.
        if (m == "D_MOTOR" || m == "DME" || m == "DDE") return engineSgbd ?? "D_MOTOR";
        object[][] mods = MODS;
        if (mods != null) foreach (object[] mm in mods) {
            string sg = (string)mm[1], nm = (string)mm[0];
            // The first MODS row whose SGBD name (index 1) or display name (index 0) contains the
            // hint wins, and the SGBD name is returned, e.g. "DSC" matches any row containing it.
            if (sg.ToUpperInvariant().Contains(m) || nm.ToUpperInvariant().Contains(m)) return sg;
        }
        // With no match the hint is returned unchanged, not trimmed or upper-cased.
        return hint;
    }
    // поиск job'ов блока без знания их имён
    string ApiFindJobs(string mod, string key) {
        // Checks that need no lock come first; the busy flag is taken only after they pass.
        if (elmMode || !File.Exists(WRAP)) return "{\"ok\":false,\"error\":\"режим OBD-II (ELM327) — сервисные функции EDIABAS недоступны\"}";
        string sgbd = SvcResolveSgbd(mod);
        if (string.IsNullOrEmpty(sgbd)) return "{\"ok\":false,\"error\":\"нужен ?mod=блок\"}";
        string kw = (key ?? "").Trim().ToUpperInvariant();
        if (probePaused) return "{\"ok\":false,\"error\":\"опрос шины на паузе — нажмите «Возобновить опрос»\",\"paused\":true}";
        // The check and the set happen under one lock, so two requests cannot both claim the bus;
        // EndBusy in the outer finally runs on every path after this.
        lock (_busyLock) { if (busy || op != 0) return "{\"ok\":false,\"error\":\"занято: идёт операция\",\"busy\":true}"; busy = true; }
        string err = null; List<string> found = new List<string>();
        // Used only when no keyword is given: any job name containing one of these fragments is
        // listed.
        string[] sig = { "STEUERN", "STELL", "AKTIV", "ANSTEU", "STG_", "_TEST", "TEST_", "SCHALT", "STEUER", "RESET", "ABGLEICH", "ANLERN", "KALIBR" };
        Ui(() => { ShowBusy("Ищу job'ы " + sgbd + (kw.Length > 0 ? " по слову " + kw : "") + "…"); });
        try {
            // The bus lock is waited on for up to 8 s; Monitor.Exit is reached only inside the
            // branch where TryEnter succeeded.
            if (!Monitor.TryEnter(_apiLock, 8000)) err = "шина занята фоновым опросом — повторите через несколько секунд";
            else try {
                if (!JobOk(sgbd, "_JOBS")) err = "блок не отдал список job'ов: " + SafeErr();
                else {
                    ushort sets; Ediabas.API.apiResultSets(out sets);
                    // Result sets are numbered from 1; a set without JOBNAME is skipped.
                    for (ushort s = 1; s <= sets; s++) {
                        string v;
                        if (!Ediabas.API.apiResultText(out v, "JOBNAME", s, "")) continue;
                        string up = v.Trim().ToUpperInvariant();
                        bool ok = false;
                        // A keyword replaces the signature list instead of adding to it, e.g.
                        // "BATT" lists STEUERN_BATT_REGISTRIEREN but not STEUERN_REGENERATION_CSF.
                        if (kw.Length > 0) ok = up.Contains(kw);
                        else foreach (string t in sig) if (up.Contains(t)) { ok = true; break; }
                        if (ok) found.Add(v.Trim());
                    }
                    found.Sort();
                }
            } catch (Exception ex) { err = ex.Message; }
            finally { Monitor.Exit(_apiLock); }
        } finally { EndBusy(); }
        FLog("[ВЕБ] findjobs " + sgbd + " '" + kw + "' → " + (err != null ? err : found.Count.ToString()));
        if (err != null) return "{\"ok\":false,\"error\":" + JStr(err) + ",\"sgbd\":" + JStr(sgbd) + "}";
        StringBuilder sb = new StringBuilder("{\"ok\":true,\"sgbd\":").Append(JStr(sgbd)).Append(",\"jobs\":[");
        for (int i = 0; i < found.Count; i++) {
            if (i > 0) sb.Append(',');
            // The writes flag comes from JobWrites on the upper-cased name, while the listed name
            // keeps its original case.
            sb.Append("{\"job\":").Append(JStr(found[i])).Append(",\"writes\":").Append(JobWrites(found[i].ToUpperInvariant()) ? "true" : "false").Append('}');
        }
        return sb.Append("]}").ToString();
    }
    void OnThemeClick(object s, EventArgs e) {
        ToggleTheme();
    }
    void OnChassisChanged(object s, EventArgs e) {
        if (suppressProfile) return;
        string p = cmbChassis.SelectedItem as string; if (p == null) return;
        // While busy the selection snaps back to currentProfile; suppressProfile makes the change
        // event raised by that assignment return at the top.
        if (busy) { suppressProfile = true; cmbChassis.SelectedItem = currentProfile; suppressProfile = false; return; }
        ApplyProfile(p);
    }
    void OnBrandChanged(object s, EventArgs e) {
        string brand;
        ElmBrandPick(cmbBrand.SelectedItem as string, out brand);
        elmBrandManual = brand;
        UpdateVehicleLine();
    }
    void OnDetectClick(object s, EventArgs e) { DetectNow(); }
    void OnHeaderResize(object s, EventArgs e) { LayoutHeader(); }
    void OnStopClick(object s, EventArgs e) {
        // lastOp is captured before the flags change, so the log names the operation that was
        // running.
        int curOp = lastOp;
        // Only flags are set here; running loops see them and finish the current block, which is
        // why the label says it is waiting.
        scanStop = true; liveMonRun = false; tripRun = false;
        btnStop.Enabled = false;
        if (lblActivity != null) lblActivity.Text = "останавливаю — дожидаюсь текущего блока…";
        FLog("[СТОП] нажат пользователем (операция " + curOp + ")");
    }
    void OnLogsClick(object s, EventArgs e) { OpenLogs(); }
    void OnHistoryClick(object s, EventArgs e) { ShowSessionHistory(); }
    void OnFormShown(object s, EventArgs e) { UpdateVehicleLine(); UpdateResponsive(); }
    void OnFormResize(object s, EventArgs e) {
        UpdateResponsive();
    }
    void OnFormClosing(object s, FormClosingEventArgs e) {
        int lo = lastOp;
        // For these operation numbers the dialog warns of a write in progress; other busy
        // operations close without asking.
        if (busy && (lo == 4 || lo == 9 || lo == 18 || lo == 19 || lo == 20 || lo == 26)) {
            DialogResult cf = MsgBoxFront("Сейчас идёт ЗАПИСЬ в блок / активация узла.\nЗакрытие программы оборвёт её без отката — блок может остаться в неопределённом состоянии.\n\nВсё равно закрыть?", "Идёт запись!", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
			// Declining cancels the close and clears trayExit.
			if (cf != DialogResult.Yes) { trayExit = false; e.Cancel = true; return; }
        }
        // Background workers get their stop flags before the web server and tray icon are torn
        // down.
        actStopReq = true; stop = true;

        WebStop();
        TrayDispose();
}
}
