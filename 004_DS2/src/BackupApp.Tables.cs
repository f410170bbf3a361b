internal partial class BackupApp : System.Windows.Forms.Form {
    /// <summary>
    /// Runs once, before any static member of BackupApp is first used, and assigns every table in
    /// the order written. An exception anywhere in it is rethrown as TypeInitializationException,
    /// and every static member of the class then stays unusable for the rest of the process. A
    /// repeated key in one of the Dictionary collection initializers is one such exception. A bad
    /// table entry therefore fails at the class's first use, not at the line that holds it.
    /// </summary>
    static BackupApp() {
        // Timeouts in milliseconds, parallel to WAIT_NAMES: index i here belongs with index i
        // there, so both arrays must keep the same length and order. Example: index 2 is 25000 ms,
        // and WAIT_NAMES[2] reads 25 s.
        WAIT_MS = new int[]{4000, 8000, 25000};
        // Display labels for WAIT_MS; each states its partner in seconds, milliseconds divided by
        // 1000 (4000 -> 4 s). A changed timeout needs its label changed with it.
        WAIT_NAMES = new string[]{"Ожидание блока: быстро (4 с)", "Ожидание блока: обычно (8 с)", "Ожидание блока: терпеливо (25 с)"};
        // Maps a chassis code to module names. OrdinalIgnoreCase lets "e90" find the E90 entry. It
        // also means two keys that differ only in case count as duplicates and throw here. G01,
        // G11, G20 and G30 share the same one-name list, while E60, F01 and F25 each carry two
        // names in the order given.
        ChassisAnchorsBase = new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase){{ "E70", new string[]{"JBBF70"} }, { "E90", new string[]{"JBBF87"} }, { "E60", new string[]{"DSC_60", "KOMB60"} }, { "F01", new string[]{"ZGW_01", "KOMB01"} }, { "F25", new string[]{"KOMB25", "FEM_20"} }, { "G01", new string[]{"BDC_G11"} }, { "G05", new string[]{"BDC_G05"} }, { "G11", new string[]{"BDC_G11"} }, { "G20", new string[]{"BDC_G11"} }, { "G30", new string[]{"BDC_G11"} }};
        // Job names in a fixed order. STATUS_MESSWERTE and STATUS_ANALOG also appear in the
        // live-data job lists further down, so one job name can sit in more than one table.
        VoltJobs = new string[]{"STATUS_KLEMMENSPANNUNG", "STATUS_UBATT", "STATUS_VERSORGUNGSSPANNUNG", "STATUS_ANALOG_LESEN", "STATUS_SPANNUNG", "STATUS_SPANNUNGEN", "STATUS_SPANNUNGSVERSORGUNG", "STATUS_KL30", "STATUS_KLEMMEN", "STATUS_SYSTEM", "STATUS_MESSWERTE", "STATUS_ANALOG", "STATUS_ANALOGWERTE", "STATUS_UMWELT", "STATUS_LESEN"};
        // Short module-name fragments; DDE, DME, MSD, MSV and MEVD are also among the hints of the
        // DPF and mileage tables below.
        VoltModHints = new string[]{"DDE", "DME", "MSD", "MSV", "MEVD", "MV", "N57", "KOMB", "DSC", "EKPM", "EHC", "CAS", "FRM", "JBE"};
        // No term of VoltStrong occurs inside a term of VoltBad, and none of VoltBad occurs inside
        // VoltStrong; a term added to either list can break that separation.
        VoltStrong = new string[]{"UBATT", "U_BATT", "KLEMMENSPANNUNG", "VERSORGUNGSSPANNUNG", "BORDNETZ", "KL30", "KL_30", "KLEMME_30", "BATTERIE"};
        VoltBad = new string[]{"BREMS", "PWG", "POTI", "DKP", "PEDAL", "SCHALTER", "SENSOR", "LAMBDA", "ZUEND", "EINSPRITZ", "DROSSEL", "ABGAS", "OEL", "KUEHL", "LADELUFT", "SOLL", "RAIL", "NOX", "HEIZ", "LUEFTER"};
        // Entries are stored with the case shown, with lower-case mevd172 and mvd1722 beside
        // upper-case forms. MEVD17 is the start of both MEVD1724 and, ignoring case, mevd172.
        EngineSgbds = new string[]{"DDE", "DDE73", "DDE6", "DDE7", "DDED73", "DDE50K47", "MEVD1724", "mevd172", "MSD80", "MSD81", "MSV80", "MSV70", "ME9N45", "MEVD17", "MSS60", "MV1722", "mvd1722"};
        // Candidate job names, with the long _LANG forms at the head and the plain
        // STATUS_FAHRGESTELLNUMMER at the end.
        VinJobs = new string[]{"STATUS_FAHRGESTELLNUMMER_LANG", "FAHRGESTELLNUMMER_LANG", "STATUS_VIN", "STATUS_VIN_LANG", "FGNR_LESEN", "C_FG_LESEN", "FG_NR_LESEN", "FGSTNR_LESEN", "FAHRGESTELLNUMMER_LESEN", "STATUS_FAHRGESTELLNUMMER"};
        // Sorted alphabetically ignoring case. BYD after Buick shows this: an ordinal sort would
        // put BYD first, since 'Y' sorts before 'u'.
        ElmBrands = new string[]{"Acura", "Alfa Romeo", "Audi", "BMW", "Buick", "BYD", "Cadillac", "Changan", "Chery", "Chevrolet", "Chrysler", "Citroen", "Dacia", "Daewoo", "Daihatsu", "Dodge", "Dongfeng", "FAW", "Fiat", "Ford", "GAZ", "Geely", "Genesis", "GMC", "Great Wall", "Honda", "Hummer", "Hyundai", "Infiniti", "Isuzu", "JAC", "Jaguar", "Jeep", "Kia", "Lada", "Lancia", "Land Rover", "Lexus", "Lincoln", "Mazda", "Mercedes-Benz", "Mercury", "MINI", "Mitsubishi", "Nissan", "Oldsmobile", "Opel", "Peugeot", "Plymouth", "Pontiac", "Porsche", "Ram", "Renault", "Rivian", "Saturn", "SEAT", "Skoda", "Smart", "SsangYong", "Subaru", "Suzuki", "Tesla", "Toyota", "UAZ", "Volkswagen", "Volvo"};
        // Rows of four boxed values: the OBD-II mode 01 PID as a decimal byte per SAE J1979, a
        // Russian label, a unit and an int. Example: 12 is PID 0x0C engine speed, 13 is 0x0D
        // vehicle speed. B1S1 and B1S2 each appear twice, as voltage (PIDs 20, 21) and as lambda
        // (36, 37), so a label alone does not pick one row. Reading a value back needs its exact
        // type: (byte)row[0] works, while (int)row[0] throws InvalidCastException.
        ObdLivePids = new object[][]{new object[]{(byte)12, "Обороты двигателя", "об/мин", 2}, new object[]{(byte)13, "Скорость", "км/ч", 3}, new object[]{(byte)5, "Температура ОЖ", "°C", 1}, new object[]{(byte)92, "Температура масла", "°C", 1}, new object[]{(byte)15, "Температура впуска", "°C", 1}, new object[]{(byte)4, "Нагрузка двигателя", "%", 5}, new object[]{(byte)17, "Дроссель", "%", 5}, new object[]{(byte)16, "Расход воздуха (MAF)", "г/с", 4}, new object[]{(byte)11, "Давление во впуске (MAP)", "кПа", 7}, new object[]{(byte)51, "Атмосферное давление", "кПа", 7}, new object[]{(byte)14, "Опережение зажигания", "°", 8}, new object[]{(byte)6, "Топл. коррекция кратк.", "%", 6}, new object[]{(byte)7, "Топл. коррекция долг.", "%", 6}, new object[]{(byte)47, "Уровень топлива", "%", 5}, new object[]{(byte)94, "Расход топлива", "л/ч", 10}, new object[]{(byte)66, "Напряжение ЭБУ", "В", 9}, new object[]{(byte)20, "Зонд до кат. (B1S1)", "В", 11}, new object[]{(byte)36, "Зонд до кат. (B1S1)", "λ", 12}, new object[]{(byte)21, "Зонд после кат. (B1S2)", "В", 11}, new object[]{(byte)37, "Зонд после кат. (B1S2)", "λ", 12}};
        // Listed in the SAE J1979 bit order of the spark-ignition non-continuous monitors in mode
        // 01 PID 01, so index n lines up with bit n: catalyst is bit 0, EGR is bit 7.
        ReadyMonSpark = new string[]{"Катализатор", "Подогрев катализатора", "Улавливание паров (EVAP)", "Вторичный воздух", "Хладагент кондиционера", "Лямбда-зонд", "Подогрев лямбда-зонда", "Рециркуляция ОГ (EGR)"};
        // Same length and bit order as ReadyMonSpark, for compression-ignition engines. "—" fills
        // bits 2 and 4, which that standard leaves reserved for diesel.
        ReadyMonDiesel = new string[]{"Катализатор NMHC", "NOx / SCR", "—", "Наддув", "—", "Датчик ОГ", "Сажевый фильтр", "EGR / VVT"};
        // Index n holds the name of ELM327 protocol number n as used by ATSPn, with 10 standing
        // for protocol A (SAE J1939).
        ElmProtoNames = new string[]{"", "SAE J1850 PWM", "SAE J1850 VPW", "ISO 9141-2", "ISO 14230-4 KWP (5-baud)", "ISO 14230-4 KWP (fast)", "ISO 15765-4 CAN 11 бит / 500 кбит", "ISO 15765-4 CAN 29 бит / 500 кбит", "ISO 15765-4 CAN 11 бит / 250 кбит", "ISO 15765-4 CAN 29 бит / 250 кбит", "SAE J1939 CAN"};
        // Decimal byte values; 51 stands first, ahead of an otherwise ascending run from 16 to
        // 104.
        KlSlowCandidates = new byte[]{51, 16, 17, 18, 19, 23, 24, 26, 40, 41, 44, 54, 64, 81, 88, 104};
        // Decimal addresses; every one of them also appears in TP20_ADDR.
        KlVagAddrs = new byte[]{1, 2, 3, 8, 21, 23, 25, 37, 53, 70, 86};
        // Baud rates in the order listed, 10400 before 9600.
        KlVagBauds = new int[]{10400, 9600};
        // Two entries, Ssm2.EcuDst first and Ssm2.TcuDst second. The values come from Ssm2, so
        // changing them there changes this array.
        KlSsmDst = new byte[]{Ssm2.EcuDst, Ssm2.TcuDst};
        // Ascending decimal list holding all of KlVagAddrs plus 9, 22, 55, 71, 83 and 85.
        TP20_ADDR = new int[]{1, 2, 3, 8, 9, 21, 22, 23, 25, 37, 53, 55, 70, 71, 83, 85, 86};
        // Each row holds five strings: a German name fragment, a Russian title, a Russian short
        // description, a one-letter Cyrillic code and the needed state (зажигание or двигатель). A
        // fragment that contains a shorter one sits above it: KUEHLERLUEFTER and ELUEFTER above
        // LUEFTER, the three *LICHT rows above LICHT, TACHO_A above TACHO, KLIMAKOMPRESSOR above
        // KOMPRESSOR and KLIMA. Moving a short fragment higher changes which row a top-down scan
        // meets first for a name that contains both.
        ACT_DICT = new string[][]{
            new string[]{"KRAFTSTOFFPUMPE", "Топливный насос", "гоняет бензонасос", "В", "зажигание"},
            new string[]{"_EKP", "Топливный насос", "гоняет бензонасос", "В", "зажигание"},
            new string[]{"KUEHLERLUEFTER", "Вентилятор охлаждения", "раскручивает вентилятор радиатора", "С", "зажигание"},
            new string[]{"ELUEFTER", "Вентилятор охлаждения", "вентилятор радиатора", "С", "зажигание"},
            new string[]{"LUEFTER", "Вентилятор", "вентилятор", "С", "зажигание"},
            new string[]{"EINSPRITZVENTIL", "Форсунка цилиндра", "импульс на форсунку", "В", "двигатель"},
            new string[]{"EINSPRITZUNG_ZYL", "Форсунка цилиндра", "впрыск по цилиндру", "В", "двигатель"},
            new string[]{"ZUENDSPULE", "Катушка зажигания (цил.)", "тест искры", "В", "двигатель"},
            new string[]{"ZUENDUNG", "Зажигание (цил.)", "тест искры", "В", "двигатель"},
            new string[]{"RELAIS", "Реле", "щёлкает реле", "С", "зажигание"},
            new string[]{"BLINKER", "Поворотники / аварийка", "мигание поворотников", "Н", "зажигание"},
            new string[]{"BLINKEN", "Поворотники", "мигание", "Н", "зажигание"},
            new string[]{"FAHRTRICHTUNG", "Поворотники", "мигание", "Н", "зажигание"},
            new string[]{"ABBLENDLICHT", "Ближний свет", "включает фары", "Н", "зажигание"},
            new string[]{"FERNLICHT", "Дальний свет", "включает дальний", "Н", "зажигание"},
            new string[]{"BREMSLICHT", "Стоп-сигналы", "включает стопы", "Н", "зажигание"},
            new string[]{"RUECKFAHR", "Задний ход (лампы)", "задние фонари", "Н", "зажигание"},
            new string[]{"LICHT", "Освещение", "включает лампы", "Н", "зажигание"},
            new string[]{"LAMPE", "Лампа", "включает лампу", "Н", "зажигание"},
            new string[]{"FENSTERHEBER", "Стеклоподъёмник", "двигает стекло", "С", "зажигание"},
            new string[]{"SCHIEBEDACH", "Люк", "двигает люк", "С", "зажигание"},
            new string[]{"ZENTRALVERRIEGEL", "Центральный замок", "привод замков дверей", "Н", "зажигание"},
            new string[]{"VERRIEGEL", "Замок", "привод замка", "Н", "зажигание"},
            new string[]{"HECKKLAPPE", "Багажник", "привод двери багажника", "С", "зажигание"},
            new string[]{"KOFFERRAUM", "Багажник", "привод багажника", "С", "зажигание"},
            new string[]{"KLIMAKOMPRESSOR", "Компрессор кондиционера", "включает муфту A/C", "С", "двигатель"},
            new string[]{"KOMPRESSOR", "Компрессор A/C", "муфта A/C", "С", "двигатель"},
            new string[]{"KLIMA", "Кондиционер", "муфта A/C", "С", "двигатель"},
            new string[]{"GEBLAESE", "Вентилятор салона (печка)", "раскрутка вентилятора отопителя", "Н", "зажигание"},
            new string[]{"SIGNALHORN", "Звуковой сигнал", "короткий гудок", "Н", "зажигание"},
            new string[]{"HUPE", "Звуковой сигнал", "короткий гудок", "Н", "зажигание"},
            new string[]{"SCHEIBENWISCHER", "Стеклоочиститель", "взмах дворников", "Н", "зажигание"},
            new string[]{"WISCHER", "Дворники", "взмах дворников", "Н", "зажигание"},
            new string[]{"WASCHPUMPE", "Омыватель", "брызг омывайки", "Н", "зажигание"},
            new string[]{"WASCH", "Омыватель", "омыватель", "Н", "зажигание"},
            new string[]{"ABGASRUECKFUEHR", "Клапан EGR", "двигает клапан EGR", "В", "двигатель"},
            new string[]{"AGR", "Клапан EGR", "клапан EGR", "В", "двигатель"},
            new string[]{"EGR", "Клапан EGR", "клапан EGR", "В", "двигатель"},
            new string[]{"DROSSELKLAPPE", "Дроссельная заслонка", "двигает заслонку", "В", "двигатель"},
            new string[]{"DROSSEL", "Дроссель", "двигает заслонку", "В", "двигатель"},
            new string[]{"WASTEGATE", "Управление наддувом", "привод wastegate", "В", "двигатель"},
            new string[]{"LADEDRUCK", "Управление наддувом", "привод турбины", "В", "двигатель"},
            new string[]{"_VTG", "Геометрия турбины", "привод VTG", "В", "двигатель"},
            new string[]{"TURBO", "Турбина", "привод турбины", "В", "двигатель"},
            new string[]{"THERMOSTAT", "Термостат (электро)", "управление охлаждением", "С", "двигатель"},
            new string[]{"GLUEHKERZE", "Свечи накала", "ток на свечи накала", "С", "зажигание"},
            new string[]{"VORGLUEHEN", "Свечи накала", "накал", "С", "зажигание"},
            new string[]{"SPIEGEL", "Зеркала", "привод наружных зеркал", "Н", "зажигание"},
            new string[]{"PDC", "Парктроник", "пьезо-тест датчиков", "Н", "зажигание"},
            new string[]{"PMA", "Парктроник", "тест датчиков", "Н", "зажигание"},
            new string[]{"TACHO_A", "Выход сигнала скорости (Tacho A)", "подаёт импульсы скорости на выход; стрелка при этом не движется", "Н", "зажигание"},
            new string[]{"ANZEIGE", "Индикация приборки (стрелка)", "ставит выбранную стрелку на заданный угол", "Н", "зажигание"},
            new string[]{"SELBSTTEST", "Самотест блока", "блок сам прогоняет свою индикацию/выходы", "С", "зажигание"},
            new string[]{"ZEIGER", "Стрелки приборки", "прогон стрелок", "Н", "зажигание"},
            new string[]{"TACHO", "Приборка (тест)", "прогон стрелок/ламп", "Н", "зажигание"},
            new string[]{"INSTRUMENT", "Приборка (тест)", "тест приборки", "Н", "зажигание"}
        };
        // German position fragments mapped to Russian qualifiers. A longer form precedes any
        // fragment it contains: BEIFAHRER before FAHRER, VORNE_LINKS before LINKS and VORNE, VORNE
        // before VORN. FENSTERHEBER_BEIFAHRER contains both BEIFAHRER and FAHRER, and only the
        // earlier row yields "пассажира".
        ACT_QUAL = new string[][]{
            new string[]{"BEIFAHRER", "пассажира"},
            new string[]{"FAHRER", "водителя"},
            new string[]{"VORNE_LINKS", "перед. левый"},
            new string[]{"VORNE_RECHTS", "перед. правый"},
            new string[]{"HINTEN_LINKS", "задн. левый"},
            new string[]{"HINTEN_RECHTS", "задн. правый"},
            new string[]{"_VL", "перед. левый"},
            new string[]{"_VR", "перед. правый"},
            new string[]{"_HL", "задн. левый"},
            new string[]{"_HR", "задн. правый"},
            new string[]{"LINKS", "левый"},
            new string[]{"RECHTS", "правый"},
            new string[]{"VORNE", "передний"},
            new string[]{"VORN", "передний"},
            new string[]{"HINTEN", "задний"},
            new string[]{"HINTER", "задний"},
            new string[]{"OBEN", "верх"},
            new string[]{"UNTEN", "низ"}
        };
        // German phrases and their Russian replacements. Both spellings of the parameter phrase
        // map to the same text, so either wording is covered. Longer phrases precede phrases they
        // contain: Wertebereich before Wert, "Winkelgrade im Bereich von" before Winkelgrade,
        // Geschwindigkeitwert before Geschwindigkeit. The spaces around " bis " keep it from
        // occurring inside a longer word.
        ARG_RU = new string[][]{
            new string[]{"moegliche Uebergabeparamter", "допустимые значения"},
            new string[]{"moegliche Uebergabeparameter", "допустимые значения"},
            new string[]{"Zu steuernde Komponente", "управляемый компонент"},
            new string[]{"siehe table", "см. таблицу"},
            new string[]{"siehe Tabelle", "см. таблицу"},
            new string[]{"Wertebereich", "диапазон"},
            new string[]{"Winkelgrade im Bereich von", "угол в градусах, диапазон"},
            new string[]{"Winkelgrade", "угол в градусах"},
            new string[]{"Geschwindigkeitwert", "скорость"},
            new string[]{"Geschwindigkeit", "скорость"},
            new string[]{"Drehzahl", "обороты"},
            new string[]{"Belegung", "назначение"},
            new string[]{"Zylinder", "цилиндр"},
            new string[]{"Nummer", "номер"},
            new string[]{"Wert", "значение"},
            new string[]{"Grad", "град."},
            new string[]{" bis ", " ... "}
        };
        // Candidate job names, STATUS_CBS_DATEN and its _ALL variant first.
        CbsJobs = new string[]{"STATUS_CBS_DATEN", "STATUS_CBS_DATEN_ALL", "STATUS_CBS_INFO", "STATUS_CBS_LESEN", "STATUS_CBS"};
        // Both KOMB and KMBI are listed; FDB_ALIAS below maps KOMB and KOMBI onto KMBI.
        CbsModHints = new string[]{"KOMB", "KMBI"};
        // German service-item names mapped to Russian, looked up as whole keys ignoring case.
        // "Bremsbelaege vorne" and "Bremsbelaege" are separate keys, and a lookup of one never
        // falls back to the other. Some values equal their keys (Service Inclusive, H2-Check). A
        // key repeated in any letter case throws during initialization.
        CbsRu = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase){{ "Motoroel", "Моторное масло" }, { "Bremsbelaege vorne", "Тормозные колодки (перёд)" }, { "Bremsbelag vorne", "Тормозные колодки (перёд)" }, { "Bremsbelaege hinten", "Тормозные колодки (зад)" }, { "Bremsbelag hinten", "Тормозные колодки (зад)" }, { "Bremsbelaege", "Тормозные колодки" }, { "Bremsfluessigkeit", "Тормозная жидкость" }, { "Mikrofilter", "Микрофильтр салона" }, { "Luftfilter", "Воздушный фильтр" }, { "Dieselpartikelfilter", "Сажевый фильтр (DPF)" }, { "Partikelfilter", "Сажевый фильтр (DPF)" }, { "Batterie", "Аккумулятор" }, { "Zuendkerzen", "Свечи зажигания" }, { "Zuendkerzen adaptiv", "Свечи (адаптивные)" }, { "Kuehlfluessigkeit", "Охлаждающая жидкость" }, { "Sichtpruefung/Fahrzeug-Check", "Визуальный осмотр / Check" }, { "Fahrzeug-Check", "Визуальный осмотр / Check" }, { "Uebergabedurchsicht", "Предпродажный осмотр" }, { "Einfahrkontrolle", "Контроль обкатки" }, { "Additiv fuer Partikelfilter", "Присадка для DPF" }, { "NOx-Additiv", "NOx-присадка" }, { "Fahrzeuguntersuchung", "Гос. техосмотр (HU)" }, { "Abgasuntersuchung", "Проверка выхлопа (AU)" }, { "DK-Getriebeoel", "Масло КПП (DKG)" }, { "Getriebeoel", "Масло КПП" }, { "Service Inclusive", "Service Inclusive" }, { "QMV-H-Oel", "Масло QMV" }, { "H2-Check", "H2-Check" }};
        // Nine categories; the first, ВСЕ, means "all", and ПРОЧЕЕ ("other") closes the list.
        FUN_CATS = new string[]{"ВСЕ", "СВЕТ", "ЗЕРКАЛА", "ДВЕРИ/ЗАМКИ", "КОМФОРТ", "ОХРАНА", "ШАССИ", "ДВИГАТЕЛЬ/КПП", "ПРОЧЕЕ"};
        // Lock objects like this one are created once and kept in static fields, so every instance
        // and thread that locks on them shares the same object.
        _packLock = new object();
        // STATUS_ABGASTEMPERATUR_CSF and STATUS_DIFFERENZDRUCK_CSF here also appear in
        // LiveEngineJobs.
        DpfJobs = new string[]{"STATUS_RESTLAUFSTRECKE_CSF", "STATUS_DIFFERENZDRUCK_CSF", "STATUS_ABGASTEMPERATUR_CSF", "STATUS_PARTIKELFILTER_VERBAUT", "STATUS_REGENERATION_CSF", "STATUS_RUSSPARTIKELFILTER", "STATUS_RUSSPARTIKELFILTER_INFO", "STATUS_DPF", "STATUS_DPF_REGENERATION", "STATUS_ASCHEMASSE", "STATUS_BMW_RUSSPARTIKELFILTER", "STATUS_CSF", "STATUS_ABBRAND"};
        // Every entry also appears in VoltModHints.
        DpfModHints = new string[]{"DDE", "MSD", "MSV", "MEVD"};
        // Rows of name fragment, Russian label and unit; the unit is empty for counts such as
        // HAEUFIG and ZAEHLER. KUEHLMITTEL and OELTEMP sit above TEMPERATUR, which sits above
        // TEMP, and UBATT above SPANNUNG. A name such as OELTEMPERATUR therefore meets the
        // oil-temperature row before the generic one.
        UwMap = new string[][]{
            new string[]{"WEGSTRECKE", "Пробег", "км"},
            new string[]{"KILOMETER", "Пробег", "км"},
            new string[]{"_KM", "Пробег", "км"},
            new string[]{"DREHZAHL", "Обороты двигателя", "об/мин"},
            new string[]{"KUEHLMITTEL", "Температура ОЖ", "°C"},
            new string[]{"OELTEMP", "Температура масла", "°C"},
            new string[]{"TEMPERATUR", "Температура", "°C"},
            new string[]{"TEMP", "Температура", "°C"},
            new string[]{"UBATT", "Напряжение АКБ", "В"},
            new string[]{"SPANNUNG", "Напряжение", "В"},
            new string[]{"GESCHWIND", "Скорость", "км/ч"},
            new string[]{"LAST", "Нагрузка двигателя", "%"},
            new string[]{"HAEUFIG", "Кол-во появлений", ""},
            new string[]{"HEILUNG", "Циклов без ошибки", ""},
            new string[]{"BETRIEBSST", "Моточасы", "ч"},
            new string[]{"BETRIEBSZEIT", "Время работы", ""},
            new string[]{"ZYKL", "Циклов", ""},
            new string[]{"ZAEHLER", "Счётчик", ""}
        };
        // Statements here run top to bottom, and these two calls come after UwMap and every
        // earlier table. Any table BuildUwLabels or MakeUwNum reads would still be null if these
        // lines moved above its assignment.
        UwLabels = BuildUwLabels();
        UwNum = MakeUwNum();
        // Unlike the other dictionaries, this one uses the default case-sensitive comparer, so
        // "komb" is not a key. KOMB and KOMBI both resolve to KMBI.
        FDB_ALIAS = new System.Collections.Generic.Dictionary<string, string>(){{ "KOMB", "KMBI" }, { "KOMBI", "KMBI" }};
        // STATUS_MESSWERTE appears in all three live lists, and STATUS_GESCHWINDIGKEIT in both the
        // engine and chassis lists, so one job can belong to more than one group.
        LiveEngineJobs = new string[]{"STATUS_MOTORDREHZAHL", "STATUS_TEMPERATUREN", "STATUS_TEMPERATUR", "STATUS_KUEHLMITTELTEMPERATUR", "STATUS_OELTEMPERATUR", "STATUS_OELDRUCK", "STATUS_LADELUFTTEMPERATUR", "STATUS_ANSAUGLUFTTEMPERATUR", "STATUS_LADEDRUCK", "STATUS_LUFTMASSE", "STATUS_RAILDRUCK", "STATUS_KRAFTSTOFFDRUCK", "STATUS_FAHRPEDAL", "STATUS_PEDALWERTGEBER", "STATUS_ABGASTEMPERATUR_CSF", "STATUS_ABGASTEMPERATUR_KAT", "STATUS_DIFFERENZDRUCK_CSF", "STATUS_FAHRGESCHWINDIGKEIT", "STATUS_GESCHWINDIGKEIT", "STATUS_UMGEBUNGSTEMPERATUR", "STATUS_MESSWERTE", "STATUS_ANALOG", "STATUS_ANALOGWERTE", "STATUS_BATTERIE", "STATUS_MESSWERTE_IBS", "STATUS_IBS", "STATUS_SYSTEMCHECK_PM_INFO_1", "STATUS_SYSTEMCHECK_PM_INFO_2", "STATUS_MENGENAUSGLEICHSREGELUNG", "STATUS_MENGENAUSGLEICH", "STATUS_LAUFRUHEREGELUNG", "STATUS_LAUFRUHE", "STATUS_EINSPRITZUNG", "STATUS_GEMISCHADAPTION", "STATUS_LAMBDAREGELUNG", "STATUS_LAMBDA", "STATUS_ZUENDWINKEL", "STATUS_RAILDRUCK_IST_SOLL", "STATUS_RAILDRUCKREGELUNG", "STATUS_MESSWERTEBLOCK", "STATUS_LMM_SPANNUNG", "STATUS_LMM_MASSE", "STATUS_LAMBDA_MUL_1", "STATUS_LAMBDA_MUL_2", "STATUS_LAMBDA_INTEGRATOR_1", "STATUS_LAMBDA_INTEGRATOR_2"};
        LiveChassisJobs = new string[]{"STATUS_LENKWINKEL", "STATUS_LENKWINKELSENSOR", "STATUS_RADDREHZAHL", "STATUS_RAD_DREHZAHL", "STATUS_RADGESCHWINDIGKEIT", "STATUS_SENSOREN", "STATUS_GESCHWINDIGKEIT", "STATUS_GIERRATE", "STATUS_QUERBESCHLEUNIGUNG", "STATUS_LAENGSBESCHLEUNIGUNG", "STATUS_MESSWERTE", "STATUS_ANALOG"};
        // STATUS_TEMPERATUR is shared with LiveEngineJobs.
        LiveTransJobs = new string[]{"STATUS_IO_LESEN", "STATUS_GANG", "STATUS_GETRIEBE", "STATUS_GETRIEBEOELTEMPERATUR", "STATUS_WANDLER", "STATUS_DREHZAHLEN", "STATUS_MESSWERTE", "STATUS_TEMPERATUR", "STATUS_GETRIEBETEMPERATUR", "STATUS_ISTGANG", "STATUS_WK", "STATUS_TURBINENDREHZAHL", "STATUS_ABTRIEBSDREHZAHL", "STATUS_GETRIEBEPOSITION"};
        // Rows of name fragment, Russian label, unit, and a digit string stored as text, not as an
        // int. Longer fragments sit above shorter ones they contain: SIGNAL_GETRIEBEOEL and
        // GETRIEBEOEL above OELTEMP, the *DREHZAHL rows above DREHZAHL, LAMBDA_MUL_1 above LAMBDA.
        // Example: STAT_GETRIEBEOELTEMPERATUR_WERT contains both GETRIEBEOEL and OELTEMP. A
        // top-down scan reaches the gearbox-oil row first, not engine oil.
        LiveMap = new string[][]{
            new string[]{"SIGNAL_GETRIEBEOEL", "Сигнал датч. темп. АКПП", "", "74"},
            new string[]{"GETRIEBEOEL", "Темп. масла АКПП", "°C", "71"},
            new string[]{"GETRIEBETEMP", "Темп. масла АКПП", "°C", "71"},
            new string[]{"MOTORDREHZAHL", "Обороты двигателя", "об/мин", "10"},
            new string[]{"RADDREHZAHL", "Обороты колеса", "об/мин", "62"},
            new string[]{"TURBINENDREHZAHL", "Обороты турбины (ГТ)", "об/мин", "72"},
            new string[]{"ABTRIEBSDREHZAHL", "Обороты на выходе АКПП", "об/мин", "73"},
            new string[]{"WANDLER", "Проскальзывание ГТ", "об/мин", "72"},
            new string[]{"WK_WERT", "Блокировка ГТ (0=откр,2=закр)", "", "72"},
            new string[]{"DREHZAHL", "Обороты двигателя", "об/мин", "10"},
            new string[]{"KUEHLMITTEL", "Температура ОЖ", "°C", "11"},
            new string[]{"MOTORTEMP", "Температура ОЖ", "°C", "11"},
            new string[]{"OELTEMP", "Температура масла", "°C", "12"},
            new string[]{"OELDRUCK", "Давление масла", "бар", "13"},
            new string[]{"LADELUFTTEMP", "Темп. наддув. воздуха", "°C", "14"},
            new string[]{"ANSAUGLUFT", "Темп. впуск. воздуха", "°C", "15"},
            new string[]{"ANSAUGTEMP", "Темп. впуск. воздуха", "°C", "15"},
            new string[]{"ABGASTEMPERATUR_KAT", "Т. выхлопа (кат)", "°C", "16"},
            new string[]{"ABGASTEMPERATUR_CSF", "Т. выхлопа (DPF)", "°C", "16"},
            new string[]{"ABGASTEMP", "Температура выхлопа", "°C", "16"},
            new string[]{"LADEDRUCK", "Давление наддува", "mbar", "17"},
            new string[]{"LMM_SPANNUNG", "Напряжение ДМРВ", "В", "18"},
            new string[]{"LMM_MASSE", "Расход воздуха (ДМРВ)", "кг/ч", "18"},
            new string[]{"LUFTMASSE", "Расход воздуха (ДМРВ)", "кг/ч", "18"},
            new string[]{"LAST_MWB", "Наполнение", "мг/такт", "19"},
            new string[]{"DKP_WINKEL", "Дроссель", "°", "21"},
            new string[]{"PWG_WINKEL", "Педаль газа", "°", "21"},
            new string[]{"OEL_TEMP", "Температура масла", "°C", "12"},
            new string[]{"AN_LUFTTEMP", "Темп. впуск. воздуха", "°C", "15"},
            new string[]{"RAILDRUCK", "Давление в рампе", "бар", "19"},
            new string[]{"KRAFTSTOFFDRUCK", "Давление топлива", "бар", "19"},
            new string[]{"DIFFERENZDRUCK", "Перепад на DPF", "hPa", "20"},
            new string[]{"FAHRPEDAL", "Педаль газа", "%", "21"},
            new string[]{"PEDALWERT", "Педаль газа", "%", "21"},
            new string[]{"MENGENAUSGLEICH", "Коррекция форсунки (цил.)", "мг/такт", "22"},
            new string[]{"LAUFRUHE", "Неравномерность (цил.)", "", "22"},
            new string[]{"LAMBDA_MUL_1", "Лямбда-коррекция Б1", "%", "23"},
            new string[]{"LAMBDA_MUL_2", "Лямбда-коррекция Б2", "%", "23"},
            new string[]{"LAMBDA_INTEGRATOR_1", "Лямбда-интегратор Б1", "", "23"},
            new string[]{"LAMBDA_INTEGRATOR_2", "Лямбда-интегратор Б2", "", "23"},
            new string[]{"GEMISCHADAPT", "Лямбда-адаптация", "", "23"},
            new string[]{"LAMBDA", "Лямбда", "", "23"},
            new string[]{"ZUENDWINKEL", "Угол опережения", "°", "24"},
            new string[]{"EINSPRITZ", "Впрыск", "", "25"},
            new string[]{"RAD_GESCHW", "Скорость колеса", "км/ч", "62"},
            new string[]{"RADGESCHW", "Скорость колеса", "км/ч", "62"},
            new string[]{"GESCHWIND", "Скорость", "км/ч", "30"},
            new string[]{"SOC", "Заряд АКБ (SoC)", "%", "40"},
            new string[]{"LADEZUSTAND", "Заряд АКБ (SoC)", "%", "40"},
            new string[]{"SOH", "Состояние АКБ (SoH)", "%", "41"},
            new string[]{"BATT_STROM", "Ток АКБ", "А", "42"},
            new string[]{"BATTERIESTROM", "Ток АКБ", "А", "42"},
            new string[]{"BATT_TEMP", "Температура АКБ", "°C", "43"},
            new string[]{"BATTERIETEMP", "Температура АКБ", "°C", "43"},
            new string[]{"TEMP_SAISON", "Темп. АКБ (сезон)", "°C", "43"},
            new string[]{"BATTERIE_KAPAZITAET", "Ёмкость АКБ (прописана)", "Ач", "44"},
            new string[]{"BATTERIELADUNG_BILANZ", "Баланс заряда АКБ", "Ач", "44"},
            new string[]{"STARTFAEHIGKEITSGRENZE_AKTUELL", "Порог запуска (SoC)", "%", "41"},
            new string[]{"BATTERIETAUSCH_ZWEITLETZTER", "Замена АКБ (2-я назад)", "км", "46"},
            new string[]{"BATTERIETAUSCH_DRITTLETZTER", "Замена АКБ (3-я назад)", "км", "47"},
            new string[]{"BATTERIETAUSCH_VIERTLETZTER", "Замена АКБ (4-я назад)", "км", "48"},
            new string[]{"BATTERIETAUSCH_FUENFTLETZTER", "Замена АКБ (5-я назад)", "км", "49"},
            new string[]{"BATTERIETAUSCH_LETZTER", "Замена АКБ (последняя)", "км", "45"},
            new string[]{"UMGEBUNGSTEMP", "Температура за бортом", "°C", "50"},
            new string[]{"AUSSENTEMP", "Температура за бортом", "°C", "50"},
            new string[]{"INNENRAUMTEMP", "Температура в салоне", "°C", "51"},
            new string[]{"INNENTEMP", "Температура в салоне", "°C", "51"},
            new string[]{"LENKWINKEL", "Угол поворота руля", "°", "60"},
            new string[]{"GIERRATE", "Скорость рыскания", "°/с", "61"},
            new string[]{"DREHRATENSENSOR", "Скорость рыскания", "°/с", "61"},
            new string[]{"GIER", "Скорость рыскания", "°/с", "61"},
            new string[]{"QUERBESCHL", "Поперечное ускорение", "м/с²", "63"},
            new string[]{"LAENGSBESCHL", "Продольное ускорение", "м/с²", "63"},
            new string[]{"DRUCKSTANGENKREIS", "Давление контура (шток)", "бар", "64"},
            new string[]{"SCHWIMMKREIS", "Давление контура (плавающий)", "бар", "64"},
            new string[]{"STAT_SENSOR_TEMPERATUR", "Температура блока DSC", "°C", "65"},
            new string[]{"SPANNUNG_UREF", "Опорное напряжение DSC", "В", "66"},
            new string[]{"SPANNUNG_PUMPE", "Напряжение насоса DSC", "В", "66"},
            new string[]{"ZIELGANG", "Целевая передача", "", "70"},
            new string[]{"ISTGANG", "Текущая передача", "", "70"},
            new string[]{"GETRIEBEPOSITION_TEXT", "Положение селектора", "", "70"},
            new string[]{"GANGEINGELEGT", "Передача", "", "70"}
        };
        // Job names in order; the last, STATUS_FUSSHEBELFEHLBETAETIGUNG, pairs by name with the
        // last entry of MileageFields.
        MileageJobs = new string[]{"STATUS_LESEN_KILOMETERSTAND", "STATUS_KILOMETERSTAND", "STATUS_LAUFLEISTUNG", "STATUS_FAHRZEUGZUSTAND", "STATUS_BETRIEBSDATEN", "STATUS_FAHRDATEN", "STATUS_MILEAGE", "STATUS_ABSOLUTER_GWSZ", "STATUS_GWSZ_ANZEIGE", "AIF_GWSZ_LESEN", "STATUS_AIF_GWSZ_LESEN", "STATUS_FUSSHEBELFEHLBETAETIGUNG"};
        // Result names ordered from the fullest form to the bare one: STAT_KILOMETERSTAND_WERT,
        // then STAT_KILOMETERSTAND, then KILOMETERSTAND, and likewise for LAUFLEISTUNG.
        MileageFields = new string[]{"STAT_KILOMETERSTAND_WERT", "STAT_KILOMETERSTAND", "KILOMETERSTAND", "STAT_LAUFLEISTUNG_WERT", "STAT_LAUFLEISTUNG", "LAUFLEISTUNG", "MILEAGE", "STAT_KM", "STAT_FAHRSTRECKE_WERT", "STAT_GWSZ_WERT", "STAT_FUSSHEBELFEHLBETAETIGUNG_KM_MAX_WERT"};
        // All entries except EGS also appear in VoltModHints.
        MileageHints = new string[]{"CAS", "KOMB", "DSC", "EGS", "DDE", "DME", "MSD", "MSV", "MEVD", "JBE"};
        // STATUS_LAMBDAREGELUNG is shared with LiveEngineJobs.
        ReadinessJobs = new string[]{"STATUS_READINESS", "STATUS_READINESSCODE", "STATUS_READINESS_CODE", "STATUS_OBD_READINESS", "STATUS_OBD", "STATUS_LESEN_READINESS", "STATUS_LAMBDAREGELUNG", "STATUS_MIL", "STATUS_FEHLERLAMPE"};
        // Maps a name fragment to a monitor label. HEIZKAT and KAT_HEIZ precede KAT, LAMBDAHEIZ
        // and O2_HEIZ precede LAMBDA and O2, and TANKENTL precedes TANK. KATALYSATOR sits below
        // KAT, which it contains, but both give the same label, so their order does not change the
        // text. Most labels are the same strings as in ReadyMonSpark and ReadyMonDiesel.
        ReadyMon = new string[][]{
            new string[]{"HEIZKAT", "Подогрев катализатора"},
            new string[]{"KAT_HEIZ", "Подогрев катализатора"},
            new string[]{"KAT", "Катализатор"},
            new string[]{"KATALYSATOR", "Катализатор"},
            new string[]{"TANKENTL", "Улавливание паров (EVAP)"},
            new string[]{"EVAP", "Улавливание паров (EVAP)"},
            new string[]{"TANK", "Улавливание паров (EVAP)"},
            new string[]{"SEKUNDARLUFT", "Вторичный воздух"},
            new string[]{"SEKLUFT", "Вторичный воздух"},
            new string[]{"SLP", "Вторичный воздух"},
            new string[]{"LAMBDAHEIZ", "Подогрев лямбда-зонда"},
            new string[]{"O2_HEIZ", "Подогрев лямбда-зонда"},
            new string[]{"LAMBDA", "Лямбда-зонд"},
            new string[]{"SAUERSTOFF", "Лямбда-зонд"},
            new string[]{"O2", "Лямбда-зонд"},
            new string[]{"KLIMA", "Кондиционер"},
            new string[]{"AGR", "Рециркуляция ОГ (EGR)"},
            new string[]{"EGR", "Рециркуляция ОГ (EGR)"},
            new string[]{"AUSSETZER", "Пропуски воспламенения"},
            new string[]{"MISFIRE", "Пропуски воспламенения"},
            new string[]{"ZUEND", "Пропуски воспламенения"},
            new string[]{"KRAFTSTOFF", "Топливная система"},
            new string[]{"FUEL", "Топливная система"},
            new string[]{"KOMPONENT", "Компоненты"},
            new string[]{"PARTIKEL", "Сажевый фильтр"},
            new string[]{"NOX", "NOx / SCR"},
            new string[]{"SCR", "NOx / SCR"},
            new string[]{"LADEDRUCK", "Система наддува"}
        };
        // Candidate reset job names in the order listed.
        ResetJobs = new string[]{"STEUERN_RESET", "STG_RESET", "STEUERGERAETE_RESET", "RESET_HARD", "RESET_SOFT", "STEUERN_NEUSTART"};
        // Each row holds a short id, a title, a module name, a job-name fragment, a Russian
        // instruction text and a one-letter code. The codes use the same letters as ACT_DICT plus
        // Ч, carried only by the read-only ima-read row. The ids are all distinct, and "ima" is
        // also the start of "ima-read".
        SvcDefs = new string[][]{
            new string[]{"eng-adapt", "Сброс адаптаций двигателя", "D_MOTOR", "ADAPTION", "Сбрасывает обученные коррекции (смесь / холостой ход / дроссель). После сброса прогрейте мотор и дайте поработать на ХХ ~5 мин для переобучения.", "С"},
            new string[]{"egs-adapt", "Сброс адаптаций АКПП (EGS)", "EGS", "ADAPTION", "Сброс обучения переключений автомата. После — спокойная езда по циклу для переобучения. Делать на исправном масле/уровне.", "С"},
            new string[]{"ews", "EWS-синхронизация (двигатель <-> CAS)", "D_MOTOR", "EWS", "Синхронизация иммобилайзера DME<->CAS/EWS. Нужна после замены/ремонта DME или CAS — без неё авто не заводится. Зажигание ВКЛ.", "В"},
            new string[]{"ima", "Привязка форсунок (IMA / количество)", "D_MOTOR", "EINSPRITZ", "Ввод калибровочных кодов форсунок (IMA) после замены. Неверные коды -> рывки/дым. Нужны коды с самих форсунок.", "В"},
            new string[]{"ima-read", "Коды форсунок (IMA) — чтение", "D_MOTOR", "ABGLEICH_IMA", "Читает калибровочные коды форсунок из DDE в формате маркировки на самой форсунке — сверьте с тем, что набито на форсунках. Только чтение, зажигание ВКЛ.", "Ч"},
            new string[]{"zyl-uneven", "Неравномерность цилиндров (дизель)", "D_MOTOR", "LAUFUNRUHE", "Замер вклада каждого цилиндра. Мотор ПОЛНОСТЬЮ прогрет (85-90 °C). Поиск «SYSTEMCHECK» -> START_SYSTEMCHECK_ZYL с параметром LLR_AUS запускает замер (обороты поднимутся, мотор заметно затрясёт — это норма), затем STATUS_LAUFUNRUHE_DREHZAHL и STATUS_LAUFUNRUHE_LLR_MENGE читают результат. Замер выключается глушением мотора. Процедура на машине пока не подтверждена: при ОЖ 71 °C значения не отдались (7F FF / нули) — нужен полный прогрев 85-90 °C.", "С"},
            new string[]{"lenkwinkel", "Калибровка датчика угла руля", "DSC", "LENKWINKEL", "Обнуление датчика угла поворота руля (после сход-развала, замены рейки или модуля рулевой колонки). Колёса РОВНО, авто на месте, зажигание ВКЛ.", "С"},
            new string[]{"emf", "Сервис-режим ручника (EMF, замена колодок)", "EMF", "MONTAGE", "Разводит привод электро-ручника для замены задних колодок. После замены — обратная процедура (сведение). Авто на опорах/ровно.", "С"},
            new string[]{"abs-bleed", "Прокачка тормозов (ABS / DSC)", "DSC", "ENTLUEFT", "Циклирует клапаны/насос гидроблока для прокачки ABS-контура. Выполнять по процедуре, с контролем уровня в бачке.", "С"}
        };
        // Three presets indexed from 0; preset 0 holds no keys. The strings are LiveMap labels.
        // All match a LiveMap label exactly except Расход воздуха, which only starts "Расход
        // воздуха (ДМРВ)". Лямбда and Скорость also start longer labels such as Лямбда-коррекция
        // Б1 and Скорость колеса.
        TripPresetKeys = new string[][]{
            new string[0],
            new string[]{"Обороты двигателя", "Расход воздуха", "Напряжение ДМРВ", "Наполнение", "Лямбда", "Педаль газа", "Дроссель"},
            new string[]{"Обороты колеса", "Скорость"}
        };
        VoJobs = new string[]{"STATUS_VCM_FA_LESEN", "STATUS_FAHRZEUGAUFTRAG", "STATUS_FA_LESEN", "C_FA_LESEN", "FA_LESEN", "FAHRZEUGAUFTRAG_LESEN"};
        // CAS, FRM, JBE and KOMB also appear in VoltModHints; ZGW is the start of ZGW_01 in
        // ChassisAnchorsBase.
        VoModHints = new string[]{"CAS", "FRM", "JBE", "ZGW", "KOMB"};
        // Mixes broad fragments (ZUSTAND, ZAEHLER, LETZT) with narrower ones beside their shorter
        // forms, such as SLEEPSPEICHER next to SLEEP. A single job name can contain several of
        // these.
        WAKE_JOB_KEYS = new string[]{"WACH", "WAKE", "AUFWECK", "AUFGEW", "SCHLAF", "SLEEP", "AWAKE", "BETRIEB", "LEBENS", "LIFETIME", "INFOSPEICHER", "INFO_SPEICHER", "KLEMME", "TERMINAL", "SLEEPSPEICHER", "SLEEPMEM", "SLEEP_MEM", "NM_", "_NM", "NETZ", "BUSRUHE", "BUS_RUHE", "KEEP_AWAKE", "ZAEHLER", "ZYKLUS", "ZUSTAND", "LETZT", "HISTORIE", "HISTOR", "STARTZUSTAND", "START_STATUS"};
        // Both names contain ZAEHLER from WAKE_JOB_KEYS; they are exact job names, kept apart from
        // the fragment list.
        WAKE_JOB_SKIP = new string[]{"STATUS_WIEDERHOLZAEHLER", "STATUS_WIEDERHOLUNGSZAEHLER"};
        // Result names mapped to Russian labels, ignoring case, so a key repeated in any case
        // throws during initialization. Values may repeat, as аварийка and салонный свет do. Both
        // STAT_KLR_WERT and STAT_KL_R_WERT spellings are present.
        WAKE_FRIENDLY = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase){{ "STAT_KLR_WERT", "KL_R (ключ в ACC/ON)" }, { "STAT_KL_R_WERT", "KL_R (ключ в ACC/ON)" }, { "STAT_KL15_WERT", "KL_15 (зажигание)" }, { "STAT_KL_15_WERT", "KL_15 (зажигание)" }, { "STAT_KL_30_WERT", "KL_30 (постоянное +12В)" }, { "STAT_KL30_WERT", "KL_30 (постоянное +12В)" }, { "STAT_KL_58G_WERT", "KL_58G (подсветка приборов)" }, { "STAT_KL_VA_WERT", "KL_VA (питание шины V/A)" }, { "STAT_KCAN_WERT", "K-CAN (шина данных активна)" }, { "STAT_PT_CAN_WERT", "PT-CAN (моторная шина)" }, { "STAT_DIAGNOSTICS_WERT", "диагностика (наша сессия!)" }, { "STAT_DIAGNOSE_WERT", "диагностика" }, { "STAT_ABBLENDLICHT_WERT", "ближний свет" }, { "STAT_FERNLICHT_WERT", "дальний свет" }, { "STAT_LICHTHUPE_WERT", "световой сигнал" }, { "STAT_PARKLICHT_WERT", "парковочный свет" }, { "STAT_BEGRENZUNGSLICHT_WERT", "габариты" }, { "STAT_WARNBLINKLICHT_WERT", "аварийка" }, { "STAT_INNENBELEUCHTUNG_WERT", "салонный свет" }, { "STAT_NACHLAUF_WERT", "послесвечение (Nachlauf)" }, { "STAT_FOMEHO_WERT", "наружные зеркала" }, { "STAT_FENSTERHEBER_BFT_WERT", "стеклоподъёмник перед.прав." }, { "STAT_FENSTERHEBER_FAT_WERT", "стеклоподъёмник перед.лев." }, { "STAT_FENSTERHEBER_STEUERN_WERT", "управление стеклоподъёмником" }, { "STAT_UPDATE_EEPROM_WERT", "запись EEPROM модуля" }, { "STAT_DELAY_SLEEP_MODE_WERT", "задержка засыпания" }, { "COMICRO_KCAN", "K-CAN" }, { "COMICRO_KL15", "KL_15" }, { "COMICRO_DOOR_1", "дверь 1" }, { "COMICRO_DOOR_2", "дверь 2" }, { "COMICRO_DOOR_3", "дверь 3" }, { "COMICRO_DOOR_4", "дверь 4" }, { "COMICRO_LOCK_1", "ЦЗ 1" }, { "COMICRO_LOCK_2", "ЦЗ 2" }, { "COMICRO_BREAK_LIGHT", "стоп-сигнал" }, { "COMICRO_WARN_BLINKER", "аварийка" }, { "SWITCH_LICHT_1", "пер. света 1" }, { "SWITCH_LICHT_2", "пер. света 2" }, { "SWITCH_HIGH_BEAMS", "дальний" }, { "SWITCH_BLINKER_LEFT", "левый поворот" }, { "SWITCH_BLINKER_RIGHT", "правый поворот" }, { "SWITCH_INTERIOR_LIGHT", "салонный свет" }, { "COUNTER_SLEEP_WU_CYCLES", "циклов сон/бодрствование" }};
        // Holds display labels, not result names. Most equal WAKE_FRIENDLY values exactly, so a
        // label edited there no longer equals its entry here. Unlike the Dictionary initializers,
        // a repeated item in this HashSet initializer is ignored, not thrown.
        WAKE_BUS_ONLY = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase){"K-CAN (шина данных активна)", "K-CAN", "PT-CAN (моторная шина)", "PT-CAN", "KL_VA (питание шины V/A)", "диагностика (наша сессия!)", "диагностика"};
        // Directory the application was loaded from, captured at the class's first use and
        // independent of the current working directory.
        APPDIR = System.AppDomain.CurrentDomain.BaseDirectory;
        // Windows returns the same message number, between 0xC000 and 0xFFFF, to every process
        // that registers the same string, and 0 on failure. Keeping the string fixed lets separate
        // runs agree on the number.
        WM_SHOW_DIAGNOST = RegisterWindowMessage("DiagnostShowWindow_2026");
        _logLock = new object();
        // Colors built from RGB with full opacity (alpha 255).
        CAccent = System.Drawing.Color.FromArgb(0, 102, 177);
        CGreen = System.Drawing.Color.FromArgb(30, 158, 90);
        CRed = System.Drawing.Color.FromArgb(226, 0, 26);
        // Browser executable file names, lower case with the .exe extension.
        WEB_CHROMIUM = new string[]{"chrome.exe", "msedge.exe", "brave.exe", "vivaldi.exe", "browser.exe", "opera.exe"};
        // Titles without a version number; WEB_TITLE_VER describes the versioned form.
        WEB_TITLES = new string[]{"Diagnost.net", "Diagnost · diagnost.net", "Diagnost"};
        WEB_TITLE_VER = new System.Text.RegularExpressions.Regex("^Diagnost\\.net \\d+(\\.\\d+){1,3}$");
        // Starts at DateTime.MinValue, earlier than any real timestamp.
        _webSpawned = System.DateTime.MinValue;
        tmLock = new object();
        // Starts empty and uses the default case-sensitive comparer, unlike the OrdinalIgnoreCase
        // tables above.
        tmSeen = new System.Collections.Generic.Dictionary<string, int>();
        // Three file names: the page, its stylesheet and its script.
        WEB_FILES = new string[]{"index.html", "app.css", "app.js"};
        // Thirty-one endpoint names; "errsnap" and "errsnaps", like "ai" and the ai* names, differ
        // only by their ending.
        WEB_API = new string[]{"status", "ops", "help", "out", "profiles", "history", "errsnaps", "errsnap", "run", "job", "link", "stop", "set", "wait", "errors", "fault", "acts", "fun", "fundry", "graph", "graphdata", "graphlogs", "ai", "aiask", "aiclear", "aidialogs", "aiopen", "aidel", "live", "svcdefs", "findjobs"};
        // Every name here also appears in WEB_API; the other 21 API names are absent from this
        // list.
        WEB_POST = new string[]{"run", "job", "link", "stop", "set", "aiask", "aiclear", "aiopen", "aidel", "findjobs"};
        // Two field names, "q" and "key".
        WEB_BODY_FIELDS = new string[]{"q", "key"};
        _denyLock = new object();
    }
}
