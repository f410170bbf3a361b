using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

// Мелкие общие типы программы: связь с адаптером, состояния, опции кодирования, веб, оформление.

// ---------- связь с ELM327 (COM, BLE, Wi-Fi, J2534) ----------

// Поток байтов под Elm327. ReadByte бросает TimeoutException, когда читать нечего.
internal interface IElmLink {
    bool IsOpen { get; }
    string Tag { get; }
    bool StillThere();
    void Write(string s);
    int ReadByte();
    void DiscardInBuffer();
    void Close();
}

// Ссылка, которая сама переключает шину CAN (вместо STN-команд).
internal interface IBusSwitch {
    bool SupportsBus(CanBus b);
    bool SelectBus(CanBus b, bool bits29);
    void ResetBus();
}

// Шина CAN. Значение по умолчанию — HS 500 кбит.
internal enum CanBus { Hs = 0, Hs500 = Hs, Hs250, Ms, Sw }

// ---------- адаптеры ----------

// Вид адаптера; имена уходят в JSON /api/status. Unknown — «не известно».
internal enum AdapterKind { Unknown = 0, Kdcan, Enet, Elm, Stn, J2534, Kkl, OpCom, SdConnect, HexCan }

// Есть ли связь: да / нет / не известно.
internal enum CommState { Unknown = 0, Yes, No }

// ---------- опции кодирования (карта codemap) ----------

// Одна выученная функция блока.
internal class CodeFunc {
    public string sgbd, key, label, note;
    public bool verified;
    public List<OptState> states = new List<OptState>();
}

// Одно состояние функции: байты по смещениям offs равны vals.
internal class OptState {
    public string label;
    public int[] offs;
    public byte[] vals;
}

// ---------- веб-интерфейс ----------

// Разобранный HTTP-запрос.
internal class WebReq {
    public string Method, Host, Path;
    public string RawQuery = "", Body = "";
    public Dictionary<string, string> Q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // Заголовок по имени без учёта регистра; нет — "".
    public string Head(string name) {
        string v;
        return name != null && Headers.TryGetValue(name, out v) && v != null ? v : "";
    }
}

// Ответ сервера.
internal class WebResp {
    const string JSON = "application/json; charset=utf-8";
    public int status;
    public string mime;
    public byte[] body;

    public static WebResp Raw(int status, string mime, byte[] body) {
        return new WebResp { status = status, mime = mime, body = body ?? new byte[0] };
    }
    public static WebResp Json(string json) {
        return Raw(200, JSON, Encoding.UTF8.GetBytes(json ?? "null"));
    }
    // Ошибка в виде {"ok":false,"error":"..."}, как у ApiHandle.
    public static WebResp Err(int status, string message) {
        return Raw(status, JSON, Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":" + BackupApp.JStr(message) + "}"));
    }
}

// ---------- оформление ----------

// Надписи интерфейса.
internal static class RUA {
    public const string codingRead = "ПРОЧИТАТЬ";
    public const string writeNow = "ЗАПИСАТЬ СЕЙЧАС";
}

// Палитра темы (значения цветов — отдельно).
internal class Theme {
    public Color Bg, Card, Field, FieldText, Text, InfoBg, InfoText, Border, Hover, Dim;
    public bool IsDark;
}

// Плитка боковой панели (пока без своей отрисовки).
internal class TileBtn : Button {
}

// Кнопка: заливка BackColor или контур OutlineColor (пока без своей отрисовки).
internal class RoundBtn : Button {
    public bool Outline;
    public Color OutlineColor;
}
