using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

// Wi-Fi-транспорт: IElmLink поверх TCP. Адрес адаптера — из настройки "wifielm" (хост:порт),
// иначе — шлюз текущего Wi-Fi-подключения (Wi-Fi-ELM327 сам раздаёт сеть и стоит в ней шлюзом)
// на обычном порту таких адаптеров.
internal class WifiElmLink : IElmLink
{
    const int ELM_PORT = 35000;                  // обычный порт Wi-Fi-ELM327
    private TcpClient cli;
    private NetworkStream ns;
    private readonly string tag;
    private bool dead;

    private WifiElmLink(TcpClient c, string hostPort)
    {
        cli = c; ns = c.GetStream(); tag = "WiFi " + hostPort;
    }

    public bool IsOpen { get { try { return cli != null && cli.Connected && !dead; } catch { return false; } } }
    public string Tag { get { return tag; } }

    // Соединение живо: сокет не закрыт другой стороной (читаемый без данных = закрыт).
    public bool StillThere()
    {
        try
        {
            if (cli == null || dead || !cli.Connected) return false;
            Socket s = cli.Client;
            return !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);
        }
        catch { return false; }
    }

    // Адреса, которые стоит пробовать: настройка, иначе шлюзы Wi-Fi-интерфейсов.
    public static string[] Candidates()
    {
        List<string> l = new List<string>();
        string set = BackupApp.SetGet("wifielm", "");
        if (set.Length > 0) { l.Add(set); return l.ToArray(); }
        try
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 || ni.OperationalStatus != OperationalStatus.Up) continue;
                foreach (GatewayIPAddressInformation gw in ni.GetIPProperties().GatewayAddresses)
                {
                    if (gw.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.Any.Equals(gw.Address)) continue;
                    string hp = gw.Address + ":" + ELM_PORT;
                    if (!l.Contains(hp)) l.Add(hp);
                }
            }
        }
        catch { }
        return l.ToArray();
    }

    // Первый кандидат, который ответил как ELM на ATZ/ATI; hello — его ответ.
    public static WifiElmLink Find(out string hello)
    {
        hello = null;
        foreach (string hp in Candidates())
        {
            WifiElmLink l = Connect(hp);
            if (l != null && (hello = Elm327.Greet(l)) != null) return l;
        }
        return null;
    }

    // "хост:порт" (без порта — обычный порт), соединение не дольше 1,5 с.
    private static WifiElmLink Connect(string hp)
    {
        string host = hp.Trim();
        int port = ELM_PORT;
        int c = host.LastIndexOf(':');
        if (c > 0) { port = int.Parse(host.Substring(c + 1), CultureInfo.InvariantCulture); host = host.Substring(0, c); }
        TcpClient t = new TcpClient();
        try
        {
            IAsyncResult ar = t.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(1500) || !t.Connected) { t.Close(); return null; }
            t.EndConnect(ar);
            t.NoDelay = true;
            t.ReceiveTimeout = 600;
            t.SendTimeout = 1000;
            return new WifiElmLink(t, host + ":" + port);
        }
        catch { try { t.Close(); } catch { } return null; }
    }

    public void Write(string s)
    {
        byte[] b = Encoding.ASCII.GetBytes(s);
        ns.Write(b, 0, b.Length);
    }

    public int ReadByte()
    {
        // Ответ ELM идет без размера: ждем байт до 600 мс (ReceiveTimeout).
        int v;
        try { v = ns.ReadByte(); }
        catch (IOException ex)
        {
            SocketException se = ex.InnerException as SocketException;
            if (se != null && (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock)) throw new TimeoutException();
            dead = true; throw;
        }
        if (v < 0) { dead = true; throw new IOException("WiFi: адаптер закрыл соединение"); }
        return v;
    }

    public void DiscardInBuffer()
    {
        byte[] b = new byte[256];
        while (cli.Available > 0) ns.Read(b, 0, Math.Min(b.Length, cli.Available));
    }

    public void Close()
    {
        try { if (ns != null) ns.Close(); } catch { }
        try { if (cli != null) cli.Close(); } catch { }
        ns = null; cli = null;
    }
}

// Здоровье Wi-Fi-связи с адаптером (Windows: netsh wlan, powercfg). Сеть, на которой адаптер
// ответил, запоминается; к ней включается автоподключение и при пропаже — переподключение.
// На батарее Windows экономит Wi-Fi-адаптер — это видно по индексу «Режим энергосбережения»
// (0 — максимальная производительность). Без этих утилит (не Windows) всё молча не срабатывает.
static class WifiHealth
{
    public static string LastSsid;
    // «Параметры адаптера беспроводной сети» → «Режим энергосбережения»
    const string SUB_WIFI = "19cad22d-b47c-4f4e-ad9f-8a87a8f9f8a6";
    const string SET_PSAVE = "12bbebe6-58d6-4636-95bb-3217ef867c1a";

    public static void RememberCurrentSsid()
    {
        string o;
        if (Run("netsh", "wlan show interfaces", out o) != 0 || o == null) return;
        foreach (string ln in o.Split('\r', '\n'))
        {
            string t = ln.Trim();
            int c = t.IndexOf(':');
            if (c <= 0 || !string.Equals(t.Substring(0, c).Trim(), "SSID", StringComparison.OrdinalIgnoreCase)) continue;
            string s = t.Substring(c + 1).Trim();
            if (s.Length > 0) { LastSsid = s; return; }
        }
    }

    public static void EnableAutoConnect()
    {
        string o;
        if (LastSsid != null) Run("netsh", "wlan set profileparameter name=\"" + LastSsid + "\" connectionmode=auto", out o);
    }

    public static bool TryReconnect()
    {
        string o;
        return LastSsid != null && Run("netsh", "wlan connect name=\"" + LastSsid + "\"", out o) == 0;
    }

    // Индекс энергосбережения Wi-Fi «от батареи» текущей схемы; -1 — прочитать не удалось.
    public static int WifiDcSaveIndex()
    {
        string o;
        if (Run("powercfg", "/query SCHEME_CURRENT " + SUB_WIFI + " " + SET_PSAVE, out o) != 0 || o == null) return -1;
        // Две строки с индексами: сначала от сети, затем от батареи (подписи зависят от языка).
        List<int> idx = new List<int>();
        foreach (string ln in o.Split('\r', '\n'))
        {
            int p = ln.LastIndexOf(": 0x", StringComparison.OrdinalIgnoreCase);
            int v;
            if (p >= 0 && int.TryParse(ln.Substring(p + 4).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) idx.Add(v);
        }
        return idx.Count >= 2 ? idx[idx.Count - 1] : -1;
    }

    public static bool FixDcPowerSave()
    {
        string o;
        if (Run("powercfg", "/setdcvalueindex SCHEME_CURRENT " + SUB_WIFI + " " + SET_PSAVE + " 0", out o) != 0) return false;
        return Run("powercfg", "/setactive SCHEME_CURRENT", out o) == 0;
    }

    // Код выхода утилиты; -1, если её нет или она не уложилась в 8 с.
    static int Run(string exe, string args, out string output)
    {
        output = null;
        try
        {
            ProcessStartInfo si = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            try { si.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); } catch { }
            using (Process p = Process.Start(si))
            {
                output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(8000)) { try { p.Kill(); } catch { } return -1; }
                return p.ExitCode;
            }
        }
        catch { return -1; }
    }
}
