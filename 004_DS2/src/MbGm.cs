using System;
using System.Collections.Generic;
using System.Text;

// Разбор ответов ELM и поиск блоков Mercedes-Benz и GM по сырым строкам.

internal static class MbGm
{
    // Таймаут одной попытки, общий бюджет перебора и число первых адресов,
    // на которых UDS-запрос пробуется всегда.
    private const int MB_PROBE_MS = 300;
    private const int MB_BUDGET_MS = 150000;
    private const int MB_PROBE_FIRST = 16;
    // Маркеры ответа: 50 92 (KWP) / 50 03 (UDS) — сессия открыта;
    // 7F 10 78 — блок просит подождать.
    public static readonly string[] MB_KWP = new string[] { "5092", "7F1078" };
    public static readonly string[] MB_UDS = new string[] { "5003", "7F1078" };

    public static bool MbBrand(string b)
    {
        return b == "Mercedes-Benz" || b == "Smart";
    }

    public static bool GmBrand(string b)
    {
        return b == "Chevrolet" || b == "Opel" || b == "Vauxhall" ||
            b == "Cadillac" || b == "Buick" || b == "GMC" ||
            b == "Holden" || b == "Saab";
    }

    // Байт из двух hex-символов с позиции i.
    private static int HexAt(string s, int i)
    {
        return Convert.ToInt32(s.Substring(i, 2), 16);
    }

    private static string Short(string raw)
    {
        if (raw == null) return "(нет ответа)";
        string s = raw.Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        if (s.Length == 0) return "(пусто)";
        return s.Length <= 80 ? s : s.Substring(0, 80) + "…";
    }

