/*
 * Keeps time/value points in memory, grouped into named series, and draws them as curves in a
 * WinForms control that shares one time window across all series. Feed appends points from any
 * thread. OnPaint, the mouse handlers and the text and JSON exports read the same lists under the
 * same sync lock. The window state (vT0, vT1, follow) is shared: Window() reads it and, in follow
 * mode, writes it back, while the wheel, drag and double-click handlers change it. Dense data is
 * thinned to min/max per pixel column on screen and per cell in the AI text and the JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Storage.Streams;
using Microsoft.Win32;

/// <summary>
/// Осциллограф параметров: каждая точка (время, значение) копится в памяти по
/// сериям и рисуется кривой в общем окне времени с курсором, зумом колёсиком,
/// прокруткой перетаскиванием и сбросом двойным щелчком.
///
/// ScopeView (Control, двойная буферизация) хранит серии как List&lt;double&gt;
/// времён и значений; рендер прореживает по пикселям (min/max на колонку X),
/// поэтому длинные записи не выдают больше ~2·ширина отрезков на серию.
/// Запись подключается одним вызовом ScopeView.Feed.
/// </summary>
class ScopeView : Control
{
    /// <summary>
    /// Public colours set by the host; OnPaint reads them on each paint, so a change shows after
    /// the next Invalidate.
    /// </summary>
    public Color BgCol = Color.White, GridCol = Color.Gainsboro, TextCol = Color.Black, CardCol = Color.WhiteSmoke;
    /// <summary>
    /// Guards the series list, the name map, tMax and the window fields; every method that touches
    /// the lists takes this lock.
    /// </summary>
    readonly object sync = new object();
    /// <summary>
    /// A series takes its colour from its creation index modulo 12, so the 13th series reuses the
    /// first colour.
    /// </summary>
    static readonly Color[] Palette = new Color[] {
        Color.FromArgb(0, 102, 177), Color.FromArgb(230, 126, 34), Color.FromArgb(30, 158, 90), Color.FromArgb(216, 27, 96),
        Color.FromArgb(142, 68, 173), Color.FromArgb(0, 166, 166), Color.FromArgb(226, 0, 26), Color.FromArgb(127, 140, 27),
        Color.FromArgb(160, 82, 45), Color.FromArgb(63, 81, 181), Color.FromArgb(192, 143, 0), Color.FromArgb(93, 109, 126) };
    /// <summary>
    /// Creation order sets the colour, the legend order and which series the substring search in
    /// AiSeries finds first; byName uses the default case-sensitive string comparer.
    /// </summary>
    readonly List<ScopeSeries> series = new List<ScopeSeries>();
    readonly Dictionary<string, ScopeSeries> byName = new Dictionary<string, ScopeSeries>();
    /// <summary>
    /// Only grows in Feed and returns to 0 only in ClearAll, so it is the largest time seen, not
    /// the last one fed.
    /// </summary>
    double tMax = 0;                   // последнее время среди всех серий (сек)
    double vT0 = 0, vT1 = -1;          // видимое окно; vT1<0 означает «весь диапазон»
    bool follow = true;                // true — следуем за последней точкой (живой режим)
    /// <summary>
    /// Drag state: dragX is the pixel where the press happened, and dragT0/dragT1 is the window at
    /// that moment, so each move offsets from the start rather than adding up steps.
    /// </summary>
    bool dragging;
    int dragX;
    double dragT0, dragT1;
    double curT = double.NaN;          // время под курсором (сек), NaN — не показываем

    public ScopeView()
    {
        // The whole frame is drawn in OnPaint into a back buffer to avoid flicker; ResizeRedraw is
        // needed because the plot rectangle depends on the control size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
    }

    /// <summary>Записывает одну точку (под блокировкой — можно звать из любого потока).</summary>
    public void Feed(string name, string unit, double t, double v)
    {
        // Feed does not call Invalidate, so new points appear only when something else repaints
        // the control.
        lock (sync)
        {
            ScopeSeries s;
            if (!byName.TryGetValue(name, out s))
            {
                // Unit and colour are fixed by the first point of a name; units passed with later
                // points are ignored, and a null unit becomes "" so the later unit.Length checks
                // work.
                s = new ScopeSeries { name = name, unit = unit ?? "", color = Palette[series.Count % Palette.Length] };
                series.Add(s);
                byName[name] = s;
            }
            // ts and vs grow together, so one index is one point; the binary searches below assume
            // that times within a series never decrease.
            s.ts.Add(t);
            s.vs.Add(v);
            // tMax is the maximum across all series, so it drives the follow mode and the default
            // window for every series.
            if (t > tMax) tMax = t;
        }
    }

    /// <summary>Очищает все серии и окно показа.</summary>
    public void ClearAll()
    {
        // With series cleared, the next Feed starts again at palette colour 0; the window returns
        // to the unset whole-range mode with follow on.
        lock (sync)
        {
            series.Clear();
            byName.Clear();
            tMax = 0;
            vT0 = 0;
            vT1 = -1;
            follow = true;
            curT = double.NaN;
        }
        // Invalidate runs after the lock is released.
        Invalidate();
    }

    /// <summary>Видимость серии (не «очищать», а скрыть/показать).</summary>
    public void SetVisible(string name, bool vis)
    {
        lock (sync)
        {
            ScopeSeries s;
            // Unknown names are ignored; hiding keeps all points and only skips drawing and the
            // legend.
            if (byName.TryGetValue(name, out s)) s.visible = vis;
        }
        Invalidate();
    }

    /// <summary>Цвет серии по имени — тот же цвет, что на графике.</summary>
    public Color ColorOf(string name)
    {
        lock (sync)
        {
            ScopeSeries s;
            // Gray is returned for a name that has no series yet.
            return byName.TryGetValue(name, out s) ? s.color : Color.Gray;
        }
    }

    /// <summary>Число точек суммарно по всем сериям.</summary>
    public int PointCount()
    {
        lock (sync)
        {
            int total = 0;
            for (int i = 0; i < series.Count; i++) total += series[i].ts.Count;
            return total;
        }
    }

    /// <summary>Длительность записи (сек).</summary>
    public double Duration()
    {
        lock (sync) { return tMax; }
    }

    // ---------------------------------------------------------------
    // Текстовые срезы записи для ИИ: краткая сводка, статистика по сериям,
    // точки одной серии.

    static string AiFmt(double v)
    {
        // Values of 100 or more lose their decimals and smaller ones keep up to two, with a dot
        // separator; for example 123.7 gives "124" and 3.14159 gives "3.14".
        double a = Math.Abs(v);
        return a >= 100 ? v.ToString("0", CultureInfo.InvariantCulture) :
            v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>Краткая сводка: серий, точек, длительность, первые имена.</summary>
    public string AiBrief(int maxNames)
    {
        lock (sync)
        {
            // Returns null when there is nothing recorded, whereas AiSummary returns an empty
            // string in that case.
            if (series.Count == 0) return null;
            StringBuilder sb = new StringBuilder();
            // Counts through PointCountNoLock because the lock is already held here.
            sb.Append(series.Count).Append(" параметров, ")
              .Append(PointCountNoLock()).Append(" точек, ")
              .Append(tMax.ToString("0")).Append(" с: ");
            // Lists the first maxNames names in creation order; with 5 series and maxNames 3 the
            // text ends "a, b, c и ещё 2".
            for (int i = 0; i < series.Count && i < maxNames; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(series[i].name);
            }
            if (series.Count > maxNames) sb.Append(" и ещё ").Append(series.Count - maxNames);
            return sb.ToString();
        }
    }

    /// <summary>
    /// The caller must already hold sync.
    /// </summary>
    int PointCountNoLock()
    {
        int total = 0;
        for (int i = 0; i < series.Count; i++) total += series[i].ts.Count;
        return total;
    }

    /// <summary>Сводка по всем сериям: min / среднее / max + число точек.</summary>
    public string AiSummary()
    {
        lock (sync)
        {
            if (series.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Запись с вкладки ГРАФИКИ: " + series.Count + " параметров, длительность " +
                tMax.ToString("0") + " с.");
            foreach (ScopeSeries s in series)
            {
                // A series with no values is skipped, which also keeps sum / Count from dividing
                // by zero.
                if (s.vs.Count == 0) continue;
                double mn = double.MaxValue, mx = double.MinValue, sum = 0;
                for (int i = 0; i < s.vs.Count; i++)
                {
                    double v = s.vs[i];
                    if (v < mn) mn = v;
                    if (v > mx) mx = v;
                    sum += v;
                }
                sb.AppendLine(s.name + (s.unit.Length > 0 ? " [" + s.unit + "]" : "") +
                    ": " + s.ts.Count + " точек, мин " + AiFmt(mn) + " / средн " + AiFmt(sum / s.vs.Count) +
                    " / макс " + AiFmt(mx));
            }
            return sb.ToString();
        }
    }

    /// <summary>Все точки одной серии (с шагом прореживания, чтобы текст не раздувался).
    /// Поиск серии по имени без учёта регистра: сначала точное совпадение, затем подстрока.</summary>
    public string AiSeries(string namePart, int maxPts)
    {
        lock (sync)
        {
            ScopeSeries s = null;
            // An exact case-insensitive match wins first, so a query for "RPM" does not pick "RPM
            // target" when "RPM" itself exists; only then does the first substring match in
            // creation order win.
            foreach (ScopeSeries it in series)
                if (it.name.Equals(namePart, StringComparison.OrdinalIgnoreCase)) { s = it; break; }
            if (s == null)
                foreach (ScopeSeries it in series)
                    if (it.name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0) { s = it; break; }
            // Returns null when no name matches or the match has no points.
            if (s == null || s.ts.Count == 0) return null;

            int total = s.ts.Count;
            // step is total / maxPts rounded up, and maxPts must be positive; for example 1000
            // points with maxPts 300 gives step 4, which prints 250 lines.
            int step = Math.Max(1, (total + maxPts - 1) / maxPts);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(s.name + (s.unit.Length > 0 ? " [" + s.unit + "]" : "") +
                " — точек " + total + (step > 1 ? ", прорежено (шаг " + step + ", в ячейке мин…макс)" : "") + ":");
            // Прореживание min/max в ячейке — чтобы не схлопывать экстремумы.
            for (int i = 0; i < total; i += step)
            {
                // The last cell can be shorter than step.
                int j = Math.Min(total, i + step);
                double mn = double.MaxValue, mx = double.MinValue;
                for (int k = i; k < j; k++)
                {
                    double v = s.vs[k];
                    if (v < mn) mn = v;
                    if (v > mx) mx = v;
                }
                // A cell counts as a range when its spread exceeds 3% of its larger magnitude; min
                // 100 and max 102 print the midpoint "101", while 100 and 110 print "100…110"; the
                // 1e-9 term keeps an all-zero cell from counting as a range.
                bool ranged = (mx - mn) > Math.Max(Math.Abs(mx), Math.Abs(mn)) * 0.03 + 1e-9;
                // Each line is stamped with the time of the first point in its cell.
                sb.AppendLine("t=" + s.ts[i].ToString("0.0", CultureInfo.InvariantCulture) + "с: " +
                    (ranged ? AiFmt(mn) + "…" + AiFmt(mx) : AiFmt((mn + mx) / 2)));
            }
            return sb.ToString();
        }
    }

    // ---------------------------------------------------------------
    // JSON окна [t0..t1] с min/max-прореживанием внутри окна: отдаётся только
    // то, что видно; в ячейке min и max выводятся в порядке индексов, так что
    // пики и провалы не теряются.

    static string WebNum(double v)
    {
        // NaN and infinities become "0" because JSON has no literal for them.
        return double.IsNaN(v) || double.IsInfinity(v) ? "0" : v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the body of a JSON object without the outer braces: "dur" and then a "series" array,
    /// so the caller wraps it. A negative t1 means the whole recording, at least 1 s wide; t0 is
    /// used as given.
    /// </summary>
    public string WebJson(double t0, double t1, int maxPts)
    {
        lock (sync)
        {
            if (t1 < 0) t1 = Math.Max(tMax, 1);
            StringBuilder sb = new StringBuilder();
            sb.Append("\"dur\":").Append(WebNum(tMax)).Append(",\"series\":[");
            bool first = true;
            foreach (ScopeSeries s in series)
            {
                // Series without points are left out, and "n" is the full point count of the
                // series, not the number of points emitted for the window.
                if (s.ts.Count == 0) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"name\":").Append(BackupApp.JStr(s.name));
                sb.Append(",\"unit\":").Append(BackupApp.JStr(s.unit));
                // Colour is written as #RRGGBB; alpha is dropped.
                sb.Append(",\"color\":\"#").Append(s.color.R.ToString("X2"))
                  .Append(s.color.G.ToString("X2")).Append(s.color.B.ToString("X2")).Append('"');
                sb.Append(",\"n\":").Append(s.ts.Count).Append(",\"pts\":[");
                WebPts(sb, s, t0, t1, maxPts);
                sb.Append("]}");
            }
            return sb.Append(']').ToString();
        }
    }

    static void WebPts(StringBuilder sb, ScopeSeries s, double t0, double t1, int maxPts)
    {
        // ts отсортирован по времени (Feed) — границы окна бинарным поиском.
        int i0 = LowerBound(s.ts, t0);
        // i0 first finds the first point at or after t0, and stepping back one keeps the segment
        // that crosses the left edge.
        if (i0 > 0) i0--;                                   // одну за левой гранью — линия входит в окно
        // LowerBound(t1) is the first point at or after t1, and +1 makes the exclusive end include
        // it, so the line reaches the right edge.
        int i1 = LowerBound(s.ts, t1) + 1;                  // одну за правой
        if (i1 > s.ts.Count) i1 = s.ts.Count;
        int n = i1 - i0;
        // Nothing is written when the window holds no points, which leaves an empty "pts" array.
        if (n <= 0) return;
        bool first = true;
        Action<int> emit = delegate(int idx)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('[').Append(WebNum(s.ts[idx])).Append(',').Append(WebNum(s.vs[idx])).Append(']');
        };
        // Few enough points are sent unthinned.
        if (n <= maxPts)
        {
            for (int i = i0; i < i1; i++) emit(i);
            return;
        }
        // Each cell emits up to two points, so cells are sized for maxPts/2; for example n=1000
        // and maxPts=200 gives step 10, 100 cells and at most 200 points. Max(1, …) stops a
        // division by zero when maxPts is 1.
        int step = (n + maxPts / 2 - 1) / Math.Max(1, maxPts / 2);
        for (int i = i0; i < i1; i += step)
        {
            int j = Math.Min(i1, i + step);
            int mn = i, mx = i;
            for (int k = i; k < j; k++)
            {
                if (s.vs[k] < s.vs[mn]) mn = k;
                if (s.vs[k] > s.vs[mx]) mx = k;
            }
            // Min and max are emitted in index order so times stay ascending, and a flat cell
            // whose min and max are the same index emits one point.
            emit(Math.Min(mn, mx));
            if (mn != mx) emit(Math.Max(mn, mx));
        }
    }

    /// <summary>
    /// Returns the first index whose value is &gt;= v, or Count if there is none; [0,1,2,3] with
    /// v=1.5 gives 2. The list must be ascending.
    /// </summary>
    static int LowerBound(List<double> a, double v)
    {
        int lo = 0, hi = a.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (a[mid] < v) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    Rectangle PlotRect()
    {
        // Margins are 8 px on the left, top and right and 36 px at the bottom for the time labels,
        // all scaled by Dpi.I; the minimum of 10 keeps the size positive on a tiny control.
        return new Rectangle(Dpi.I(8), Dpi.I(8), Math.Max(10, Width - Dpi.I(16)), Math.Max(10, Height - Dpi.I(36)));
    }

    /// <summary>Текущее окно показа: лента [vT0..vT0+dur] шириной dur (сек, не меньше 0,5).
    /// vT1&lt;0 — значение «не задано» (до первого зума), тогда окно = весь диапазон
    /// с минимальной шириной 10 с, чтобы пустая панель не была вырожденной.</summary>
    void Window(out double t0, out double t1)
    {
        // In unset mode the window is 0..max(tMax, 10), so a fresh panel shows 0–10 s and then
        // grows with the recording.
        if (vT1 < 0)
        {
            t0 = 0;
            t1 = Math.Max(tMax, 10);
            return;
        }

        double dur = vT1 - vT0;
        if (dur < 0.5)
            dur = 0.5;
        // Follow pins the right edge to tMax and keeps the width; writing vT0/vT1 back means a
        // later zoom or drag starts from what is on screen, which is why callers hold sync. Taking
        // Max(tMax, dur) keeps t0 from going negative.
        if (follow)
        {
            t1 = Math.Max(tMax, dur);
            t0 = t1 - dur;
            vT0 = t0;
            vT1 = t1;
            return;
        }

        // Outside follow mode the window keeps vT0 and the clamped width, so t1 is recomputed
        // rather than read from vT1.
        t0 = vT0;
        t1 = vT0 + dur;
    }

    double XToT(int x)
    {
        Rectangle area = PlotRect();
        double t0, t1;
        Window(out t0, out t1);
        // Linear map from pixel to time; with area.X 8, width 400 and window 0..100, x=208 gives
        // 50 s.
        return t0 + (x - area.X) * (t1 - t0) / Math.Max(1, area.Width);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        lock (sync)
        {
            double t0, t1;
            Window(out t0, out t1);
            double tMid = XToT(e.X);
            // Wheel-up zooms in by 1.3 around the time under the cursor, which stays on the same
            // pixel; window 0..100 with the cursor at 50 becomes about 11.5..88.5.
            double factor = e.Delta > 0 ? 1.0 / 1.3 : 1.3;
            double newT0 = tMid - (tMid - t0) * factor;
            double newT1 = tMid + (t1 - tMid) * factor;
            // The window never gets narrower than 2 s, kept centred.
            if (newT1 - newT0 < 2.0)
            {
                double mid = (newT0 + newT1) / 2.0;
                newT0 = mid - 1;
                newT1 = mid + 1;
            }

            // Clamping only the left edge to 0 narrows the window instead of shifting it.
            if (newT0 < 0)
                newT0 = 0;
            vT0 = newT0;
            vT1 = newT1;
            // Follow resumes when the right edge comes within 0.5 s of the latest time.
            follow = newT1 >= tMax - 0.5;
            // A window covering the whole recording returns to the unset whole-range mode, so it
            // keeps growing with new data.
            if (newT0 <= 0.01 && newT1 >= tMax - 0.01)
            {
                vT1 = -1;
                follow = true;
            }
        }

        Invalidate();
        base.OnMouseWheel(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button starts a drag; the window at the press is captured under the lock.
        if (e.Button == MouseButtons.Left)
        {
            dragging = true;
            dragX = e.X;
            lock (sync) { Window(out dragT0, out dragT1); }
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragging)
        {
            Rectangle area = PlotRect();
            // Seconds per pixel is window width / plot width; dragging right makes dT negative and
            // moves the window to earlier times.
            double dT = (dragX - e.X) * (dragT1 - dragT0) / Math.Max(1, area.Width);
            lock (sync)
            {
                double dur = dragT1 - dragT0;
                // The left edge stops at 0 while the width stays fixed, so dragging past the start
                // does not squeeze the window.
                vT0 = Math.Max(0, dragT0 + dT);
                vT1 = vT0 + dur;
                follow = vT1 >= tMax - 0.5;
            }
        }
        else
            lock (sync) { curT = XToT(e.X); }   // XToT reads the window through Window(), which writes it

        // Repaints on every move, either for the new window or for the cursor line.
        Invalidate();
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        dragging = false;
        base.OnMouseUp(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // NaN hides the cursor line and the legend.
        curT = double.NaN;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        lock (sync)
        {
            // Double click returns to the whole-range mode with follow on, the same state ClearAll
            // sets.
            vT1 = -1;
            follow = true;
        }

        Invalidate();
        base.OnMouseDoubleClick(e);
    }

    static string FmtV(double v)
    {
        double a = Math.Abs(v);
        // Three precision tiers: 1234.5 gives "1235", 12.34 gives "12.3" and 1.234 gives "1.23".
        return a >= 100 ? v.ToString("0", CultureInfo.InvariantCulture)
            : a >= 10 ? v.ToString("0.#", CultureInfo.InvariantCulture)
            : v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    internal static string FmtT(double t)
    {
        // Negative times show as 0:00 and fractional seconds are cut off; 3725 s gives "1:02:05".
        if (t < 0) t = 0;
        int s = (int)t;
        int h = s / 3600;
        int m = (s / 60) % 60;
        int ss = s % 60;
        // Under an hour the format is m:ss, then h:mm:ss. For example 75.9 s gives "1:15".
        return h == 0 ? string.Format("{0}:{1:00}", m, ss) : string.Format("{0}:{1:00}:{2:00}", h, m, ss);
    }

    /// <summary>
    /// Painting runs under the lock so Feed cannot grow the lists mid-frame; it draws the grid and
    /// labels first, then the curves, then the empty-state hint or the cursor legend.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BgCol);
        Rectangle area = PlotRect();
        double t0, t1;
        lock (sync)
        {
            Window(out t0, out t1);
            // f is always positive, because Window gives at least 0.5 s, or 10 s in unset mode.
            double f = t1 - t0;
            // Шаг делений по X — не больше 10 делений на окно.
            double[] steps = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600 };
            // Picks the smallest step giving at most 10 divisions; f=100 s gives 10 s, and beyond
            // 36000 s it stays at 3600 s with more lines.
            double step = steps[steps.Length - 1];
            foreach (double s in steps)
                if (f / s <= 10) { step = s; break; }
            using (Pen gp = new Pen(GridCol))
            {
                using (Font gf = new Font(Fx.UI, 7.5f))
                using (SolidBrush gb = new SolidBrush(TextCol))
                {
                    // The first grid line is the first multiple of step at or after t0; t0=37 with
                    // step 10 starts at 40.
                    for (double tt = Math.Ceiling(t0 / step) * step; tt <= t1; tt += step)
                    {
                        int x = area.X + (int)((tt - t0) / f * area.Width);
                        g.DrawLine(gp, x, area.Y, x, area.Bottom);
                        string label = FmtT(tt);
                        float wS = g.MeasureString(label, gf).Width;
                        float grX = x - wS / 2f;
                        // Labels are shifted so they stay inside the control at both edges.
                        if (grX < 1) grX = 1;
                        if (grX + wS > Width - 1) grX = Width - 1 - wS;
                        g.DrawString(label, gf, gb, grX, area.Bottom + 4);
                    }

                    g.DrawLine(gp, area.X, area.Bottom, area.Right, area.Bottom);
                }
            }

            // Рисование кривых: у каждой серии своя шкала по видимому диапазону;
            // при плотных данных — min/max-прореживание по колонкам X, иначе ломаная
            // в дробных экранных координатах.
            int drawn = 0;
            var oldSm = g.SmoothingMode;
            // Antialiasing applies only to the curves and is restored afterwards.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (ScopeSeries s in series)
            {
                if (!s.visible || s.ts.Count == 0) continue;
                drawn++;
                // One point on each side of the window is included so the curve reaches both
                // edges.
                int i0 = LowerBound(s.ts, t0) - 1;
                if (i0 < 0) i0 = 0;
                int i1 = LowerBound(s.ts, t1) + 1;
                if (i1 > s.ts.Count) i1 = s.ts.Count;
                if (i1 - i0 < 1) continue;
                // Видимый диапазон серии (min/max с 6%-полями)
                double mn = double.MaxValue, mx = double.MinValue;
                for (int i = i0; i < i1; i++)
                {
                    double v = s.vs[i];
                    if (v < mn) mn = v;
                    if (v > mx) mx = v;
                }
                double span = mx - mn;
                // A flat series gets a 1-unit band so the later division by (mx - mn) is not by
                // zero, and its line sits in the middle.
                if (span < 1e-9)
                {
                    mn -= 0.5;
                    mx += 0.5;
                }
                // 6% padding on both sides; a range of 0..100 becomes -6..106.
                double pad = (mx - mn) * 0.06;
                mn -= pad;
                mx += pad;
                int cnt = i1 - i0;
                // More than two points per pixel column switches to per-column min/max bars drawn
                // with a 1 px pen; otherwise a 1.6 px polyline is drawn.
                using (Pen lp = new Pen(s.color, cnt > area.Width * 2 ? 1f : 1.6f))
                {
                    if (cnt > area.Width * 2)
                    {
                        // На каждый пиксель колонки — линия от min до max.
                        int lastX = int.MinValue;
                        float lastY1 = 0, lastY2 = 0;
                        for (int i = i0; i < i1; i++)
                        {
                            // Integer x groups the points by column; points with the same x widen
                            // the column's vertical span, which relies on ascending times.
                            int x = area.X + (int)((s.ts[i] - t0) / f * area.Width);
                            float py = area.Bottom - (float)((s.vs[i] - mn) / (mx - mn) * area.Height);
                            if (x != lastX)
                            {
                                if (lastX != int.MinValue)
                                    g.DrawLine(lp, lastX, lastY1, lastX, lastY2 + 0.5f);
                                lastX = x;
                                lastY1 = py;
                                lastY2 = py;
                            }
                            else
                            {
                                if (py < lastY1) lastY1 = py;
                                if (py > lastY2) lastY2 = py;
                            }
                        }

                        // Draws the last column, which the loop never closes.
                        if (lastX != int.MinValue)
                            g.DrawLine(lp, lastX, lastY1, lastX, lastY2 + 0.5f);
                    }
                    else
                    {
                        List<PointF> pl = new List<PointF>(cnt);
                        for (int i = i0; i < i1; i++)
                        {
                            float px = area.X + (float)((s.ts[i] - t0) / f * area.Width);
                            float py = area.Bottom - (float)((s.vs[i] - mn) / (mx - mn) * area.Height);
                            pl.Add(new PointF(px, py));
                        }

                        // DrawLines needs at least two points, so a lone point gets a copy 1 px to
                        // the right.
                        if (pl.Count == 1)
                            pl.Add(new PointF(pl[0].X + 1, pl[0].Y));
                        g.DrawLines(lp, pl.ToArray());
                    }
                }
            }

            g.SmoothingMode = oldSm;

            // Нет видимых кривых — подсказка по центру.
            if (drawn == 0)
            {
                using (Font mf = new Font(Fx.UI, 10))
                using (SolidBrush mb = new SolidBrush(TextCol))
                {
                    // The text depends on whether anything was recorded or all series are hidden.
                    string msg = series.Count == 0 ? "Нет данных.\r\nНажмите «НАЧАТЬ ЗАПИСЬ» при заведённом двигателе — или откройте сохранённый лог."
                        : "Все кривые скрыты — отметьте параметры галочками слева.";
                    SizeF sz = g.MeasureString(msg, mf);
                    g.DrawString(msg, mf, mb, (Width - sz.Width) / 2f, (Height - sz.Height) / 2f);
                }
            }

            // Вертикальный курсор + легенда: время и значения всех видимых серий в точке.
            if (!double.IsNaN(curT) && curT >= t0 && curT <= t1 && drawn > 0 && !dragging)
            {
                // The cursor is drawn only while it is inside the window, at least one curve is
                // visible and no drag is in progress.
                int xc = area.X + (int)((curT - t0) / f * area.Width);
                using (Pen cp = new Pen(Color.FromArgb(160, TextCol)) { DashStyle = DashStyle.Dot })
                    g.DrawLine(cp, xc, area.Y, xc, area.Bottom);
                // Each entry is [text, ARGB colour as a decimal string]; an empty colour marks the
                // time header line.
                List<string[]> lines = new List<string[]>();
                lines.Add(new[] { FmtT(curT), "" });
                foreach (ScopeSeries s in series)
                {
                    if (!s.visible || s.ts.Count == 0) continue;
                    int idx = LowerBound(s.ts, curT);
                    if (idx >= s.ts.Count) idx = s.ts.Count - 1;
                    // LowerBound gives the first point at or after curT, and the previous point is
                    // taken when it is closer.
                    if (idx > 0 && Math.Abs(s.ts[idx - 1] - curT) < Math.Abs(s.ts[idx] - curT)) idx--;
                    // A series is left out when its nearest point is farther than max(5 s,
                    // window/20); a 200 s window allows 10 s.
                    if (Math.Abs(s.ts[idx] - curT) > Math.Max(5, f / 20)) continue;
                    lines.Add(new[] { s.name + ":  " + FmtV(s.vs[idx]) + (s.unit.Length > 0 ? " " + s.unit : ""),
                        s.color.ToArgb().ToString() });
                }

                using (Font lf = new Font(Fx.UI, 8.5f))
                using (Font hf = new Font(Fx.UI_SB, 8.5f, FontStyle.Bold))
                {
                    float maxW = 0, totH = 4;
                    foreach (string[] ln in lines)
                    {
                        // Every line is measured in the bold font so the box width and height
                        // match the drawing loop, which advances by the same measure.
                        SizeF lz = g.MeasureString(ln[0], hf);
                        if (lz.Width > maxW) maxW = lz.Width;
                        totH += lz.Height;
                    }

                    // 26 px leaves room for the colour swatch and padding.
                    maxW += 26;
                    float bx = xc + 14;
                    // The box sits to the right of the cursor and flips to the left if it would
                    // cross the right edge.
                    if (bx + maxW > Width - 4) bx = xc - 14 - maxW;
                    float by = area.Y + 6;
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(230, CardCol)))
                        g.FillRectangle(bg, bx, by, maxW, totH + 4);
                    using (Pen bp = new Pen(GridCol))
                        g.DrawRectangle(bp, bx, by, maxW, totH + 4);
                    float y = by + 4;
                    foreach (string[] ln in lines)
                    {
                        bool head = ln[1].Length == 0;
                        // Series colours are parsed back from their ARGB strings.
                        Color c = head ? TextCol : Color.FromArgb(int.Parse(ln[1]));
                        if (!head)
                        {
                            using (SolidBrush cb = new SolidBrush(c))
                                g.FillRectangle(cb, bx + 6, y + 4, 8, 8);
                        }

                        using (SolidBrush tb = new SolidBrush(TextCol))
                            g.DrawString(ln[0], head ? hf : lf, tb, bx + (head ? 6 : 18), y);
                        y += g.MeasureString(ln[0], hf).Height;
                    }
                }
            }
        }
    }
}

/// <summary>Одна серия осциллографа: времена (сек) и значения, поровну.</summary>
class ScopeSeries
{
    public string name;
    public string unit;
    public Color color;
    /// <summary>
    /// Parallel lists: the same index in ts and vs is one point, and ts is expected to be ascending
    /// for the binary searches.
    /// </summary>
    public readonly List<double> ts = new List<double>(), vs = new List<double>();
    public bool visible = true;        // false — серия скрыта, не рисуется
}
