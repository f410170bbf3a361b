/*
 * Looks up vehicle information from VIN text and lists diagnostic modules for a brand, using only
 * hard-coded tables. WmiFill loads a caller-supplied dictionary that maps three-character VIN
 * prefixes to brand names. ModelFromVin takes a VIN plus a brand string and runs that brand's
 * chain of fixed-position substring comparisons, returning the first matching model label or null.
 * ModulesFill appends CarDb.Mod entries for a brand to a caller-supplied list. Its GM branch also
 * edits entries already in that list, so its result depends on what the caller put there first.
 * The class keeps no state, and all output goes into arguments or return values.
 */
using System.Collections.Generic;

/// <summary>
/// The class has no fields, so its methods can be called in any order and repeatedly. The brand
/// strings that WmiFill stores, such as "Mercedes-Benz", "SEAT" and "MINI", are the same literals
/// that ModelFromVin compares with ordinal, case-sensitive ==. If a spelling changes in one place
/// but not the other, model lookup returns null for that brand without any error.
/// </summary>
internal static class CarDbData {
    /* WMI 1-3: тривиальные соответствия производитель/марка. */
    public static void WmiFill(Dictionary<string, string> w) {
            // Values are set through the indexer rather than Add, so a dictionary that already
            // holds these keys has its values overwritten instead of throwing, and a key repeated
            // in this list would keep its last value. Keys are three upper-case characters;
            // whether a lower-case prefix finds an entry depends on the comparer the caller built
            // the dictionary with. A null dictionary throws NullReferenceException at this first
            // assignment. Many keys share one brand: 1FA, 1FD, 1FM and 1FT all give "Ford".
            w["19U"] = "Acura";
            w["19X"] = "Honda";
            w["1B3"] = "Dodge";
            w["1B7"] = "Dodge";
            w["1C3"] = "Chrysler";
            w["1C4"] = "Jeep";
            w["1C6"] = "Ram";
            w["1D7"] = "Dodge";
            w["1FA"] = "Ford";
            w["1FD"] = "Ford";
            w["1FM"] = "Ford";
            w["1FT"] = "Ford";
            // Chevrolet, Pontiac, Oldsmobile, Buick, Cadillac, Saturn and GMC each get their own
            // string here. ModelFromVin has no block for any of them, so for such VINs it returns
            // null. Whether ModulesFill treats these brands as GM is decided by MbGm.GmBrand, not
            // by this table.
            w["1G1"] = "Chevrolet";
            w["1G2"] = "Pontiac";
            w["1G3"] = "Oldsmobile";
            w["1G4"] = "Buick";
            w["1G6"] = "Cadillac";
            w["1G8"] = "Saturn";
            w["1GA"] = "Chevrolet";
            w["1GB"] = "Chevrolet";
            w["1GC"] = "Chevrolet";
            w["1GD"] = "GMC";
            w["1GK"] = "GMC";
            w["1GN"] = "Chevrolet";
            w["1GT"] = "GMC";
            w["1GY"] = "Cadillac";
            w["1HG"] = "Honda";
            w["1J4"] = "Jeep";
            w["1J8"] = "Jeep";
            w["1LN"] = "Lincoln";
            w["1N4"] = "Nissan";
            w["1N6"] = "Nissan";
            // "1NX" is one of the prefixes (with 5YF, 2T1, 2T3, VNK, 2T2 and 58A) that
            // ModelFromVin's Toyota/Lexus chain also tests directly, as a last-resort label when
            // no model code matched.
            w["1NX"] = "Toyota";
            w["1P3"] = "Plymouth";
            w["1V2"] = "Volkswagen";
            w["1VW"] = "Volkswagen";
            w["1YV"] = "Mazda";
            w["1ZV"] = "Ford";
            w["2B3"] = "Dodge";
            w["2C3"] = "Chrysler";
            w["2C4"] = "Chrysler";
            w["2FA"] = "Ford";
            w["2FM"] = "Ford";
            w["2G1"] = "Chevrolet";
            w["2G2"] = "Pontiac";
            w["2G4"] = "Buick";
            w["2GN"] = "Chevrolet";
            w["2HG"] = "Honda";
            w["2HK"] = "Honda";
            w["2HN"] = "Acura";
            w["2LM"] = "Lincoln";
            w["2ME"] = "Mercury";
            w["2S3"] = "Suzuki";
            w["2T1"] = "Toyota";
            w["2T2"] = "Lexus";
            w["2T3"] = "Toyota";
            // Prefixes that differ only in the third character can belong to different brands
            // ("3C3" Fiat, "3C4" Jeep, "3C6" Ram), so lookups must use all three characters, not a
            // two-character stem.
            w["3C3"] = "Fiat";
            w["3C4"] = "Jeep";
            w["3C6"] = "Ram";
            w["3CZ"] = "Honda";
            w["3D7"] = "Dodge";
            w["3FA"] = "Ford";
            w["3FM"] = "Ford";
            w["3G1"] = "Chevrolet";
            w["3G5"] = "Buick";
            w["3GC"] = "Chevrolet";
            w["3GN"] = "Chevrolet";
            w["3GT"] = "GMC";
            w["3GY"] = "Cadillac";
            w["3HG"] = "Honda";
            w["3KP"] = "Kia";
            w["3LN"] = "Lincoln";
            w["3MV"] = "Mazda";
            w["3MW"] = "BMW";
            w["3MZ"] = "Mazda";
            w["3N1"] = "Nissan";
            w["3N6"] = "Nissan";
            w["3TM"] = "Toyota";
            w["3VV"] = "Volkswagen";
            w["3VW"] = "Volkswagen";
            w["4A3"] = "Mitsubishi";
            w["4A4"] = "Mitsubishi";
            w["4F2"] = "Mazda";
            w["4F4"] = "Mazda";
            w["4JG"] = "Mercedes-Benz";
            w["4M2"] = "Mercury";
            w["4S3"] = "Subaru";
            w["4S4"] = "Subaru";
            w["4S6"] = "Honda";
            w["4T1"] = "Toyota";
            w["4T3"] = "Toyota";
            w["4T4"] = "Toyota";
            w["4US"] = "BMW";
            // Mercedes-Benz comes from several prefixes (4JG, 55S, 9BM, VSA, W1K, WDD and others).
            // ModelFromVin's Mercedes block reads only characters 3-5, so every one of these
            // prefixes reaches the same code table.
            w["55S"] = "Mercedes-Benz";
            w["58A"] = "Lexus";
            w["5FN"] = "Honda";
            w["5FP"] = "Honda";
            w["5GA"] = "Buick";
            w["5GR"] = "Hummer";
            w["5GT"] = "Hummer";
            w["5GZ"] = "Saturn";
            w["5J6"] = "Honda";
            w["5J8"] = "Acura";
            w["5LM"] = "Lincoln";
            w["5N1"] = "Nissan";
            w["5N3"] = "Infiniti";
            w["5NM"] = "Hyundai";
            w["5NP"] = "Hyundai";
            w["5TD"] = "Toyota";
            w["5TE"] = "Toyota";
            w["5TF"] = "Toyota";
            w["5UX"] = "BMW";
            w["5XX"] = "Kia";
            w["5XY"] = "Kia";
            w["5YF"] = "Toyota";
            w["5YJ"] = "Tesla";
            w["5YM"] = "BMW";
            w["7FC"] = "Rivian";
            w["7JR"] = "Volvo";
            w["7MM"] = "Mazda";
            w["7SA"] = "Tesla";
            w["8AJ"] = "Toyota";
            w["93H"] = "Honda";
            w["93Y"] = "Renault";
            w["9BD"] = "Fiat";
            w["9BF"] = "Ford";
            w["9BG"] = "Chevrolet";
            w["9BH"] = "Hyundai";
            w["9BM"] = "Mercedes-Benz";
            w["9BR"] = "Toyota";
            w["9BW"] = "Volkswagen";
            // From here the keys start with letters. Entry order matters only to readers: each
            // assignment stands alone, and a Dictionary lookup does not depend on insertion order.
            w["AAV"] = "Volkswagen";
            w["AHT"] = "Toyota";
            w["JA3"] = "Mitsubishi";
            w["JA4"] = "Mitsubishi";
            w["JAA"] = "Isuzu";
            w["JAB"] = "Isuzu";
            w["JAC"] = "Isuzu";
            w["JAL"] = "Isuzu";
            w["JDA"] = "Daihatsu";
            w["JF1"] = "Subaru";
            w["JF2"] = "Subaru";
            // JH4, like 19U, 2HN and 5J8, is stored as "Acura". ModelFromVin has no Acura block,
            // so these VINs get a brand but a null model, even though the Honda block uses similar
            // prefixes such as JHM and JHL.
            w["JH4"] = "Acura";
            w["JHL"] = "Honda";
            w["JHM"] = "Honda";
            w["JM1"] = "Mazda";
            w["JM3"] = "Mazda";
            w["JMB"] = "Mitsubishi";
            w["JMY"] = "Mitsubishi";
            w["JMZ"] = "Mazda";
            w["JN1"] = "Nissan";
            w["JN6"] = "Nissan";
            w["JN8"] = "Nissan";
            w["JNK"] = "Infiniti";
            w["JNR"] = "Infiniti";
            w["JS2"] = "Suzuki";
            w["JS3"] = "Suzuki";
            w["JSA"] = "Suzuki";
            w["JT2"] = "Toyota";
            w["JT3"] = "Toyota";
            w["JT4"] = "Toyota";
            w["JT8"] = "Lexus";
            w["JTD"] = "Toyota";
            w["JTE"] = "Toyota";
            w["JTF"] = "Toyota";
            w["JTH"] = "Lexus";
            w["JTJ"] = "Lexus";
            w["JTK"] = "Toyota";
            w["JTL"] = "Toyota";
            w["JTM"] = "Toyota";
            w["JTN"] = "Toyota";
            w["KL1"] = "Chevrolet";
            w["KLA"] = "Daewoo";
            w["KLY"] = "Daewoo";
            w["KM8"] = "Hyundai";
            w["KMF"] = "Hyundai";
            w["KMH"] = "Hyundai";
            w["KMT"] = "Genesis";
            w["KMU"] = "Genesis";
            w["KNA"] = "Kia";
            w["KND"] = "Kia";
            w["KPT"] = "SsangYong";
            w["L6T"] = "Geely";
            w["LBE"] = "Hyundai";
            w["LBV"] = "BMW";
            w["LC0"] = "BYD";
            w["LFP"] = "FAW";
            w["LGJ"] = "Dongfeng";
            w["LGW"] = "Great Wall";
            w["LGX"] = "BYD";
            w["LJ1"] = "JAC";
            w["LRW"] = "Tesla";
            w["LS4"] = "Changan";
            w["LS5"] = "Changan";
            w["LVH"] = "Honda";
            w["LVT"] = "Chery";
            w["LVV"] = "Chery";
            w["LYV"] = "Volvo";
            w["MA3"] = "Suzuki";
            w["MAK"] = "Honda";
            w["MAL"] = "Hyundai";
            w["MBJ"] = "Toyota";
            w["MMB"] = "Mitsubishi";
            w["MPA"] = "Isuzu";
            w["MR0"] = "Toyota";
            w["NLA"] = "Honda";
            w["NLH"] = "Hyundai";
            w["NM0"] = "Ford";
            w["NM4"] = "Fiat";
            w["NMT"] = "Toyota";
            w["SAD"] = "Jaguar";
            w["SAJ"] = "Jaguar";
            w["SAL"] = "Land Rover";
            w["SB1"] = "Toyota";
            w["SFA"] = "Ford";
            w["SHH"] = "Honda";
            w["SHS"] = "Honda";
            w["SJN"] = "Nissan";
            w["SUP"] = "Daewoo";
            w["TCC"] = "Smart";
            w["TMA"] = "Hyundai";
            w["TMB"] = "Skoda";
            w["TRU"] = "Audi";
            w["TSM"] = "Suzuki";
            w["U5Y"] = "Kia";
            w["U6Y"] = "Kia";
            w["UU1"] = "Dacia";
            w["VF1"] = "Renault";
            w["VF3"] = "Peugeot";
            w["VF7"] = "Citroen";
            w["VNK"] = "Toyota";
            w["VS6"] = "Ford";
            w["VS7"] = "Citroen";
            w["VSA"] = "Mercedes-Benz";
            w["VSE"] = "Suzuki";
            w["VSK"] = "Nissan";
            w["VSS"] = "SEAT";
            w["VSX"] = "Opel";
            w["W0L"] = "Opel";
            w["W0V"] = "Opel";
            w["W1K"] = "Mercedes-Benz";
            w["W1N"] = "Mercedes-Benz";
            w["W1V"] = "Mercedes-Benz";
            w["W1Y"] = "Mercedes-Benz";
            w["WA1"] = "Audi";
            w["WAU"] = "Audi";
            w["WBA"] = "BMW";
            w["WBS"] = "BMW";
            w["WBX"] = "BMW";
            w["WBY"] = "BMW";
            w["WD3"] = "Mercedes-Benz";
            w["WDB"] = "Mercedes-Benz";
            w["WDC"] = "Mercedes-Benz";
            w["WDD"] = "Mercedes-Benz";
            w["WDF"] = "Mercedes-Benz";
            w["WF0"] = "Ford";
            w["WME"] = "Smart";
            w["WMW"] = "MINI";
            w["WMZ"] = "MINI";
            w["WP0"] = "Porsche";
            w["WP1"] = "Porsche";
            w["WUA"] = "Audi";
            w["WV1"] = "Volkswagen";
            w["WV2"] = "Volkswagen";
            w["WVG"] = "Volkswagen";
            w["WVW"] = "Volkswagen";
            w["X4X"] = "BMW";
            w["X7L"] = "Renault";
            w["X96"] = "GAZ";
            w["X9F"] = "Ford";
            w["XMC"] = "Mitsubishi";
            w["XP7"] = "Tesla";
            // Lada, GAZ and UAZ prefixes yield a brand only. ModelFromVin and ModulesFill have no
            // literal branch for these strings, so model lookup returns null for them.
            w["XTA"] = "Lada";
            w["XTH"] = "GAZ";
            w["XTT"] = "UAZ";
            w["XW8"] = "Volkswagen";
            w["XWB"] = "Chevrolet";
            w["XWE"] = "Hyundai";
            w["Y4K"] = "Geely";
            w["YV1"] = "Volvo";
            w["YV4"] = "Volvo";
            w["Z8U"] = "SsangYong";
            w["Z94"] = "Hyundai";
            w["ZAR"] = "Alfa Romeo";
            w["ZFA"] = "Fiat";
            w["ZLA"] = "Lancia";
        }

