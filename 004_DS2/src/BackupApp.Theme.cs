using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// ---- Тема окна: покраска по палитре th и переключение светлая/тёмная ----
internal partial class BackupApp : Form
{
    // Красит элемент и всё, что в нём, цветами th. Метки Tag: "dim" — приглушённый текст,
    // "warnbox" — плашка-предупреждение, "obtn" — контурная кнопка цвета th.Dim.
    void ApplyTheme(Control c)
    {
        string tag = c.Tag as string;
        if (c is RoundBtn)
        {
            RoundBtn r = (RoundBtn)c;
            if (tag == "obtn") r.OutlineColor = th.Dim;
            r.Invalidate();
        }
        else if (c is TileBtn)
        {
            c.BackColor = th.Card; c.ForeColor = th.Text;
            ((TileBtn)c).FlatAppearance.BorderColor = th.Border;
            ((TileBtn)c).FlatAppearance.MouseOverBackColor = th.Hover;
        }
        else if (c is ScopeView)
        {
            ScopeView s = (ScopeView)c;
            s.BgCol = th.Field; s.CardCol = th.Card; s.TextCol = th.FieldText; s.GridCol = th.Border;
            s.Invalidate();
        }
        else if (c is DataGridView)
        {
            DataGridView g = (DataGridView)c;
            g.BackgroundColor = th.Field; g.GridColor = th.Border;
            g.DefaultCellStyle.BackColor = th.Field; g.DefaultCellStyle.ForeColor = th.FieldText;
            g.ColumnHeadersDefaultCellStyle.BackColor = th.Card; g.ColumnHeadersDefaultCellStyle.ForeColor = th.Text;
            g.EnableHeadersVisualStyles = false;
        }
        else if (c is TextBoxBase || c is ComboBox || c is ListBox)
        {
            c.BackColor = th.Field; c.ForeColor = th.FieldText;
        }
        else if (c is Label)
        {
            if (tag == "warnbox") { c.BackColor = th.InfoBg; c.ForeColor = th.InfoText; }
            else if (tag == "dim") c.ForeColor = th.Dim;
            else if (c != lblVehicle && c != lblStatus) c.ForeColor = th.Text;
        }
        else if (c is CheckBox)
            c.ForeColor = th.Text;
        else if (c is Form || c is Panel || c is TabPage || c is SplitContainer)
        {
            c.BackColor = th.Bg; c.ForeColor = th.Text;
        }
        foreach (Control k in c.Controls) ApplyTheme(k);
    }

    // Кнопка темы: сменить палитру, запомнить, перекрасить окно и уже выведенный текст.
    void ToggleTheme()
    {
        th = th.IsDark ? Theme.Light : Theme.Dark;
        SetPut("theme", th.IsDark ? "dark" : "light");
        SuspendLayout();
        ApplyTheme(this);
        Recolor(txtErrors, styleRanges, linkRanges);
        Recolor(txtInfo, styleRangesInfo, linkRangesInfo);
        Recolor(txtTestLog, styleRangesTest, linkRangesTest);
        ResumeLayout();
        UpdateVehicleLine();
    }

    // Весь текст — th.FieldText, затем отмеченные куски — цветом своего вида, ссылки — CLink().
    void Recolor(RichTextBox t, List<StyleRange> styles, List<LinkRange> links)
    {
        if (t == null) return;
        int selS = t.SelectionStart, selL = t.SelectionLength;
        t.SelectAll(); t.SelectionColor = th.FieldText;
        foreach (StyleRange r in styles)
        {
            Color col = th.FieldText;
            string k = r.k ?? "";
            if (k.StartsWith("err")) col = CErrRed();
            else if (k.StartsWith("ok")) col = CErrGreen();
            else if (k.StartsWith("dim")) col = CErrGray();
            else if (k.StartsWith("info")) col = CErrBlue();
            else if (k.StartsWith("warn")) col = Color.DarkOrange;
            // без конечного перевода строки: выделение до начала следующей строки валит SelectionColor под Mono
            t.Select(r.start, t.Text.Substring(r.start, r.len).TrimEnd('\r', '\n').Length); t.SelectionColor = col;
        }
        foreach (LinkRange l in links) { t.Select(l.start, l.len); t.SelectionColor = CLink(); }
        t.Select(selS, selL);
    }
}
