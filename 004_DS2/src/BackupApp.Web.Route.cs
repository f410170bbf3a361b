using System;

internal partial class BackupApp {
    // ===================================================================
    //  ВЕБ-ИНТЕРФЕЙС — маршрутизация
    // ===================================================================
    // Отказы — в журнал, но со свёрткой: один и тот же отказ повторно не чаще 15 с,
    // разные отказы — не чаще 5 с; сколько проглочено — пишем следующей записью.
    // На выдачу ответа не влияет никогда.
    private WebResp WebRoute(WebReq r) {
        // проверки Host и Fetch-Metadata — ДО маршрутизации, без побочек
        if (!WebHostOk(r.Host)) { WebDenyLog("чужой Host \"" + WebCut(r.Host) + "\"", r);
            return WebResp.Err(421, "чужой Host — открывайте " + WebUrl()); }
        if (!WebFetchOk(r)) { WebDenyLog("запрос инициирован чужим сайтом (Sec-Fetch-Site=" + WebCut(r.Head("Sec-Fetch-Site")) + ")", r);
            return WebResp.Err(403, "запрос с чужого сайта"); }
        if (r.Method != "GET" && r.Method != "POST") return WebResp.Err(405, "поддерживаются только GET и POST");
        string p = r.Path ?? "/";
        bool forceApi = false;
        // After cutting "/api", "/api/x" becomes "/x" and the key "x"; an explicit prefix always
        // routes to WebApi.
        if (p.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)) { forceApi = true; p = p.Substring(4); }
        string key = p.Trim('/').ToLowerInvariant();
        // БЕЗ префикса /api/ в API идут ТОЛЬКО известные API-имена, остальное — страницы
        if (!forceApi && Array.IndexOf(WEB_API, key) >= 0) forceApi = true;
        if (!forceApi) return WebPage(r, key);
        return WebApi(r, key);
    }
    // один отказ — не чаще раза в 15 с; разные — не чаще раза в 5 с; счётчик — в следующую запись
    private void WebDenyLog(string reason, WebReq r) {
        string sig = reason + "|" + r.Method + " " + WebCut(r.Path);
        string txt = null;
        lock (_denyLock) {
            int now = Environment.TickCount;
            // The subtraction is on int TickCount, so the interval stays correct across the
            // wrap-around of the tick counter.
            int dt = now - lastDenyTick;
            // Any deny within 5 s of the last logged one is counted and dropped; the identical
            // deny is held off for 15 s.
            if (dt < 5000 || (sig == lastDeny && dt < 15000)) { denySkipped++; return; }
            txt = "[ВЕБ] отказ: " + reason + " (" + r.Method + " " + WebCut(r.Path) + ")" +
                  (denySkipped > 0 ? "   [ещё подавлено: " + denySkipped + "]" : "");
            lastDeny = sig; lastDenyTick = now; denySkipped = 0;
        }
        // Logging happens outside the lock so slow file writes do not block other requests that
        // are being denied.
        FLog(txt);
    }
}