    /* Распознание модели по VIN. */

            public static string ModelFromVin(string vin, string brand) {
                // Every comparison below reads at most the first nine characters. The farthest
                // windows are Substring(4, 5) in the Ford block and Substring(6, 3) in the Nissan
                // and Infiniti blocks, and both end at index 8. So a VIN of length nine or more
                // never makes Substring throw ArgumentOutOfRangeException, and null or shorter
                // input returns null before any check. Characters after index 8 never affect the
                // result. Comparisons are case-sensitive, so a lower-case VIN matches no code.
                if (vin == null || vin.Length < 9)
                    return null;

                /* ---------- TOYOTA / LEXUS ---------- */
                if (brand == "Toyota" || brand == "Lexus") {

                    // This is the only test that reads the first six characters together (prefix
                    // plus model code). It runs first, so it wins over any later window that the
                    // same VIN would also match.
                    if (vin.Substring(0, 6) == "JT2BK1") return "Prius (NHW11)";

                    // Example: for "JTDKB20U..." the six-character test sees "JTDKB2" and misses;
                    // Substring(3, 5) is then "KB20U", and the method returns "Prius (NHW20)". The
                    // codes "KARFU" and "KBRFU" return the same label, so the label alone does not
                    // show which code matched.
                    if (vin.Substring(3, 5) == "KB20U") return "Prius (NHW20)";
                    if (vin.Substring(3, 5) == "KN3DU") return "Prius (ZVW30)";
                    if (vin.Substring(3, 5) == "KARFU") return "Prius (ZVW50)";
                    if (vin.Substring(3, 5) == "KBRFU") return "Prius (ZVW50)";
                    if (vin.Substring(3, 5) == "KARFP") return "Prius Prime (ZVW52)";
                    if (vin.Substring(3, 5) == "KDTB3") return "Prius c / Aqua (NHP10)";
                    if (vin.Substring(3, 5) == "ZN3EU") return "Prius v (ZVW40)";

                    // These tests use the same five-character window as the Prius tests. The
                    // grouping is only for reading: every literal in this window is distinct, so a
                    // given five-character string can equal at most one of them, and their
                    // relative order does not change the result.
                    if (vin.Substring(3, 5) == "BR12E") return "Corolla (E110)";
                    if (vin.Substring(3, 5) == "BR32E") return "Corolla (E120/E130)";
                    if (vin.Substring(3, 5) == "KR32E") return "Corolla Matrix";
                    if (vin.Substring(3, 5) == "BU4EE") return "Corolla (E140)";
                    if (vin.Substring(3, 5) == "KU4EE") return "Corolla Matrix";
                    if (vin.Substring(3, 5) == "BURHE") return "Corolla (E170)";
                    if (vin.Substring(3, 5) == "KARJE") return "Corolla iM / Auris (E180)";
                    if (vin.Substring(3, 5) == "EPRAE") return "Corolla (E210)";
                    if (vin.Substring(3, 5) == "EBRBE") return "Corolla Hybrid (E210)";

                    // Land Cruiser 200 labels come from several windows: "CY7AJ" here, and "Y05J"
                    // and "V05J" in the four-character group. Different VINs of one model can
                    // therefore end up with slightly different label strings.
                    if (vin.Substring(3, 5) == "CY7AJ") return "Land Cruiser 200 (URJ200)";

                    if (vin.Substring(3, 5) == "BT903") return "Yaris sedan (XP90)";
                    if (vin.Substring(3, 5) == "JT903") return "Yaris hatch (XP90)";
                    if (vin.Substring(3, 5) == "KTUD3") return "Yaris hatch (XP130)";
                    if (vin.Substring(3, 5) == "BT123") return "Echo / Yaris (XP10)";
                    if (vin.Substring(3, 5) == "KHMBX") return "C-HR (AX10)";

                    if (vin.Substring(3, 5) == "FR29G") return "Hilux (KUN25/26)";

                    if (vin.Substring(3, 5) == "KD5BH") return "Lexus CT200h (ZWA10)";
                    if (vin.Substring(3, 5) == "BF30G") return "Lexus ES300 (XV30)";
                    if (vin.Substring(3, 5) == "BA30G") return "Lexus ES330 (XV30)";
                    if (vin.Substring(3, 5) == "BJ46G") return "Lexus ES350 (XV40)";
                    if (vin.Substring(3, 5) == "BK1GG") return "Lexus ES350 (XV60)";
                    if (vin.Substring(3, 5) == "BW1GG") return "Lexus ES300h (XV60)";
                    if (vin.Substring(3, 5) == "BH28F") return "Lexus LS400 (UCF20)";
                    if (vin.Substring(3, 5) == "BN30F") return "Lexus LS430 (UCF30)";
                    if (vin.Substring(3, 5) == "BT20X") return "Lexus GX470 (J120)";
                    if (vin.Substring(3, 5) == "BM7FX") return "Lexus GX460 (J150)";

                    // Here the window shrinks to four characters starting at index 4, dropping the
                    // character at index 3. These tests run only after every five-character code
                    // has missed. "RAV4 (XA30)" can come from this window ("F4DV") or from the
                    // three-character window later ("33V").
                    if (vin.Substring(4, 4) == "F4DV") return "RAV4 (XA30)";
                    if (vin.Substring(4, 4) == "FREV") return "RAV4 (XA40)";
                    if (vin.Substring(4, 4) == "JREV") return "RAV4 Hybrid (XA40)";

                    if (vin.Substring(4, 4) == "T05J") return "Land Cruiser 100";
                    if (vin.Substring(4, 4) == "Y05J") return "Land Cruiser 200";
                    if (vin.Substring(4, 4) == "V05J") return "Land Cruiser 200 (VDJ200)";

                    if (vin.Substring(4, 4) == "U14R") return "4Runner (N210)";
                    if (vin.Substring(4, 4) == "U5JR") return "4Runner (N280)";

                    if (vin.Substring(4, 4) == "F10U") return "Lexus RX300 (XU10)";
                    if (vin.Substring(4, 4) == "K262") return "Lexus IS250 (XE20)";
                    if (vin.Substring(4, 4) == "E262") return "Lexus IS350 (XE20)";
                    if (vin.Substring(4, 4) == "D192") return "Lexus IS300 (XE10)";
                    if (vin.Substring(4, 4) == "T00W") return "Lexus LX470";
                    if (vin.Substring(4, 4) == "Y7AX") return "Lexus LX570";

                    // This three-character window at indices 5-7 is the narrowest code test, so it
                    // is the most likely to equal characters in an unrelated VIN. Running it after
                    // the longer windows lets a more specific code win when both would match.
                    // Example: "46K" at index 5 returns "Camry (XV40)" only if no five- or
                    // four-character code matched first.
                    if (vin.Substring(5, 3) == "22K") return "Camry (XV20)";
                    if (vin.Substring(5, 3) == "32K") return "Camry (XV30)";
                    if (vin.Substring(5, 3) == "46K") return "Camry (XV40)";
                    if (vin.Substring(5, 3) == "1FK") return "Camry (XV50)";
                    if (vin.Substring(5, 3) == "1HK") return "Camry (XV70)";
                    if (vin.Substring(5, 3) == "20V") return "RAV4 (XA20)";
                    if (vin.Substring(5, 3) == "33V") return "RAV4 (XA30)";
                    if (vin.Substring(5, 3) == "RFV") return "RAV4 (XA50)";
                    if (vin.Substring(5, 3) == "21A") return "Highlander (XU20)";
                    if (vin.Substring(5, 3) == "3EH") return "Highlander (XU40)";
                    if (vin.Substring(5, 3) == "RFH") return "Highlander (XU50)";
                    if (vin.Substring(5, 3) == "RBH") return "Highlander (XU70)";

                    // Lexus-labelled codes share this window with the Toyota ones. For example,
                    // "31U" at index 5 gives "Lexus RX330/350 (XU30)", but only after every longer
                    // window has missed.
                    if (vin.Substring(5, 3) == "31U") return "Lexus RX330/350 (XU30)";
                    if (vin.Substring(5, 3) == "1BA") return "Lexus RX (AL10)";
                    if (vin.Substring(5, 3) == "MCA") return "Lexus RX (AL20)";
                    if (vin.Substring(5, 3) == "MDA") return "Lexus RX (AL20 LCI)";
                    if (vin.Substring(5, 3) == "1D2") return "Lexus IS (XE30)";
                    if (vin.Substring(5, 3) == "96S") return "Lexus GS (S190)";
                    if (vin.Substring(5, 3) == "1BL") return "Lexus GS (L10)";
                    if (vin.Substring(5, 3) == "46F") return "Lexus LS460 (XF40)";
                    if (vin.Substring(5, 3) == "RBZ") return "Lexus NX (AZ10)";

                    // Fallback on the first three characters alone, reached only when no
                    // model-code window matched. It gives broad labels, such as "Corolla (USA)"
                    // for any 5YF VIN. If nothing here matches either, control leaves the block
                    // and ends at return null, because no other brand test can be true for the
                    // same brand.
                    if (vin.Substring(0, 3) == "1NX") return "Corolla (NUMMI)";
                    if (vin.Substring(0, 3) == "5YF") return "Corolla (USA)";
                    if (vin.Substring(0, 3) == "2T1") return "Corolla/Matrix (Canada)";
                    if (vin.Substring(0, 3) == "2T3") return "RAV4 (Canada)";
                    if (vin.Substring(0, 3) == "VNK") return "Yaris (France)";
                    if (vin.Substring(0, 3) == "2T2") return "Lexus RX (Canada)";
                    if (vin.Substring(0, 3) == "58A") return "Lexus ES (XZ10)";
                }

                /* ---------- VOLKSWAGEN / AUDI / SKODA / SEAT ---------- */
                if (brand == "Volkswagen") {
                    // Volkswagen, Audi, Skoda and SEAT each have their own block, but all read the
                    // two characters at indices 6-7. Because the same pair means different models
                    // per brand, the brand argument picks the table. Example: "WVWZZZ1KZ..." gives
                    // Substring(6, 2) = "1K" and returns "Golf V/VI / Jetta V". A pair missing
                    // from the brand's list falls through to the final null.
                    if (vin.Substring(6, 2) == "6N") return "Polo III (6N)";
                    if (vin.Substring(6, 2) == "9N") return "Polo IV (9N)";
                    if (vin.Substring(6, 2) == "6R") return "Polo V (6R)";
                    if (vin.Substring(6, 2) == "AW") return "Polo VI (AW)";
                    if (vin.Substring(6, 2) == "1J") return "Golf IV / Bora";
                    if (vin.Substring(6, 2) == "1K") return "Golf V/VI / Jetta V";
                    if (vin.Substring(6, 2) == "AU") return "Golf VII";
                    if (vin.Substring(6, 2) == "CD") return "Golf VIII";
                    if (vin.Substring(6, 2) == "3B") return "Passat B5";
                    if (vin.Substring(6, 2) == "3C") return "Passat B6/B7 / CC";
                    if (vin.Substring(6, 2) == "3G") return "Passat B8";
                    if (vin.Substring(6, 2) == "5N") return "Tiguan I/II";
                    if (vin.Substring(6, 2) == "7L") return "Touareg I (7L)";
                    if (vin.Substring(6, 2) == "7P") return "Touareg II (7P)";
                    if (vin.Substring(6, 2) == "CR") return "Touareg III (CR)";
                    if (vin.Substring(6, 2) == "1T") return "Touran I";
                    if (vin.Substring(6, 2) == "5T") return "Touran II";
                    if (vin.Substring(6, 2) == "16") return "Jetta VI";
                    if (vin.Substring(6, 2) == "2K") return "Caddy III/IV";
                    if (vin.Substring(6, 2) == "70") return "Transporter T4";
                    if (vin.Substring(6, 2) == "7H") return "Transporter/Multivan T5/T6";
                    if (vin.Substring(6, 2) == "7J") return "Transporter T5/T6 (chassis)";
                }
                if (brand == "Audi") {
                    // Several Audi codes start with a letter ("GY", "F4", "F2", "F8", "F3", "FY",
                    // "F1"). The code in brackets in a label can differ from the tested
                    // characters: "GY" returns "A3 IV (8Y)". Searching labels for a code will
                    // therefore not always find the VIN characters that produced it.
                    if (vin.Substring(6, 2) == "8L") return "A3 I (8L)";
                    if (vin.Substring(6, 2) == "8P") return "A3 II (8P)";
                    if (vin.Substring(6, 2) == "8V") return "A3 III (8V)";
                    if (vin.Substring(6, 2) == "GY") return "A3 IV (8Y)";
                    if (vin.Substring(6, 2) == "8D") return "A4 B5 (8D)";
                    if (vin.Substring(6, 2) == "8E") return "A4 B6/B7 (8E)";
                    if (vin.Substring(6, 2) == "8K") return "A4 B8 (8K)";
                    if (vin.Substring(6, 2) == "F4") return "A4 B9 (8W)";
                    if (vin.Substring(6, 2) == "4B") return "A6 C5 (4B)";
                    if (vin.Substring(6, 2) == "4F") return "A6 C6 (4F)";
                    if (vin.Substring(6, 2) == "4G") return "A6/A7 C7 (4G)";
                    if (vin.Substring(6, 2) == "F2") return "A6/A7 C8 (4K)";
                    if (vin.Substring(6, 2) == "4D") return "A8 D2 (4D)";
                    if (vin.Substring(6, 2) == "4E") return "A8 D3 (4E)";
                    if (vin.Substring(6, 2) == "4H") return "A8 D4 (4H)";
                    if (vin.Substring(6, 2) == "F8") return "A8 D5 (4N)";
                    if (vin.Substring(6, 2) == "8U") return "Q3 I (8U)";
                    if (vin.Substring(6, 2) == "F3") return "Q3 II (F3)";
                    if (vin.Substring(6, 2) == "8R") return "Q5 I (8R)";
                    if (vin.Substring(6, 2) == "FY") return "Q5 II (FY)";
                    if (vin.Substring(6, 2) == "4L") return "Q7 I (4L)";
                    if (vin.Substring(6, 2) == "4M") return "Q7 II (4M)";
                    if (vin.Substring(6, 2) == "F1") return "Q8 (F1)";
                }
                if (brand == "Skoda") {
                    // As with Audi, the tested pair and the bracketed code can differ ("NE"
                    // returns "Octavia III (5E)"). Only a brand string of exactly "Skoda" reaches
                    // this table.
                    if (vin.Substring(6, 2) == "1U") return "Octavia I (1U)";
                    if (vin.Substring(6, 2) == "1Z") return "Octavia II (1Z)";
                    if (vin.Substring(6, 2) == "NE") return "Octavia III (5E)";
                    if (vin.Substring(6, 2) == "NX") return "Octavia IV (NX)";
                    if (vin.Substring(6, 2) == "6Y") return "Fabia I (6Y)";
                    if (vin.Substring(6, 2) == "5J") return "Fabia II / Roomster (5J)";
                    if (vin.Substring(6, 2) == "NJ") return "Fabia III (NJ)";
                    if (vin.Substring(6, 2) == "3U") return "Superb I (3U)";
                    if (vin.Substring(6, 2) == "3T") return "Superb II (3T)";
                    if (vin.Substring(6, 2) == "NP") return "Superb III (NP)";
                    if (vin.Substring(6, 2) == "NS") return "Kodiaq (NS)";
                    if (vin.Substring(6, 2) == "NH") return "Rapid / Seat Toledo IV (NH)";
                }
                // This block runs only for the exact spelling "SEAT", which is what WmiFill stores
                // for the VSS prefix; "Seat" or "seat" skip it and return null.
                if (brand == "SEAT") {
                    if (vin.Substring(6, 2) == "6K") return "Ibiza II / Cordoba I (6K)";
                    if (vin.Substring(6, 2) == "6L") return "Ibiza III / Cordoba II (6L)";
                    if (vin.Substring(6, 2) == "6J") return "Ibiza IV (6J)";
                    if (vin.Substring(6, 2) == "KJ") return "Ibiza V (KJ)";
                    if (vin.Substring(6, 2) == "1M") return "Leon I / Toledo II (1M)";
                    if (vin.Substring(6, 2) == "1P") return "Leon II (1P)";
                    if (vin.Substring(6, 2) == "5F") return "Leon III (5F)";
                    if (vin.Substring(6, 2) == "KL") return "Leon IV (KL)";
                }

                /* ---------- MERCEDES-BENZ ---------- */
                if (brand == "Mercedes-Benz") {
                    // All Mercedes codes sit at indices 3-5, so they are read once into p3 and
                    // reused by every test. Example: "WDD2050461..." gives p3 = "205" and returns
                    // "C-Class (W205)". Every literal below is distinct, so the order of these
                    // tests does not change the result, and an unlisted code returns null.
                    string p3 = vin.Substring(3, 3);
                    if (p3 == "201") return "190 (W201)";
                    if (p3 == "202") return "C-Class (W202)";
                    if (p3 == "203") return "C-Class (W203)";
                    if (p3 == "204") return "C-Class (W204) / GLK (X204)";
                    if (p3 == "205") return "C-Class (W205)";
                    if (p3 == "206") return "C-Class (W206)";
                    if (p3 == "124") return "E-Class (W124)";
                    if (p3 == "210") return "E-Class (W210)";
                    if (p3 == "211") return "E-Class (W211)";
                    if (p3 == "212") return "E-Class (W212)";
                    if (p3 == "213") return "E-Class (W213)";
                    if (p3 == "214") return "E-Class (W214)";
                    if (p3 == "207") return "E-Class Coupe (C207)";
                    if (p3 == "238") return "E-Class Coupe (C238)";
                    if (p3 == "208") return "CLK (C208)";
                    if (p3 == "209") return "CLK (C209)";
                    if (p3 == "219") return "CLS (C219)";
                    if (p3 == "218") return "CLS (C218)";
                    if (p3 == "257") return "CLS (C257)";
                    if (p3 == "126") return "S-Class (W126)";
                    if (p3 == "140") return "S-Class (W140)";
                    if (p3 == "220") return "S-Class (W220)";
                    if (p3 == "221") return "S-Class (W221)";
                    if (p3 == "222") return "S-Class (W222)";
                    if (p3 == "223") return "S-Class (W223)";
                    if (p3 == "215") return "CL (C215)";
                    if (p3 == "216") return "CL (C216)";
                    if (p3 == "217") return "S-Class Coupe (C217)";
                    if (p3 == "168") return "A-Class (W168)";
                    if (p3 == "169") return "A-Class (W169)";
                    if (p3 == "176") return "A-Class (W176)";
                    if (p3 == "177") return "A-Class (W177)";
                    if (p3 == "245") return "B-Class (W245)";
                    if (p3 == "246") return "B-Class (W246)";
                    if (p3 == "247") return "B-Class (W247) / GLA / GLB";
                    if (p3 == "117") return "CLA (C117)";
                    if (p3 == "118") return "CLA (C118)";
                    if (p3 == "156") return "GLA (X156)";
                    if (p3 == "253") return "GLC (X253)";
                    if (p3 == "254") return "GLC (X254)";
                    if (p3 == "163") return "ML (W163)";
                    if (p3 == "164") return "ML (W164) / GL (X164)";
                    if (p3 == "166") return "ML/GLE (W166) / GLS (X166)";
                    if (p3 == "167") return "GLE (V167) / GLS (X167)";
                    if (p3 == "292") return "GLE Coupe (C292)";
                    if (p3 == "251") return "R-Class (W251)";
                    if (p3 == "463") return "G-Class (W463)";
                    if (p3 == "170") return "SLK (R170)";
                    if (p3 == "171") return "SLK (R171)";
                    if (p3 == "172") return "SLK/SLC (R172)";
                    if (p3 == "129") return "SL (R129)";
                    if (p3 == "230") return "SL (R230)";
                    if (p3 == "231") return "SL (R231)";
                    if (p3 == "232") return "SL (R232)";
                    if (p3 == "293") return "EQC (N293)";
                    if (p3 == "243") return "EQA (H243) / EQB (X243)";
                    if (p3 == "295") return "EQE (V295)";
                    if (p3 == "297") return "EQS (V297)";
                    if (p3 == "638") return "Vito / V-Class (W638)";
                    if (p3 == "639") return "Vito / Viano (W639)";
                    if (p3 == "447") return "Vito / V-Class (W447)";
                    if (p3 == "901") return "Sprinter T1N (901)";
                    if (p3 == "902") return "Sprinter T1N (902)";
                    if (p3 == "903") return "Sprinter T1N (903)";
                    if (p3 == "904") return "Sprinter T1N (904)";
                    if (p3 == "906") return "Sprinter (906)";
                    if (p3 == "907") return "Sprinter (907)";
                    if (p3 == "910") return "Sprinter (910)";
                    if (p3 == "470") return "X-Class (BR470)";
                    if (p3 == "415") return "Citan (W415)";
                }

                /* ---------- BMW ---------- */
                if (brand == "BMW") {
                    // BMW tests go longest first: four characters at index 3, then three, then
                    // two. A two-character code equal to the start of a three-character one is
                    // reached only when the three-character tests miss, so longer codes must stay
                    // above shorter ones. Example: "WBA3A5C5..." gives Substring(3, 4) = "3A5C",
                    // which misses, then Substring(3, 3) = "3A5", which returns "328i (F30)".
                    if (vin.Substring(3, 4) == "53DP") return "X3 xDrive30i (G01 LCI)";
                    if (vin.Substring(3, 3) == "3A5") return "328i (F30)";
                    if (vin.Substring(3, 3) == "3A9") return "335i (F30)";
                    if (vin.Substring(3, 3) == "3B1") return "320i (F30)";
                    if (vin.Substring(3, 3) == "3B3") return "328i xDrive (F30)";
                    if (vin.Substring(3, 3) == "3B9") return "335i xDrive (F30)";
                    if (vin.Substring(3, 3) == "3D3") return "328d (F30)";
                    if (vin.Substring(3, 3) == "8B9") return "330i (F30 LCI)";
                    if (vin.Substring(3, 3) == "8E1") return "330e (F30 LCI)";
                    if (vin.Substring(3, 3) == "3C9") return "M3 (F80)";
                    if (vin.Substring(3, 3) == "5R1") return "330i (G20)";
                    if (vin.Substring(3, 3) == "5R7") return "330i xDrive (G20)";
                    if (vin.Substring(3, 3) == "5U7") return "M340i xDrive (G20)";
                    if (vin.Substring(3, 3) == "FR7") return "535i (F10)";
                    if (vin.Substring(3, 3) == "FR9") return "550i (F10)";
                    if (vin.Substring(3, 3) == "FU7") return "535i xDrive (F10)";
                    if (vin.Substring(3, 3) == "XG5") return "528i (F10)";
                    if (vin.Substring(3, 3) == "XH5") return "528i xDrive (F10)";
                    if (vin.Substring(3, 3) == "5A5") return "528i (F10 LCI)";
                    if (vin.Substring(3, 3) == "5B1") return "535i (F10 LCI)";
                    if (vin.Substring(3, 3) == "FV9") return "M5 (F10)";
                    if (vin.Substring(3, 3) == "JA5") return "530i (G30)";
                    if (vin.Substring(3, 3) == "JA7") return "530i xDrive (G30)";
                    if (vin.Substring(3, 3) == "JE5") return "540i (G30)";
                    if (vin.Substring(3, 3) == "JE7") return "540i xDrive (G30)";
                    if (vin.Substring(3, 3) == "JB9") return "M550i xDrive (G30)";
                    if (vin.Substring(3, 3) == "HT3") return "X1 xDrive28i (F48)";
                    if (vin.Substring(3, 3) == "HU7") return "X1 sDrive28i (F48)";
                    if (vin.Substring(3, 3) == "JG5") return "X1 sDrive28i (F48 LCI)";
                    if (vin.Substring(3, 3) == "JG7") return "X1 xDrive28i (F48 LCI)";
                    if (vin.Substring(3, 3) == "WX5") return "X3 xDrive28i (F25)";
                    if (vin.Substring(3, 3) == "WX7") return "X3 xDrive35i (F25)";
                    if (vin.Substring(3, 3) == "WX9") return "X3 xDrive28i (F25)";
                    if (vin.Substring(3, 3) == "TR9") return "X3 xDrive30i (G01)";
                    if (vin.Substring(3, 3) == "TR7") return "X3 sDrive30i (G01)";
                    if (vin.Substring(3, 3) == "TS3") return "X3 M40i (G01)";
                    if (vin.Substring(3, 3) == "FF0") return "X5 xDrive35d (E70)";
                    if (vin.Substring(3, 3) == "FF4") return "X5 3.0d (E70)";
                    if (vin.Substring(3, 3) == "ZV4") return "X5 xDrive35i (E70 LCI)";
                    if (vin.Substring(3, 3) == "ZV8") return "X5 xDrive50i (E70 LCI)";
                    if (vin.Substring(3, 3) == "ZW0") return "X5 xDrive35d (E70 LCI)";
                    if (vin.Substring(3, 3) == "KR0") return "X5 xDrive35i (F15)";
                    if (vin.Substring(3, 3) == "KR2") return "X5 sDrive35i (F15)";
                    if (vin.Substring(3, 3) == "KS4") return "X5 xDrive50i (F15)";
                    if (vin.Substring(3, 3) == "KT0") return "X5 xDrive40e (F15)";
                    if (vin.Substring(3, 3) == "CR6") return "X5 xDrive40i (G05)";
                    if (vin.Substring(3, 3) == "CR4") return "X5 sDrive40i (G05)";
                    if (vin.Substring(3, 3) == "JS4") return "X5 M50i (G05)";
                    // The two-character codes at indices 3-4 are the broadest BMW tests. They act
                    // as a catch-all once every longer code has missed. Several share one label:
                    // AM, AV, ET and EV all give "3 Series (E46)".
                    if (vin.Substring(3, 2) == "AM") return "3 Series (E46)";
                    if (vin.Substring(3, 2) == "AV") return "3 Series (E46)";
                    if (vin.Substring(3, 2) == "ET") return "3 Series (E46)";
                    if (vin.Substring(3, 2) == "EU") return "3 Series xi (E46)";
                    if (vin.Substring(3, 2) == "EV") return "3 Series (E46)";
                    if (vin.Substring(3, 2) == "EW") return "3 Series xi (E46)";
                    if (vin.Substring(3, 2) == "BM") return "3 Series Coupe (E46)";
                    if (vin.Substring(3, 2) == "BN") return "3 Series Coupe (E46)";
                    if (vin.Substring(3, 2) == "BS") return "3 Series Cabrio (E46)";
                    if (vin.Substring(3, 2) == "BR") return "3 Series Cabrio (E46)";
                    if (vin.Substring(3, 2) == "BL") return "M3 Coupe (E46)";
                    if (vin.Substring(3, 2) == "VA") return "3 Series (E90)";
                    if (vin.Substring(3, 2) == "VB") return "3 Series (E90)";
                    if (vin.Substring(3, 2) == "VC") return "3 Series (E90)";
                    if (vin.Substring(3, 2) == "VD") return "3 Series xDrive (E90)";
                    if (vin.Substring(3, 2) == "PH") return "328i (E90 LCI)";
                    if (vin.Substring(3, 2) == "PK") return "328i xDrive (E90 LCI)";
                    if (vin.Substring(3, 2) == "PM") return "335i (E90 LCI)";
                    if (vin.Substring(3, 2) == "VT") return "3 Series Touring (E91)";
                    if (vin.Substring(3, 2) == "WB") return "3 Series Coupe (E92)";
                    if (vin.Substring(3, 2) == "WC") return "3 Series Coupe xDrive (E92)";
                    if (vin.Substring(3, 2) == "KE") return "328i Coupe (E92 LCI)";
                    if (vin.Substring(3, 2) == "KG") return "335i Coupe (E92 LCI)";
                    if (vin.Substring(3, 2) == "WD") return "M3 Coupe (E92)";
                    if (vin.Substring(3, 2) == "WL") return "3 Series Cabrio (E93)";
                    if (vin.Substring(3, 2) == "DW") return "328i Cabrio (E93 LCI)";
                    if (vin.Substring(3, 2) == "DX") return "335is Cabrio (E93 LCI)";
                    if (vin.Substring(3, 2) == "NA") return "5 Series (E60)";
                    if (vin.Substring(3, 2) == "NB") return "5 Series (E60)";
                    if (vin.Substring(3, 2) == "NE") return "5 Series (E60)";
                    if (vin.Substring(3, 2) == "NF") return "5 Series xi (E60)";
                    if (vin.Substring(3, 2) == "NU") return "528i (E60 LCI)";
                    if (vin.Substring(3, 2) == "NW") return "535i (E60 LCI)";
                    if (vin.Substring(3, 2) == "NV") return "5 Series xDrive (E60 LCI)";
                    if (vin.Substring(3, 2) == "UC") return "135i Coupe (E82)";
                    if (vin.Substring(3, 2) == "UP") return "128i (E82/E88)";
                    if (vin.Substring(3, 2) == "VL") return "X1 (E84)";
                    if (vin.Substring(3, 2) == "VM") return "X1 (E84)";
                    if (vin.Substring(3, 2) == "PA") return "X3 (E83)";
                    if (vin.Substring(3, 2) == "PC") return "X3 (E83 LCI)";
                    if (vin.Substring(3, 2) == "FA") return "X5 (E53)";
                    if (vin.Substring(3, 2) == "FB") return "X5 (E53)";
                    if (vin.Substring(3, 2) == "FE") return "X5 (E70)";
                }

                /* ---------- MINI ---------- */
                if (brand == "MINI") {
                    // This is the only MINI test on the prefix. Any VIN starting "WMWX" is
                    // labelled as the F55/F56/F57 family before the model-code tests run, so those
                    // tests never see it. Below it, three-character codes at index 3 come before
                    // two-character ones, so the longer code wins.
                    if (vin.Substring(0, 4) == "WMWX") return "Mini Hatch/Cabrio (F55/F56/F57)";
                    if (vin.Substring(3, 3) == "SU3") return "Cooper (R56 LCI)";
                    if (vin.Substring(3, 3) == "SV3") return "Cooper S (R56 LCI)";
                    if (vin.Substring(3, 2) == "RC") return "Cooper (R50)";
                    if (vin.Substring(3, 2) == "RE") return "Cooper S (R53)";
                    if (vin.Substring(3, 2) == "RF") return "Cooper Cabrio (R52)";
                    if (vin.Substring(3, 2) == "RH") return "Cooper S Cabrio (R52)";
                    if (vin.Substring(3, 2) == "MF") return "Cooper (R56)";
                    if (vin.Substring(3, 2) == "ML") return "Clubman (R55)";
                    if (vin.Substring(3, 2) == "MM") return "Cooper S Clubman (R55)";
                    if (vin.Substring(3, 2) == "ZB") return "Countryman (R60)";
                    if (vin.Substring(3, 2) == "ZC") return "Cooper S Countryman (R60)";
                }

                /* ---------- NISSAN ---------- */
                if (brand == "Nissan") {
                    // Nissan uses two windows: three characters at index 3 first, then three at
                    // index 6 (indices 6-8, which needs the ninth character the length guard
                    // ensures). If a VIN matches both, the index-3 code wins. Example:
                    // "SJNFAAJ10..." misses the index-3 codes with "FAA", then Substring(6, 3) =
                    // "J10" returns "Qashqai (J10)".
                    if (vin.Substring(3, 3) == "AS5") return "Rogue (S35)";
                    if (vin.Substring(3, 3) == "AT2") return "Rogue / X-Trail (T32)";
                    if (vin.Substring(3, 3) == "AF5") return "Juke (F15)";
                    if (vin.Substring(3, 3) == "AY2") return "Patrol (Y62)";
                    if (vin.Substring(6, 3) == "J10") return "Qashqai (J10)";
                    if (vin.Substring(6, 3) == "J11") return "Qashqai (J11)";
                    if (vin.Substring(6, 3) == "T30") return "X-Trail (T30)";
                    if (vin.Substring(6, 3) == "T31") return "X-Trail (T31)";
                    if (vin.Substring(6, 3) == "T32") return "X-Trail (T32)";
                    if (vin.Substring(6, 3) == "F15") return "Juke (F15)";
                    if (vin.Substring(6, 3) == "E11") return "Note (E11)";
                    if (vin.Substring(6, 3) == "E12") return "Note (E12)";
                    if (vin.Substring(6, 3) == "K12") return "Micra (K12)";
                    if (vin.Substring(6, 3) == "K13") return "Micra (K13)";
                    if (vin.Substring(6, 3) == "N16") return "Almera (N16)";
                    if (vin.Substring(6, 3) == "P12") return "Primera (P12)";
                    if (vin.Substring(6, 3) == "C11") return "Tiida (C11)";
                    if (vin.Substring(6, 3) == "J31") return "Teana (J31)";
                    if (vin.Substring(6, 3) == "J32") return "Teana (J32)";
                    if (vin.Substring(6, 3) == "L33") return "Teana (L33)";
                    if (vin.Substring(6, 3) == "Y61") return "Patrol (Y61)";
                    if (vin.Substring(6, 3) == "Y62") return "Patrol (Y62)";
                    if (vin.Substring(6, 3) == "D22") return "Navara/NP300 (D22)";
                    if (vin.Substring(6, 3) == "D40") return "Navara (D40)";
                    if (vin.Substring(6, 3) == "D23") return "Navara/NP300 (D23)";
                    if (vin.Substring(6, 3) == "R51") return "Pathfinder (R51)";
                    if (vin.Substring(6, 3) == "Z51") return "Murano (Z51)";
                }

                /* ---------- INFINITI ---------- */
                if (brand == "Infiniti") {
                    // Infiniti order is six-character prefixes first, then index-3 codes of four
                    // and three characters, then index-6 codes; the first match returns.
                    // "QX56/QX80 (Z62)" can come from "AZ2N" at index 3 or from "Z62" at index 6.
                    if (vin.Substring(0, 6) == "JNRAS0") return "FX35 (S50)";
                    if (vin.Substring(0, 6) == "JNRBS0") return "FX45 (S50)";
                    if (vin.Substring(0, 6) == "5N3AA0") return "QX56 (JA60)";
                    if (vin.Substring(3, 4) == "AZ2N") return "QX56/QX80 (Z62)";
                    if (vin.Substring(3, 3) == "AS1") return "FX35 (S51)";
                    if (vin.Substring(3, 3) == "CS1") return "FX37 / QX70 (S51)";
                    if (vin.Substring(3, 3) == "CV5") return "G35 (V35)";
                    if (vin.Substring(3, 3) == "CV6") return "G37 (V36)";
                    // The index-6 tests run last. "S51" gives a broader label than "AS1" or "CS1"
                    // at index 3, and those take precedence when a VIN matches both.
                    if (vin.Substring(6, 3) == "S51") return "FX / QX70 (S51)";
                    if (vin.Substring(6, 3) == "Z62") return "QX56/QX80 (Z62)";
                    if (vin.Substring(6, 3) == "V36") return "G25/G35/G37 (V36)";
                    if (vin.Substring(6, 3) == "V37") return "Q50 (V37)";
                    if (vin.Substring(6, 3) == "Y51") return "M / Q70 (Y51)";
                    if (vin.Substring(6, 3) == "J50") return "EX / QX50 (J50)";
                }

                /* ---------- HYUNDAI ---------- */
                if (brand == "Hyundai") {
                    // Hyundai uses only prefix tests from index 0, with five characters before
                    // four, so the more specific label wins when both would match. Example:
                    // "KMHD84LF..." equals no five-character code, then Substring(0, 4) = "KMHD"
                    // returns "Elantra / i30 (XD/HD/MD/AD)".
                    if (vin.Substring(0, 5) == "Z94CT") return "Solaris (RB)";
                    if (vin.Substring(0, 5) == "Z94CU") return "Solaris (RB)";
                    if (vin.Substring(0, 5) == "Z94K2") return "Solaris II (HC)";
                    if (vin.Substring(0, 5) == "KMHLM") return "Elantra (CN7)";
                    if (vin.Substring(0, 5) == "KMHL1") return "Sonata (DN8)";
                    if (vin.Substring(0, 4) == "Z94G") return "Creta (GS)";
                    if (vin.Substring(0, 4) == "KMHC") return "Accent (LC/MC/RB)";
                    if (vin.Substring(0, 4) == "KMHD") return "Elantra / i30 (XD/HD/MD/AD)";
                    if (vin.Substring(0, 4) == "5NPD") return "Elantra (MD/AD, USA)";
                    if (vin.Substring(0, 4) == "KMHE") return "Sonata (NF/YF/LF)";
                    if (vin.Substring(0, 4) == "5NPE") return "Sonata (USA)";
                    if (vin.Substring(0, 4) == "KM8J") return "Tucson / ix35 (JM/LM/TL/NX4)";
                    if (vin.Substring(0, 4) == "TMAJ") return "Tucson / ix35 (Czech)";
                    if (vin.Substring(0, 4) == "KM8S") return "Santa Fe (SM/CM/DM/TM)";
                    if (vin.Substring(0, 4) == "5NMS") return "Santa Fe (USA)";
                }

                /* ---------- KIA ---------- */
                if (brand == "Kia") {
                    // Kia uses the same longest-first prefix order: six characters, then five,
                    // then four. Example: "KNDJF..." misses the six-character "Z94CB4" and the
                    // five-character "Z94C2", then matches "KNDJF" and returns "Sportage II (KM)".
                    if (vin.Substring(0, 6) == "Z94CB4") return "Rio III (QB)";
                    if (vin.Substring(0, 5) == "Z94C2") return "Rio IV / X-Line (FB)";
                    if (vin.Substring(0, 5) == "KNDJF") return "Sportage II (KM)";
                    if (vin.Substring(0, 5) == "KNDJC") return "Sorento I (BL)";
                    if (vin.Substring(0, 5) == "KNDJD") return "Sorento I (BL)";
                    if (vin.Substring(0, 5) == "5XYPG") return "Sorento III (UM, USA)";
                    if (vin.Substring(0, 4) == "KNAD") return "Rio (DC/JB/UB)";
                    if (vin.Substring(0, 4) == "U5YH") return "Ceed (JD/CD)";
                    if (vin.Substring(0, 4) == "KNDP") return "Sportage (SL/QL/NQ5)";
                    if (vin.Substring(0, 4) == "U5YP") return "Sportage (Slovakia)";
                    if (vin.Substring(0, 4) == "XWEP") return "Sportage (Avtotor)";
                    if (vin.Substring(0, 4) == "5XYK") return "Sorento II (XM, USA)";
                    if (vin.Substring(0, 4) == "KNAG") return "Optima / K5 / Magentis";
                    if (vin.Substring(0, 4) == "5XXG") return "Optima / K5 (USA)";
                }

                /* ---------- FORD ---------- */
                if (brand == "Ford") {
                    // Ford reads from index 4 and skips the first four characters entirely, so
                    // Ford VINs from any of the prefixes in WmiFill reach the same labels. The
                    // five-character windows end at index 8, the deepest read in the method and
                    // the reason the guard needs nine characters. "XXTT" has four characters and
                    // accepts any fifth one, so it comes after the five-character codes.
                    if (vin.Substring(4, 5) == "XXGAJ") return "Fiesta (Mk6/Mk7)";
                    if (vin.Substring(4, 5) == "XXGCD") return "Focus / C-MAX (Mk1-Mk3)";
                    if (vin.Substring(4, 5) == "XXGBB") return "Mondeo (Mk3/Mk4)";
                    if (vin.Substring(4, 5) == "XXGBW") return "S-MAX / Galaxy";
                    if (vin.Substring(4, 5) == "XXEED") return "Focus (Vsevolozhsk)";
                    if (vin.Substring(4, 4) == "XXTT") return "Transit / Tourneo";
                }

                /* ---------- HONDA ---------- */
                if (brand == "Honda") {
                    // Every Honda test is a distinct five-character prefix from index 0, so their
                    // order does not change the result. Prefixes that WmiFill maps to "Acura"
                    // never enter this block, because the brand test is exact.
                    if (vin.Substring(0, 5) == "NLAFD") return "Civic VIII sedan (FD)";
                    if (vin.Substring(0, 5) == "NLAFB") return "Civic IX sedan (FB)";
                    if (vin.Substring(0, 5) == "SHHEP") return "Civic VII 3D (EP)";
                    if (vin.Substring(0, 5) == "SHHFN") return "Civic VIII 3D (FN)";
                    if (vin.Substring(0, 5) == "SHHFK") return "Civic 5D (FK)";
                    if (vin.Substring(0, 5) == "1HGFA") return "Civic VIII sedan (FA)";
                    if (vin.Substring(0, 5) == "2HGFB") return "Civic IX sedan (FB)";
                    if (vin.Substring(0, 5) == "2HGFC") return "Civic X sedan (FC)";
                    if (vin.Substring(0, 5) == "JHMCL") return "Accord VII (CL)";
                    if (vin.Substring(0, 5) == "JHMCU") return "Accord VIII (CU)";
                    if (vin.Substring(0, 5) == "1HGCG") return "Accord VI (CG)";
                    if (vin.Substring(0, 5) == "1HGCM") return "Accord VII (CM)";
                    if (vin.Substring(0, 5) == "1HGCP") return "Accord VIII (CP)";
                    if (vin.Substring(0, 5) == "1HGCR") return "Accord IX (CR)";
                    if (vin.Substring(0, 5) == "1HGCV") return "Accord X (CV)";
                    if (vin.Substring(0, 5) == "JHLRD") return "CR-V I/II (RD)";
                    if (vin.Substring(0, 5) == "JHLRE") return "CR-V III (RE)";
                    if (vin.Substring(0, 5) == "SHSRE") return "CR-V III (RE)";
                    if (vin.Substring(0, 5) == "5J6RE") return "CR-V III (RE)";
                    if (vin.Substring(0, 5) == "JHLRM") return "CR-V IV (RM)";
                    if (vin.Substring(0, 5) == "5J6RM") return "CR-V IV (RM)";
                    if (vin.Substring(0, 5) == "JHLRW") return "CR-V V (RW)";
                    if (vin.Substring(0, 5) == "5J6RW") return "CR-V V (RW)";
                }

                // Reached when the brand has no block, or its block matched no code. Callers get
                // null both for an unknown brand and for an unrecognised VIN, with no way to tell
                // the two apart.
                return null;
            }

