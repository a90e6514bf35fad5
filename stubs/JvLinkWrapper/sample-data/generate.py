#!/usr/bin/env python3
"""Generates the made-up sample data for the JV-Link stand-in (stubs/JvLinkWrapper).

Every name, horse, person and result here is invented. Run from any directory:
    python3 generate.py            # writes the JSON files next to this script
The output is deterministic (fixed seed). One JSON file per record kind (RA.json, SE.json, ...),
each an array of objects whose property names are the C# model's property names. Every record has
MakeDate (yyyyMMdd), the stand-in's file timestamp: setup takes the records whose MakeDate is at
or after the setup from-time; realtime syncs take the records of the given race date.
"""
import itertools
import json
import math
import os
import random
from datetime import date, timedelta

rng = random.Random(20251004)
OUT = os.path.dirname(os.path.abspath(__file__))

# --- made-up name parts -----------------------------------------------------------------
KANA = ["ア", "カ", "サ", "タ", "ナ", "ハ", "マ", "ラ", "ワ", "キ", "シ", "チ", "ミ", "リ", "ク", "ス", "ツ",
        "ム", "ル", "ケ", "セ", "テ", "メ", "レ", "コ", "ソ", "ト", "モ", "ロ", "ガ", "ザ", "ダ", "バ", "パ", "ヴ"]
TAILS = ["ルーン", "ステラ", "ノヴァ", "リーフ", "ソニック", "ミスト", "ブリーズ", "クレスト", "フレア", "ゲイル",
         "ハルカ", "ミライ", "カナタ", "ツバサ", "ホシゾラ", "シオン", "リンドウ", "アオバ", "コハク", "ヒスイ"]
ROMA = {"ア": "A", "カ": "Ka", "サ": "Sa", "タ": "Ta", "ナ": "Na", "ハ": "Ha", "マ": "Ma", "ラ": "Ra", "ワ": "Wa",
        "キ": "Ki", "シ": "Shi", "チ": "Chi", "ミ": "Mi", "リ": "Ri", "ク": "Ku", "ス": "Su", "ツ": "Tsu", "ム": "Mu",
        "ル": "Ru", "ケ": "Ke", "セ": "Se", "テ": "Te", "メ": "Me", "レ": "Re", "コ": "Ko", "ソ": "So", "ト": "To",
        "モ": "Mo", "ロ": "Ro", "ガ": "Ga", "ザ": "Za", "ダ": "Da", "バ": "Ba", "パ": "Pa", "ヴ": "Vu"}
SURNAMES = ["朝霧", "雨宮", "風見", "霧島", "月岡", "星野原", "早瀬", "夕凪", "水城", "氷川", "秋津", "白峰",
            "黒潮", "緑川", "空知", "波多", "葉山", "松雪", "桐生", "鳴海"]
GIVEN = ["蒼", "凛", "翔", "湊", "颯", "陽", "律", "楓", "渚", "迅", "暁", "航"]
FARMS = ["ミナモ牧場", "カゼノオカ牧場", "ホシアカリファーム", "ユキハラ牧場", "アサツキスタッド", "ソラノ牧場"]
AREAS = ["日高町", "新冠町", "浦河町", "安平町", "新ひだか町", "千歳市"]
OWNERS = ["(株)ミライレーシング", "ソラトブ ホールディングス", "カゼ商事(有)", "ホシノオト", "アオバ企画", "ルミナ(株)"]

used_names = set()


def horse_name():
    while True:
        n = "".join(rng.choice(KANA) for _ in range(rng.randint(1, 2))) + rng.choice(TAILS)
        if n not in used_names and len(n) <= 9:
            used_names.add(n)
            return n


def roman(name):
    out = []
    for ch in name:
        out.append(ROMA.get(ch, ""))
    s = "".join(out)
    return (s or "Horse") + " " + str(len(used_names))


def person():
    return rng.choice(SURNAMES) + rng.choice(GIVEN)


# --- masters ------------------------------------------------------------------------------
MAKE_MASTER = "20251013"  # masters are dated after the last race day, so any setup from-time up to then takes them
jockeys = []
for i in range(24):
    name = person()
    minarai = "0" if i < 18 else str(rng.choice([1, 2, 3]))
    jockeys.append({
        "Id": f"{1100 + i:05d}", "KishuCode": f"{1100 + i:05d}", "DelKubun": "0", "KishuName": name,
        "KishuNameRyaku": name[:2] + (name[2:3] if len(name) > 3 else ""), "TozaiCd": "1" if i % 2 == 0 else "2",
        "MinaraiCd": minarai, "DataKubun": "1", "MakeDate": MAKE_MASTER,
        "_skill": rng.gauss(0, 0.35) + (0.3 if i < 6 else 0.0),
    })
