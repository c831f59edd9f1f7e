/*
 * Dispatches one chart event by name to the stage, the HUD or the battle. Each case reads its
 * parameters from the event's JSON value with defaults. Most durations are in steps and are scaled
 * by the battle's StepMs into milliseconds for tweens, or further into seconds for shakes, flashes
 * and glitches. Names with no case get a small zoom and HUD bump and are logged. ParseColor turns
 * colour names or hex strings from events into Unity colours.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RapBattle
{
    // Routes a chart event to the stage, the HUD and the battle.
    internal static class EventRunner
    {
        internal static void Run(RapBattle b, EventData e)
        {
            JToken v = e.Value;
            float stepMs = b.StepMs, now = b.SongPos;
            BattleStage stage = b.Stage;
            BattleHud hud = b.Hud;
            switch (e.Name)
            {
                case "FocusCamera":
                {
                    // A non-object value is read as the character index alone, keeping zero
                    // offsets, 4 steps and CLASSIC easing.
                    int ch = 0; float fx = 0, fy = 0, dur = 4; string ease = "CLASSIC";
                    if (v is JObject)
                    {
                        ch = (int)Num(v, "char", 0); fx = Num(v, "x", 0); fy = Num(v, "y", 0);
                        dur = Num(v, "duration", 4);
                        ease = Ease.Combine(Str(v, "ease", "CLASSIC"), Str(v, "easeDir", null));
                    }
                    else ch = (int)SongLibrary.Num(v, 0);
                    stage.Focus(ch, fx, fy, dur * stepMs, ease, now);
                    break;
                }
                case "ZoomCamera":
                {
                    float z = Num(v, "zoom", 1), dur = Num(v, "duration", 4);
                    string ease = Ease.Combine(Str(v, "ease", "linear"), Str(v, "easeDir", null));
                    stage.Zoom(z, dur * stepMs, ease, now);
                    break;
                }
                case "SetCameraBop":
                    b.SetCameraBop(Mathf.RoundToInt(Num(v, "rate", 4)), Num(v, "intensity", 1));
                    break;

                case "ScrollSpeed":
                {
                    float s = Num(v, "scroll", 1); bool abs = Bool(v, "absolute", false);
                    // Absolute speed scales by the user multiplier; relative speed scales the
                    // chart's own speed. Example: chart 2.0 and scroll 1.5 give 3.0; a result of 8
                    // clamps to 6.
                    float target = abs ? s * RapBattlePlugin.ScrollSpeedMultiplier.Value : b.ChartScrollSpeed * s;
                    float dur = Num(v, "duration", 4) * stepMs;
                    string ease = Ease.Combine(Str(v, "ease", "linear"), Str(v, "easeDir", null));
                    // INSTANT is matched case-insensitively on the combined ease and forces a zero
                    // duration.
                    b.SetScrollSpeed(Mathf.Clamp(target, 0.3f, 6f), ease.ToUpperInvariant() == "INSTANT" ? 0f : dur, Ease.Get(ease));
                    break;
                }

                case "PlayAnimation":
                {
                    string target = Str(v, "target", "bf").ToLowerInvariant();
                    string anim = Str(v, "anim", "").ToLowerInvariant();
                    // Targets are lowercased, and IsPlayer/IsEnemy accept several aliases
                    // including "0" and "1"; anything else leaves p null.
                    Poser p = IsPlayer(target) ? b.V1Poser : (IsEnemy(target) ? b.EnemyPoser : null);
                    if (p != null) p.Special(now, stepMs * 6f);
                    if (IsPlayer(target) && b.Bf != null) b.Bf.Hey(now, stepMs * 6f);    // BF acts out the explicit "Hey!"
                    else if (p == null) stage.Bop(0.03f);
                    // Hey!/Cheer -> "HEY!" callout banner.
                    if (anim.Contains("hey") || anim.Contains("cheer"))
                        hud.Banner("HEY!", IsEnemy(target) ? BattleHud.EnemyColor : BattleHud.V1Color, 0.6f);
                    break;
                }
                case "SetTargetBopSpeed":
                {
                    // Rate is kept at least 1, default 2.
                    string target = Str(v, "target", "").ToLowerInvariant(); float rate = Mathf.Max(1f, Num(v, "rate", 2));
                    if (IsPlayer(target) && b.V1Poser != null) b.V1Poser.DanceEvery = rate;
                    else if (IsEnemy(target)) b.EnemyPoser.DanceEvery = rate;
                    break;
                }

                case "__ZoomPunch":
                    // Here the value itself is the bop amount, default 0.05.
                    stage.Bop(SongLibrary.Num(v, 0.05f));
                    hud.HudBop += 0.03f;
                    break;

                // Camera
                case "MFShake":   // intensity/duration(steps)
                    // Steps become seconds: with stepMs 125, the default 4 steps gives 0.5 s.
                    stage.Shake(Num(v, "intensity", 0.01f), Num(v, "duration", 4) * stepMs / 1000f);
                    break;
                case "sserafimGuitarVibration":
                    // This event's duration is read as seconds directly, not steps.
                    stage.Shake(0.004f, Num(v, "duration", 0.5f));
                    break;
                case "sserafimKick":
                    stage.Bop(0.05f); stage.Shake(0.006f, 0.15f);
                    break;

                // Flash/flicker
                case "MFFlash":   // color/duration(steps)/strength
                {
                    Color c = ParseColor(Str(v, "color", "#FFFFFF"), Color.white);
                    hud.Flash(c, Num(v, "duration", 4) * stepMs / 1000f, Num(v, "strength", 0.8f));
                    break;
                }
                case "sserafimFlash":
                    hud.Flash(Color.white, Num(v, "duration", 1), 0.8f);
                    break;
                case "RemnantsSNES":
                    hud.Flash(ParseColor(Str(v, "color", "RED"), Color.red), 0.5f, 0.5f);
                    break;

                case "changeStage":
                case "PlayExplVideo":
                case "TankmanAscendsEvent":
                    hud.Flash(Color.white, 0.6f, 0.7f); stage.Bop(0.06f);
                    break;

                case "MFGlitch":  // mode ambient/burst
                    // Ambient mode runs a 9999-second glitch at half the given intensity; burst
                    // mode uses a step duration.
                    if (Str(v, "mode", "burst") == "ambient") hud.Glitch(9999, Num(v, "intensity", 0.3f) * 0.5f);
                    else hud.Glitch(Num(v, "duration", 4) * stepMs / 1000f, Num(v, "intensity", 0.6f));
                    break;

                case "MFInvert":   // mode; "off" does nothing
                {
                    string m = Str(v, "mode", "pulse");
                    if (m == "off") break;
                    hud.Flash(new Color(0.4f, 1f, 0.95f), Num(v, "duration", 4) * stepMs / 1000f, 0.55f);
                    hud.Glitch(Num(v, "duration", 4) * stepMs / 1000f, 0.30f);
                    break;
                }

                case "MFLights":   // mode normal/dim/spotlight/blackout/dark
                {
                    string mode = Str(v, "mode", "normal");
                    // Maps the mode to a darkness level; "normal" and any unrecognised mode give
                    // 0, lifting the overlay.
                    float amt = mode == "dark" ? 0.60f : mode == "blackout" ? 0.96f : mode == "spotlight" ? 0.82f : mode == "dim" ? 0.35f : 0f;
                    Darken(hud, amt, Num(v, "duration", 4) * stepMs, now, Color.black);
                    break;
                }
                case "sserafimDark":
                    // Amount is clamped to 0..1 and scaled by 0.8, so 0.5 gives 0.4; duration is
                    // seconds turned into milliseconds.
                    Darken(hud, Mathf.Clamp01(Num(v, "amount", 0.5f)) * 0.8f, Num(v, "duration", 0.5f) * 1000f, now, Color.black);
                    break;
                case "sserafimLights":
                    // Amount here is the light level, inverted: 1 gives no darkness, 0 gives 0.7.
                    Darken(hud, Mathf.Clamp01(1f - Num(v, "amount", 1)) * 0.7f, Num(v, "duration", 0.5f) * 1000f, now, Color.black);
                    break;
                case "RemnantsOverlay":
                    hud.DarkColor = Bool(v, "white", false) ? Color.white : Color.black;
                    // Set first jumps the overlay to the start opacity so the following tween runs
                    // from there rather than from its current value.
                    hud.Dark.Set(Mathf.Clamp01(Num(v, "startOpacity", 1)));
                    hud.Dark.To(Mathf.Clamp01(Num(v, "endOpacity", 0)), now, Num(v, "duration", 16) * stepMs, Ease.Get(Ease.Combine(Str(v, "ease", "linear"), Str(v, "easeDir", null))));
                    break;
                case "blackIn":
                case "cutsceneVideoOut":
                    hud.DarkColor = Color.black;
                    hud.Dark.Set(1f);
                    // Starts fully black and clears over 8 steps.
                    hud.Dark.To(0f, now, stepMs * 8f, Ease.Get("quadOut"));
                    break;
                case "fadeStart":
                case "cutsceneVideo":
                    Darken(hud, 0.85f, stepMs * 8f, now, Color.black);
                    break;

                case "sserafimPulseLights":   // colors -> a per-hit RGB strip the spectrum/bottom rows cycle
                {
                    // PulseOn defaults to true; colours and intensities are replaced only by a
                    // non-empty array, otherwise earlier ones stay.
                    hud.PulseOn = Bool(v, "enabled", true);
                    JArray cols = Arr(v, "colors");
                    if (cols != null && cols.Count > 0)
                    {
                        hud.PulseColors = new Color[cols.Count];
                        for (int i = 0; i < cols.Count; i++) hud.PulseColors[i] = ParseColor(SongLibrary.Str(cols[i], "#FFFFFF"), Color.white);
                    }
                    JArray ints = Arr(v, "intensities");   // optional per-color strength, cycles with the colors
                    if (ints != null && ints.Count > 0)
                    {
                        hud.PulseIntensities = new float[ints.Count];
                        for (int i = 0; i < ints.Count; i++) hud.PulseIntensities[i] = SongLibrary.Num(ints[i], 0.6f);
                    }
                    break;
                }
                case "HazierGarcelloVignetteEvent":   // red edge vignette (isActive/strength)
                    // Strength over 30 clamped to 0.2..0.9: 20 gives about 0.67, 3 gives 0.2, 60
                    // gives 0.9; inactive sets 0.
                    hud.Vignette = Bool(v, "isActive", true) ? Mathf.Clamp(Num(v, "strength", 20) / 30f, 0.2f, 0.9f) : 0f;
                    break;

                // Effects
                case "MFHud":   // duration/alpha
                {
                    float durationMs = Num(v, "duration", 4) * stepMs, a = Mathf.Clamp01(Num(v, "alpha", 1));
                    // Durations of 10 ms or less snap instead of tweening.
                    if (durationMs <= 10) hud.HudAlpha.Set(a); else hud.HudAlpha.To(a, now, durationMs, Ease.Get("quadInOut"));
                    break;
                }
                case "MFLyrics":   // text/color/duration(steps)/style
                    hud.Lyrics(Str(v, "text", ""), ParseColor(Str(v, "color", "#FFFFFF"), Color.white), Num(v, "duration", 16) * stepMs / 1000f, Str(v, "style", "normal") == "glitch");
                    break;
                case "MFStrumFX":   // mode off/wave/hurt/wiggle
                {
                    string m = Str(v, "mode", "off");
                    // "off" and "none" zero the sway amount; speed is set in every mode.
                    hud.SwayAmount = m == "off" || m == "none" ? 0f : Num(v, "amount", 1);
                    hud.SwaySpeed = Num(v, "speed", 1);
                    break;
                }
                case "MFStrumSwap":   // toggles; eases over `duration` steps
                {
                    // The toggle reads the tween's Target, not its current value, so a second
                    // event mid-tween reverses toward the other end.
                    hud.Swap.To(hud.Swap.Target > 0.5f ? 0f : 1f, now, Num(v, "duration", 8) * stepMs, Ease.Get("quadInOut"));
                    break;
                }
                case "MFScrollFlip":   // toggles; eases over `duration` steps
                {
                    hud.Flip.To(hud.Flip.Target > 0.5f ? 0f : 1f, now, Num(v, "duration", 4) * stepMs, Ease.Get("quadInOut"));
                    break;
                }

                // Named moments.
                case "SkillIssue":
                    hud.Banner("SKILL ISSUE", new Color(1f, 0.3f, 0.3f), 1.5f);
                    break;
                case "SetHealthIcon":
                    stage.Bop(0.02f);
                    break;
                case "MFHealthDrain":
                    // Amount is a percentage doubled: amount 10 gives 0.2, floor 15 gives 0.15.
                    b.SetDrain(2f * Num(v, "amount", 0) / 100f, Num(v, "floor", 15) / 100f);
                    break;
                case "HP Gremlin":
                    // value2 is read straight from the object, kept at least 0.5, default 1.5.
                    b.Gremlin(0.35f, Mathf.Max(0.5f, SongLibrary.Num(Get(v, "value2"), 1.5f)));
                    hud.Banner("HP GREMLIN!", new Color(0.6f, 1f, 0.4f), 1.2f);
                    break;
                case "MFCharAlpha":   // alpha < 0.5 = step out, else back
                {
                    string t = Str(v, "target", "dad").ToLowerInvariant();
                    Poser p = IsPlayer(t) ? b.V1Poser : (IsEnemy(t) ? b.EnemyPoser : null);
                    // An unrecognised target leaves p null and the call is skipped.
                    p?.SetHidden(Num(v, "alpha", 1) < 0.5f);
                    break;
                }
                // No effect here; the fallback below must not bop zoom/HUD on these.
                case "sawKB":
                case "MFShatter":
                    break;

                default:
                    stage.Bop(0.025f); hud.HudBop += 0.015f;   // unknown event = a bump, not a fade
                    // Reports the name so unhandled events can be spotted.
                    b.LogUnknownEvent(e.Name);
                    break;
            }
        }

        /// <summary>
        /// Snaps the overlay when the duration is 10 ms or less, otherwise tweens with quadInOut;
        /// the colour is set either way.
        /// </summary>
        private static void Darken(BattleHud hud, float amount, float durationMs, float now, Color color)
        {
            hud.DarkColor = color;
            if (durationMs <= 10f) hud.Dark.Set(amount);
            else hud.Dark.To(amount, now, durationMs, Ease.Get("quadInOut"));
        }

        private static bool IsPlayer(string t) => t == "bf" || t == "boyfriend" || t == "player" || t == "0";
        private static bool IsEnemy(string t) => t == "dad" || t == "opponent" || t == "enemy" || t == "1";
        /// <summary>
        /// Non-object values give null here, so every helper falls back to its default.
        /// </summary>
        private static JToken Get(JToken v, string key) => v is JObject o ? o[key] : null;
        private static float Num(JToken v, string key, float fallback) => SongLibrary.Num(Get(v, key), fallback);
        private static string Str(JToken v, string key, string fallback) => SongLibrary.Str(Get(v, key), fallback);
        private static bool Bool(JToken v, string key, bool fallback) => SongLibrary.Bool(Get(v, key), fallback);
        private static JArray Arr(JToken v, string key) => Get(v, key) as JArray;

        internal static Color ParseColor(string s, Color fallback)
        {
            // Known colour names match case-insensitively; anything else is read as hex.
            if (string.IsNullOrEmpty(s)) return fallback;
            string t = s.Trim();
            switch (t.ToUpperInvariant())
            {
                case "RED": return Color.red;
                case "GREEN": return Color.green;
                case "BLUE": return new Color(0.2f, 0.4f, 1f);
                case "WHITE": return Color.white;
                case "BLACK": return Color.black;
                case "YELLOW": return Color.yellow;
                case "PURPLE": return new Color(0.6f, 0.2f, 1f);
                case "PINK": return new Color(1f, 0.4f, 0.75f);
                case "CYAN": return Color.cyan;
                case "ORANGE": return new Color(1f, 0.55f, 0.1f);
            }
            if (t.StartsWith("#")) t = t.Substring(1);
            else if (t.StartsWith("0x") || t.StartsWith("0X")) t = t.Substring(2);
            if (!uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return fallback;
            // Six hex digits get an opaque alpha byte, but the result is built from red, green and
            // blue only, so alpha is always 1. Example: "#FF8000" gives (1, 0.502, 0); eight
            // digits read as AARRGGBB with the top byte dropped.
            if (t.Length == 6) v |= 0xff000000;
            return new Color(((v >> 16) & 0xff) / 255f, ((v >> 8) & 0xff) / 255f, (v & 0xff) / 255f);
        }
    }
}
