using System;

namespace DS2
{
    // ────────────────────────────────────────────────────────────────────────
    // ЕДИНЫЙ РЕЕСТР ПОДКЛЮЧЕННЫХ АДАПТЕРОВ (детерминированный выбор)
    //
    // Единственная политика «какой адаптер сейчас главный». Учитывается:
    //   · поддерживает ли адаптер текущую модель;
    //   · отвечает ли он прямо сейчас;
    //   · закреплён ли он вручную в настройках;
    //   · ранг канала.
    // ────────────────────────────────────────────────────────────────────────
    internal sealed class AdapterInfo
    {
        public readonly string Id;       // устойчивый идентификатор адаптера
        public readonly AdapterKind Kind;
        public readonly string Port;
        public readonly string Name;
        public readonly string Model;    // опознанный ЭБУ (пусто, если ещё не узнан)
        public readonly bool Supported;  // на этой модели умеет быть адаптером? (поддержка)
        public readonly bool Opened;
        public readonly CommState Comm;  // текущий статус связи
        public readonly int CommYes;     // число удачных обменов
        public readonly int CommNo;      // число неудачных обменов
        public readonly bool EverComm;   // связь хоть когда-то была
        public readonly int Rank;        // выше = полнее/быстрее канал
        public readonly string Note;

        public AdapterInfo(string id, AdapterKind kind, string port, string name, string model,
                           bool supported, bool opened, CommState comm,
                           int commYes, int commNo, bool everComm, string note)
        {
            Id = id; Kind = kind; Port = port; Name = name; Model = model;
            Supported = supported; Opened = opened; Comm = comm;
            CommYes = commYes; CommNo = commNo; EverComm = everComm;
            Note = note;
            // Rank always comes from the kind and cannot be set by the caller.
            Rank = RankOf(kind);
        }

        public static int RankOf(AdapterKind k)
        {
            switch (k)
            {
            case AdapterKind.Kdcan:    return 90;
            case AdapterKind.Enet:     return 90;
            case AdapterKind.J2534:    return 70;
            case AdapterKind.Stn:      return 60;    // OBDLink родной ST-протокол
            case AdapterKind.Elm:      return 50;    // голый ELM327
            case AdapterKind.Kkl:      return 40;
            // OpCom, SdConnect, HexCan and unknown kinds get 0, so they lose on rank to every kind
            // listed above.
            default:                   return 0;
            }
        }
    }

    internal sealed class AdapterSnapshot
    {
        public readonly AdapterInfo[] Items;
        public readonly string ActiveId;   // id выбранного; пусто — активного нет
        public readonly string PinnedId;   // id закреплённого в настройках; пусто — не закреплён
        public readonly string ActiveName; // для подписи в строке состояния

        public AdapterSnapshot(AdapterInfo[] items, string activeId, string pinnedId, string activeName)
        {
            Items = items; ActiveId = activeId; PinnedId = pinnedId; ActiveName = activeName;
        }
    }

    internal static class AdapterHub
    {
        public static string KindName(AdapterKind k)
        {
            switch (k)
            {
            case AdapterKind.Kdcan:    return "K+DCAN";
            case AdapterKind.Enet:     return "ENET";
            case AdapterKind.Elm:      return "ELM327";
            case AdapterKind.Stn:      return "OBDLink (STN)";
            case AdapterKind.J2534:    return "J2534";
            case AdapterKind.Kkl:      return "K-line кабель (KKL)";
            case AdapterKind.OpCom:    return "OP-COM";
            case AdapterKind.SdConnect:return "SD Connect";
            case AdapterKind.HexCan:   return "HEX-CAN";
            default:                   return "неопознанный порт";
            }
        }

        // Детерминированный выбор активного адаптера — чистая функция:
        //   во время обмена — текущий не меняется;
        //   закреплённый и поддерживающий модель — он;
        //   текущий, если поддерживает модель и не вытеснен живым соседом;
        //   иначе — лучший из поддерживающих модель (см. Better).
        public static string PickActive(AdapterInfo[] present, string currentActiveId,
                                        string pinnedId, bool busy)
        {
            // Во время обмена адаптер не переключаем.
            if (busy) return currentActiveId;
            // The busy check comes first, so while busy the current id is returned even if the
            // list is empty or null.
            if (present == null || present.Length == 0) return null;
            // Явно закреплённый — выбираем его.
            if (!string.IsNullOrEmpty(pinnedId))
            {
                var p = Find(present, pinnedId);
                // A pinned adapter that is absent or does not support the model is ignored, and
                // the normal rules apply.
                if (p != null && p.Supported) return p.Id;
            }
            // Текущий держится, пока его не вытеснил другой отвечающий адаптер.
            var act = Find(present, currentActiveId);
            if (act != null && act.Supported && !Ousted(present, act)) return act.Id;
            AdapterInfo best = null;
            for (int i = 0; i < present.Length; i++)
            {
                var a = present[i];
                if (a == null || !a.Supported) continue;
                if (best == null || Better(a, best)) best = a;
            }
            // Returns null only when no present adapter supports the model.
            if (best != null) return best.Id;
            // Нет ни одного адаптера, поддерживающего модель.
            return null;
        }

        private static AdapterInfo Find(AdapterInfo[] present, string id)
        {
            // A null or empty id never matches. The first match wins, and case is ignored.
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < present.Length; i++)
                if (present[i] != null && string.Equals(present[i].Id, id, StringComparison.OrdinalIgnoreCase))
                    return present[i];
            return null;
        }

        // Вытеснен ли текущий адаптер? Да, если он ни разу не отвечал или накопил
        // не меньше 4 неудач, а другой поддерживающий модель адаптер уже отвечает (CommYes >= 2).
        private static bool Ousted(AdapterInfo[] present, AdapterInfo act)
        {
            // A current adapter that has answered at least once and has fewer than 4 failures is
            // never ousted, whatever the others do. For example, CommNo = 3 with EverComm keeps
            // it.
            if (act.CommNo < 4 && act.EverComm) return false;
            for (int i = 0; i < present.Length; i++)
            {
                var a = present[i];
                // Skip both the same object and any entry with the same id, ignoring case, so a
                // duplicate entry of the current adapter cannot oust it.
                if (a != null && !ReferenceEquals(a, act) &&
                    !string.Equals(a.Id, act.Id, StringComparison.OrdinalIgnoreCase) &&
                    a.Supported && a.CommYes >= 2) return true;
            }
            return false;
        }

        // true, если «a» лучше «b»: отвечает прямо сейчас > больше удачных обменов >
        // связь хоть когда-то была > ранг.
        private static bool Better(AdapterInfo a, AdapterInfo b)
        {
            bool lifeA = a.Comm == CommState.Yes, lifeB = b.Comm == CommState.Yes;
            if (lifeA != lifeB) return lifeA;
            // Success counts are compared only when both answer now. When neither does, CommYes is
            // ignored and EverComm, then Rank, decide.
            if (lifeA && a.CommYes != b.CommYes) return a.CommYes > b.CommYes;
            if (a.EverComm != b.EverComm) return a.EverComm;
            // Equal ranks return false, so among full ties the earlier item in the array stays
            // best. Kdcan and Enet both rank 90.
            return a.Rank > b.Rank;
        }
    }
}