    /* Модули (только CAN 11/500, не 29/250). */
    public static void ModulesFill(List<CarDb.Mod> res, string brand, bool is29) {
            // When is29 is true nothing is appended and res stays as passed in, whatever the
            // brand. Otherwise at most one branch below adds entries: every branch but the last
            // ends in return. The literal VW-group, Toyota and Nissan tests come before the MbGm
            // predicates.
            if (is29) return;

            /* Volkswagen / Audi / Skoda / Seat */
            if (brand == "Volkswagen" || brand == "Audi" || brand == "Skoda" || brand == "SEAT") {
                // The VW group gets seven fixed entries, appended in this order. res is never
                // cleared, so anything the caller already put there stays ahead of them. Each
                // entry pairs two three-character identifier strings with a Russian display name.
                res.Add(new CarDb.Mod("713", "77D", "ABS / ESP"));
                res.Add(new CarDb.Mod("714", "77E", "Приборная панель"));
                res.Add(new CarDb.Mod("715", "77F", "Подушки безопасности SRS"));
                res.Add(new CarDb.Mod("710", "77A", "Шлюз (Gateway)"));
                res.Add(new CarDb.Mod("712", "77C", "Электроусилитель руля"));
                res.Add(new CarDb.Mod("711", "77B", "Иммобилайзер"));
                res.Add(new CarDb.Mod("70E", "778", "Центральная электрика"));
                return;
            }

            /* Toyota / Lexus — свои физические адреса */
            if (brand == "Toyota" || brand == "Lexus") {
                // Six entries go to both Toyota and Lexus. The hybrid-system entry is added for
                // every such brand string, because the method receives only the brand and cannot
                // tell one vehicle from another.
                res.Add(new CarDb.Mod("7B0", "7B8", "ABS / VSC"));
                res.Add(new CarDb.Mod("780", "788", "Подушки безопасности SRS"));
                res.Add(new CarDb.Mod("7A1", "7A9", "Электроусилитель руля"));
                res.Add(new CarDb.Mod("7C0", "7C8", "Приборная панель"));
                res.Add(new CarDb.Mod("7C4", "7CC", "Климат-контроль"));
                res.Add(new CarDb.Mod("7E2", "7EA", "Гибридная система (HV ECU)"));
                return;
            }

            /* Nissan / Infiniti — Leaf */
            if (brand == "Nissan" || brand == "Infiniti") {
                // Two entries labelled for Leaf are added for any "Nissan" or "Infiniti" brand
                // string, since only the brand is known here.
                res.Add(new CarDb.Mod("79B", "7BB", "Тяговая батарея (Leaf)"));
                res.Add(new CarDb.Mod("745", "765", "BCM кузовной (Leaf)"));
                return;
            }

            /* Mercedes-Benz: свой стиль */
            if (MbGm.MbBrand(brand)) {
                // Membership is decided by MbGm.MbBrand, not by a literal comparison. Each of the
                // three entries has mb set to true before it is added. This is the only branch in
                // the method that sets that flag, which lets later readers of the list tell these
                // entries apart.
                CarDb.Mod ezs = new CarDb.Mod("612", "482", "EZS / EIS (замок зажигания)"); ezs.mb = true; res.Add(ezs);
                CarDb.Mod esp = new CarDb.Mod("632", "486", "ESP / ABR (тормоза)");          esp.mb = true; res.Add(esp);
                CarDb.Mod eps = new CarDb.Mod("6B2", "496", "Электроусилитель руля (EPS)");  eps.mb = true; res.Add(eps);
                return;
            }

            /* GM */
            if (MbGm.GmBrand(brand)) {
                // Unlike the other branches, this one first edits entries already in res: any
                // entry whose req is exactly "7E0", "7E2" or "7E4" gets a new name and uudt.
                // Fields are assigned through the foreach variable, which compiles only if
                // CarDb.Mod is a reference type, so the edits change the list's own objects.
                // Editing comes before adding, because adding to a List<T> during foreach
                // enumeration throws InvalidOperationException. An empty list leaves the loop with
                // nothing to edit.
                foreach (CarDb.Mod m in res) {
                    if (m.req == "7E0") { m.name = "Двигатель (ECM/PCM)"; m.uudt = "5E8"; }
                    else if (m.req == "7E2") { m.name = "Коробка (TCM)"; m.uudt = "5EA"; }
                    else if (m.req == "7E4") { m.name = "Гибрид (батарея)"; m.uudt = "5EC"; }
                }
                /* GM свойственные declared-адреса */
                string[,] gmDec = new string[7,3] { {"241","641","Кузовной блок (BCM)"}, {"242","642","Иммобилайзер (TDM)"},
                    {"243","643","ABS / EBCM"}, {"244","644","Магнитола (EHU)"},
                    {"247","647","Подушки безопасности (SDM)"}, {"24C","64C","Приборная панель (IPC)"},
                    {"251","651","Климат (HVAC)"} };
                // gmDec has seven rows, so GetLength(0) is 7 and the loop appends 14 entries. Each
                // row adds one three-argument Mod and one built from the same three strings plus
                // "sw". Example: row 0 adds ("241", "641", BCM name) and then the same values with
                // "sw".
                for (int k = 0; k < gmDec.GetLength(0); k++) {
                    res.Add(new CarDb.Mod(gmDec[k,0], gmDec[k,1], gmDec[k,2]));
                    // Each "sw" entry is appended right after its plain twin. The 14 new entries
                    // therefore alternate plain, "sw", plain, "sw" in gmDec row order, rather than
                    // all "sw" entries coming at the end.
                    res.Add(new CarDb.Mod(gmDec[k,0], gmDec[k,1], gmDec[k,2], "sw"));
                }
                return;
            }

            /* Ford / Mazda / Lincoln */
            if (brand == "Ford" || brand == "Mazda" || brand == "Lincoln") {
                // This last branch needs no return. It adds five entries: the first two use the
                // three-argument form, and the last three carry the extra "ms" argument. A brand
                // that matches none of the branches leaves res unchanged.
                res.Add(new CarDb.Mod("760", "768", "ABS"));
                res.Add(new CarDb.Mod("737", "73F", "Подушки безопасности (RCM)"));
                res.Add(new CarDb.Mod("726", "72E", "Кузовной блок (BCM)", "ms"));
                res.Add(new CarDb.Mod("720", "728", "Приборная панель (IPC)", "ms"));
                res.Add(new CarDb.Mod("7A6", "7AE", "Аудиосистема (ACM)", "ms"));
            }
        }
}