trainers = []
for i in range(20):
    name = person()
    trainers.append({
        "Id": f"{1000 + i:05d}", "ChokyosiCode": f"{1000 + i:05d}", "DelKubun": "0", "ChokyosiName": name,
        "ChokyosiRyakusyo": name[:3], "TozaiCd": "1" if i % 2 == 0 else "2", "DataKubun": "1", "MakeDate": MAKE_MASTER,
        "_skill": rng.gauss(0, 0.25),
    })
breeders = []
for i, farm in enumerate(FARMS):
    breeders.append({"Id": f"{300000 + i:08d}", "BreederCode": f"{300000 + i:08d}", "BreederName": farm,
                     "Address": AREAS[i], "DataKubun": "1", "MakeDate": MAKE_MASTER})
# Breeding horses (sires, dams and their ancestors) for 3-generation pedigrees.
bloodstock = []
for i in range(60):
    nm = horse_name()
    bloodstock.append({"Id": f"{1200000000 + i:010d}", "HansyokuNum": f"{1200000000 + i:010d}", "Bamei": nm,
                       "KeitoName": rng.choice(["ミライ系", "ソラ系", "カゼ系", "ホシ系"]), "DataKubun": "1", "MakeDate": MAKE_MASTER})

horses = []
for i in range(210):
    age = rng.choice([2, 3, 3, 4, 4, 5, 6])
    sex = rng.choice(["1", "1", "2", "2", "3"]) if age >= 3 else rng.choice(["1", "2"])
    trainer = rng.choice(trainers)
    breeder = rng.choice(breeders)
    ped = rng.sample(bloodstock, 14)
    nm = horse_name()
    horses.append({
        "KettoNum": f"{2025 - age}10{i:05d}"[:10].ljust(10, "0"),
        "BaName": nm, "BaNameEng": roman(nm), "Age": age, "SexCd": sex,
        "Birthday": f"{2025 - age}{rng.randint(2, 5):02d}{rng.randint(1, 28):02d}",
        "KeisokuCd": f"{rng.randint(1, 7):02d}", "Trainer": trainer, "Breeder": breeder, "Pedigree": ped,
        "Owner": rng.choice(OWNERS), "OwnerCode": f"{rng.randint(100000, 999999)}",
        "ability": rng.gauss(0, 1.0), "weight": rng.randint(420, 540), "runs": [],
        "style": rng.choice(["1", "2", "2", "3", "3", "4"]), "turf_pref": rng.gauss(0, 0.4),
    })
for i, h in enumerate(horses):
    h["KettoNum"] = f"{2025 - h['Age']}10{i:04d}"

# --- race calendar ------------------------------------------------------------------------
DAYS = [date(2025, 10, 4), date(2025, 10, 5), date(2025, 10, 11), date(2025, 10, 12)]
COURSES = [("05", 4), ("08", 4)]  # 東京, 京都 (JyoCd, 回)
COURSE_NAME = {"05": "東京", "08": "京都"}
RACES_PER_DAY = 6
PLANS = [  # (種別, 条件, 距離, トラック, 記号, 重量, グレード, 名前)
    ("11", "701", 1400, "23", "A24", "3", " ", "2歳未勝利"),
    ("12", "703", 1600, "11", "A24", "3", " ", "3歳未勝利"),
    ("13", "005", 1800, "24", "A00", "2", " ", "3歳以上1勝クラス"),
    ("13", "010", 2000, "11", "A00", "2", " ", "3歳以上2勝クラス"),
    ("14", "016", 1600, "17", "A00", "1", "E", "ミライ特別"),
    ("13", "999", 1800, "11", "A00", "2", "C", "ホシゾラステークス"),
]
BASE_TIME = {1200: 700, 1400: 830, 1600: 955, 1800: 1085, 2000: 1205}


def race_id(d, jyo, kaiji, nichiji, num):
    return f"{d:%Y%m%d}{jyo}{kaiji:02d}{nichiji:02d}{num:02d}"


def fmt_odds(value, width):
    return f"{int(round(value)):0{width}d}"[-width:]


