/*
 * Decodes a VIN offline into brand, model and model year, and lists diagnostic module addresses
 * for each brand. BrandFromVin tries the three-character WMI table, filled lazily from CarDbData
 * plus RulesAddWmi entries, and then a two-letter fallback. ModelFromVin checks rule-added models
 * by the first eight characters before asking CarDbData. DecodeVin joins these into one display
 * line and appends the year only when YearReliable allows it. Modules starts from the 11-bit OBD
 * pairs, lets CarDbData append to the list, then merges rule-added modules whose request IDs are
 * not already present.
 */
using System;
using System.Collections.Generic;

// Офлайн-декодер VIN и адреса блоков UDS. Данные — встроенные таблицы
// (CarDbData) плюс записи, добавленные через RulesAdd*.

internal static class CarDb
{
    /// <summary>
    /// Consulted only after the three-character lookup misses.
    /// </summary>
    private static readonly Dictionary<string, string> WMI2 =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        {"JT","Toyota"},{"JM","Mazda"},{"JA","Mitsubishi"},{"JS","Suzuki"},{"JN","Nissan"},
        {"JH","Honda"},{"JF","Subaru"},{"JD","Daihatsu"},{"KM","Hyundai"},{"KN","Kia"}
    };

    // Дополнительные модели по первым 8 знакам VIN; проверяются раньше
    // встроенной таблицы.
    private static readonly Dictionary<string, string> EXTRA_MODELS =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, string> _wmi;
    private static Dictionary<string, string> Wmi()
    {
        // The table is filled on first use. Because RulesAddWmi goes through this method, rule
        // entries overwrite built-in ones that share the same key.
        if (_wmi != null) return _wmi;
        _wmi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CarDbData.WmiFill(_wmi);
        return _wmi;
    }

    public static void RulesAddWmi(string wmi, string brand)
    {
        // Requires exactly three characters. Keys compare case-insensitively whatever their case.
        if (string.IsNullOrEmpty(wmi) || wmi.Length != 3 || string.IsNullOrEmpty(brand)) return;
        Wmi()[wmi.ToUpper()] = brand;
    }

    public static void RulesAddModel(string vin8, string model)
    {
        // The key must be exactly the first eight VIN characters.
        if (string.IsNullOrEmpty(vin8) || vin8.Length != 8 || string.IsNullOrEmpty(model)) return;
        EXTRA_MODELS[vin8.ToUpper()] = model;
    }

    private static readonly Dictionary<string, List<Mod>> EXTRA_MODULES =
        new Dictionary<string, List<Mod>>(StringComparer.OrdinalIgnoreCase);

    public static void RulesAddModules(string brand, List<Mod> mods)
    {
        // Replaces the brand's whole list rather than appending to it. An empty or null list is
        // ignored.
        if (string.IsNullOrEmpty(brand) || mods == null || mods.Count == 0) return;
        EXTRA_MODULES[brand] = mods;
    }

    // Бренд по VIN: сначала 3-знаковый WMI, затем 2-буквенный.
    public static string BrandFromVin(string vin)
    {
        if (string.IsNullOrEmpty(vin) || vin.Length < 3) return null;
        string v = vin.ToUpper(), b;
        // For example, "JTD…" missing from the three-character table still resolves to Toyota
        // through the "JT" entry.
        if (Wmi().TryGetValue(v.Substring(0, 3), out b)) return b;
        if (WMI2.TryGetValue(v.Substring(0, 2), out b)) return b;
        return null;
    }

    // Бренды, у которых десятый знак VIN надежно дает модельный год.
    // VIN североамериканского выпуска (первый знак 1-5) — год всегда.
    private static readonly Dictionary<string, bool> YEAR_OK =
        new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
    { {"Toyota",true},{"Lexus",true},{"Honda",true},{"Acura",true},{"Nissan",true},
      {"Infiniti",true},{"Mazda",true},{"Mitsubishi",true},{"Subaru",true},
      {"Suzuki",true},{"Daihatsu",true},{"Isuzu",true},{"Hyundai",true},
      {"Kia",true},{"Genesis",true},{"Volkswagen",true},{"Audi",true},
      {"Skoda",true},{"SEAT",true},{"Porsche",true},{"Ford",true},
      {"Chevrolet",true},{"Opel",true},{"Volvo",true},{"Tesla",true} };

    public static bool YearReliable(string vin, string brand)
    {
        // A first character from '1' to '5' makes the year reliable for any brand. Otherwise the
        // brand must appear in YEAR_OK, matched case-insensitively.
        if (!string.IsNullOrEmpty(vin) && vin[0] >= '1' && vin[0] <= '5') return true;
        return brand != null && YEAR_OK.ContainsKey(brand);
    }

    public static int YearFromVin(string vin)
    {
        if (string.IsNullOrEmpty(vin) || vin.Length < 10) return 0;
        // Reads the tenth character. Digits 1–9 give 2001–2009. Letters A–T, skipping I, O and Q,
        // give 2010–2026, so 'K' gives 2019. V–Y give 1997–2000, and anything else, including '0',
        // gives 0.
        char c = Char.ToUpper(vin[9]);
        if (c >= '1' && c <= '9') return 2000 + (c - '0');
        switch (c)
        {
            case 'A': return 2010; case 'B': return 2011; case 'C': return 2012;
            case 'D': return 2013; case 'E': return 2014; case 'F': return 2015;
            case 'G': return 2016; case 'H': return 2017; case 'J': return 2018;
            case 'K': return 2019; case 'L': return 2020; case 'M': return 2021;
            case 'N': return 2022; case 'P': return 2023; case 'R': return 2024;
            case 'S': return 2025; case 'T': return 2026;
            case 'V': return 1997; case 'W': return 1998; case 'X': return 1999;
            case 'Y': return 2000;
            default: return 0;
        }
    }

    public static string ModelFromVin(string vin, string brand)
    {
        if (string.IsNullOrEmpty(vin) || vin.Length < 8 || brand == null) return null;
        string m;
        // Rule-added models win. An exception from CarDbData yields null.
        if (EXTRA_MODELS.TryGetValue(vin.Substring(0, 8).ToUpper(), out m)) return m;
        try { return CarDbData.ModelFromVin(vin.ToUpper(), brand); }
        catch { return null; }
    }

    public static string DecodeVin(string vin)
    {
        string brand = BrandFromVin(vin);
        if (brand == null) return null;
        string model = ModelFromVin(vin, brand);
        // A year of 0 leaves the line without a year suffix.
        int year = YearReliable(vin, brand) ? YearFromVin(vin) : 0;
        string line = model ?? brand;
        // For example, brand Toyota with model Corolla and year character K gives "Toyota Corolla
        // · 2019 г.". A model already starting with the brand is shown as it is.
        if (model != null && !model.StartsWith(brand, StringComparison.OrdinalIgnoreCase))
            line = brand + " " + model;
        if (year > 0) line += " · " + year + " г.";
        return line;
    }

    public static bool IsToyotaFamily(string vin)
    {
        string b = BrandFromVin(vin);
        // The comparison is exact and case-sensitive against the brand strings the tables return.
        return b == "Toyota" || b == "Lexus";
    }

    /// <summary>
    /// req and resp hold CAN IDs as hex text. bus keeps its default unless the four-argument
    /// constructor recognises the name.
    /// </summary>
    public class Mod
    {
        public string req, resp, name;
        public CanBus bus;
        public bool mb;          // блок найден перебором адресов Mercedes-Benz
        public string uudt;      // ID, с которого приходят UUDT-кадры ответа
        public Mod(string q, string r, string n) { req = q; resp = r; name = n; }
        /// <summary>
        /// "ms" and "sw" match case-insensitively; any other value leaves bus unchanged.
        /// </summary>
        public Mod(string q, string r, string n, string b) { req = q; resp = r; name = n;
            if (string.Equals(b, "ms", StringComparison.OrdinalIgnoreCase)) bus = CanBus.Ms;
            else if (string.Equals(b, "sw", StringComparison.OrdinalIgnoreCase)) bus = CanBus.Sw; }
    }

    public static List<Mod> Modules(string brand, bool is29)
    {
        // Для 29-битной адресации стандартные адреса 7E0-7E7 не добавляются.
        List<Mod> l = new List<Mod>();
        if (!is29)
        {
            // Each 11-bit request ID 7E0+n is paired with response ID 7E8+n.
            l.Add(new Mod("7E0", "7E8", "Двигатель (ECM)"));
            l.Add(new Mod("7E1", "7E9", "Трансмиссия (TCM)"));
            l.Add(new Mod("7E2", "7EA", "ЭБУ #3 (гибрид/топливо)"));
            l.Add(new Mod("7E3", "7EB", "ЭБУ #4"));
            l.Add(new Mod("7E4", "7EC", "ЭБУ #5 (батарея гибрида)"));
            l.Add(new Mod("7E5", "7ED", "ЭБУ #6"));
            l.Add(new Mod("7E6", "7EE", "ЭБУ #7"));
            l.Add(new Mod("7E7", "7EF", "ЭБУ #8"));
        }
        // Any exception from CarDbData is ignored, and the list keeps whatever had been added
        // before it.
        try { CarDbData.ModulesFill(l, brand, is29); } catch { }
        List<Mod> extra;
        // Rule-added modules apply only with 11-bit addressing. A module is skipped when its
        // request ID, compared case-insensitively, is already in the list.
        if (!is29 && brand != null && EXTRA_MODULES.TryGetValue(brand, out extra))
        {
            var have = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (Mod m in l) have[m.req] = true;
            foreach (Mod m in extra) if (!have.ContainsKey(m.req)) l.Add(m);
        }
        return l;
    }

}
