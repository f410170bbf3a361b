/*
 * Builds the JSON answers for a web page's API calls and serves the page's static files and icon,
 * all as methods of the main form. Each handler writes its JSON by hand into a StringBuilder and
 * passes every string through JStr. Handlers that read form controls or chat history run through
 * Invoke on the UI thread. Commands that change state are posted with UiPost and waited on for up
 * to two seconds. Saved AI conversations are text files named by a sanitized key: AiFileKey turns
 * any key into a file name, and AiDialogTitle turns that name back into a readable title.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal partial class BackupApp : Form
{
    // ---- API для страницы (/api/acts) — список доступных модулей и функций
    string ApiActsJson()
    {
        // A scan in progress is reported first, so the page gets has:false with busy:true instead
        // of a half-built list.
        if (busy) return "{\"ok\":true,\"has\":false,\"busy\":true}";
        // lastActs is read once into a local, so the whole answer is built from that one list
        // reference even if the field is reassigned meanwhile.
        var acts = lastActs;
        if (acts == null) return "{\"ok\":true,\"has\":false,\"busy\":false}";
        // Acts are grouped by module name without regard to case, and order keeps each module's
        // first appearance, so the output follows input order. For example, acts for A, b, a give
        // two groups: A with two acts, then b with one. Each group is printed with the first
        // spelling seen.
        var order = new List<string>(); var by = new Dictionary<string, List<ActInfo>>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in acts)
        {
            List<ActInfo> l;
            if (!by.TryGetValue(a.sgbd, out l)) { l = new List<ActInfo>(); by[a.sgbd] = l; order.Add(a.sgbd); }
            l.Add(a);
        }
        var sb = new StringBuilder("{\"ok\":true,\"has\":true,\"busy\":false");
        sb.Append(",\"stamp\":").Append(JStr(lastActsStamp));
        sb.Append(",\"vin\":").Append(JStr(vin));
        sb.Append(",\"total\":").Append(acts.Count);
        sb.Append(",\"mods\":[");
        bool fm = true;
        foreach (var g in order)
        {
            var list = by[g];
            if (!fm) sb.Append(',');
            fm = false;
            // The module label comes from the first act in its group; labels on later acts of the
            // same module are not used.
            sb.Append("{\"sgbd\":").Append(JStr(g)).Append(",\"label\":").Append(JStr(list[0].label))
              .Append(",\"acts\":[");
            bool fa = true;
            foreach (var a in list)
            {
                if (!fa) sb.Append(',');
                fa = false;
                // expert is written as a bare JSON boolean; every other field goes through JStr.
                sb.Append("{\"job\":").Append(JStr(a.job)).Append(",\"shown\":").Append(JStr(a.shown))
                  .Append(",\"desc\":").Append(JStr(a.desc)).Append(",\"risk\":").Append(JStr(a.risk))
                  .Append(",\"cond\":").Append(JStr(a.cond)).Append(",\"expert\":").Append(a.expert ? "true" : "false").Append('}');
            }
            sb.Append("]}");
        }
        return sb.Append("]}").ToString();
    }
    // ---- API для страницы (/api/ai) — ответы ассистента
    string ApiAiJson()
    {
        try
        {
            // Invoke runs the builder on the UI thread and blocks until it returns, so the status
            // label, aiKey and aiHist are read there. Any exception, including one from Invoke
            // itself, becomes ok:false with the message.
            return (string)Invoke(new Func<string>(delegate
            {
                var sb = new StringBuilder("{\"ok\":true");
                sb.Append(",\"busy\":").Append(aiBusy ? "true" : "false");
                sb.Append(",\"status\":").Append(JStr(lblAiStatus != null ? lblAiStatus.Text : ""));
                // ключ и заголовок разговора — веб-страница показывает, где она сейчас
                sb.Append(",\"key\":").Append(JStr(aiKey));
                // The title is built from the sanitized file key, the same form ApiAiDialogs uses
                // for cur and key, so the page can match the open conversation against the saved
                // list.
                sb.Append(",\"title\":").Append(JStr(AiDialogTitle(AiFileKey(aiKey))));
                sb.Append(",\"messages\":[");
                bool f = true;
                // Each history entry holds the role at index 0 and the text at index 1.
                foreach (var p in aiHist)
                {
                    if (p[1].StartsWith("[РЕЗУЛЬТАТ") || p[1].StartsWith("@CMD:")) continue; // внутренние реплики — не показываем
                    if (!f) sb.Append(',');
                    f = false;
                    sb.Append("{\"role\":").Append(JStr(p[0])).Append(",\"text\":").Append(JStr(p[1])).Append('}');
                }
                return sb.Append("]}").ToString();
            }));
        }
        catch (Exception ex) { return "{\"ok\":false,\"error\":" + JStr(ex.Message) + "}"; }
    }

    // ---- API для страницы (/api/aidialogs) — список сохранённых бесед
    // Веб-страница запрашивает актуальный список реальных диалогов.
    string ApiAiDialogs()
    {
        try
        {
            // The directory listing and all file reads happen inside Invoke on the UI thread; an
            // I/O error becomes an ok:false answer.
            return (string)Invoke(new Func<string>(delegate
            {
                // cur is the sanitized key of the open conversation, directly comparable with each
                // dialog key written below.
                var sb = new StringBuilder("{\"ok\":true,\"cur\":").Append(JStr(AiFileKey(aiKey))).Append(",\"dialogs\":[");
                var files = new List<string>(Directory.GetFiles(AiHistDir(), "*.txt"));
                // Newest first: the comparer swaps its arguments, so a file written later sorts
                // ahead of an older one.
                files.Sort(delegate(string a, string b) { return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)); });
                bool first = true;
                foreach (var f in files)
                {
                    string key = Path.GetFileNameWithoutExtension(f);
                    int count = 0;
                    string preview = "";
                    // Each stored line is a role, a tab, then escaped text. Lines with no tab, or
                    // with a tab at the start, are skipped, and internal entries are not counted,
                    // so count matches what ApiAiJson would show.
                    foreach (var line in File.ReadAllLines(f))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab <= 0) continue;
                        string role = line.Substring(0, tab);
                        string text = AiUnesc(line.Substring(tab + 1));
                        if (text.StartsWith("[РЕЗУЛЬТАТ") || text.StartsWith("@CMD:")) continue;
                        count++;
                        // The preview is the first user message, cut to 90 characters plus an
                        // ellipsis when it is longer.
                        if (preview.Length == 0 && role == "user")
                            preview = text.Length > 90 ? text.Substring(0, 90) + "…" : text;
                    }
                    if (count == 0) continue; // пустые разговоры не показываем
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"key\":").Append(JStr(key));
                    sb.Append(",\"title\":").Append(JStr(AiDialogTitle(key)));   // имя читаемое; ключ — стабильный идентификатор
                    sb.Append(",\"count\":").Append(count);
                    // when is in local time, formatted as day.month.year hours:minutes.
                    sb.Append(",\"when\":").Append(JStr(File.GetLastWriteTime(f).ToString("dd.MM.yyyy HH:mm")));
                    sb.Append(",\"preview\":").Append(JStr(preview)).Append('}');
                }
                return sb.Append("]}").ToString();
            }));
        }
        catch (Exception ex) { return "{\"ok\":false,\"error\":" + JStr(ex.Message) + "}"; }
    }

    // Имя файла истории по ключу разговора. VIN содержит только разрешённые символы;
    // сетевой/пользовательский ключ очищается от управляющих символов и пробелов,
    // чтобы нельзя было выйти за пределы каталога истории.
    internal static string AiFileKey(string key)
    {
        // Every character that is not a letter or digit becomes an underscore, including dots,
        // slashes and spaces, and the length stays the same. The result therefore holds only
        // letters, digits and underscores; null becomes a single underscore. For example, ab-1 x
        // gives ab_1_x.
        var clean = new StringBuilder();
        string raw = key ?? "_";
        for (int i = 0; i < raw.Length; i++)
        {
            char ch = raw[i];
            clean.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        }
        return clean.ToString();
    }

    // Путь беседы во внутреннем ключе. Замещающий ключ для отдельного компьютера
    // остаётся читаемым, но не становится похожим на обычный VIN.
    static string AiDialogTitle(string key)
    {
        // Keys without a leading underscore are shown as a VIN. Otherwise the leading underscore
        // is dropped and each run of underscores becomes one space, with none at either end. For
        // example, _home__pc_ gives без VIN · home pc, and a key made only of underscores falls
        // back to профиль.
        if (string.IsNullOrEmpty(key)) return "—";
        if (!key.StartsWith("_")) return "VIN " + key;
        var sb = new StringBuilder();
        bool sep = false;
        string body = key.Substring(1);
        for (int i = 0; i < body.Length; i++)
        {
            char ch = body[i];
            if (ch == '_') { sep = true; continue; }
            if (sep && sb.Length > 0) sb.Append(' ');
            sep = false;
            sb.Append(ch);
        }
        return "без VIN · " + (sb.Length > 0 ? sb.ToString() : "профиль");
    }

    string ApiAiOpen(Dictionary<string, string> q)
    {
        // The 1 to 64 length check applies to the trimmed raw key. AiFileKey keeps the length, so
        // the sanitized key is also at most 64 characters.
        string key = q.ContainsKey("key") ? (q["key"] ?? "").Trim() : "";
        if (key.Length == 0 || key.Length > 64) return "{\"ok\":false,\"error\":\"не указан разговор\"}";
        key = AiFileKey(key);
        // разговор должен уже существовать — иначе список и реальность разошлись
        if (!File.Exists(AiHistFile(key))) return "{\"ok\":false,\"error\":\"такого разговора уже нет\"}";
        // Opening another conversation is refused while the assistant is answering.
        if (aiBusy) return "{\"ok\":false,\"error\":\"диагност занят — дождитесь ответа\"}";
        IAsyncResult ar;
        // The switch runs on the UI thread through UiPost; a false result means the window could
        // not take the call.
        if (!UiPost(delegate { AiSwitchSession(key, "Открыт сохранённый разговор: " + AiDialogTitle(key), false); }, out ar))
            return "{\"ok\":false,\"error\":\"окно программы недоступно\"}";
        // Waits at most two seconds for the posted switch. The reply is ok:true whether or not the
        // switch finished in that time.
        if (ar != null) ar.AsyncWaitHandle.WaitOne(2000);
        FLog("[ИИ] открыт сохранённый разговор " + key);
        return "{\"ok\":true,\"opened\":" + JStr(key) + "}";
    }

    string ApiAiDel(Dictionary<string, string> q)
    {
        string key = q.ContainsKey("key") ? (q["key"] ?? "").Trim() : "";
        if (key.Length == 0 || key.Length > 64) return "{\"ok\":false,\"error\":\"не указан разговор\"}";
        key = AiFileKey(key);
        if (aiBusy) return "{\"ok\":false,\"error\":\"диагност занят — дождитесь ответа\"}";
        if (key == AiFileKey(aiKey)) return ApiAiClear(); // текущий разговор — очищаем и заглавный ключ, и файл
        // Any other conversation is removed by deleting its history file. An I/O error is returned
        // with the exception message.
        try { File.Delete(AiHistFile(key)); }
        catch (Exception ex) { return "{\"ok\":false,\"error\":" + JStr(ex.Message) + "}"; }
        FLog("[ИИ] удалён сохранённый разговор " + key);
        return "{\"ok\":true,\"deleted\":" + JStr(key) + "}";
    }

    // --- разбор одного строкового поля из тела входящего JSON (?body=) — \u-эскейпы входят
    static string WebJsonField(string json, string key)
    {
        try
        {
            // The first occurrence of the quoted key anywhere in the text is taken, with no
            // tracking of nesting or of whether that occurrence sits inside a value.
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return null;
            i += pat.Length;
            while (i < json.Length && (json[i] == ' ' || json[i] == ':')) i++;
            if (i >= json.Length || json[i] != '"') return null;
            i++;
            var sb = new StringBuilder();
            // Reading stops at the first unescaped quote; with no closing quote, the text up to
            // the end is returned.
            while (i < json.Length && json[i] != '"')
            {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length)
                {
                    i++;
                    char e = json[i];
                    if (e == 'n') sb.Append('\n');
                    else if (e == 'r') sb.Append('\r');
                    else if (e == 't') sb.Append('\t');
                    else if (e == 'u' && i + 4 < json.Length)
                    {
                        // A u escape with bad hex digits adds nothing, but its four characters are
                        // still skipped.
                        try { sb.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16)); } catch { }
                        i += 4;
                    }
                    else sb.Append(e);
                }
                else sb.Append(c);
                i++;
            }
            return sb.ToString();
        }
        catch { return null; }
    }

    string ApiAiAsk(Dictionary<string, string> q)
    {
        // The question comes from the q parameter, trimmed. Empty text and text over 4000
        // characters are rejected before the busy check.
        string text = q.ContainsKey("q") ? (q["q"] ?? "").Trim() : "";
        if (text.Length == 0) return "{\"ok\":false,\"error\":\"пустой вопрос (?q=)\"}";
        if (text.Length > 4000) return "{\"ok\":false,\"error\":\"слишком длинный вопрос\"}";
        if (aiBusy) return "{\"ok\":false,\"error\":\"диагност ещё отвечает на прошлый вопрос\"}";
        IAsyncResult ar;
        // AiAsk runs on the UI thread. This method waits at most two seconds and returns without
        // the answer itself.
        if (!UiPost(delegate { AiAsk(text); }, out ar))
            return "{\"ok\":false,\"error\":\"окно программы недоступно\"}";
        if (ar != null) ar.AsyncWaitHandle.WaitOne(2000);
        // Only the question's length is logged, not its text.
        FLog("[ИИ] вопрос из браузера (" + text.Length + " символов)");
        return "{\"ok\":true,\"asked\":true}";
    }

    string ApiAiClear()
    {
        // A clear is refused while aiBusy is set.
        if (aiBusy) return "{\"ok\":false,\"error\":\"диагност занят — дождитесь ответа\"}";
        IAsyncResult ar;
        // The steps run in order on the UI thread. The chat box, the in-memory history and the
        // history file are emptied first; only then do AiGreeting and AiSys run, against the
        // emptied state.
        bool ok = UiPost(delegate
        {
            if (txtAiChat != null) txtAiChat.Clear();
            aiHist.Clear();
            // A failed file delete is ignored, since the in-memory history is already cleared.
            try { File.Delete(AiHistFile(aiKey)); } catch { }
            AiGreeting();
            AiSys("Диалог очищен — память об этой машине стёрта.");
        }, out ar);
        if (!ok) return "{\"ok\":false,\"error\":\"окно программы недоступно\"}";
        if (ar != null) ar.AsyncWaitHandle.WaitOne(2000);
        FLog("[ИИ] диалог очищен из браузера");
        return "{\"ok\":true,\"cleared\":true}";
    }

    static byte[] WebAsset(string name, out string mime)
    {
        // mime starts as a generic binary type and is replaced for each name that is served; a
        // null return means nothing to serve.
        mime = "application/octet-stream";
        // favicon.ico prefers the cached .ico bytes and falls back to saving the executable's icon
        // into memory.
        if (name == "favicon.ico")
        {
            mime = "image/x-icon";
            byte[] ico = IcoBytes();
            if (ico != null) return ico;
            try { using (var ic = ExeIcon()) using (var ms = new MemoryStream()) { if (ic == null) return null; ic.Save(ms); return ms.ToArray(); } } catch { return null; }
        }
        if (name == "icon.png") { mime = "image/png"; return WebIconPng(256); }
        // Any other name must appear in WEB_FILES, so names outside that list are never looked up
        // on disk. The type is chosen by extension, and a name ending in neither .html nor .css is
        // served as JavaScript.
        if (Array.IndexOf(WEB_FILES, name) < 0) return null;
        mime = name.EndsWith(".html") ? "text/html; charset=utf-8" : name.EndsWith(".css") ? "text/css; charset=utf-8" : "application/javascript; charset=utf-8";
        try
        {
            string p = Path.Combine(Path.Combine(APPDIR, "web"), name);
            if (File.Exists(p)) return File.ReadAllBytes(p);             // свой вариант рядом с exe — главнее встроенного
        }
        catch { }
        try
        {
            // The embedded copy is stored under the resource name web. followed by the file name.
            using (var st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("web." + name))
            {
                if (st == null) return null;
                var buf = new byte[st.Length];
                int o = 0, n;
                while (o < buf.Length && (n = st.Read(buf, o, buf.Length - o)) > 0) o += n;
                return buf;
            }
        }
        catch { return null; }
    }
    static Icon ExeIcon()
    {
        // Any failure to extract the executable's icon gives null instead of an exception.
        try { return Icon.ExtractAssociatedIcon(ExePath()); } catch { return null; }
    }
    static byte[] IcoBytes()
    {
        // Only a successful read is cached; when neither source yields bytes, every call tries
        // again.
        if (_icoCache != null) return _icoCache;
        try
        {
            // The embedded resource takes precedence over diagnost.ico in APPDIR.
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.diagnost.ico"))
            {
                if (s != null) { var b = new byte[s.Length]; int o = 0, n; while (o < b.Length && (n = s.Read(b, o, b.Length - o)) > 0) o += n; return _icoCache = b; }
            }
        }
        catch { }
        try { string p = Path.Combine(APPDIR, "diagnost.ico"); if (File.Exists(p)) return _icoCache = File.ReadAllBytes(p); } catch { }
        return null;
    }
    // .ico → PNG: самый крупный кадр, если он хранится в формате PNG.
    static byte[] IcoBestPng(byte[] ico)
    {
        try
        {
            // An .ico starts with a 6-byte header whose bytes 4 and 5 hold the image count,
            // little-endian, followed by 16-byte directory entries. 22 bytes is one header plus
            // one entry.
            if (ico == null || ico.Length < 22) return null;
            int cnt = ico[4] | ico[5] << 8;
            int best = 0, bestOff = 0, bestLen = 0;
            for (int i = 0; i < cnt; i++)
            {
                int d = 6 + i * 16;
                if (d + 16 > ico.Length) break;
                // A width byte of 0 means 256 pixels. The data length is at entry offset 8 and the
                // data offset at 12.
                int w = ico[d] == 0 ? 256 : ico[d];
                int len = BitConverter.ToInt32(ico, d + 8);
                int off = BitConverter.ToInt32(ico, d + 12);
                // Entries whose data would fall outside the file are skipped; the long addition
                // keeps a large offset plus length from wrapping.
                if (len <= 0 || off <= 0 || (long)off + len > ico.Length) continue;
                // Strict greater-than keeps the first of several equally wide images. For example,
                // widths 32, 48 and 0 pick the third, read as 256.
                if (w > best) { best = w; bestOff = off; bestLen = len; }
            }
            // The chosen image is returned only if it begins with the PNG signature. A
            // bitmap-format image gives null, and WebIconPng then takes its fallback path.
            if (best == 0 || ico[bestOff] != 0x89 || ico[bestOff + 1] != 0x50 || ico[bestOff + 2] != 0x4E || ico[bestOff + 3] != 0x47) return null;
            var png = new byte[bestLen];
            Array.Copy(ico, bestOff, png, 0, bestLen);
            return png;
        }
        catch { return null; }
    }
    // Текущий значок приложения (.ico → файл рядом → exe) в PNG размером size px.
    static byte[] WebIconPng(int size)
    {
        // A PNG taken from the .ico is returned as stored, whatever its pixel size; size only
        // affects the fallback path.
        byte[] fromIco = IcoBestPng(IcoBytes());
        if (fromIco != null) return fromIco;
        try
        {
            string dest = Path.Combine(APPDIR, "diagnost.ico");
            // Fallback: diagnost.ico in APPDIR loaded at the requested size, or else the
            // executable's icon, drawn scaled onto a size by size canvas with bicubic
            // interpolation.
            using (var ic = File.Exists(dest) ? new Icon(dest, size, size) : ExeIcon())
            using (var bmp = ic == null ? null : ic.ToBitmap())
            using (var canvas = new Bitmap(size, size))
            using (var ms = new MemoryStream())
            {
                if (bmp == null) return null;
                using (Graphics g = Graphics.FromImage(canvas))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bmp, 0, 0, size, size);
                }
                canvas.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }
        catch { return null; }
    }

    // ---- API для страницы (/api/errors) — результат сравнения
    string ApiErrorsJson()
    {
        // A scan in progress, or no scan yet, gives has:false in the same shape ApiActsJson uses.
        if (busy) return "{\"ok\":true,\"has\":false,\"busy\":true}";
        var cur = lastScan;
        if (cur == null) return "{\"ok\":true,\"has\":false,\"busy\":false}";
        var prev = prevScan;
        var prevBy = new Dictionary<string, ScanRow>();
        // Previous rows are indexed by module name; if a module appears twice, its first row is
        // kept.
        if (prev != null) foreach (var r in prev) if (!prevBy.ContainsKey(r.sgbd)) prevBy[r.sgbd] = r;
        var gone = new StringBuilder(); var skip = new List<string>();
        var prevSets = new Dictionary<string, HashSet<string>>();
        // Comparison happens only when a previous scan exists, and only for modules that answered
        // both times. A module that answers now but did not before, or no longer answers, is noted
        // in skipped when faults are involved, and no comparison is made for it.
        if (prev != null) foreach (var b in cur)
        {
            ScanRow pb; bool hasPrev = prevBy.TryGetValue(b.sgbd, out pb);
            if (b.responded && !(hasPrev && pb.responded)) { if (b.faults.Count > 0) skip.Add(b.moduleLabel + " — в прошлый раз не отвечал, " + b.faults.Count + " ошиб. без сравнения"); continue; }
            if (!b.responded) { if (hasPrev && pb.responded && pb.faults.Count > 0) skip.Add(b.moduleLabel + " — сейчас не ответил, сравнение пропущено"); continue; }
            var pset = new HashSet<string>(); foreach (var f in pb.faults) pset.Add(FaultKey(f));
            var cset = new HashSet<string>(); foreach (var f in b.faults) cset.Add(FaultKey(f));
            // prevSets holds the previous fault keys of each compared module. A module absent from
            // it gets isNew false for every fault.
            if (!prevSets.ContainsKey(b.sgbd)) prevSets[b.sgbd] = pset;
            // Faults present last time but absent now go into gone. For example, previous faults A
            // and B with current faults B and C put A in gone and mark C as new.
            foreach (var f in pb.faults) if (!cset.Contains(FaultKey(f))) { if (gone.Length > 0) gone.Append(','); gone.Append("{\"label\":").Append(JStr(b.moduleLabel)).Append(",\"code\":").Append(JStr(f.code)).Append(",\"text\":").Append(JStr(f.text)).Append('}'); }
        }
        var sb = new StringBuilder("{\"ok\":true,\"has\":true,\"busy\":false");
        sb.Append(",\"stamp\":").Append(JStr(lastScanStamp));
        sb.Append(",\"vin\":").Append(JStr(vin));
        // prev is JSON null when there is no previous scan stamp.
        sb.Append(",\"prev\":").Append(prevScanStamp == null ? "null" : JStr(prevScanStamp));
        sb.Append(",\"mods\":[");
        bool fm = true;
        foreach (var b in cur)
        {
            HashSet<string> pset; bool known = prevSets.TryGetValue(b.sgbd, out pset);
            if (!fm) sb.Append(',');
            fm = false;
            sb.Append("{\"sgbd\":").Append(JStr(b.sgbd)).Append(",\"label\":").Append(JStr(b.moduleLabel))
              .Append(",\"resp\":").Append(b.responded ? "true" : "false").Append(",\"conf\":").Append(b.confirmed ? "true" : "false").Append(",\"faults\":[");
            bool ff = true;
            if (b.faults != null) foreach (var f in b.faults)
            {
                if (!ff) sb.Append(',');
                ff = false;
                sb.Append("{\"code\":").Append(JStr(f.code)).Append(",\"text\":").Append(JStr(f.text)).Append(",\"extra\":").Append(JStr(f.extra))
                  .Append(",\"isNew\":").Append((known && !pset.Contains(FaultKey(f))) ? "true" : "false").Append('}');
            }
            sb.Append("],\"shadow\":[");
            bool fs = true;
            if (b.shadow != null) foreach (var f in b.shadow)
            {
                // Shadow entries whose FaultKey matches a main fault of the same module are left
                // out, so each fault is listed once.
                bool dup = false; if (b.faults != null) foreach (var g in b.faults) if (FaultKey(g) == FaultKey(f)) { dup = true; break; }
                if (dup) continue;
                if (!fs) sb.Append(',');
                fs = false;
                sb.Append("{\"code\":").Append(JStr(f.code)).Append(",\"text\":").Append(JStr(f.text)).Append(",\"extra\":").Append(JStr(f.extra)).Append('}');
            }
            sb.Append("]}");
        }
        sb.Append("],\"gone\":[").Append(gone).Append("],\"skipped\":[");
        bool fk = true; foreach (var s in skip) { if (!fk) sb.Append(','); fk = false; sb.Append(JStr(s)); }
        sb.Append("],\"dupes\":[");
        // lastDupes strings are copied through as they are; a null list gives an empty array.
        bool fdu = true; if (lastDupes != null) foreach (var s in lastDupes) { if (!fdu) sb.Append(','); fdu = false; sb.Append(JStr(s)); }
        return sb.Append("]}").ToString();
    }

    /// <summary>
    /// Writes a leading comma, so it must follow a field already in the object. A null list gives
    /// an empty array.
    /// </summary>
    static void JArr(StringBuilder sb, string name, List<string> list)
    {
        sb.Append(",\"").Append(name).Append("\":[");
        bool first = true;
        if (list != null) foreach (string s in list) { if (!first) sb.Append(','); first = false; sb.Append(JStr(s)); }
        sb.Append(']');
    }
    // Расшифровка одной ошибки — тот же поиск, что в окне (FaultLookup). Кода нет в базе — found:false.
    string ApiFaultJson(Dictionary<string, string> q)
    {
        string sgbd = q.ContainsKey("sgbd") ? (q["sgbd"] ?? "").Trim() : "";
        // Lookup order is module-specific ("sgbd:code") first, then the bare code; each also with
        // the 0x prefix added or dropped.
        string code = q.ContainsKey("code") ? (q["code"] ?? "").Trim() : "";
        // The code is required; the module name may be empty.
        if (code.Length == 0) return "{\"ok\":false,\"error\":\"нужен ?code= (и, желательно, ?sgbd=)\"}";
        try
        {
          return (string)Invoke(new Func<string>(delegate {
            // EnsureFaultDb is called before the lookup, and both run on the UI thread through
            // Invoke.
            EnsureFaultDb();
            FaultEntry f = FaultLookup(sgbd, code);
            var sb = new StringBuilder("{\"ok\":true,\"found\":").Append(f != null ? "true" : "false")
                      .Append(",\"code\":").Append(JStr(code)).Append(",\"sgbd\":").Append(JStr(sgbd));
            // When the code is not found, the answer carries only found:false with the code and
            // module echoed back.
            if (f == null) return sb.Append('}').ToString();
            sb.Append(",\"title\":").Append(JStr(f.title)).Append(",\"desc\":").Append(JStr(f.desc));
            JArr(sb, "causes", f.causes);
            JArr(sb, "steps", f.steps);
            JArr(sb, "related", f.related);
            return sb.Append('}').ToString();
          }));
        }
        catch (Exception ex) { return "{\"ok\":false,\"error\":" + JStr("расшифровка не прочитана: " + ex.Message) + "}"; }
    }

    // ---- API для страницы (/api/fun) — функциональные параметры машины (вкладка «Функции»).
    // Состав: перечень модулей выбора, вариантов текущего выбора, отметок и доступных параметров.
    string ApiFunJson()
    {
        try
        {
            return (string)Invoke(new Func<string>(delegate
            {
                var sb = new StringBuilder("{\"ok\":true");
                sb.Append(",\"mods\":[");
                bool f = true;
                // mods lists the text of every entry in the module selector; mod is its current
                // text.
                if (cmbFunMod != null) foreach (var it in cmbFunMod.Items) { if (!f) sb.Append(','); f = false; sb.Append(JStr(it.ToString())); }
                sb.Append("],\"mod\":").Append(JStr(cmbFunMod != null ? cmbFunMod.Text : null));
                sb.Append(",\"vars\":[");
                f = true;
                if (funVars != null) foreach (var v in funVars)
                {
                    if (!f) sb.Append(',');
                    f = false;
                    // ci is written as two uppercase hex digits; for example, 10 becomes 0A.
                    sb.Append("{\"module\":").Append(JStr(v.module)).Append(",\"ci\":").Append(JStr(v.ci.ToString("X2"))).Append(",\"count\":").Append(v.count).Append('}');
                }
                // varIdx is -1 when the variant selector does not exist.
                sb.Append("],\"varIdx\":").Append(cmbFunVar != null ? cmbFunVar.SelectedIndex : -1);
                sb.Append(",\"info\":").Append(JStr(lblFunInfo != null ? lblFunInfo.Text : ""));
                sb.Append(",\"status\":").Append(JStr(lblFunStatus != null ? lblFunStatus.Text : ""));
                // read is true once any block has been read; pending is the number of queued
                // changes.
                bool hasRead = mapBlockCur.Count > 0;
                sb.Append(",\"read\":").Append(hasRead ? "true" : "false");
                sb.Append(",\"pending\":").Append(mapPending.Count);
                sb.Append(",\"funcs\":[");
                f = true;
                if (editFns != null) for (int i = 0; i < editFns.Count; i++)
                {
                    CFn fn = editFns[i];
                    // Parameters without a block, and those of kind 2, are never listed.
                    if (fn.blk == null || fn.kind == 2) continue;
                    byte[] cb;
                    bool hasCb = mapBlockCur.TryGetValue(fn.blk, out cb);
                    // After a read, parameters whose block was not read are hidden. Before any
                    // read, all parameters are listed with ok false.
                    if (hasRead && !hasCb) continue;
                    // off is the position inside the block's bytes, and ln is at least 1; ok
                    // requires the whole range to lie inside the read bytes. For example, addr
                    // 0x105 with base 0x100 gives off 5.
                    int off = fn.addr - fn.blk.bas, ln = fn.len <= 1 ? 1 : fn.len;
                    bool ok = hasCb && off >= 0 && off + ln <= cb.Length;
                    // on tests only the first byte against the mask: mask 0x04 with byte 0x0C
                    // gives true.
                    bool on = ok && (cb[off] & fn.mask) != 0;
                    // ярлык показываемого параметра — то же правило, что в окне приложения
                    string lbl = fn.desc != null && fn.desc.Length > 0 && fn.desc != fn.cat ? fn.desc : fn.name;
                    CVal pend; bool isPend = mapPending.TryGetValue(fn, out pend);
                    if (!f) sb.Append(',');
                    f = false;
                    // i is the index in editFns, so the page can refer back to the same parameter.
                    sb.Append("{\"i\":").Append(i);
                    sb.Append(",\"label\":").Append(JStr(lbl));
                    sb.Append(",\"name\":").Append(JStr(fn.name));
                    sb.Append(",\"cat\":").Append(JStr(fn.cat ?? ""));
                    sb.Append(",\"safe\":").Append(fn.safe ? "true" : "false");
                    sb.Append(",\"kind\":").Append(fn.kind);
                    sb.Append(",\"ok\":").Append(ok ? "true" : "false");
                    // cur is a dash when the bytes were not read or fall out of range. Kind 0
                    // gives on or off text, and other kinds go through DecodeCur.
                    sb.Append(",\"cur\":").Append(JStr(!ok ? "—" : fn.kind == 0 ? (on ? "вкл" : "выкл") : DecodeCur(fn, cb, off)));
                    sb.Append(",\"on\":").Append(on ? "true" : "false");
                    // pend is the name of the queued value, or null when nothing is queued for
                    // this parameter.
                    sb.Append(",\"pend\":").Append(isPend ? JStr(pend.name) : "null");
                    sb.Append(",\"vals\":[");
                    for (int k = 0; k < fn.vals.Count; k++) { if (k > 0) sb.Append(','); sb.Append(JStr(fn.vals[k].name)); }
                    sb.Append(']');
                    sb.Append('}');
                }
                return sb.Append("]}").ToString();
            }));
        }
        catch (Exception ex) { return "{\"ok\":false,\"error\":" + JStr("не прочитано: " + ex.Message) + "}"; }
    }

    // Итог правки для просмотра до записи.
    string ApiFunDryJson()
    {
        try
        {
            return (string)Invoke(new Func<string>(delegate
            {
                // With no queued changes the text is empty and FunDryText is not called; the read
                // runs on the UI thread.
                return "{\"ok\":true,\"text\":" + JStr(mapPending.Count == 0 ? "" : FunDryText()) + "}";
            }));
        }
        catch (Exception ex) { return "{\"ok\":false,\"error\":" + JStr(ex.Message) + "}"; }
    }
}