RA, SE, HR, WH, O1, O2, O3, O4, O5, O6 = ([] for _ in range(10))
AV, JC, CC, WE, TC, WF, CK = ([] for _ in range(7))

for day_index, d in enumerate(DAYS):
    make = (d + timedelta(days=2 if d.weekday() == 5 else 1)).strftime("%Y%m%d")  # 確定成績の作成日
    youbi = "1" if d.weekday() == 5 else "2"
    running_today = set()
    day_races = []
    for jyo, kaiji in COURSES:
        nichiji = day_index + 1
        tenko = rng.choice(["1", "1", "2", "3"])
        siba = "1" if tenko != "3" else rng.choice(["2", "3"])
        dirt = "1" if tenko != "3" else rng.choice(["2", "3", "4"])
        WE.append({"Id": f"{d:%Y%m%d}{jyo}{kaiji:02d}{nichiji:02d}{d:%m%d}0830", "MeetingId": f"{d:%Y%m%d}{jyo}{kaiji:02d}{nichiji:02d}",
                   "RaceDate": int(f"{d:%Y%m%d}"), "HappyoTime": f"{d:%m%d}0830", "TenkoCd": tenko, "SibaBabaCd": siba,
                   "DirtBabaCd": dirt, "DataKubun": "1", "MakeDate": f"{d:%Y%m%d}"})
        for num in range(1, RACES_PER_DAY + 1):
            syubetu, joken, kyori, track, kigo, jyuryo, grade, title = PLANS[num - 1]
            rid = race_id(d, jyo, kaiji, nichiji, num)
            hasso = 1000 + (num - 1) * 35 + (10 if jyo == "08" else 0)
            hasso = (hasso // 100 + (hasso % 100) // 60) * 100 + (hasso % 100) % 60
            n = rng.randint(8, 12)
            eligible = [h for h in horses if h["KettoNum"] not in running_today
                        and (h["Age"] == 2) == (syubetu == "11") and (syubetu != "12" or h["Age"] == 3)
                        and (syubetu != "14" or h["Age"] >= 4)]
            field = rng.sample(eligible, min(n, len(eligible)))
            n = len(field)
            for h in field:
                running_today.add(h["KettoNum"])
            turf = track in ("11", "17")
            # strength: ability + jockey + trainer + surface preference + noise
            entries = []
            jockey_pool = rng.sample(jockeys, n)
            for umaban, (h, jk) in enumerate(zip(field, jockey_pool), start=1):
                strength = h["ability"] + jk["_skill"] + h["Trainer"]["_skill"] + (h["turf_pref"] if turf else -h["turf_pref"])
                entries.append({"h": h, "jk": jk, "umaban": umaban, "strength": strength,
                                "perf": strength + rng.gauss(0, 0.9)})
            scratched = None
            if n >= 9 and rng.random() < 0.15:
                scratched = rng.choice(entries)
            runners = [e for e in entries if e is not scratched]
            # market probabilities from strength (with market noise)
            weights = [math.exp(1.1 * (e["strength"] + rng.gauss(0, 0.3))) for e in runners]
            total = sum(weights)
            for e, w in zip(runners, weights):
                e["p"] = w / total
                e["odds10"] = max(11, int(round(0.8 / e["p"] * 10)))
            for rank, e in enumerate(sorted(runners, key=lambda x: x["odds10"]), start=1):
                e["ninki"] = rank
            order = sorted(runners, key=lambda x: -x["perf"])
            base = BASE_TIME[kyori] + (0 if siba == "1" else 8) + rng.randint(-6, 6)
            win_time = base
            for pos, e in enumerate(order, start=1):
                e["pos"] = pos
                gap = 0 if pos == 1 else int((order[0]["perf"] - e["perf"]) * 6) + pos - 1
                e["time"] = win_time + gap
            second_gap = order[1]["time"] - order[0]["time"] if len(order) > 1 else 0
            ato3f_base = 345 if turf else 370
            waku_of = {}
            for e in entries:
                um = e["umaban"]
                waku_of[um] = um if n <= 8 else min(8, (um - 1) * 8 // n + 1)
            honsho1 = {"11": 5500, "12": 5600, "13": 8000, "14": 18000}[syubetu] * (3 if grade == "C" else 1)
            mae3f = (350 if turf else 360) + rng.randint(-10, 10)
            ra = {"Id": rid, "DataKubun": "7", "MakeDate": make, "RaceDate": int(f"{d:%Y%m%d}"), "Year": d.year,
                  "MonthDay": d.month * 100 + d.day, "JyoCd": jyo, "Kaiji": kaiji, "Nichiji": nichiji, "RaceNum": num,
                  "YoubiCd": youbi, "Hondai": title if grade != " " else "", "Ryakusho6": title[:6], "GradeCd": grade,
                  "SyubetuCd": syubetu, "KigoCD": kigo, "JyuryoCd": jyuryo, "JokenSai": joken, "Kyori": kyori,
                  "TrackCd": track, "Honsho1": honsho1, "HassoTime": hasso, "TorokuTosu": n, "SyussoTosu": len(runners),
                  "TenkoCd": tenko, "SibaBabaCd": siba if turf else "0", "DirtBabaCd": dirt if not turf else "0",
                  "Mae3F": mae3f, "Ato3F": ato3f_base + rng.randint(-8, 8)}
            RA.append(ra)
            day_races.append(ra)
            # --- SE / CK / WH ---
            wh_parts = []
            for e in entries:
                h, jk, um = e["h"], e["jk"], e["umaban"]
                first_run = len(h["runs"]) == 0
                prev_weight = h["weight"]
                if not first_run:
                    h["weight"] = max(400, min(560, h["weight"] + rng.choice([-8, -6, -4, -2, 0, 0, 2, 4, 6, 8])))
                diff = h["weight"] - prev_weight
                kind = 4 if first_run else (3 if diff == 0 else (1 if diff > 0 else 2))
                is_scr = e is scratched
                pos = 0 if is_scr else e["pos"]
                l3 = 0 if is_scr else (ato3f_base + rng.randint(-10, 12) + (pos // 3))
                futan = (550 if syubetu != "11" else 550) - (20 if h["SexCd"] == "2" else 0)
                time = 0 if is_scr else e["time"]
                se = {
                    "Id": rid + f"{um:02d}", "DataKubun": "7", "MakeDate": make, "RaceId": rid, "RaceDate": ra["RaceDate"],
                    "JyoCd": jyo, "RaceNum": num, "Wakuban": waku_of[um], "Umaban": um, "KettoNum": h["KettoNum"],
                    "Bamei": h["BaName"], "SexCd": h["SexCd"], "KeiroCd": h["KeisokuCd"], "Barei": f"{h['Age']:02d}",
                    "TozaiCd": h["Trainer"]["TozaiCd"], "ChokyosiCode": h["Trainer"]["ChokyosiCode"],
                    "ChokyosiRyakusyo": h["Trainer"]["ChokyosiRyakusyo"], "BanusiCode": h["OwnerCode"], "BanusiName": h["Owner"],
                    "Futan": futan - 10 * int(jk["MinaraiCd"] or 0), "Blinker": "1" if rng.random() < 0.12 else "0",
                    "KisyuCode": jk["KishuCode"], "KisyuRyakusyo": jk["KishuNameRyaku"], "MinaraiCd": jk["MinaraiCd"],
                    "BaTaijyu": None if is_scr else h["weight"], "ZogenSa": None if (is_scr or first_run) else diff,
                    "ZogenSaKind": 0 if is_scr else kind, "IjyoCd": "1" if is_scr else "0",
                    "NyusenJyuni": pos, "KakuteiJyuni": pos, "DochakuKubun": "0", "Time": time,
                    "ChakusaCd": "" if pos <= 1 else rng.choice(["A  ", "H  ", "K  ", "_12", "1  ", "112", "2  ", "3  "]),
                    "ChakusaCdP": "", "Jyuni1C": 0, "Jyuni2C": 0,
                    "Jyuni3C": 0 if is_scr else max(1, min(len(runners), pos + rng.randint(-3, 3))),
                    "Jyuni4C": 0 if is_scr else max(1, min(len(runners), pos + rng.randint(-2, 2))),
                    "Odds": 0 if is_scr else e["odds10"], "Ninki": 0 if is_scr else e["ninki"],
                    "Honsyokin": 0 if is_scr else [honsho1, honsho1 * 4 // 10, honsho1 // 4, honsho1 * 15 // 100, honsho1 // 10, 0][min(pos, 6) - 1],
                    "Fukasyokin": 0, "HaronTimeL4": None if is_scr else l3 + 115 + rng.randint(0, 8), "HaronTimeL4Kind": 0 if is_scr else 1,
                    "HaronTimeL3": None if is_scr else l3, "HaronTimeL3Kind": 0 if is_scr else 1,
                    "TimeDiff": None if is_scr else (-second_gap if pos == 1 else time - order[0]["time"]),
                    "TimeDiffKind": 0 if is_scr else (1 if pos == 1 else 2), "RecordUpKubun": "0",
                    "DmJyuni": 0 if is_scr else max(1, min(len(runners), e["ninki"] + rng.randint(-2, 2))),
                    "DmTime": 0 if is_scr else win_time + rng.randint(-5, 15), "KyakusituKubun": "0" if is_scr else h["style"],
                    "IsFirstRun": first_run and not is_scr,
                }
                if kyori >= 1600 and not is_scr:
                    se["Jyuni1C"] = max(1, min(len(runners), pos + rng.randint(-4, 4)))
                    se["Jyuni2C"] = max(1, min(len(runners), pos + rng.randint(-4, 4)))
                SE.append(se)
                CK.append({"Id": rid + h["KettoNum"], "DataKubun": "1", "MakeDate": make,
                           "RaceId": rid, "RaceDate": ra["RaceDate"], "KettoNum": h["KettoNum"], "TorokuRaceCount": len(h["runs"])})
                wname = (h["BaName"] + "　" * 18)[:18].ljust(36)
                if is_scr:
                    wh_parts.append(f"{um:02d}{wname}   " + " " + "   ")
                elif first_run:
                    wh_parts.append(f"{um:02d}{wname}{h['weight']:03d}" + " " + "   ")
                else:
                    sign = "+" if diff > 0 else ("-" if diff < 0 else " ")
                    wh_parts.append(f"{um:02d}{wname}{h['weight']:03d}{sign}{abs(diff):03d}")
                if not is_scr:
                    h["runs"].append((rid, pos))
            WH.append({"Id": rid, "DataKubun": "1", "MakeDate": f"{d:%Y%m%d}", "RaceId": rid, "RaceDate": ra["RaceDate"],
                       "HappyoTime": f"{d:%m%d}{(hasso // 100 - 1):02d}{hasso % 100:02d}", "BataijyuInfo": "".join(wh_parts)})
            if scratched is not None:
                AV.append({"Id": rid + f"{scratched['umaban']:02d}", "DataKubun": "1", "MakeDate": f"{d:%Y%m%d}", "RaceId": rid,
                           "RaceDate": ra["RaceDate"], "HappyoTime": f"{d:%m%d}0900", "Umaban": scratched["umaban"],
                           "BaName": scratched["h"]["BaName"], "JiyuKubun": "001"})
            # --- odds (final, DataKubun 4 = 確定) ---
            odds_common = {"DataKubun": "4", "MakeDate": make, "RaceId": rid, "RaceDate": ra["RaceDate"],
                           "HappyoTime": f"{d:%m%d}{hasso:04d}", "TorokuTosu": n, "SyussoTosu": len(runners)}
            by_um = {e["umaban"]: e for e in runners}
            p = {e["umaban"]: e["p"] for e in runners}
            tansyo, fukusyo = [], []
            for um in range(1, n + 1):
                if um in by_um:
                    e = by_um[um]
                    tansyo.append(f"{um:02d}{fmt_odds(e['odds10'], 4)}{e['ninki']:02d}")
                    lo = max(10, int(e["odds10"] / 3.2))
                    fukusyo.append(f"{um:02d}{fmt_odds(lo, 4)}{fmt_odds(lo * 1.6, 4)}{e['ninki']:02d}")
                else:
                    tansyo.append(f"{um:02d}" + " " * 4 + "**")
                    fukusyo.append(f"{um:02d}" + " " * 8 + "**")

            def rank_block(items):  # items: (kumi, value) -> add popularity ranks by value
                ranked = sorted(items, key=lambda x: x[1])
                return {k: i + 1 for i, (k, _) in enumerate(ranked)}

            wakus = sorted(set(waku_of[um] for um in by_um))
            wk_items = []
            for a, b in itertools.combinations_with_replacement(range(1, 9), 2):
                ums_a = [u for u in by_um if waku_of[u] == a]
                ums_b = [u for u in by_um if waku_of[u] == b]
                prob = sum(p[x] * p[y] / (1 - p[x]) + p[y] * p[x] / (1 - p[y]) for x in ums_a for y in ums_b if x != y) / (2 if a == b else 1)
                if prob > 0:
                    wk_items.append((f"{a}{b}", max(10, int(0.775 / prob * 10))))
            wk_rank = rank_block(wk_items)
            wakuren = "".join(f"{k}{fmt_odds(v, 5)}{wk_rank[k]:02d}" for k, v in wk_items)
            pair_items, wide_items, exacta_items = [], [], []
            for a, b in itertools.combinations(sorted(by_um), 2):
                pab = p[a] * p[b] / (1 - p[a]) + p[b] * p[a] / (1 - p[b])
                pair_items.append((f"{a:02d}{b:02d}", max(10, int(0.775 / pab * 10))))
                wide_items.append((f"{a:02d}{b:02d}", max(10, int(0.775 / min(0.95, pab * 2.6) * 10))))
            for a, b in itertools.permutations(sorted(by_um), 2):
                pab = p[a] * p[b] / (1 - p[a])
                exacta_items.append((f"{a:02d}{b:02d}", max(10, int(0.75 / pab * 10))))
            trio_items, trifecta_items = [], []
            for a, b, c in itertools.permutations(sorted(by_um), 3):
                pabc = p[a] * p[b] / (1 - p[a]) * p[c] / (1 - p[a] - p[b])
                trifecta_items.append((f"{a:02d}{b:02d}{c:02d}", max(10, int(0.725 / pabc * 10))))
            trio_prob = {}
            for a, b, c in itertools.permutations(sorted(by_um), 3):
                key = "".join(f"{x:02d}" for x in sorted((a, b, c)))
                trio_prob[key] = trio_prob.get(key, 0) + p[a] * p[b] / (1 - p[a]) * p[c] / (1 - p[a] - p[b])
            trio_items = [(k, max(10, int(0.75 / v * 10))) for k, v in sorted(trio_prob.items())]
            pr, wr, er, tr, fr = (rank_block(x) for x in (pair_items, wide_items, exacta_items, trio_items, trifecta_items))
            # 発売フラグ 7 = 発売中; 複勝の着払キーは 7頭以上 3、5〜6頭 2 (4頭以下は発売なし)。
            O1.append(dict(odds_common, Id=rid, HatsubaiTansyo="7", HatsubaiFukusyo="7", HatsubaiWakuren="7",
                           FukusyoChakubarai="3" if len(runners) >= 7 else "2",
                           OddsTansyo="".join(tansyo), OddsFukusyo="".join(fukusyo), OddsWakuren=wakuren))
            O2.append(dict(odds_common, Id=rid, OddsUmaren="".join(f"{k}{fmt_odds(v, 6)}{pr[k]:03d}" for k, v in pair_items)))
            O3.append(dict(odds_common, Id=rid, HatsubaiWide="7", OddsWide="".join(f"{k}{fmt_odds(v, 5)}{fmt_odds(v * 1.5, 5)}{wr[k]:03d}" for k, v in wide_items)))
            O4.append(dict(odds_common, Id=rid, OddsUmatan="".join(f"{k}{fmt_odds(v, 6)}{er[k]:03d}" for k, v in exacta_items)))
            O5.append(dict(odds_common, Id=rid, OddsSanrenpuku="".join(f"{k}{fmt_odds(v, 6)}{tr[k]:03d}" for k, v in trio_items)))
            O6.append(dict(odds_common, Id=rid, OddsSanrentan="".join(f"{k}{fmt_odds(v, 7)}{fr[k]:04d}" for k, v in trifecta_items)))
            # --- payouts (HR) ---
            first, second, third = (order + [None, None, None])[:3]
            def slot(kumi, amount, ninki, kw, nw):
                return f"{kumi}{amount:09d}{ninki:0{nw}d}"
            def blank(kw, nw, count):
                return " " * ((kw + 9 + nw) * count)
            fuku_n = 3 if len(runners) >= 8 else 2
            fuku = [slot(f"{e['umaban']:02d}", max(100, int(e['odds10'] / 3.2 * 10 * rng.uniform(0.9, 1.3))), e['ninki'], 2, 2) for e in order[:fuku_n]]
            wa, wb = sorted((waku_of[first['umaban']], waku_of[second['umaban']]))
            wk_key = f"{wa}{wb}"
            wk_val = dict(wk_items).get(wk_key, 100)
            a, b = sorted((first["umaban"], second["umaban"]))
            k2 = f"{a:02d}{b:02d}"
            ex = f"{first['umaban']:02d}{second['umaban']:02d}"
            k3 = "".join(f"{x:02d}" for x in sorted((first["umaban"], second["umaban"], third["umaban"])))
            t3 = f"{first['umaban']:02d}{second['umaban']:02d}{third['umaban']:02d}"
            wides = []
            for x, y in itertools.combinations(sorted(e["umaban"] for e in order[:3]), 2):
                kk = f"{x:02d}{y:02d}"
                wides.append(slot(kk, dict(wide_items)[kk] * 10 // 1, wr[kk], 4, 3))
            HR.append({
                "Id": rid, "DataKubun": "2", "MakeDate": make, "RaceId": rid, "RaceDate": ra["RaceDate"],
                "TorokuTosu": n, "SyussoTosu": len(runners),
                "PayoutTansyo": slot(f"{first['umaban']:02d}", first["odds10"] * 10, first["ninki"], 2, 2) + blank(2, 2, 2),
                "PayoutFukusyo": "".join(fuku) + blank(2, 2, 5 - len(fuku)),
                "PayoutWakuren": slot(wk_key.rjust(2, "0"), wk_val * 10, wk_rank.get(wk_key, 1), 2, 2) + blank(2, 2, 2),
                "PayoutUmaren": slot(k2, dict(pair_items)[k2] * 10, pr[k2], 4, 3) + blank(4, 3, 2),
                "PayoutWide": "".join(wides) + blank(4, 3, 7 - len(wides)),
                "PayoutUmatan": slot(ex, dict(exacta_items)[ex] * 10, er[ex], 4, 3) + blank(4, 3, 5),
                "PayoutSanrenp": slot(k3, dict(trio_items)[k3] * 10, tr[k3], 6, 3) + blank(6, 3, 2),
                "PayoutSanrent": slot(t3, dict(trifecta_items)[t3] * 10, fr[t3], 6, 4) + blank(6, 4, 5),
            })
    # a few race-day changes
    for ra in rng.sample(day_races, 2):
        rid = ra["Id"]
        ses = [s for s in SE if s["RaceId"] == rid and s["IjyoCd"] == "0"]
        s = rng.choice(ses)
        new = rng.choice(jockeys)
        JC.append({"Id": rid + f"{s['Umaban']:02d}" + f"{d:%m%d}0915", "DataKubun": "1", "MakeDate": f"{d:%Y%m%d}", "RaceId": rid,
                   "RaceDate": ra["RaceDate"], "HappyoTime": f"{d:%m%d}0915", "Umaban": s["Umaban"], "BaName": s["Bamei"],
                   "KishuCd": new["KishuCode"], "KishuName": new["KishuName"], "MinaraiCd": new["MinaraiCd"],
                   "KishuCdBefore": s["KisyuCode"], "KishuNameBefore": s["KisyuRyakusyo"], "MinaraiCdBefore": s["MinaraiCd"]})
    ra = rng.choice(day_races)
    TC.append({"Id": ra["Id"] + f"{d:%m%d}0940", "DataKubun": "1", "MakeDate": f"{d:%Y%m%d}", "RaceId": ra["Id"],
               "RaceDate": ra["RaceDate"], "HappyoTime": f"{d:%m%d}0940", "HassoTime": f"{ra['HassoTime'] + 5:04d}",
               "HassoTimeBefore": f"{ra['HassoTime']:04d}"})
    turf_races = [r for r in day_races if r["TrackCd"] in ("11", "17")]
    ra = rng.choice(turf_races)
    CC.append({"Id": ra["Id"] + f"{d:%m%d}0950", "DataKubun": "1", "MakeDate": f"{d:%Y%m%d}", "RaceId": ra["Id"],
               "RaceDate": ra["RaceDate"], "HappyoTime": f"{d:%m%d}0950", "Kyori": f"{ra['Kyori']:04d}", "TrackCd": "23",
               "KyoriBefore": f"{ra['Kyori']:04d}", "TrackCdBefore": ra["TrackCd"], "JiyuCd": "1"})
    if d.weekday() == 6:  # WIN5 on Sundays: last three races at one course, last two at the other
        picks = [r for r in day_races if r["JyoCd"] == "05" and r["RaceNum"] >= 4] + \
                [r for r in day_races if r["JyoCd"] == "08" and r["RaceNum"] >= 5]
        picks.sort(key=lambda r: r["HassoTime"])
        winners = []
        for r in picks:
            w = next(s for s in SE if s["RaceId"] == r["Id"] and s["KakuteiJyuni"] == 1)
            winners.append(f"{w['Umaban']:02d}")
        WF.append({"Id": f"{d:%Y%m%d}", "DataKubun": "2", "MakeDate": (d + timedelta(days=1)).strftime("%Y%m%d"),
                   "RaceDate": int(f"{d:%Y%m%d}"), "RaceIds": ",".join(r["Id"] for r in picks),
                   "CarryoverAmountInitial": rng.choice([0, 0, 123456780]), "CarryoverAmountRemaining": 0,
                   "HatsubaiHyo": rng.randint(4000000, 9000000), "PayoutKumiban": "-".join(winners),
                   "PayoutAmount": rng.randint(50000, 30000000), "TekichuHyo": rng.randint(1, 400)})

# --- horse masters (UM) with career summaries over the sample races -----------------------
UM = []
CONDITIONS = 25
for h in horses:
    counts = [0] * 6
    for _, pos in h["runs"]:
        counts[min(pos, 6) - 1] += 1
    sogo = {"Chaku1": counts[0], "Chaku2": counts[1], "Chaku3": counts[2], "Chaku4": counts[3], "Chaku5": counts[4], "ChakuGai": counts[5]}
    # 25 condition buckets; an empty object means all counts are zero (the reader defaults missing counts to 0)
    kakushu = [{} for _ in range(CONDITIONS)]
    kakushu[0] = dict(sogo)
    style_counts = {"Nige": 0, "Senko": 0, "Sashi": 0, "Oikomi": 0}
    key = {"1": "Nige", "2": "Senko", "3": "Sashi", "4": "Oikomi"}[h["style"]]
    style_counts[key] = len(h["runs"])
    honsho = sum({1: 800, 2: 320, 3: 200}.get(pos, 0) for _, pos in h["runs"])
    UM.append({
        "Id": h["KettoNum"], "KettoNum": h["KettoNum"], "DataKubun": "1", "MakeDate": MAKE_MASTER, "DelKubun": "0",
        "Birthday": h["Birthday"], "BaName": h["BaName"], "BaNameEng": h["BaNameEng"], "UmaKigoCd": "00", "SexCd": h["SexCd"],
        "KeisokuCd": h["KeisokuCd"],
        "Blood3daiJson": json.dumps([{"HansyokuNum": b["HansyokuNum"], "BaName": b["Bamei"]} for b in h["Pedigree"]], ensure_ascii=False, separators=(",", ":")),
        "TozaiCd": h["Trainer"]["TozaiCd"], "ChokyoshiCode": h["Trainer"]["ChokyosiCode"], "ChokyoshiName": h["Trainer"]["ChokyosiName"],
        "BreederCode": h["Breeder"]["BreederCode"], "BreederName": h["Breeder"]["BreederName"], "SanchiName": h["Breeder"]["Address"],
        "OwnerCode": h["OwnerCode"], "OwnerName": h["Owner"], "HeichiHonsho": honsho, "SyogaiHonsho": 0,
        "SogoChakuKaisuJson": json.dumps(sogo, separators=(",", ":")), "KakushuChakuKaisuJson": json.dumps(kakushu, separators=(",", ":")),
        "KyakushitsuKeikouJson": json.dumps(style_counts, separators=(",", ":")),
    })


def strip(rows):
    return [{k: v for k, v in r.items() if not k.startswith("_")} for r in rows]


FILES = {"RA": RA, "SE": SE, "HR": HR, "WH": WH, "O1": O1, "O2": O2, "O3": O3, "O4": O4, "O5": O5, "O6": O6,
         "UM": UM, "KS": strip(jockeys), "CH": strip(trainers), "HN": breeders, "BT": bloodstock, "CK": CK,
         "AV": AV, "JC": JC, "CC": CC, "WE": WE, "TC": TC, "WF": WF}
total = 0
for kind, rows in FILES.items():
    path = os.path.join(OUT, kind + ".json")
    with open(path, "w", encoding="utf-8") as f:
        json.dump(rows, f, ensure_ascii=False, separators=(",", ":"))
        f.write("\n")
    total += os.path.getsize(path)
    print(f"{kind}.json: {len(rows)} records")
print(f"total {total / 1024:.0f} KiB")