    // Строки ответа ELM327, в каждой оставлены только hex-символы.
    public static List<string> Lines(string raw)
    {
        List<string> outl = new List<string>();
        if (raw == null) return outl;
        string up = raw.ToUpper();
        foreach (string part in up.Split(new char[] { '\r', '\n' }))
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in part)
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))
                    b.Append(c);
            if (b.Length > 0) outl.Add(b.ToString());
        }
        return outl;
    }

    // Сообщения ответа: строки вида "N:данные" склеиваются в одно
    // многокадровое, прочие строки от 2 символов идут как есть, кроме
    // трёхзначной строки длины многокадрового ответа (однобайтовые 54, 7E — ответы).
    public static List<string> Msgs(string raw)
    {
        List<string> outl = new List<string>();
        if (raw == null) return outl;
        string run = null;              // не null — собираем многокадровое
        string up = raw.ToUpper();
        foreach (string part in up.Split(new char[] { '\r', '\n' }))
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in part)
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || c == ':')
                    b.Append(c);
            string s = b.ToString();
            if (s.Length == 0) continue;
            int i = s.IndexOf(':');
            if (i >= 0)
            {
                string idx = s.Substring(0, i), data = s.Substring(i + 1);
                if (idx == "0" && run == null) run = data;   // после F номер снова 0 — то же сообщение
                else if (run != null) run += data;
            }
            else
            {
                if (run != null) { outl.Add(run); run = null; }
                if (s.Length >= 2 && s.Length != 3) outl.Add(s);
            }
        }
        if (run != null) outl.Add(run);
        return outl;
    }

    private static bool AnyFrame(string raw)
    {
        foreach (string s in Lines(raw)) if (s.Length >= 7) return true;
        return false;
    }

    // CAN-ID первой строки, в данных которой встречается любой маркер
    // из <paramref name="markers"/>; иначе — null. ID и байт длины
    // (первые 5 символов) не просматриваются.
    public static string FindReplyId(string raw, string[] markers)
    {
        if (markers == null) return null;
        foreach (string s in Lines(raw))
        {
            if (s.Length < 7) continue;
            string data = s.Substring(5);
            foreach (string m in markers)
                if (data.IndexOf(m, StringComparison.Ordinal) >= 0)
                    return s.Substring(0, 3);
        }
        return null;
    }

    // Ответ KWP2000 на чтение DTC: 58 <число> и тройки байт (2 байта кода,
    // статус). Нулевые коды пропускаются.
    public static List<int[]> KwpDtc(string raw)
    {
        foreach (string s in Msgs(raw))
        {
            if (!s.StartsWith("58", StringComparison.Ordinal) || s.Length < 4) continue;
            List<int[]> outl = new List<int[]>();
            int nd = HexAt(s, 2);
            string d = s.Substring(4);
            for (int k = 0; k < nd; k++) {
                int p = k * 6;
                if (p + 6 > d.Length) break;
                int a = HexAt(d, p), b = HexAt(d, p + 2);
                if (a != 0 || b != 0) outl.Add(new int[] { a, b, HexAt(d, p + 4) });
            }
            return outl;
        }
        return null;
    }

    // Разбор UUDT-кадров ответа на ReadDataByPacketIdentifier. Кадр с ID
    // <paramref name="usdt"/> и 7F A9 <nrc> — отказ: nrc задается, список
    // пуст. Остальные кадры берутся с одного ID (первого встреченного или
    // <paramref name="knownUudt"/>); пара нулевых байтов — конец ответа.
    public static List<int[]> ParseUudt(string raw, string usdt,
        string knownUudt, out string uudt, out int nrc)
    {
        uudt = null;
        nrc = 0;
        List<int[]> outl = new List<int[]>();
        foreach (string s in Lines(raw))
        {
            if (s.Length < 5) continue;
            string id = s.Substring(0, 3);
            string data = s.Substring(3);
            if (usdt != null &&
                string.Equals(id, usdt, StringComparison.OrdinalIgnoreCase)) {
                int i = data.IndexOf("7FA9", StringComparison.Ordinal);
                if (i < 0 || i + 6 > data.Length) continue;
                nrc = HexAt(data, i + 4);
                uudt = null;
                outl.Clear();
                return outl;
            }
            if (knownUudt != null &&
                !string.Equals(id, knownUudt, StringComparison.OrdinalIgnoreCase))
                continue;
            if (uudt != null && !string.Equals(id, uudt, StringComparison.OrdinalIgnoreCase))
                continue;
            if (data.Length < 8) continue;
            int nb = HexAt(data, 0), bl = HexAt(data, 2);
            if (nb == 0 && bl == 0) break;
            if (uudt == null) uudt = id;
            outl.Add(new int[] { nb, bl, HexAt(data, 4), HexAt(data, 6) });
        }
        return outl;
    }

    // Перебор адресов 0x600–0x6FF для Mercedes-Benz: на каждый адрес
    // запрос 1092 (KWP), при необходимости 1003 (UDS). Блок засчитывается,
    // если ответ с маркером пришел с другого ID. Перебор ограничен
    // <see cref="MB_BUDGET_MS"/>.
    public static List<CarDb.Mod> MbDiscover(Elm327 elm, string brand,
        List<CarDb.Mod> known, Action<string> log, Func<int, int, bool> tick)
    {
        List<CarDb.Mod> found = new List<CarDb.Mod>();
        if (elm == null || !MbBrand(brand)) return found;
        Dictionary<string, bool> have = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (known != null) foreach (CarDb.Mod m in known) have[m.req] = true;
        elm.RawCmd("ATH1", 400);
        elm.RawCmd("ATCRA", 400);
        elm.RawCmd("ATFCSD300000", 400);
        elm.RawCmd("ATFCSM1", 400);
        try
        {
            int js = 0, sc = 0, t0 = Environment.TickCount;
            // Хоть один адрес ответил каким-либо кадром — дальше UDS-запрос
            // пробуется на всех адресах.
            bool any = false;
            for (int j = 0x600; j <= 0x6FF; j++, js++)
            {
                string req = j.ToString("X3");
                if (have.ContainsKey(req)) continue;
                if (tick != null && !tick(js, 256)) break;
                if (Environment.TickCount - t0 > MB_BUDGET_MS)
                {
                    if (log != null) log("[UDS][MB] перебор остановлен по времени: пройдено адресов " + sc + " из 256");
                    break;
                }
                elm.RawCmd("ATSH" + req, 400);
                elm.RawCmd("ATFCSH" + req, 400);
                string r = elm.RawCmd("1092", MB_PROBE_MS);
                if (AnyFrame(r)) any = true;
                string id = FindReplyId(r, MB_KWP);
                if (id == null && (any || sc < MB_PROBE_FIRST))
                {
                    r = elm.RawCmd("1003", MB_PROBE_MS);
                    if (AnyFrame(r)) any = true;
                    id = FindReplyId(r, MB_UDS);
                }
                sc++;
                if (id != null && !string.Equals(id, req, StringComparison.OrdinalIgnoreCase))
                {
                    CarDb.Mod m = new CarDb.Mod(req, id, "Блок 0x" + req);
                    m.mb = true;
                    found.Add(m);
                    have[req] = true;
                    if (log != null) log("[UDS][MB] " + req + "→" + id);
                }
                System.Threading.Thread.Sleep(20);        // отдохнуть до следующей попытки
            }
        }
        finally
        {
            elm.RawCmd("ATH0", 400);
        }
        return found;
    }

    // Чтение блока GM через UUDT-кадры: с выключенным автоформатированием
    // (ATCAF0) и заголовками (ATH1). NRC 0x78 — одна повторная попытка
    // с увеличенным таймаутом. Возвращает записи блока или null при отказе;
    // nrc — байт отказа, uudt — ID, с которого пришли кадры.
    public static List<int[]> GmlanRead(Elm327 elm, string brand, string req,
        string resp, string knownUudt, out string uudt, out int nrc,
        Action<string> log)
    {
        uudt = null;
        nrc = 0;
        if (elm == null || !GmBrand(brand)) return null;
        List<int[]> blk = null;
        elm.RawCmd("ATCAF0", 400);
        elm.RawCmd("ATH1", 400);
        elm.RawCmd("ATCRA", 400);
        elm.RawCmd("ATSH" + req, 400);
        try
        {
            string r = elm.RawCmd("03A98112", 1000);   // $A9 81 12; при ATCAF0 байт длины 03 пишем сами
            blk = ParseUudt(r, resp, knownUudt, out uudt, out nrc);
            if (nrc == 120)          // 0x78: блок думает, повторить запрос
            {
                if (log != null) log("[UDS][GM] " + req + " · 7F A9 78 (блок думает) — повтор запроса");
                r = elm.RawCmd("03A98112", 4000);
                blk = ParseUudt(r, resp, knownUudt, out uudt, out nrc);
            }
            if (log != null)
            {
                string stat;
                if (nrc != 0) stat = "отказ 7F A9 " + nrc.ToString("X2");
                else if (uudt == null) stat = "UUDT-кадров не пришло · ответ: " + Short(r);
                else stat = "UUDT на 0x" + uudt + " · записей " + blk.Count;
                log("[UDS][GM] " + req + " · $A9 81 12 → " + stat);
            }
            if (nrc != 0) return null;
        }
        finally
        {
            elm.RawCmd("ATCAF1", 400);
            elm.RawCmd("ATH0", 400);
        }
        return blk;
    }
}
