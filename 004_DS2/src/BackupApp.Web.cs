using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal partial class BackupApp
{
    // ===================================================================
    //  ВЕБ-СЕРВЕР: слушатель на 127.0.0.1, разбор запросов, ответ
    // ===================================================================
    const int WEB_PORT_DEF = 8765;            // порт по умолчанию; свой — настройка webport
    const int WEB_HEAD_MAX = 65536;           // заголовок запроса, байт
    const int WEB_BODY_MAX = 1024 * 1024;     // тело запроса, байт
    TcpListener webListener;

    bool WebOpen(int mode)
    {
        apiMode = mode;
        if (webRun) return true;
        int p;
        if (webPort <= 0) webPort = int.TryParse(SetGet("webport", ""), out p) && p > 0 && p < 65536 ? p : WEB_PORT_DEF;
        if (apiCmds == null) ApiBuildCmds();   // /api/ops и /api/run без таблицы команд не работают
        WebNewToken();                         // новый ключ на каждый запуск сервера
        TcpListener l = new TcpListener(IPAddress.Loopback, webPort);
        try { l.Start(); }
        catch (SocketException ex) { FLog("[ВЕБ] порт " + webPort + " не открылся: " + ex.Message); return false; }
        webListener = l;
        webRun = true;
        new Thread(delegate() { WebAccept(l); }) { IsBackground = true, Name = "web" }.Start();
        FLog("[ВЕБ] сервер запущен: " + WebUrl() + " (режим " + mode + ")");
        return true;
    }

    void WebStop()
    {
        webRun = false;
        TcpListener l = webListener;
        webListener = null;
        if (l == null) return;
        try { l.Stop(); } catch { }
        FLog("[ВЕБ] сервер остановлен");
    }

    string WebUrl() { return "http://diagnost.localhost:" + webPort + "/"; }

    // Приём соединений; каждое — в своём фоновом потоке (обработчики ждут окно и шину, /api/wait — до 15 мин).
    void WebAccept(TcpListener l)
    {
        while (webRun && ReferenceEquals(webListener, l))
        {
            TcpClient c;
            try { c = l.AcceptTcpClient(); }
            catch { break; }                   // слушатель закрыт WebStop
            new Thread(delegate() { WebServe(c); }) { IsBackground = true, Name = "web-req" }.Start();
        }
    }

    // Один запрос на соединение: разобрать, отдать WebRoute, записать ответ, закрыть.
    void WebServe(TcpClient c)
    {
        using (c)
        {
            try
            {
                c.ReceiveTimeout = 15000; c.SendTimeout = 15000;
                NetworkStream ns = c.GetStream();
                WebReq r = WebRead(ns);
                WebResp resp;
                if (r == null) resp = WebResp.Err(400, "непонятный запрос");
                else
                {
                    try { resp = WebRoute(r); }
                    catch (Exception ex) { FLog("[ВЕБ] сбой " + WebCut(r.Path) + ": " + ex.Message); resp = WebResp.Err(500, "сбой: " + ex.Message); }
                }
                WebWrite(ns, resp);
            }
            catch (IOException) { }            // клиент ушёл
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }
    }

    // Разбор HTTP/1.x-запроса: строка запроса, заголовки, тело по Content-Length. null — запрос непонятен.
    static WebReq WebRead(Stream s)
    {
        var head = new MemoryStream();
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0) return null;
            head.WriteByte((byte)b);
            if (head.Length > WEB_HEAD_MAX) return null;
            if (b != '\n') continue;
            byte[] h = head.GetBuffer(); long n = head.Length;
            // конец заголовка — пустая строка: "\r\n\r\n" или "\n\n"
            if ((n >= 2 && h[n - 2] == '\n') || (n >= 4 && h[n - 2] == '\r' && h[n - 3] == '\n')) break;
        }
        string[] lines = Encoding.UTF8.GetString(head.GetBuffer(), 0, (int)head.Length).Split('\n');
        string[] rl = lines[0].Trim().Split(' ');
        if (rl.Length != 3 || !rl[2].StartsWith("HTTP/")) return null;
        WebReq r = new WebReq { Method = rl[0] };
        string target = rl[1];
        // абсолютная форма (http://host/path) — путь после хоста
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            int sl = target.IndexOf('/', 7);
            target = sl < 0 ? "/" : target.Substring(sl);
        }
        int qi = target.IndexOf('?');
        r.Path = qi < 0 ? target : target.Substring(0, qi);
        r.RawQuery = qi < 0 ? "" : target.Substring(qi + 1);
        for (int i = 1; i < lines.Length; i++)
        {
            string ln = lines[i].TrimEnd('\r');
            int colon = ln.IndexOf(':');
            if (colon <= 0) continue;
            r.Headers[ln.Substring(0, colon).Trim()] = ln.Substring(colon + 1).Trim();
        }
        string host;
        r.Host = r.Headers.TryGetValue("Host", out host) ? host : null;
        int len;
        if (int.TryParse(r.Head("Content-Length"), out len) && len > 0)
        {
            if (len > WEB_BODY_MAX) return null;
            byte[] body = new byte[len];
            int o = 0, k;
            while (o < len && (k = s.Read(body, o, len - o)) > 0) o += k;
            if (o < len) return null;
            r.Body = Encoding.UTF8.GetString(body);
        }
        r.Q = ApiQuery(r.RawQuery);
        return r;
    }

    static void WebWrite(Stream s, WebResp r)
    {
        string reason;
        switch (r.status)
        {
            case 200: reason = "OK"; break;
            case 400: reason = "Bad Request"; break;
            case 401: reason = "Unauthorized"; break;
            case 403: reason = "Forbidden"; break;
            case 404: reason = "Not Found"; break;
            case 405: reason = "Method Not Allowed"; break;
            case 415: reason = "Unsupported Media Type"; break;
            case 421: reason = "Misdirected Request"; break;
            default: reason = r.status >= 500 ? "Internal Server Error" : "Error"; break;
        }
        // no-store: index.html несёт ключ, ответы API — живое состояние
        byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + r.status + " " + reason + "\r\nContent-Type: " + r.mime +
            "\r\nContent-Length: " + r.body.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        s.Write(h, 0, h.Length);
        s.Write(r.body, 0, r.body.Length);
        s.Flush();
    }

    // Чужая строка — в журнал: без управляющих символов, не длиннее 200 знаков.
    static string WebCut(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder(Math.Min(s.Length, 200));
        foreach (char c in s)
        {
            if (sb.Length >= 200) { sb.Append('…'); break; }
            if (!char.IsControl(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    // ---------- браузер: найти открытую вкладку Diagnost или открыть новую ----------
    [DllImport("user32.dll")] static extern bool EnumWindows(WebEnumProc cb, IntPtr lp);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

    bool WebLaunch()
    {
        try
        {
            IntPtr tab = IntPtr.Zero;
            WebEnumProc cb = delegate(IntPtr h, IntPtr lp) { if (WebIsOurTab(h)) { tab = h; return false; } return true; };
            EnumWindows(cb, IntPtr.Zero);
            GC.KeepAlive(cb);
            if (tab != IntPtr.Zero)
            {
                ShowWindow(tab, 9);            // SW_RESTORE
                SetForegroundWindow(tab);
                FLog("[ВЕБ] вкладка уже открыта — вывел на передний план");
                return true;
            }
        }
        catch (Exception ex) { FLog("[ВЕБ] поиск открытой вкладки недоступен: " + ex.GetType().Name); }   // не Windows — просто открываем
        // второй клик подряд не плодит вкладки: браузер ещё открывает первую
        if ((DateTime.Now - _webSpawned).TotalSeconds < 5) return true;
        try { Process.Start(WebUrl()); }
        catch (Exception ex) { FLog("[ВЕБ] браузер не открылся: " + ex.Message); return false; }
        _webSpawned = DateTime.Now;
        FLog("[ВЕБ] открываю " + WebUrl());
        return true;
    }

    // Окно браузера семейства Chromium с заголовком страницы Diagnost ("<заголовок> - Google Chrome").
    static bool WebIsOurTab(IntPtr h)
    {
        if (!IsWindowVisible(h)) return false;
        StringBuilder sb = new StringBuilder(256);
        GetWindowText(h, sb, sb.Capacity);
        string t = sb.ToString();
        int k = t.LastIndexOf(" - ");
        if (k > 0) t = t.Substring(0, k);
        if (Array.IndexOf(WEB_TITLES, t) < 0 && !WEB_TITLE_VER.IsMatch(t)) return false;
        uint pid;
        GetWindowThreadProcessId(h, out pid);
        try { return Array.IndexOf(WEB_CHROMIUM, Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant() + ".exe") >= 0; }
        catch { return false; }
    }

    // ---------- ссылки http://diagnost/… и пишущие команды со страницы ----------
    void HandleHttp(string path, bool fromWeb)
    {
        // в окне стирание — клик самого пользователя; из браузера — только с подтверждением в окне
        if (fromWeb && (path == "udsclear" || path == "klclear") &&
            Ask("Браузер просит СТЕРЕТЬ ошибки в блоках.\n\nСтереть?", "Команда из браузера") != DialogResult.Yes) return;
        DispatchUrl("http://diagnost/" + path);
    }

    // Пишущая команда из /api/run: подтверждение в окне, затем запуск. true — операция пошла.
    bool ApiTestStart(string name)
    {
        ApiCmd c = null;
        foreach (ApiCmd a in apiCmds)
            if (string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)) { c = a; break; }
        if (c == null) return false;
        if (Ask("Браузер просит выполнить ПИШУЩУЮ операцию:\n«" + c.about + "».\n\nВыполнить?", "Команда из браузера") != DialogResult.Yes)
        { FLog("[ВЕБ] отклонено в окне: " + name); return false; }
        if (busy || op != 0) return false;    // пока был открыт вопрос, могла начаться другая операция
        c.run();
        return busy || op != 0;
    }

    // ===================================================================
    //  СЕРВЕР ПРОИЗВОДИТЕЛЯ: телеметрия, обновления, ИИ
    // ===================================================================
    // Базовый адрес — настройка server (например http://127.0.0.1:8790), по умолчанию — свой.
    static string ServerUrl() { return SetGet("server", "https://203.0.113.10:" + AiPort).TrimEnd('/'); }

    static string DataDir()
    {
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost");
        try { Directory.CreateDirectory(d); } catch { }
        return d;
    }

    // ---------- телеметрия: очередь событий, по строке JSON на событие ----------
    const int TM_SAME_MAX = 3;                 // одно и то же событие — не больше раз за запуск
    static string _tmInstall;

    static string TmFile() { return Path.Combine(DataDir(), "telemetry.txt"); }

    static void TmEv(string ev, string detail)
    {
        try
        {
            lock (tmLock)
            {
                string key = ev + "|" + detail;
                int n;
                tmSeen.TryGetValue(key, out n);
                if (n >= TM_SAME_MAX) return;
                tmSeen[key] = n + 1;
                File.AppendAllText(TmFile(), "{\"t\":" + AiJson(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")) +
                    ",\"ev\":" + AiJson(ev) + ",\"detail\":" + AiJson(detail) + ",\"adapter\":" + AiJson(tmAdapter) + ",\"vin\":" + AiJson(tmVin) + "}\n", Encoding.UTF8);
            }
        }
        catch { }
    }

    // Случайный номер установки: создаётся один раз и хранится рядом с настройками.
    static string TmInstallId()
    {
        lock (tmLock)
        {
            if (_tmInstall != null) return _tmInstall;
            string f = Path.Combine(DataDir(), "install.id");
            try { if (File.Exists(f)) _tmInstall = File.ReadAllText(f).Trim(); } catch { }
            if (string.IsNullOrEmpty(_tmInstall))
            {
                _tmInstall = Guid.NewGuid().ToString("N");
                try { File.WriteAllText(f, _tmInstall); } catch { }
            }
            return _tmInstall;
        }
    }

    static string TmOs()
    {
        return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " x64" : " x86") +
               (Type.GetType("Mono.Runtime") != null ? " · Mono" : "");
    }

    // ===================================================================
    //  ИИ-ЧАТ
    // ===================================================================
    // Диалог хранится файлом AiHistDir()/<ключ>.txt: строки «роль\tтекст» (\n, \r, \t, \\ экранированы).
    // Роли: user, assistant; system — реплики программы, в файл и на сервер не идут.
    const int AI_ROUNDS = 4;                   // ответов сервера на один вопрос (с командами @CMD:)

    static string AiHistDir()
    {
        string d = Path.Combine(DataDir(), "ai");
        try { Directory.CreateDirectory(d); } catch { }
        return d;
    }

    static string AiHistFile(string key) { return Path.Combine(AiHistDir(), AiFileKey(key) + ".txt"); }

    static string AiJson(string s) { return JStr(s); }

    static string AiEsc(string s)
    {
        return (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
    }

    static string AiUnesc(string s)
    {
        if (s == null) return "";
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
            char e = s[++i];
            sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e);
        }
        return sb.ToString();
    }

    static bool AiHidden(string text) { return text.StartsWith("[РЕЗУЛЬТАТ") || text.StartsWith("@CMD:"); }

    // Реплика в окно чата (служебные строки для ассистента не показываются).
    void AiShow(string role, string text)
    {
        if (txtAiChat == null || AiHidden(text)) return;
        string who = role == "user" ? "Вы" : role == "assistant" ? "Диагност" : "·";
        txtAiChat.AppendText(who + ": " + text + "\n\n");
    }

    // Реплика в память, в окно и в файл диалога (только окно: вызывается в потоке окна).
    void AiAdd(string role, string text)
    {
        aiHist.Add(new string[] { role, text });
        AiShow(role, text);
        try { File.AppendAllText(AiHistFile(aiKey), role + "\t" + AiEsc(text) + "\n", Encoding.UTF8); }
        catch (Exception ex) { FLog("[ИИ] диалог не сохранён: " + ex.Message); }
    }

    void AiSys(string text)
    {
        aiHist.Add(new string[] { "system", text });
        AiShow("system", text);
    }

    void AiGreeting()
    {
        AiSys("Здравствуйте! Я помощник Diagnost: спросите об ошибках, датчиках или записи с графиков. " +
              "С галочкой «данные машины» к вопросу прикладывается текущий отчёт.");
    }

    void AiStatus(string text) { if (lblAiStatus != null) lblAiStatus.Text = text; }

    // Смена разговора. keep — текущий диалог продолжается под новым ключом (файл переезжает);
    // иначе память и окно чата загружаются из файла нового ключа.
    void AiSwitchSession(string key, string note, bool keep)
    {
        string old = aiKey;
        aiKey = key;
        if (keep)
        {
            if (old != null && AiFileKey(old) != AiFileKey(key))
            {
                try
                {
                    string from = AiHistFile(old), to = AiHistFile(key);
                    if (File.Exists(from)) { File.Copy(from, to, true); File.Delete(from); }
                }
                catch (Exception ex) { FLog("[ИИ] диалог не перенесён: " + ex.Message); }
            }
        }
        else
        {
            aiHist.Clear();
            if (txtAiChat != null) txtAiChat.Clear();
            try
            {
                string f = AiHistFile(key);
                if (File.Exists(f))
                    foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab <= 0) continue;
                        string role = line.Substring(0, tab), text = AiUnesc(line.Substring(tab + 1));
                        aiHist.Add(new string[] { role, text });
                        AiShow(role, text);
                    }
            }
            catch (Exception ex) { FLog("[ИИ] диалог не прочитан: " + ex.Message); }
            if (aiHist.Count == 0) AiGreeting();
        }
        if (!string.IsNullOrEmpty(note)) AiSys(note);
    }

    // Вопрос (поток окна): реплика — в диалог, ответ сервера — в фоне.
    void AiAsk(string text)
    {
        if (aiBusy || string.IsNullOrEmpty(text)) return;
        if (aiKey == null) aiKey = "_" + AiFileKey(Environment.MachineName);   // без VIN и профиля — разговор этого компьютера
        AiAdd("user", text);
        string ctx = chkAiCtx != null && chkAiCtx.Checked ? AiContext() : null;
        aiBusy = true;
        AiStatus("Диагност думает…");
        new Thread(delegate() { AiWork(ctx); }) { IsBackground = true, Name = "ai" }.Start();
    }

    // Данные машины к вопросу: строка машины, отчёт «ИНФО», сводка графиков.
    string AiContext()
    {
        StringBuilder sb = new StringBuilder();
        if (!string.IsNullOrEmpty(vehicleLine)) sb.Append("Машина: ").Append(vehicleLine).Append('\n');
        string rep = SnapshotText();
        if (rep.Length > 6000) rep = rep.Substring(rep.Length - 6000);
        if (rep.Trim().Length > 0) sb.Append("Отчёт:\n").Append(rep).Append('\n');
        string g = scope != null ? scope.AiBrief(3) : null;
        if (g != null) sb.Append("Графики: ").Append(g).Append('\n');
        return sb.ToString();
    }

    // Фон: история → сервер; ответ «@CMD: …» выполняется и результат уходит следующим запросом.
    void AiWork(string ctx)
    {
        string err = null;
        try
        {
            for (int round = 0; round < AI_ROUNDS; round++)
            {
                List<string[]> hist = (List<string[]>)Invoke(new Func<List<string[]>>(delegate { return new List<string[]>(aiHist); }));
                string reply = AiPost(ctx, hist);
                if (reply.StartsWith("@CMD:") && round + 1 < AI_ROUNDS)
                {
                    string cmd = reply.Substring(5).Trim();
                    string res = "[РЕЗУЛЬТАТ " + cmd + "]\n" + AiCmd(cmd);
                    Invoke(new Action(delegate { AiAdd("assistant", reply); AiAdd("user", res); }));
                    continue;
                }
                Invoke(new Action(delegate { AiAdd("assistant", reply); }));
                break;
            }
        }
        catch (Exception ex) { err = ex.Message; FLog("[ИИ] " + ex.Message); }
        try
        {
            BeginInvoke(new Action(delegate
            {
                if (err != null) AiSys("Нет ответа от сервера: " + err);
                aiBusy = false;
                AiStatus("");
            }));
        }
        catch { aiBusy = false; }               // окно закрыто
    }

    // Команды ассистента: graph — сводка записи, series <имя> — точки серии, report — отчёт «ИНФО».
    string AiCmd(string cmd)
    {
        string c = cmd.ToLowerInvariant();
        if (c == "graph") { string s = scope != null ? scope.AiSummary() : ""; return s.Length > 0 ? s : "записи на графиках нет"; }
        if (c.StartsWith("series ")) { string s = scope != null ? scope.AiSeries(cmd.Substring(7).Trim(), 300) : null; return s ?? "нет такой серии"; }
        if (c == "report") return (string)Invoke(new Func<string>(SnapshotText));
        return "неизвестная команда (есть: graph, series <имя>, report)";
    }

    // POST <server>/ai: {token, install, ver, key, context, messages[{role,text}]} → {"reply":"…"}.
    string AiPost(string ctx, List<string[]> hist)
    {
        StringBuilder sb = new StringBuilder("{\"token\":").Append(AiJson(AiPublicToken));
        sb.Append(",\"install\":").Append(AiJson(TmInstallId()));
        sb.Append(",\"ver\":").Append(AiJson(AppVer()));
        sb.Append(",\"key\":").Append(AiJson(aiKey));
        sb.Append(",\"context\":").Append(AiJson(ctx));
        sb.Append(",\"messages\":[");
        bool first = true;
        foreach (string[] m in hist)
        {
            if (m[0] == "system") continue;
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"role\":").Append(AiJson(m[0])).Append(",\"text\":").Append(AiJson(m[1])).Append('}');
        }
        byte[] b = Encoding.UTF8.GetBytes(sb.Append("]}").ToString());
        var req = (HttpWebRequest)WebRequest.Create(ServerUrl() + "/ai");
        req.Method = "POST"; req.ContentType = "application/json";
        req.ContentLength = b.Length; req.Timeout = 60000; req.ReadWriteTimeout = 60000;
        using (var rs = req.GetRequestStream()) rs.Write(b, 0, b.Length);
        string body;
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = sr.ReadToEnd();
        string reply = JsonLite.Str(JsonLite.Parse(body) as Dictionary<string, object>, "reply");
        if (string.IsNullOrEmpty(reply)) throw new InvalidDataException("сервер ответил без текста");
        return reply;
    }
}
