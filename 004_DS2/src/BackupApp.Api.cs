/*
 * Serves a local JSON API for a diagnostic Windows form and runs a background self-updater.
 * ApiHandle maps a request path to a handler, and every branch returns a JSON string, with
 * failures reported as ok:false plus an error text. Reads are answered directly, while actions on
 * the window or the bus are handed as delegates to Ui or UiPost and are gated by the busy, op,
 * probePaused and apiMode fields. ApiJobRun runs one read-only EDIABAS job while holding the busy
 * flag and the _apiLock monitor, then reports to the test log and history. UpdateStart starts
 * UpdateLoop, which periodically calls UpdateCheck to fetch metadata, compare versions, download
 * under a size cap, verify SHA-256 and an RSA signature, and swap the exe on disk, leaving the old
 * file for UpdateCleanOld on the next start.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Media;
using Microsoft.Win32;
using System.Windows.Forms;
using Windows.Devices.Enumeration;



partial class BackupApp : Form
{
    /// <summary>
    /// A null path is treated as "/", trailing slashes are trimmed and the path is lower-cased, so
    /// "/STATUS/" reaches "/status". Query values are read only after ContainsKey, so a missing key
    /// falls back to a default or an error reply instead of throwing.
    /// </summary>
    string ApiHandle(string path, Dictionary<string, string> q)
    {
        switch ((path ?? "/").TrimEnd('/').ToLowerInvariant())
        {
            // The empty label is what "/" and a null path become after TrimEnd('/').
            case "": case "/help": case "/ops":
            {
                StringBuilder oh = new StringBuilder("{\"ok\":true,\"mode\":");
                // apiMode is written as a bare number. The endpoint list is fixed text, and the
                // commands array that follows is built from apiCmds so a client can see which
                // commands carry write=true and so need apiMode 2.
                oh.Append(apiMode).Append(",\"endpoints\":[" +
                    "\"GET /api/status\",\"GET /api/ops\"," +
                    "\"GET /api/out?tab=info|errors|test\"," +
                    "\"GET /api/errors\",\"GET /api/fault?code=[&sgbd=]\"," +
                    "\"GET /api/acts\",\"GET /api/profiles\"," +
                    "\"GET /api/history[?vin=]\",\"GET /api/errsnaps?vin=\",\"GET /api/errsnap?vin=&id=\"," +
                    "\"GET /api/wait?sec=N\",\"GET /api/live\",\"GET /api/svcdefs\",\"POST /api/findjobs?mod=&key=\"," +
                    "\"POST /api/run?cmd=NAME\"," +
                    "\"POST /api/job?sgbd=&job=&arg= (только читающие job'ы)\"," +
                    "\"POST /api/link?url=http://diagnost/…\"," +
                    "\"POST /api/stop\"," +
                    "\"POST /api/set?waitmode=0..2\"," +
                    "\"POST /api/set?profile=NAME\",\"POST /api/set?probe=0|1\",\"POST /api/set?adapter=<id>|auto[&as=kline]\"" +
                "],\"commands\":[");
                for (int i = 0; i < apiCmds.Count; i++)
                {
                    // A comma goes before each element except the first, so the array stays valid
                    // JSON.
                    if (i > 0) oh.Append(',');
                    oh.Append("{\"name\":").Append(JStr(apiCmds[i].name)).Append(",\"write\":").Append(apiCmds[i].write ? "true" : "false")
                      .Append(",\"about\":").Append(JStr(apiCmds[i].about)).Append('}');
                }
                return oh.Append("]}").ToString();
            }
            case "/status": return ApiStatusJson();
            case "/live":   return ApiLiveJson();
            case "/svcdefs": return ApiSvcDefsJson();
            // mod becomes null when absent, while key defaults to an empty string.
            case "/findjobs": return ApiFindJobs(q.ContainsKey("mod") ? q["mod"] : null, q.ContainsKey("key") ? q["key"] : "");
            case "/errors": return ApiErrorsJson();
            case "/fault":  return ApiFaultJson(q);
            case "/acts":   return ApiActsJson();
            case "/history": return ApiHistoryJson(q);
            case "/errsnaps": return ApiErrSnapsJson(q);
            case "/errsnap": return ApiErrSnapJson(q);
            case "/fun":    return ApiFunJson();
            case "/fundry": return ApiFunDryJson();
            case "/graph":  return ApiGraphJson();
            case "/graphdata": return ApiGraphData(q);
            case "/graphlogs": return ApiGraphLogs();
            case "/ai": return ApiAiJson();
            case "/aiask": return ApiAiAsk(q);
            case "/aiclear": return ApiAiClear();
            case "/aidialogs": return ApiAiDialogs();
            case "/aiopen": return ApiAiOpen(q);
            case "/aidel": return ApiAiDel(q);
            case "/out": return ApiOutJson(q.ContainsKey("tab") ? q["tab"] : null);
            case "/profiles": {
                // Outside BMW mode the list holds car brands: the auto entry comes first, and
                // "current" is the manual brand, or the auto entry when none is set. In BMW mode
                // it lists chassis profiles in profileOrder, and a null profileOrder gives an
                // empty array.
                bool brand = !BmwMode();
                var pb = new System.Text.StringBuilder("{\"ok\":true,\"kind\":\"" + (brand ? "brand" : "chassis") + "\",\"current\":"
                    + JStr(brand ? (elmBrandManual ?? ElmBrandAuto) : currentProfile) + ",\"profiles\":[");
                // Only the chassis branch uses this flag; the brand branch always writes the auto
                // entry first and then prefixes every further brand with a comma.
                bool first = true;
                if (brand) {
                    pb.Append(JStr(ElmBrandAuto));
                    foreach (string b in ElmBrands) pb.Append(',').Append(JStr(b));
                } else if (profileOrder != null) {
                    foreach (string k in profileOrder) {
                        if (!first) pb.Append(',');
                        first = false;
                        pb.Append(JStr(k));
                    }
                }
                return pb.Append("]}").ToString();
            }
            // The reply does not check the delegate's outcome; it reports stopped as soon as Ui
            // returns and the log line is written.
            case "/stop": Ui(delegate
            {
                scanStop = true;
                liveMonRun = false;
                tripRun = false;
                if (btnStop != null) btnStop.Enabled = false;
            });
            FLog("[ВЕБ] стоп");
            return "{\"ok\":true,\"stopped\":true}";
            case "/set":
            {
                // Keys are handled in a fixed order: fun, graph, aictx, waitmode, probe, profile,
                // adapter. The first error returns at once, and settings already applied in the
                // same request stay applied. For example, with ?waitmode=1&profile=bad, waitmode
                // is changed and saved before the profile error is returned.
                List<string> applied = new List<string>();
                string gErr = ApiSetFun(q, applied);
                if (!string.IsNullOrEmpty(gErr)) return gErr;
                gErr = ApiSetGraph(q, applied);            // переключатели графика/логов
                if (!string.IsNullOrEmpty(gErr)) return gErr;
                if (q.ContainsKey("aictx")) {               // переключатель: подмес данных в ИИ
                    // Any value other than exactly "0", including an empty one, turns the switch
                    // on.
                    bool on = q["aictx"] != "0";
                    Ui(delegate { if (chkAiCtx != null) chkAiCtx.Checked = on; });
                    applied.Add("aictx=" + (on ? 1 : 0));
                }
                if (q.ContainsKey("waitmode"))
                {
                    int wm;
                    // Only valid indexes into WAIT_MS are accepted; a non-number or an
                    // out-of-range value returns an error without changing anything.
                    if (int.TryParse(q["waitmode"], out wm) && wm >= 0 && wm < WAIT_MS.Length)
                    {
                        waitMode = wm;
                        SetPut("waitmode", wm.ToString());   // переживает перезапуск
                        Ui(delegate { if (cmbWait != null && cmbWait.SelectedIndex != wm) cmbWait.SelectedIndex = wm; });
                        applied.Add("waitmode=" + wm);
                    }
                    else return "{\"ok\":false,\"error\":\"waitmode 0..2\"}";
                }
                if (q.ContainsKey("probe"))
                {
                    // Only exactly "0" pauses the bus probe; any other value resumes it. The log
                    // and tray are touched only when the state actually changes, but the key is
                    // always reported as applied.
                    bool pause = q["probe"] == "0";
                    if (probePaused != pause)
                    {
                        probePaused = pause;
                        FLog("[ВЕБ] опрос шины " + (pause ? "поставлен на паузу" : "возобновлён") + " из браузера");
                        Ui(delegate { TrayUpdateProbeItem(); });
                    }
                    applied.Add("probe=" + (pause ? "0" : "1"));
                }
                if (q.ContainsKey("profile"))
                {
                    if (!BmwMode())
                    {
                        // OBD-II-режим: выбирается марка, профиль шасси не применяется.
                        string brand;
                        // ElmBrandPick returns the resolved brand. A null elmBrandManual
                        // means the brand comes from the VIN, as the log line shows.
                        if (!ElmBrandPick(q["profile"], out brand)) return "{\"ok\":false,\"error\":\"нет такой марки (см. /profiles)\"}";
                        elmBrandManual = brand;
                        // After a brand change, the vehicle line is redrawn and the hybrid
                        // button's visibility is recomputed for the new brand.
                        Ui(delegate { UpdateVehicleLine(); if (btnElmHv != null) btnElmHv.Visible = elmUiOn && ElmHybridFamily(); });
                        FLog("[ВЕБ] марка выбрана вручную: " + (elmBrandManual ?? "(по VIN)"));
                        applied.Add("profile=" + q["profile"]);
                    }
                    else
                    {
                        string name = q["profile"];
                        // A chassis profile must exist in profiles, and no operation may be
                        // running, before a change is attempted.
                        if (profiles == null || !profiles.ContainsKey(name)) return "{\"ok\":false,\"error\":\"нет такого профиля (см. /profiles)\"}";
                        if (busy || op != 0) return "{\"ok\":false,\"error\":\"идёт операция — профиль не меняю\"}";
                        IAsyncResult done = null;
                        // ApplyProfile runs in the posted delegate. The combo box is only set if
                        // currentProfile really became the requested name; suppressProfile is
                        // raised around that assignment, and an exception from it is swallowed.
                        if (!UiPost(delegate
                        {
                            ApplyProfile(name);
                            if (currentProfile == name) { suppressProfile = true; try { cmbChassis.SelectedItem = name; } catch { } suppressProfile = false; }
                        }, out done)) return "{\"ok\":false,\"error\":\"окно программы недоступно — профиль не сменён\"}";
                        // The wait is capped at 2 s. If the delegate has not finished by then, the
                        // comparison below still sees the old profile and the request reports
                        // failure.
                        if (done != null) done.AsyncWaitHandle.WaitOne(2000);
                        if (currentProfile != name) return "{\"ok\":false,\"error\":\"профиль не сменён (идёт операция)\"}";
                        applied.Add("profile=" + name);
                    }
                }
                if (q.ContainsKey("adapter"))
                {
                    // A null or blank value is rejected. "auto" is matched without regard to case
                    // and clears the pinned adapter.
                    string v = (q["adapter"] ?? "").Trim();
                    if (v.Length == 0) return "{\"ok\":false,\"error\":\"нужен ?adapter=<id> или auto (см. /status adapters[])\"}";
                    if (string.Equals(v, "auto", StringComparison.OrdinalIgnoreCase))
                    {
                        pinnedId = null;                    // авто
                        SetPut("adapter", "auto");
                        applied.Add("adapter=auto");
                    }
                    else
                    {
                        // явный ?as=kline — перевести com-слот в режим K-Line (HEX-KKL)
                        if (q.ContainsKey("as"))
                        {
                            if (!string.Equals(q["as"], "kline", StringComparison.OrdinalIgnoreCase))
                                return "{\"ok\":false,\"error\":\"as=kline — единственное значение\"}";
                            if (!v.StartsWith("com:", StringComparison.OrdinalIgnoreCase))
                                return "{\"ok\":false,\"error\":\"as=kline только для слота com:COMx\"}";
                            // Substring(4) drops the four-character "com:" prefix, so "com:com3"
                            // stores "COM3" as the K-Line port. The as key is only looked at for
                            // non-auto values.
                            kklPort = v.Substring(4).ToUpperInvariant();
                            SetPut("klineport", kklPort);
                            SetSlotKind(v, AdapterKind.Kkl);
                            applied.Add("kkl=" + kklPort);
                        }
                        pinnedId = v;
                        SetPut("adapter", v);
                        applied.Add("adapter=" + v);
                    }
                    FLog("[ВЕБ] адаптер: " + (pinnedId ?? "авто"));
                }
                // A request with no known keys still logs and returns ok:true with an empty
                // applied string.
                FLog("[ВЕБ] set " + string.Join(", ", applied.ToArray()));
                return "{\"ok\":true,\"applied\":" + JStr(string.Join(", ", applied.ToArray())) + "}";
            }
            case "/wait":
            {
                int sec;
                // A missing or non-numeric sec defaults to 60, and the value is then clamped to
                // 1..900. For example, sec=0 waits up to 1 s and sec=5000 waits up to 900 s.
                if (!q.ContainsKey("sec") || !int.TryParse(q["sec"], out sec)) sec = 60;
                if (sec < 1) sec = 1; if (sec > 900) sec = 900;         // ждём не дольше 15 мин
                Stopwatch sw = Stopwatch.StartNew();
                while (busy && sw.Elapsed.TotalSeconds < sec) Thread.Sleep(200);
                // busy:true in the reply means the wait ran out while still busy. waitedSec is
                // truncated to whole seconds.
                return "{\"ok\":true,\"busy\":" + (busy ? "true" : "false") + ",\"waitedSec\":" + (int)sw.Elapsed.TotalSeconds + "}";
            }
            case "/run":
            {
                string cname = q.ContainsKey("cmd") ? q["cmd"] : null;
                if (string.IsNullOrEmpty(cname)) return "{\"ok\":false,\"error\":\"нужен ?cmd=имя (см. /ops)\"}";
                ApiCmd c = null;
                // Commands are matched by name without regard to case, and the first match wins.
                foreach (ApiCmd a in apiCmds)
                    if (string.Equals(a.name, cname, StringComparison.OrdinalIgnoreCase)) { c = a; break; }
                if (c == null) return "{\"ok\":false,\"error\":\"неизвестная команда (см. /ops)\"}";
                // Checks run in order: write permission, then bus pause, then busy. So a write
                // command under apiMode below 2 is refused even when the bus is idle.
                if (c.write && apiMode < 2) { FLog("[ВЕБ] отклонено (нужен testapi=2): " + c.name); return "{\"ok\":false,\"error\":\"пишущая операция запрещена: включите testapi=2\"}"; }
                if (probePaused) return "{\"ok\":false,\"error\":\"опрос шины на паузе — нажмите «Возобновить опрос»\",\"paused\":true}";
                if (busy || op != 0) return "{\"ok\":false,\"error\":\"занято: идёт операция\",\"busy\":true}";
                bool taken = false;
                IAsyncResult posted;
                if (!UiPost(delegate
                {
                    // busy and op are checked again on the delegate's side, because they may
                    // change between the check above and the moment the delegate runs.
                    if (busy || op != 0) { taken = false; return; }
                    if (c.write) { taken = ApiTestStart(c.name); return; }
                    // A read command starts at once, with no confirmation. Only write
                    // commands go through ApiTestStart.
                    c.run();                         // читающая команда — запуск без подтверждения
                    // A read command counts as taken only if running it set busy or op.
                    taken = busy || op != 0;
                }, out posted)) return "{\"ok\":false,\"error\":\"окно программы недоступно — команда не выполнена\"}";
                // If the delegate has not finished within 2 s, the reply is pending rather than a
                // failure, since the command may still be waiting in the window. When posted is
                // null there is no wait, and the result rests on taken alone.
                if (posted != null && !posted.AsyncWaitHandle.WaitOne(2000))
                    return "{\"ok\":true,\"pending\":" + JStr(c.name) + ",\"note\":\"ждём подтверждения в окне программы\"}";
                if (!taken) return "{\"ok\":false,\"error\":\"программа отклонила команду (занято или подтверждение не дано)\"}";
                FLog("[ВЕБ] запуск " + c.name);
                return "{\"ok\":true,\"started\":" + JStr(c.name) + ",\"busy\":true}";
            }
            case "/job":
            {
                // Адресные читающие job'ы с веба: контроллер, метод и аргумент.
                // ТОЛЬКО читающие: пишущие — через окно программы.
                string sgbd = q.ContainsKey("sgbd") ? (q["sgbd"] ?? "").Trim() : "";
                // All three parameters are trimmed. sgbd and job are required, and arg may be
                // empty.
                string job  = q.ContainsKey("job")  ? (q["job"]  ?? "").Trim() : "";
                string arg  = q.ContainsKey("arg")  ? (q["arg"]  ?? "").Trim() : "";
                if (sgbd.Length == 0 || job.Length == 0) return "{\"ok\":false,\"error\":\"нужны ?sgbd=&job=[&arg=]\"}";
                // The read-only filter runs before the pause and mode checks, so a write job is
                // refused and logged in every mode.
                if (!JobReadOnly(job)) { FLog("[ВЕБ] job отклонён (пишущий): " + sgbd + " " + job); return "{\"ok\":false,\"error\":\"только читающие job-ы; пишущие — через окно программы\"}"; }
                if (probePaused) return "{\"ok\":false,\"error\":\"опрос шины на паузе — нажмите «Возобновить опрос»\",\"paused\":true}";
                // EDIABAS jobs need the non-ELM mode and the file at WRAP to exist.
                if (elmMode || !File.Exists(WRAP))
                    return "{\"ok\":false,\"error\":\"режим OBD-II (ELM327) — job'ы EDIABAS недоступны\"}";
                return ApiJobRun(sgbd, job, arg);
            }
            case "/link":
            {
                string url = q.ContainsKey("url") ? q["url"] : null;
                // The URL must begin with the fixed link prefix, and the match is case-sensitive.
                // lp is the rest of the URL after that prefix.
                if (string.IsNullOrEmpty(url) || !url.StartsWith("http://diagnost/")) return "{\"ok\":false,\"error\":\"нужен ?url=http://diagnost/…\"}";
                string lp = url.Substring("http://diagnost/".Length);
                // Paths under act/, svc/, svcrun/ or cbsreset/, and exactly dpfregen, count as
                // writes and need apiMode 2.
                bool write = lp.StartsWith("act/") || lp.StartsWith("svc/") || lp.StartsWith("svcrun/") || lp.StartsWith("cbsreset/") || lp == "dpfregen";
                if (write && apiMode < 2) { FLog("[ВЕБ] отклонено (нужен testapi=2): " + lp); return "{\"ok\":false,\"error\":\"пишущая операция запрещена: включите testapi=2\"}"; }
                // While the bus probe is paused, write links are refused, and so are uw/ paths and
                // livemon.
                if ((write || lp.StartsWith("uw/") || lp == "livemon") && probePaused)
                    return "{\"ok\":false,\"error\":\"опрос шины на паузе — нажмите «Возобновить опрос»\",\"paused\":true}";
                IAsyncResult posted2;
                // HandleHttp runs in the posted delegate with the stripped path. "done" means the
                // delegate finished within 2 s, and "pending" means it had not yet finished.
                if (!UiPost(delegate { HandleHttp(lp, true); }, out posted2))
                    return "{\"ok\":false,\"error\":\"окно программы недоступно — команда не выполнена\"}";
                FLog("[ВЕБ] link " + lp);
                if (posted2 != null && !posted2.AsyncWaitHandle.WaitOne(2000))
                    return "{\"ok\":true,\"pending\":" + JStr(lp) + ",\"note\":\"ждём подтверждения в окне программы\"}";
                return "{\"ok\":true,\"done\":" + JStr(lp) + "}";
            }
            default: return "{\"ok\":false,\"error\":\"нет такого пути (см. /ops)\"}";
        }
    }
    static bool JobReadOnly(string job)
    {
        // The job name is trimmed and upper-cased. A null or blank name is never treated as
        // read-only.
        string x = (job == null) ? "" : job.Trim().ToUpperInvariant();
        if (x.Length == 0) return false;
        // пишущие/исполнительные: запись, очистка, установка, управление, программирование, сброс
        if (x.Contains("SCHREIBEN") || x.Contains("LOESCHEN") || x.Contains("STEUERN") ||
            x.Contains("PROGRAMMIER") || x.Contains("RESET") || x.Contains("AUFTRAG") ||
            x.Contains("FLASH") || x.StartsWith("START_") || x.StartsWith("STOP_")) return false;
        // Only names starting with STATUS_ or STAT_, ending with _LESEN or _INFO, or equal to
        // IDENT pass. For example, "IDENT_X" matches none of these and is refused.
        return x.StartsWith("STATUS_") || x.StartsWith("STAT_") || x.EndsWith("_LESEN") ||
               x.EndsWith("_INFO") || x == "IDENT";
    }

    /// <summary>Читающий job с веба (контроллер, метод, аргумент): все result-сеты —
    /// в журнал «Тест» и в ответ. Если идёт операция — отказ.</summary>
    string ApiJobRun(string sgbd, string job, string arg)
    {
        // The check and the set of busy happen together under _busyLock, so two concurrent web
        // requests cannot both start a job.
        lock (_busyLock) { if (busy || op != 0) return "{\"ok\":false,\"error\":\"занято: идёт операция\",\"busy\":true}"; busy = true; }
        string err = null, jstat = null;
        StringBuilder sets = new StringBuilder();
        // The test-log header records sgbd, job, the optional argument in brackets and the local
        // time.
        var log = new StringBuilder("=== [веб] " + sgbd + " : " + job + (arg.Length > 0 ? " [" + arg + "]" : "") + "   " + DateTime.Now.ToString("HH:mm:ss") + " ===\r\n");
        FLog("[ВЕБ] job " + sgbd + " " + job);
        Ui(delegate { ShowBusy("Читаю " + job + " (" + sgbd + ")…"); });
        // The outer finally always calls EndBusy. The monitor's try/finally belongs only to the
        // branch where TryEnter succeeded, so Monitor.Exit is never called without holding the
        // lock, and an exception from a job becomes err through the inner catch.
        try
        {
            // шина — общая: ждём её не дольше 8 с, иначе отказ.
            if (!Monitor.TryEnter(_apiLock, 8000))
            { err = "шина занята фоновым опросом — повторите через несколько секунд"; }
            else try
            {
                // There are at most two attempts. A retry happens only when the status contains
                // ERROR_ECU together with INCORRECT_RESPONSE, BUSY or REPEAT, and scanStop is not
                // set; there is a 150 ms pause before the second call.
                for (int at = 0; ; at++)                                       // ECU-отказ переходный → ровно 1 повтор
                {
                    Ediabas.API.apiJob(sgbd, job, arg, "");                    // сбой JOB'а = исключение (см. ниже)
                    // With no answer, the loop stops before any result sets are read, so sets
                    // stays empty.
                    if (!JobWait(WaitRead, true, sgbd + "/" + job)) { err = "нет ответа: " + SafeErr(); break; }
                    jstat = LastJobStatus();
                    if (jstat != null && jstat.IndexOf("ERROR_ECU", StringComparison.OrdinalIgnoreCase) >= 0) {
                        string up = jstat.ToUpperInvariant();
                        bool transient = up.Contains("INCORRECT_RESPONSE") || up.Contains("BUSY") || up.Contains("REPEAT");
                        if (transient && at < 1 && !scanStop) { FLog("[ВЕБ] " + sgbd + "/" + job + ": переходный отказ (" + jstat + ") — повторяю"); Thread.Sleep(150); continue; }
                        // A non-transient refusal, or a transient one on the second attempt, sets
                        // err but does not break. Result sets are still read and dumped, so the
                        // failure reply carries whatever the ECU returned.
                        err = "ЭБУ ответил отказом: " + jstat;
                    }
                    // The set index runs from 0 to nsets inclusive. For example, nsets=2 yields
                    // three objects (0, 1 and 2). If apiResultSets fails, set 0 is still read.
                    ushort nsets; if (!Ediabas.API.apiResultSets(out nsets)) nsets = 0;
                    for (ushort q = 0; q <= nsets; q++) {
                        if (sets.Length > 0) sets.Append(',');
                        sets.Append('{');
                        ushort cnt; if (!Ediabas.API.apiResultNumber(out cnt, q)) cnt = 0;
                        bool ffirst = true;
                        // Result indexes inside a set start at 1. A name that cannot be read or a
                        // value that comes back null is skipped, so an object may be empty.
                        for (ushort ri = 1; ri <= cnt; ri++)                   // пустые значения пропускаются
                        {
                            string nm = null;
                            if (!Ediabas.API.apiResultName(out nm, ri, q)) continue;
                            string fv = ResultValueText(nm, q);
                            if (fv == null) continue;
                            if (!ffirst) sets.Append(',');
                            ffirst = false;
                            sets.Append(JStr(nm)).Append(':').Append(JStr(fv));
                        }
                        sets.Append('}');
                    }
                    DumpResults(log);                                          // тот же разбор, что в «Тест»
                    break;
                }
            }
            catch (Exception ex) { err = ex.Message; }                          // сбой JOB'а → отказ, через finally
            finally { Monitor.Exit(_apiLock); }
        }
        finally { EndBusy(); }                                                  // сняли до журнала и ответа
        // The log text and history are written after busy has been released. History gets an entry
        // only when err is null.
        log.Append(err == null ? "=== готово ===" : "  не прочитано: " + err).Append("\r\n");
        ApiTestLog(log.ToString()); if (err == null) HistoryAdd("job", sgbd + " " + job + (arg.Length > 0 ? " [" + arg + "]" : ""));
        // Both reply shapes carry jobStatus and the collected sets, so a client can inspect a
        // partial answer when the job failed.
        return err == null
            ? "{\"ok\":true,\"jobStatus\":" + JStr(jstat) + ",\"sets\":[" + sets + "]}"
            : "{\"ok\":false,\"error\":" + JStr(err) + ",\"jobStatus\":" + JStr(jstat) + ",\"sets\":[" + sets + "]}";
    }
    /// <summary>Отчёт веб-запроса — в журнал и во вкладку «Тест», если окно живо.
    /// Фоновый поток — только через Invoke; на закрывающемся окне Invoke может бросить,
    /// отсюда оба перехвата.</summary>
    private void ApiTestLog(string s)
    {
        // The file log is written first and does not depend on the window. The text box is only
        // updated when the form exists, has a handle, and stop is not set.
        FLog("[ТЕСТ] " + s.TrimEnd());                  // в файл всегда
        try
        {
            if (IsDisposed || !IsHandleCreated || stop || txtTestLog == null) return;
            Invoke((Action)delegate { if (!txtTestLog.IsDisposed) txtTestLog.AppendText(s); });
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    // ---- Самообновление: тихо, в фоне, без вопросов ----
    // Раз в 6 часов программа спрашивает сервер о новой версии; скачанный файл сверяется по размеру,
    // хешу и подписи, встаёт на место exe и применяется при следующем запуске. Выключается: update=0.
    internal static void UpdateStart()
    {
        // Old-file cleanup runs even when updates are switched off. A missing update setting
        // counts as on.
        UpdateCleanOld();                                       // хвост прошлого обновления — убрать
        if (SetGet("update", "1") == "0") { FLog("[ОБНОВЛЕНИЕ] выключено настройкой update=0"); return; }
        // The thread is a background thread, so it does not keep the process alive after the form
        // closes.
        new Thread(UpdateLoop) { IsBackground = true }.Start();
    }

    /// <summary>Старая версия, которой обновление заменяло файл на диске. Работающая программа её держит —
    /// после обновления удаляется при ближайшем же запуске.</summary>
    static void UpdateCleanOld()
    {
        try
        {
            // The leftover file is the exe path with ".old" appended, which is the same name
            // UpdateCheck renames the running exe to.
            string old = ExePath() + ".old";
            if (File.Exists(old)) { File.Delete(old); FLog("[ОБНОВЛЕНИЕ] прежняя версия удалена"); }
        }
        catch { }
    }

    static string ExePath()
    {
        // If the assembly location cannot be read, the fallback is the fixed exe name inside
        // APPDIR.
        try { return System.Reflection.Assembly.GetExecutingAssembly().Location; }
        catch { return Path.Combine(APPDIR, "Diagnost.exe"); }
    }

    static void UpdateLoop()
    {
        // The start delay is counted in one-second sleeps, so setting tmStop ends the thread
        // within about a second.
        for (int i = 0; i < UPD_FIRST_DELAY_S && !tmStop; i++) Thread.Sleep(1000);
        while (!tmStop)
        {
            // Any failure in a check is logged, and the loop goes on to the next period.
            try { UpdateCheck(); }
            catch (Exception e) { FLog("[ОБНОВЛЕНИЕ] " + e.Message); }
            for (int i = 0; i < UPD_PERIOD_S && !tmStop; i++) Thread.Sleep(1000);
        }
    }

    static void UpdateCheck()
    {
        // Once a swap has succeeded, no further checks run in this process.
        if (updPending) return;                                 // уже скачано, ждём перезапуска
        string body = UpdGet("/update");
        if (body == null) return;
        // The reply must parse as a JSON object, and version, sha256 and sig must all be present
        // and non-empty.
        var meta = JsonLite.Parse(body) as Dictionary<string, object>;
        if (meta == null) { FLog("[ОБНОВЛЕНИЕ] сервер ответил не JSON"); return; }
        string version = JsonLite.Str(meta, "version");
        string sha     = JsonLite.Str(meta, "sha256");
        string sig     = JsonLite.Str(meta, "sig");
        int size       = (int)JsonLite.Num(meta, "size");
        if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(sha) || string.IsNullOrEmpty(sig))
        { FLog("[ОБНОВЛЕНИЕ] неполные метаданные"); return; }

        Version cur, got;
        // Versions are compared by their numeric parts, so "1.2.10" is newer than "1.2.9". An
        // unparsable server or local version stops the check.
        try { cur = new Version(AppVer()); got = new Version(version); }
        catch { FLog("[ОБНОВЛЕНИЕ] непонятная версия «" + version + "»"); return; }
        if (got <= cur) return;                                 // своя или свежее — тихо и дальше
        FLog("[ОБНОВЛЕНИЕ] доступна версия " + version + " (текущая " + cur + "), скачиваю " + size + " Б");

        // The size from the metadata is passed in when it is positive; otherwise UPD_MAX_BYTES is
        // passed.
        byte[] exe = UpdDownload("/update/exe", size > 0 ? size : UPD_MAX_BYTES);
        if (exe == null) return;
        // The exact byte count is checked only when the metadata gave a positive size.
        if (size > 0 && exe.Length != size)
        { FLog("[ОБНОВЛЕНИЕ] размер не сошёлся: ждали " + size + ", получили " + exe.Length); return; }
        string actual;                                          // формат хеша — lowercase hex
        // The hex digest is compared with the metadata hash without regard to case.
        using (SHA256 h = SHA256.Create()) actual = BitConverter.ToString(h.ComputeHash(exe)).Replace("-", "").ToLower();
        if (!string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase))
        { FLog("[ОБНОВЛЕНИЕ] хеш не сошёлся — файл повреждён или подменён"); TmEv("update_bad_hash", version); return; }
        // подпись и хеш сверяются независимо: подписать «версия|хеш» может только владелец закрытого ключа
        if (!UpdSigOk(version + "|" + sha.ToLower(), sig))       // подписан хеш в lowercase hex
        { FLog("[ОБНОВЛЕНИЕ] ПОДПИСЬ НЕВЕРНА — обновление отклонено"); TmEv("update_bad_sig", version); return; }

        try
        {
            // The stale .old file is deleted first so the rename can succeed. The running exe is
            // then renamed aside, and the new bytes are written under its name. If the write
            // fails, the partial file is removed, the old exe is moved back, and the rethrown
            // exception is logged by the outer catch.
            string me = ExePath();
            string old = me + ".old";                            // запущенный exe занят, но переименовать его можно
            try { if (File.Exists(old)) File.Delete(old); } catch { }
            File.Move(me, old);
            // не записалось — недописанный файл убираем и возвращаем прежний exe на место
            try { File.WriteAllBytes(me, exe); }
            catch { try { File.Delete(me); } catch { } File.Move(old, me); throw; }
            // updPending and the user notice are set only after the new file has been written.
            updPending = true;
            rulesNotice = "Обновление до версии " + version + " загружено. Оно применится при следующем запуске программы.";
            FLog("[ОБНОВЛЕНИЕ] версия " + version + " установлена, применится после перезапуска");
            TmEv("update_ok", cur + " -> " + version);
        }
        catch (Exception e) { FLog("[ОБНОВЛЕНИЕ] подменить файл не вышло: " + e.Message); TmEv("update_write_fail", e.GetType().Name); }
    }

    /// <summary>RSA-2048 PKCS#1 v1.5 над SHA-256. В программе только открытая часть ключа.</summary>
    static bool UpdSigOk(string payload, string sigB64)
    {
        try
        {
            using (var csp = new RSACryptoServiceProvider(new CspParameters(24)))   // PROV_RSA_AES — умеет SHA-2
            {
                // The public key is built from the base64 constants UPD_MODULUS and UPD_EXPONENT.
                RSAParameters p = new RSAParameters {
                    Modulus = Convert.FromBase64String(UPD_MODULUS), Exponent = Convert.FromBase64String(UPD_EXPONENT) };
                csp.ImportParameters(p);
                using (SHA256 h = SHA256.Create())
                    return csp.VerifyData(Encoding.UTF8.GetBytes(payload), h, Convert.FromBase64String(sigB64));
            }
        }
        catch (Exception e) { FLog("[ОБНОВЛЕНИЕ] проверка подписи: " + e.Message); return false; }
    }

    /// <summary>GET к серверу обновлений (адрес — ServerUrl()).</summary>
    static string UpdGet(string path)
    {
        try
        {
            // Connection and read timeouts are 20 s each. A non-200 status gives null, and error
            // statuses raised as exceptions by HttpWebRequest are logged and also give null.
            var r = (HttpWebRequest)WebRequest.Create(ServerUrl() + path);
            r.Method = "GET"; r.Timeout = 20000; r.ReadWriteTimeout = 20000;
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return resp.StatusCode == HttpStatusCode.OK ? rd.ReadToEnd() : null;
        }
        catch (Exception e) { FLog("[ОБНОВЛЕНИЕ] " + path + ": " + e.Message); return null; }
    }

    static byte[] UpdDownload(string path, int expect)
    {
        try
        {
            // The timeouts here are 60 s for the request and 120 s for reads. The body is read in
            // 64 KiB chunks, and the download is dropped as soon as the running total exceeds
            // UPD_MAX_BYTES, without reading the rest.
            var r = (HttpWebRequest)WebRequest.Create(ServerUrl() + path);
            r.Method = "GET"; r.Timeout = 60000; r.ReadWriteTimeout = 120000;
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var rd = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                byte[] buf = new byte[65536]; int n, total = 0;
                while ((n = rd.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    if (total > UPD_MAX_BYTES) { FLog("[ОБНОВЛЕНИЕ] файл подозрительно большой — качать не буду"); return null; }
                    ms.Write(buf, 0, n);
                }
                return ms.ToArray();
            }
        }
        catch (Exception e) { FLog("[ОБНОВЛЕНИЕ] загрузка: " + e.Message); return null; }
    }
}
