using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Маленький разборщик JSON: объект → Dictionary<string,object>, массив → List<object>,
// строка → string, число → double, true/false → bool, null → null.
// Ошибка разбора — null из Parse (ответ сервера тогда считается «не JSON»).
internal static class JsonLite
{
    public static object Parse(string s)
    {
        if (s == null) return null;
        try
        {
            int i = 0;
            object v = Value(s, ref i);
            Ws(s, ref i);
            return i == s.Length ? v : null;   // хвост после значения — не JSON
        }
        catch (FormatException) { return null; }
        catch (ArgumentOutOfRangeException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }

    // Строковое поле объекта; нет поля или это не строка — null.
    public static string Str(Dictionary<string, object> d, string k)
    {
        object v;
        return d != null && k != null && d.TryGetValue(k, out v) ? v as string : null;
    }

    // Числовое поле объекта; нет поля или это не число — 0.
    public static double Num(Dictionary<string, object> d, string k)
    {
        object v;
        return d != null && k != null && d.TryGetValue(k, out v) && v is double ? (double)v : 0;
    }

    static void Ws(string s, ref int i)
    {
        while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
    }

    static object Value(string s, ref int i)
    {
        Ws(s, ref i);
        if (i >= s.Length) throw new FormatException("конец текста");
        char c = s[i];
        if (c == '{')
        {
            var d = new Dictionary<string, object>();
            i++; Ws(s, ref i);
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                Ws(s, ref i);
                if (s[i] != '"') throw new FormatException("нужно имя поля");
                string k = Text(s, ref i);
                Ws(s, ref i);
                if (s[i] != ':') throw new FormatException("нужно «:»");
                i++;
                d[k] = Value(s, ref i);
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return d; }
                throw new FormatException("нужно «,» или «}»");
            }
        }
        if (c == '[')
        {
            var a = new List<object>();
            i++; Ws(s, ref i);
            if (s[i] == ']') { i++; return a; }
            while (true)
            {
                a.Add(Value(s, ref i));
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; return a; }
                throw new FormatException("нужно «,» или «]»");
            }
        }
        if (c == '"') return Text(s, ref i);
        if (Word(s, ref i, "true")) return true;
        if (Word(s, ref i, "false")) return false;
        if (Word(s, ref i, "null")) return null;
        int st = i;
        while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        if (i == st) throw new FormatException("непонятный символ");
        return double.Parse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    static bool Word(string s, ref int i, string w)
    {
        if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
        i += w.Length;
        return true;
    }

    // Строка в кавычках с \-эскейпами (включая \uXXXX); i стоит на открывающей кавычке.
    static string Text(string s, ref int i)
    {
        var sb = new StringBuilder();
        i++;
        while (true)
        {
            char c = s[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            char e = s[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                default: sb.Append(e); break;   // \" \\ \/
            }
        }
    }
}
