using System.Windows.Forms;

// ---- Марка автомобиля и режим заголовка ----
partial class BackupApp
{
    // Пункт списка марок: авто (по VIN) -> true и null, известная марка -> true и она, иначе false.
    internal static bool ElmBrandPick(string item, out string brand)
    {
        brand = null;
        // The auto item returns true with a null brand, so callers fall back to detection from the
        // VIN.
        if (item == ElmBrandAuto) return true;
        foreach (string b in ElmBrands)
            if (b == item) { brand = b; return true; }
        return false;
    }

    // Марка: сначала по VIN, иначе выбранная вручную, иначе null.
    string ElmBrand()
    {
        string b = CarDb.BrandFromVin(vin);
        // A brand detected from the VIN always takes priority over the manual choice.
        if (b == null) { if (!string.IsNullOrEmpty(elmBrandManual)) return elmBrandManual; }
        return b;
    }

    // Toyota/Lexus — по VIN или по марке, выбранной вручную.
    bool ElmHybridFamily()
    {
        return CarDb.IsToyotaFamily(vin) || elmBrandManual == "Toyota" || elmBrandManual == "Lexus";
    }

    // Заголовок: в режиме multi — выбор марки, иначе поле кузова.
    void ApplyHeaderMode(bool multi)
    {
        Ui(delegate
        {
            // Пересчёт — только при смене режима.
            if (hdrInit && hdrMulti == multi) return;
            hdrInit = true;
            hdrMulti = multi;
            if (lblCh != null) lblCh.Text = multi ? "Марка" : "Кузов";
            if (cmbWrap != null) cmbWrap.Visible = !multi;
            if (brandWrap != null) brandWrap.Visible = multi;
            // Manual brand choice is disabled once the VIN already identifies the brand.
            if (cmbBrand != null) cmbBrand.Enabled = multi && CarDb.BrandFromVin(vin) == null;
            LayoutHeader();
            UpdateVehicleLine();
        });
    }
}
