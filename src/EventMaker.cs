/*
 * Generates extra chart events and appends them to a list the caller supplies, placing them in
 * beats through the chart's Conductor and converting each placement back to milliseconds. A
 * camera-focus pass runs first unless the chart already names FocusCamera events. When remix is
 * on, a second pass adds one randomly chosen effect preset to most 16-beat bars that contain
 * notes. Events are appended in the order they are generated. The random effects all draw from the
 * passed-in Random, so the same sequence of draws yields the same events.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RapBattle
{
    internal static class EventMaker
    {
        // Adds generated events to a chart's timeline: default camera focus, plus random
        // effect presets when remix is on.
        internal static void AddGenerated(ChartData chart, List<EventData> into, Random rng, bool remix, float endMs)
        {
            Conductor con = chart.Conductor;
            // Both passes bound their loops by this beat.
            float endBeat = con.BeatAt(endMs);

            // default camera focus, checked every 4 beats: the camera turns to whichever side
            // has more notes in that stretch. Skipped when the chart carries its own
            // 'FocusCamera' events.
            if (!chart.EventNames.Contains("FocusCamera"))
            {
                // last holds the side most recently focused, so a FocusCamera event is emitted
                // only when the winning side changes; starting at -1 makes the first non-empty
                // stretch always emit.
                int last = -1;
                for (int stretch = 0; stretch * 4 < endBeat; stretch++)
                {
                    float s = con.MsAtBeat(stretch * 4), e = con.MsAtBeat(stretch * 4 + 4);
                    int p = 0, d = 0;
                    // The break on n.Time >= e relies on chart.Notes being ordered by time; a note
                    // out of order after that point would go uncounted.
                    foreach (var n in chart.Notes)
                    {
                        if (n.Time < s) continue;
                        if (n.Time >= e) break;
                        if (n.Player) p++; else d++;
                    }
                    if (p == 0 && d == 0) continue;
                    // A tie goes to side 1: 3 player notes against 3 opponent notes focuses char
                    // 1.
                    int who = p > d ? 0 : 1;
                    if (who != last)
                    {
                        last = who;
                        into.Add(Make(s, "FocusCamera", new JObject { { "char", who } }));
                    }
                }
            }

            if (!remix) return;

            // one random effect preset per 16 beats, with fixed parameters.
            string[] fx = { "flash", "shake", "punch", "sway", "lights", "hey", "bop", "glitch", "zoom" };
            // Bars start at beat 16, so the opening 16 beats never get an effect, and a trailing
            // partial bar is skipped: with endBeat 70 the bars are 16, 32 and 48, since 64 + 16
            // exceeds 70.
            for (float bar = 16; bar + 16 <= endBeat; bar += 16)
            {
                float barMs = con.MsAtBeat(bar);
                // only bars that actually have notes - empty stretches are breathers
                bool notes = false;
                foreach (var n in chart.Notes)
                    if (n.Time >= barMs && n.Time < con.MsAtBeat(bar + 16)) { notes = true; break; }
                if (!notes) continue;
                // About one bar in four that has notes is left without an effect; this draw
                // happens before the pick, so it always consumes one value from rng.
                if (rng.NextDouble() < 0.25) continue;

                string pick = fx[rng.Next(fx.Length)];
                switch (pick)
                {
                    case "flash":
                        into.Add(Make(barMs, "MFFlash", new JObject {
                            { "color", "#FFFFFF" }, { "duration", 4 }, { "strength", 0.35 } }));
                        break;
                    case "shake":
                        into.Add(Make(barMs, "MFShake", new JObject {
                            { "intensity", 0.004 }, { "duration", 6 } }));
                        break;
                    case "punch":
                        // Four punches, one every 4 beats across the bar, at beats bar, bar+4,
                        // bar+8 and bar+12.
                        for (int k = 0; k < 4; k++)
                            into.Add(Make(con.MsAtBeat(bar + k * 4), "__ZoomPunch",
                                new JValue(0.06)));
                        break;
                    case "sway":
                        into.Add(Make(barMs, "MFStrumFX", new JObject {
                            { "mode", "sway" }, { "amount", 0.35 }, { "speed", 0.5 } }));
                        // The sway is switched off one beat before the 16-beat bar ends.
                        into.Add(Make(con.MsAtBeat(bar + 15), "MFStrumFX", new JObject {
                            { "mode", "off" } }));
                        break;
                    case "lights":
                        string[] cols = { "#FF6D43FF", "#FFFF43A1", "#FF43FFD2", "#FFFFE943", "#FF8A43FF" };
                        into.Add(Make(barMs, "sserafimPulseLights", new JObject {
                            { "enabled", true },
                            { "colors", new JArray { cols[rng.Next(cols.Length)], cols[rng.Next(cols.Length)] } },
                            { "intensities", new JArray { 0.6, 0.8 } } }));
                        into.Add(Make(con.MsAtBeat(bar + 15.5f), "sserafimPulseLights", new JObject {
                            { "enabled", false } }));
                        break;
                    case "hey":
                        into.Add(Make(con.MsAtBeat(bar + 14), "PlayAnimation", new JObject {
                            { "target", rng.Next(2) == 0 ? "bf" : "dad" }, { "anim", "hey" } }));
                        break;
                    case "bop":
                        into.Add(Make(barMs, "SetCameraBop", new JObject {
                            { "rate", 1 }, { "intensity", 1.5 } }));
                        into.Add(Make(con.MsAtBeat(bar + 8), "SetCameraBop", new JObject {
                            { "rate", 4 }, { "intensity", 1 } }));
                        break;
                    case "glitch":
                        into.Add(Make(barMs, "MFGlitch", new JObject {
                            { "intensity", 0.4 }, { "duration", 4 } }));
                        break;
                    case "zoom":
                        // zoom in, then ease back
                        into.Add(Make(barMs, "ZoomCamera", new JObject {
                            { "zoom", 1.25 }, { "duration", 16 }, { "ease", "expoOut" } }));
                        into.Add(Make(con.MsAtBeat(bar + 8), "ZoomCamera", new JObject {
                            { "zoom", 1 }, { "duration", 8 }, { "ease", "quadInOut" } }));
                        break;
                }
            }
        }

        /// <summary>
        /// Time is in milliseconds, as returned by MsAtBeat; value is stored as given, either an
        /// object of parameters or a bare number as for __ZoomPunch.
        /// </summary>
        static EventData Make(float t, string name, JToken value)
        {
            return new EventData { Time = t, Name = name, Value = value };
        }
    }
}
