/*
 * Publishes six MCP help tools that return fixed German reference texts: concepts and workflow, a
 * step-by-step example, leg fields, DSL indicators, trigger types, and leg selection criteria. No
 * method takes input or touches state, and each returns the same verbatim string on every call, so
 * the text is the whole behavior and editing it changes what clients are told. The texts refer to
 * each other (help_examples, help_legs) and to tool names such as apply_strategy_spec and
 * create_weekday_trigger, so those references have to be kept in step by hand.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

/// <summary>
/// No constructor or fields, so the tool host can create it without any dependencies.
/// </summary>
[McpServerToolType]
public class SYSAFEN_HelpTools
{
    [McpServerTool(Name = "help_overview")]
    [Description("Zeigt eine Übersicht der PelviTec-Konzepte und den typischen Workflow.")]
    public string HelpOverview()
    {
        // A verbatim literal: it starts with a newline because the text begins on the following
        // line, and any double quote inside would have to be written twice. The build order listed
        // here, Strategy → LegGroups → Legs → Indicators → Triggers, matches the order the
        // apply_strategy_spec description gives for what it creates.
        return @"
=== PelviTec MCP Server - Übersicht ===


Struktur:
- Strategy -> LegGroup -> Leg (was wird gehandelt)
- Strategy -> Indicator -> Trigger (wann wird gehandelt)

Minimal lauffähig:
- Mindestens 1 LegGroup + Legs
- Mindestens 1 Zeitplan-Trigger (Weekday/DateRange/Simple) auf irgendeinem Indikator

Reihenfolge:
- Strategy -> LegGroups -> Legs -> Indikatoren -> Trigger

Regeln:
- Zeitplan-Trigger = Zeitpunkte
- Condition-Trigger = Bedingung
- Wenn der Bedingungs-Indikator existiert, setze den Zeitplan-Trigger direkt auf ihn (kein extra Entry-Indikator).
- Wenn Zeitplan+Bedingen auf demselben Indikator: dependent_indicator_id = indicator_id (self-dependent).

Nutze 'help_examples' für konkrete Beispiele.
";
    }

    [McpServerTool(Name = "help_examples")]
    [Description("Zeigt Beispiele für typische Backtest-Strategien mit den nötigen Befehlen.")]
    public string HelpExamples()
    {
        // The bitmask table gives each weekday a power of two starting with Sunday = 1. So Mo–Fr =
        // 2+4+8+16+32 = 62, Mo+Mi+Fr = 2+8+32 = 42, and all days = 1+2+…+64 = 127. Step 5 uses 62,
        // consistent with the table.
        return @"
=== Beispiel-Strategien ===

--- Minimal-Beispiel (extrem simpel) ---
Ziel: Strategie mit Legs + 1 Indikator + Weekday-Trigger. Fertig.

1) create_strategy(...)
   → gibt strategy_id

2) create_leg_group(strategy_id, ...)
   → gibt group_id

3) create_leg(group_id, ...)   // oder quick_sell_put/quick_sell_call
   → erstelle die Legs

4) create_dsl_indicator(strategy_id, 'schedule_host', dsl_json=TRIVIAL_CONST)
   → Trivialer Indikator als Schedule-Host (wenn du keinen echten Indikator brauchst).
   → Wenn du sowieso einen DSL/Data/Valueless-Indikator für eine Bedingung hast, nutze DEN direkt als Host.

5) create_weekday_trigger(indicator_id=ID_SCHEDULE_HOST, times_of_day='13:28', weekday_bitmask=62, ...)
   → erzeugt die Entry-Zeitpunkte

WEEKDAY BITMASK (weekday_bitmask):
So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64
- Mo-Fr = 62
- Alle Tage = 127
- Nur Montag = 2
- Mo+Mi+Fr = 42

";
    }

    [McpServerTool(Name = "help_legs")]
    [Description("Erklärt Legs kompakt: execution_type, option_type, criterion_name, Delta-Richtwerte, weekday_bitmask Beispiele.")]
    public string HelpLegs()
    {
        // Lists the same six criterion_name values that help_leg_criteria explains one by one, and
        // adds the sign conventions for stored deltas and leg-to-leg offsets. Both texts need the
        // same update if a criterion is added or renamed.
        return @"
=== Legs (Optionen) - Kurzreferenz ===

EXECUTION TYPE (execution_type):
- Sell = SHORT = Prämie kassieren
- Buy  = LONG  = Prämie zahlen

OPTION TYPE (option_type):
- P = Put
- C = Call

SELECTION CRITERIA (criterion_name) - welche Auswahlregel wird verwendet:
- Delta
- Premium Range
- Strike Offset
- Leg to Leg Strike Offset
- Leg to Leg Strike Offset Closest
- Leg to Leg Strike MaxOffset maxPrice

DELTA - Richtwerte (criterion_value1):
- 0.50 = ATM
- 0.30-0.40 = näher ATM
- 0.10-0.20 = OTM (klassisch z.B. 0.16)
- 0.05-0.10 = weit OTM (Absicherung z.B. 0.05)

WICHTIG (DB-Konventionen):
- DELTA:
  - Put-Delta wird in der Datenbank IMMER negativ gespeichert (z.B. -0.10 = 10 Delta Put).
  - Call-Delta wird in der Datenbank IMMER positiv gespeichert (z.B. +0.10 = 10 Delta Call).
  - Der Server normalisiert falsche Vorzeichen automatisch.
- LEG-TO-LEG STRIKE OFFSET:
  - Unter/Below = negatives Vorzeichen, Über/Above = positives Vorzeichen.
  - Heuristik: Buy Put Spreads werden standardmäßig nach unten normalisiert, Buy Call Spreads nach oben.
  - Wenn du etwas Ungewöhnliches willst, gib das Vorzeichen explizit an.


";
    }

    [McpServerTool(Name = "help_dsl")]
    [Description("Erklärt DSL Indikatoren: Regeln, Datenquellen, Beispiele (z.B. Overnight Gap korrekt über EOD Open/Close).")]
    public string HelpDsl()
    {
        // Doubled quotes such as ""pulse_01"" print as single quotes. Worked EMA from the text:
        // period 9 gives α = 2/(9+1) = 0.2, so with a seed of 100 and a next value of 110 the EMA
        // is 0.2·110 + 0.8·100 = 102. Worked opening range: a 12-point high–low span on an open of
        // 4800 gives 12/4800 = 0.0025, which is 0.25%. cross_up is true when, for example, the
        // previous A=5 and B=5 and now A=6 and B=5.
        return @"
=== DSL Indikatoren (SYSAFEN) ===

ZIEL:
- Du beschreibst eine Berechnung in Worten.
- Der Server speichert eine sichere DSL (JSON).
- Der Backtester berechnet deterministisch eine Zeitreihe.

WICHTIGSTE REGELN:
- DSL ist KEIN Code, sondern eine feste Liste an erlaubten Bausteinen.
- Für Optionsdaten sind aktuell nur MINUTE oder DAY erlaubt.
- Jeder Indikator braucht einen Trigger (sonst keine Zeitpunkte).

DATENQUELLEN (WICHTIG):
- SPX_MINUTE: SPX Minutenwerte (Underlying OHLC/Volume/Count)
- SPX_SECOND: SPX Sekundenwerte (Underlying OHLC/Volume/Count)
- SPX_EMA:     ema_5 / ema_20 / ema_40
- SPX_SMA:     sma_5 / sma_20 / sma_40
- SPX_EOD:     exakte Tageswerte aus index_data_eod
    - field = 'open'  (exakter Tages-Open)
    - field = 'close' (exakter Tages-Close)

SPX_MINUTE/SPX_SECOND fields:
- value (Default), open, high, low, close, volume, count

GLOBAL (Availability-First):
- Wenn der User eine exakte Größe verlangt (z.B. EMA38, SMA11, irgendein Feld/Zeiteinheit):
  1) Prüfe ob data_source+field EXAKT existiert (Schema ist Source-of-Truth).
  2) Wenn nicht: leite es deterministisch via DSL ab (z.B. ema(expr=SPX_MINUTE, period=38), SMA via rolling(sum)/n).
  3) Wenn weder verfügbar noch ableitbar: stelle eine gezielte Rückfrage oder biete Alternativen an.

PROFESSIONELLER OVERNIGHT GAP (EXAKT):
Definition:
- Overnight Gap = Open(heute) - Close(voriger Handelstag)
- Montag nimmt automatisch Freitag (voriger Handelstag).

ANTI-PATTERN (BITTE NICHT):
- Overnight Gap aus SPX_MINUTE 'session_open' und 'prev_session_close' ableiten.
  Das ist eine Annäherung und kann falsch sein.
  Verwende dafür SPX_EOD open/close.

REZEPT 1: Overnight Gap (Signed) > 20 Punkte (Bool)
- Idee: (Open heute - Close vorher) > 20

REZEPT 2: Overnight Gap (Betrag) > 20 Punkte (Bool)
- Idee: abs(Open heute - Close vorher) > 20

HINWEIS:
- Wenn du ""egal ob hoch oder runter"" meinst, nutze den Betrag (abs).
- Wenn Daten fehlen, kann das Ergebnis null sein (je nach nullHandling).

OPENING RANGE (ERSTE N MINUTEN AB OPEN):
- Typischer Wunsch: ""Opening-Range (High-Low der ersten 15 Minuten) < 0,25% vom Open""
- WICHTIG: rolling(window=15min) ist ein TRAILING Fenster (letzte 15 Minuten) und damit oft falsch.
- Nutze dafür opening_range:
  - opening_range(expr=SPX_MINUTE, minutes=15, mode='points') -> Punkte
  - opening_range(expr=SPX_MINUTE, minutes=15, mode='percent_of_open') -> (High-Low)/Open als Bruch (0.0025 = 0,25%)

CUSTOM EMA (CONTINUOUS, OHNE TAGES-RESET):
- Typischer Wunsch: ""EMA9 auf 1-Minuten Bars"" ohne Datenbank-Field.
- Dafür gibt es den DSL-Knoten ema:
  - ema(expr=SPX_MINUTE, period=9)
- Semantik:
  - EMA_t = α*x_t + (1-α)*EMA_{t-1}
  - α = 2/(period+1)
  - Seed: erster nicht-null Wert von expr (EMA existiert ab der ersten Minute mit Daten).
  - Kein Tages-Reset: der letzte EMA vom Vortag fließt in den nächsten Handelstag ein.
  - Hinweis: Die Engine arbeitet auf dem Session-Minute-Grid (09:30–16:00). ""Overnight"" wird nicht als eigene Minute berechnet, aber der State wird über Tage getragen.

ROLLING MEAN/STD (kleine ASTs, weniger Prompt-Fehler):
- rolling_mean(expr=..., window={unit:'minute', size:N})  // Alias für rolling(op='mean', ...)
- rolling_std(expr=..., window={unit:'minute', size:N})   // Alias für rolling(op='std', ...)

CROSS (robuster als Shift+Compare):
- cross_up(left=A, right=B)   => now: A>B AND prev: A<=B
- cross_down(left=A, right=B) => now: A<B AND prev: A>=B

PULSE_01 ENTRY (PROFI-REZEPT, WICHTIG FÜR apply_strategy_spec):
- Wenn ein DSL-Indikator expect.series = ""pulse_01"" hat (Int 0/1 via if(... then=1 else=0)):
  - Der ENTRY ist NUR korrekt verdrahtet, wenn auf DEMSELBEN indicator_key existieren:
    1) schedule: type=""schedule"", schedule=""every_minute_in_backtest_range"", fire_type=3
    2) condition: type=""condition"", condition=""Equals"", compare_to_value=true, target_value=1, fire_type=1
  - Schedule allein ist KEIN Entry (er liefert nur Zeitpunkte).
  - Condition darf NICHT auf einen separaten ""Master Gate"" oder ""Host"" Indikator gelegt werden.
";
    }

    [McpServerTool(Name = "help_triggers")]
    [Description("Erklärt die verschiedenen Trigger-Typen und ihre Verwendung.")]
    public string HelpTriggers()
    {
        // Repeats the weekday bitmask from help_examples with the same values, so both tables must
        // change together. The every-minute schedule is described with intervalMs=60000, which is
        // 60 seconds, one bar per minute. The fire type codes 1 = MUST, 2 = NOT, 3 = CAN are the
        // same numbers the pulse_01 recipe in help_dsl uses for its schedule (3) and condition
        // (1).
        return @"
=== UniversalTrigger System ===

Es wird IMMER der UniversalTrigger verwendet, mit verschiedenen Unter-Triggern:

WEEKDAY TRIGGER (create_weekday_trigger) - EMPFOHLEN
- Für wiederkehrende Entries an bestimmten Wochentagen
- Parameter: from_date, to_date, weekday_bitmask, times_of_day
- Beispiel: Mo-Fr um 10:15

WEEKDAY BITMASK:
- Sonntag = 1
- Montag = 2
- Dienstag = 4
- Mittwoch = 8
- Donnerstag = 16
- Freitag = 32
- Samstag = 64
- Mo-Fr = 2+4+8+16+32 = 62
- Alle Tage = 127

DATE RANGE TRIGGER (create_date_range_trigger)
- Entry an JEDEM Tag in einem Zeitraum
- Parameter: from_date, to_date, times_of_day
- Beispiel: Jeden Tag von 01.07 bis 31.12 um 9:35

WICHTIG:

- Wenn du Bedingungen brauchst: Verwende create_condition_trigger.
  Der Condition-Trigger nimmt seine Zeitpunkte immer vom dependent_indicator (Timestamp-Quelle).
  Optional kannst du gegen einen festen Wert vergleichen (compare_to_value=true, target_value=...).
  Das ist der Standard-Fall für Formulierungen wie ""Gap < 20"" oder ""Move > 0.1%"" (Vergleich gegen Konstante, nicht gegen dependent_indicator Wert).
  In apply_strategy_spec entspricht das triggers[].compare_to_value=true + triggers[].target_value=<Zahl> (Aliases: compare_to=""value"" + value=<Zahl>).


- WeekdayTrigger ist nur Zeitplan. Bedingungen immer über create_condition_trigger (MUST) auf einem Bedingungs-Indikator,
  und dependent_indicator_id zeigt auf den Zeitplan-/Host-Indikator (Timestamp-Quelle).

SIMPLE TRIGGER (create_simple_trigger)
- Für spezifische Datum+Zeit Kombinationen
- Parameter: timestamps (kommasepariert)
- Beispiel: Nur am 15.07.2022 um 10:00

INTERVAL TRIGGER (create_interval_trigger)
- Wrapper um einen Untertrigger: throttelt TRUE-Hits.
- Parameter: interval_minutes, max_hits_per_day, inner_trigger_type, inner_trigger_json
- Semantik: Interval gilt seit letztem AKZEPTIERTEN TRUE-Hit (global).
- MaxHits gilt pro Tag (DateOnly aus Snapshot.Timestamp).
- Beispiel: Interval 3 Minuten => bei TRUE-Signalen werden nur Hits im Mindestabstand akzeptiert.

EVERY MINUTE WHEN TRUE (create_every_minute_when_true_trigger) - EMPFOHLEN für ""immer wenn Indikatoren true""
- Erstellt automatisch einen UniversalTrigger, der jede Minute im Backtest-Zeitraum prüft (FromTo mit intervalMs=60000).
- Optional: Trade-basierter Cooldown via Interval/MaxHits (nur nach tatsächlichem Trade, nicht nach Trigger-Hit).
- Typische User-Formulierungen, die darauf gemappt werden sollen:
  - ""immer wenn Indikatoren true sagen""
  - ""sobald alle Bedingungen stimmen""
  - ""whenever indicators are true""

APPLY SPEC (apply_strategy_spec) - Schedule Shortcut
- In triggers[] kannst du statt weekday/date_range/simple auch folgendes verwenden:
  - type: ""schedule"", schedule: ""every_minute_in_backtest_range""
    → erzeugt einen UniversalTrigger der jede Minute im Backtest-Zeitraum (strategy.backtest_start_date/backtest_end_date) prüft.
    Interval ist dabei IMMER aktiv (wie UI Checkbox). Defaults: min_gap_minutes=0, max_hits_per_day=0.
    Optional: session_start/session_end (HH:mm), min_gap_minutes, max_hits_per_day.

APPLY SPEC (apply_strategy_spec) - Daily/Weekday Time Entries (EMPFOHLEN)
- Für Formulierungen wie ""jeden Tag um 10:15"" ist Standard = Handelstage Mo–Fr (WeekdayTrigger).
  Nutze:
  - type: ""weekday"", from_date/to_date, weekday_bitmask=62, times_of_day=[""10:15""]
  oder (Shortcut):
  - type: ""schedule"", schedule: ""weekday_at_times"", times_of_day=[""10:15""], weekday_bitmask=62
  Wenn du EXPLIZIT Wochenenden willst: nutze date_range oder setze include_weekends=true.

FIRE TYPE KONZEPT:
- 1 = MUST: Trigger MUSS feuern
- 2 = NOT: Trigger darf NICHT feuern
- 3 = CAN: Trigger KANN feuern (Default)

ERWEITERTE OPTIONEN:
- use_floating: Floating-Modus für Retry bei fehlgeschlagenen Entries
- use_closest: Closest-Floor-Logik für ungenaue Zeitstempel
- allowed_time_span_ms: Toleranz für Closest-Logik
";
    }

    [McpServerTool(Name = "help_leg_criteria")]
    [Description("Erklärt die verschiedenen Kriterien zur Option-Auswahl (Leg Selection).")]
    public string HelpLegCriteria()
    {
        // Delta values appear here without a sign. The sign rules for put and call deltas and for
        // leg-to-leg offsets are stated in help_legs. The dependency criteria refer to
        // depend_leg_id, while apply_strategy_spec resolves the same link from depend_leg_key.
        return @"
=== Leg Selection Criteria ===

DELTA
- Auswahl nach Delta-Wert
- 0.05 = 5 Delta (sehr weit OTM, niedrige Prämie)
- 0.10 = 10 Delta (weit OTM, moderate Prämie)
- 0.16 = 16 Delta (1 Standardabweichung)
- 0.30 = 30 Delta (näher ATM, hohe Prämie)
- 0.50 = 50 Delta (ATM)

PREMIUM RANGE
- Auswahl nach Prämien-Bereich
- criterion_value1 = Minimum (z.B. 0.50)
- criterion_value2 = Maximum (z.B. 1.00)
- highest_in_range = true: Höchste Prämie im Bereich

STRIKE OFFSET
- Fester Abstand vom ATM-Strike
- criterion_value1 = Punkte vom ATM
- Positiv = OTM, Negativ = ITM

LEG TO LEG STRIKE OFFSET
- Abstand zu einem anderen Leg
- Braucht depend_leg_id
- Für Spreads: z.B. 10 Punkte unter Short Leg

LEG TO LEG STRIKE OFFSET CLOSEST
- Wie oben, aber nimmt den nächstgelegenen Strike
- Für Spreads mit ungleichmäßigen Strikes

LEG TO LEG STRIKE MAXOFFSET MAXPRICE
- Maximaler Offset mit Preis-Limit
- criterion_value1 = Max Offset
- criterion_value2 = Max Preis für das Long Leg
";
    }
}
