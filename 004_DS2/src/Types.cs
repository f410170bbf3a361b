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
internal static class UiText {
    public const string codingRead = "ПРОЧИТАТЬ";
    public const string writeNow = "ЗАПИСАТЬ СЕЙЧАС";
}

// Палитра темы: светлая и тёмная.
internal class Theme {
    public Color Bg, Card, Field, FieldText, Text, InfoBg, InfoText, Border, Hover, Dim;
    public bool IsDark;

    public static readonly Theme Light = new Theme {
        Bg = Color.FromArgb(244, 245, 247), Card = Color.White, Field = Color.White, FieldText = Color.FromArgb(28, 28, 30),
        Text = Color.FromArgb(28, 28, 30), InfoBg = Color.FromArgb(255, 244, 214), InfoText = Color.FromArgb(110, 72, 0),
        Border = Color.FromArgb(208, 212, 218), Hover = Color.FromArgb(230, 238, 248), Dim = Color.FromArgb(100, 106, 115), IsDark = false };
    public static readonly Theme Dark = new Theme {
        Bg = Color.FromArgb(30, 31, 34), Card = Color.FromArgb(43, 45, 49), Field = Color.FromArgb(24, 25, 28), FieldText = Color.FromArgb(222, 224, 228),
        Text = Color.FromArgb(232, 234, 238), InfoBg = Color.FromArgb(64, 52, 24), InfoText = Color.FromArgb(255, 214, 140),
        Border = Color.FromArgb(70, 73, 80), Hover = Color.FromArgb(52, 62, 78), Dim = Color.FromArgb(150, 156, 166), IsDark = true };
}

// Плитка страницы СЕРВИС: плоская кнопка, цвета ставит ApplyTheme.
internal class TileBtn : Button {
    public string Caption;     // надпись покоя: её возвращает EndBusy после «ЧИТАЮ…»
    public TileBtn() {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 1;
        TextAlign = ContentAlignment.MiddleCenter;
        Cursor = Cursors.Hand;
    }
}

// Кнопка: заливка BackColor или контур OutlineColor, скруглённые углы.
internal class RoundBtn : Button {
    public bool Outline;
    public Color OutlineColor;
    public RoundBtn() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
        int d = Math.Min(Dpi.I(12), Math.Min(r.Width, r.Height));
        Color fore;
        using (System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath()) {
            if (d > 0) {
                p.AddArc(r.X, r.Y, d, d, 180, 90); p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
                p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90); p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
                p.CloseFigure();
            } else p.AddRectangle(r);
            if (Outline) {
                fore = Enabled ? OutlineColor : Color.Gray;
                using (Pen pen = new Pen(fore, 1.5f)) g.DrawPath(pen, p);
            } else {
                using (SolidBrush b = new SolidBrush(Enabled ? BackColor : Color.FromArgb(150, BackColor))) g.FillPath(b, p);
                fore = Enabled ? Color.White : Color.FromArgb(235, 235, 235);
            }
        }
        TextRenderer.DrawText(g, Text, Font, r, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}
