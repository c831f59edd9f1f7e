/*
 * Draws a rhythm-battle HUD with Unity's immediate-mode GUI: two four-lane strumlines with
 * scrolling notes and sustain trails, a health bar with score text, and rating and combo popups,
 * plus screen overlays, a countdown, attack warnings, lyrics, banners, song info and end-of-song
 * results. The battle pushes events in through Press, SetHeld, PlayerHit, EnemyHit, Miss and the
 * juice setters, which only record values and start times. Tick(dt) then decays those values and
 * moves or expires popups and splashes, and Draw reads everything back each GUI pass. Two clocks
 * are used: Time.unscaledTime in seconds drives animation frames and fades, while the battle's
 * song position drives tweens, note scrolling and the release of the enemy's strums.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RapBattle
{
    /// <summary>Fancy FNF pixel look: strumlines, scrolling notes, health bar, combo popups.</summary>
    internal class BattleHud
    {
        /// <summary>
        /// Lane order 0..3; each name is appended to atlas frame prefixes such as "static",
        /// "press", "confirm" and "note" to pick a lane's sprite.
        /// </summary>
        private static readonly string[] Dirs = { "Left", "Down", "Up", "Right" };
        private static readonly string[] SplashColors = { "purple", "blue", "green", "red" };
        /// <summary>
        /// Per-lane fill colours, used only when the note or hold textures are missing.
        /// </summary>
        private static readonly Color[] NoteColors = { new Color(0.76f, 0.29f, 0.6f),
            new Color(0f, 1f, 1f), new Color(0.07f, 0.98f, 0.02f),
            new Color(0.98f, 0.22f, 0.25f) };
        internal static readonly Color EnemyColor = new Color(0.9f, 0.16f, 0.2f);
        internal static readonly Color V1Color = new Color(0.2f, 0.6f, 1f);
        /// <summary>
        /// Scale applied to strum and note atlas frames, and also to hold widths and the on-screen
        /// length of the hold end cap.
        /// </summary>
        private const float NoteScale = 0.7f;

        /// <summary>
        /// The owning battle, which supplies song position, chart, health, score and labels on
        /// every draw.
        /// </summary>
        private readonly RapBattle b;
        private GUIStyle style;

        // ---- FNF motion (cameraBop, shake) ----
        public float HudBop;

        // ---- juice ----
        private float iconBop;
        /// <summary>
        /// flashFade is alpha lost per second; Flash sets it so the current flash reaches zero in
        /// the requested time.
        /// </summary>
        private Color flashColor; private float flashAlpha; private float flashFade = 3f;
        /// <summary>
        /// Each FloatTween here is sampled with Value(Now), so it follows song position rather than
        /// real time.
        /// </summary>
        public readonly FloatTween Dark = new FloatTween(0f);
        public Color DarkColor = Color.black;
        public float Vignette;
        public readonly FloatTween HudAlpha = new FloatTween(1f);
        public readonly FloatTween Swap = new FloatTween(0f);
        public readonly FloatTween Flip = new FloatTween(0f);
        /// <summary>
        /// Sway cycles per second of song time; SwayAmount multiplies a 70 px peak offset, and a
        /// value of 0 turns sway off.
        /// </summary>
        public float SwaySpeed = 0.5f;
        public float SwayAmount;
        private float glitchUntil;
        private float glitchIntensity;
        private string lyrics, banner;
        private Color lyricsColor;
        private float lyricsUntil; private bool lyricsGlitch;
        private Color bannerColor;
        private float bannerT0, bannerUntil;

        /// <summary>
        /// Colour cycle stepped once per beat while PulseOn is set; intensities are matched to
        /// colours by index, wrapping if the intensity array is shorter.
        /// </summary>
        public Color[] PulseColors;
        public float[] PulseIntensities;
        public bool PulseOn;
        private int pulseIndex;
        private float pulseAlpha;
        private Color pulseColor;

        /// <summary>
        /// Index of the countdown image being shown (clamped to 0..2 when drawn); -1 means none.
        /// </summary>
        private int countdownImage = -1;
        private float countdownT0;
        private string infoTitle, infoSub;
        /// <summary>
        /// Starts far in the past so that DrawInfo's age test hides the panel until SongInfo is
        /// called.
        /// </summary>
        private float infoT0 = -100f;
        private int result;                // 1 = player won, 2 = player died
        private float resultT0;
        /// <summary>
        /// Slots 0-3 hold the enemy lanes and 4-7 the player lanes; the value picks the strum
        /// animation DrawStrum plays.
        /// </summary>
        private readonly int[] strumAnim = new int[8]; // 0 static 1 press 2 confirm 3 hold
        private readonly float[] strumT0 = new float[8];
        /// <summary>
        /// Units differ by half: player slots store Time.unscaledTime seconds, while enemy slots
        /// store song time (note time plus length), and Tick compares each against the matching
        /// clock.
        /// </summary>
        private readonly float[] confirmUntil = new float[8];
        /// <summary>
        /// Player lanes only; a strum is not released to static while its key is still held.
        /// </summary>
        private readonly bool[] held = new bool[4];
        /// <summary>
        /// First chart index still worth drawing. It persists across frames and only moves forward.
        /// </summary>
        private int drawStart;

        public bool Boss;
        private float bossPulse;

        /// <summary>
        /// A hit splash on a player lane; Variant (1 or 2) selects one of the two impact
        /// animations.
        /// </summary>
        private class Splash { public int Lane; public float T0; public int Variant; }
        private readonly List<Splash> splashes = new List<Splash>();
        /// <summary>
        /// A floating label or texture. Rating marks judgement and combo popups, which replace each
        /// other and fall with lighter gravity than plain messages.
        /// </summary>
        private class Popup
        {
            public Texture2D Tex; public string Text; public Color Color;
            public float X, Y, Vy, T0, Life, Scale; public int Size;
            public bool Rating;
        }
        private readonly List<Popup> popups = new List<Popup>();

        public BattleHud(RapBattle battle) { b = battle; }
        /// <summary>
        /// Song position in milliseconds, the same units as note times; StrumX divides it by 1000
        /// to get seconds.
        /// </summary>
        private float Now { get { return b.SongPos; } }

        // ---------------- inputs from the battle ----------------
        public void Press(int lane)
        {
            // The press animation starts only from static, so pressing during a confirm or hold
            // animation does not restart it.
            if (strumAnim[lane + 4] == 0) { strumAnim[lane + 4] = 1; strumT0[lane + 4] = Time.unscaledTime; }
        }
        /// <summary>Whether the player's key for a lane is down; the strum stays lit while it is.</summary>
        public void SetHeld(int lane, bool down) { held[lane] = down; }
        /// <summary>
        /// Lights the player's strum with the confirm animation, adds a splash for a rating of 0,
        /// then replaces any rating popups with a new judgement and combo digits. Rating indexes
        /// the four-entry text and colour tables.
        /// </summary>
        public void PlayerHit(NoteData n, int rating)
        {
            int i = n.Lane + 4;
            strumAnim[i] = 2; strumT0[i] = Time.unscaledTime;
            // The strum stays lit for at least 0.12 s, even after the key is released, so that a
            // quick tap still shows the confirm.
            confirmUntil[i] = Time.unscaledTime + 0.12f;
            // Random.Range with int arguments excludes its maximum, so the variant is 1 or 2.
            if (rating == 0)
                splashes.Add(new Splash { Lane = n.Lane, T0 = Time.unscaledTime, Variant = Random.Range(1, 3) });
            Vector2 p; float s;
            // With ratings set to "Off" only the strum and splash react, and no popup is added.
            if (!RatingSpot(out p, out s)) return;
            // judgements are exclusive: a good replaces a sick instead of stacking
            for (int i2 = popups.Count - 1; i2 >= 0; i2--)
                if (popups[i2].Rating) popups.RemoveAt(i2);
            // When this is null, DrawPopups falls back to drawing Text in Color.
            Texture2D t = rating >= 0 && rating < 4 ? FnfAssets.Ratings[rating] : null;
            string[] txt = { "SICK!!", "GOOD!", "BAD", "SHIT" };
            Color[] col = {
                new Color(0.4f, 0.9f, 1f), new Color(0.4f, 1f, 0.5f),
                new Color(1f, 0.7f, 0.3f), new Color(0.7f, 0.5f, 0.4f) };
            popups.Add(new Popup { Tex = t, Text = txt[rating], Color = col[rating], X = p.x, Y = p.y,
                Vy = -90f * s, T0 = Time.unscaledTime, Life = 0.32f, Scale = 0.62f * s, Size = (int)(40 * s), Rating = true });
            // Combo digits are added after the clear, so they survive until the next judgement
            // removes them.
            AddComboNumbers(p, s);
        }
        /// <summary>Where the rating goes: the screen's center or over the strums, and how big.</summary>
        private bool RatingSpot(out Vector2 at, out float scale)
        {
            // "Off" hides popups, and "Center" keeps the default spot at (560, 300) with scale
            // 0.75. Any other value places them over the playfield.
            string where = RapBattlePlugin.RatingsPosition.Value;
            at = new Vector2(560, 300);
            scale = 0.75f;
            if (where == "Off") return false;
            if (where == "Center") return true;
            // over the field, sized to its notes
            float down = DownAmount();
            // The strum Y follows the scroll flip, and the rating sits 75 px on the note side of
            // it. With down = 0 the strums are at 100 and the rating at 175; with down = 1 they
            // are at 620 and 545.
            float strums = Mathf.Lerp(100, 620, down);
            float ratingY = strums + Mathf.Lerp(75, -75, down);
            // Middlescroll centres the player field at 640; otherwise the rating sits over the
            // right-hand field at 1000.
            float fieldX = RapBattlePlugin.Middlescroll.Value ? 640 : 1000;
            at = new Vector2(fieldX, ratingY);
            scale = 0.5f;
            return true;
        }
        /// <summary>The combo numbers under the rating.</summary>
        private void AddComboNumbers(Vector2 at, float scale)
        {
            int combo = b.Combo;
            // A combo of zero or below adds no digits.
            if (combo < 1) return;
            // Padded to at least three digits: a combo of 7 becomes "007", while 1234 stays four
            // digits.
            string s = combo.ToString("000");
            // Digit spacing is 40 px at the centre scale of 0.75 and shrinks in proportion; at 0.5
            // it is about 26.7 px.
            float digit = 40 * scale / 0.75f;
            // Centres the row on at.x. For three digits at spacing 40, the first digit sits 40 px
            // left of centre and the last 40 px right.
            float x = at.x - digit * (s.Length - 1) * 0.5f;
            for (int i = 0; i < s.Length; i++)
            {
                // Digit character to index into FnfAssets.Digits, 0..9.
                int idx = s[i] - '0';
                popups.Add(new Popup { Tex = FnfAssets.Digits[idx], Text = s[i].ToString(), Color = Color.white,
                    X = x + i * digit, Y = at.y + 60f * scale / 0.75f,
                    Vy = -70f * scale, T0 = Time.unscaledTime, Life = 0.3f,
                    Scale = 0.45f * scale / 0.75f, Size = (int)(34 * scale), Rating = true });
            }
        }
        public void EnemyHit(NoteData n)
        {
            int i = n.Lane;
            // A sustain uses the looping hold animation. confirmUntil is in song milliseconds and
            // covers the note's length, with a minimum of 150 ms, so a tap lights the strum
            // briefly while a long note keeps it lit to its tail.
            strumAnim[i] = n.Length > 0 ? 3 : 2; strumT0[i] = Time.unscaledTime;
            // it sits lit for the whole note
            confirmUntil[i] = n.Time + Mathf.Max(n.Length, 150f);
        }
        public void Miss()
        {
            Vector2 p; float s;
            if (!RatingSpot(out p, out s)) return;
            // one Miss pop at a time, on the same spot as the judgments
            for (int i = popups.Count - 1; i >= 0; i--)
                if (popups[i].Rating) popups.RemoveAt(i);
            // The texture is null, so Scale is unused and the pop is drawn as text sized by s.
            popups.Add(new Popup { Text = "MISS", Color = new Color(0.75f, 0.4f, 1f),
                X = p.x, Y = p.y, Vy = -60 * s, T0 = Time.unscaledTime, Life = 0.35f, Scale = 1, Size = (int)(34 * s), Rating = true });
        }
        /// <summary>A text pop anywhere on the HUD.</summary>
        public void Message(string text, Color color, float x, float y, int size)
        {
            // Not a rating, so later judgements do not clear it; it falls under the heavier 550
            // px/s² gravity and lives 0.9 s before its fade.
            popups.Add(new Popup { Text = text, Color = color, X = x, Y = y, Vy = -60,
                T0 = Time.unscaledTime, Life = 0.9f, Scale = 1, Size = size });
        }

        // ---------------- juice API ----------------
        public void Flash(Color color, float seconds, float strength)
        {
            // With the ScreenFlashes setting off, flashes keep only 15% of their strength.
            float a = Mathf.Clamp01(strength) * (RapBattlePlugin.ScreenFlashes.Value ? 1f : 0.15f);
            // A weaker flash is ignored while a stronger one is still above 5% alpha, so it cannot
            // cut a big flash short.
            if (a < flashAlpha && flashAlpha > 0.05f) return;
            // Example: strength 0.8 and 0.4 s give a fade of 2 per second. The 0.05 s floor keeps
            // a zero duration from dividing by zero.
            flashColor = color; flashAlpha = a; flashFade = a / Mathf.Max(0.05f, seconds);
        }
        public void Glitch(float seconds, float intensity)
        {
            // Intensity is clamped to 0..1; it scales the HUD shake (up to ±14 px per axis) and
            // the number of glitch bars.
            glitchUntil = Time.unscaledTime + seconds; glitchIntensity = Mathf.Clamp01(intensity);
        }
        public void Lyrics(string text, Color color, float seconds, bool glitch)
        {
            lyrics = text; lyricsColor = color;
            lyricsUntil = Time.unscaledTime + seconds; lyricsGlitch = glitch;
        }
        public void Banner(string text, Color color, float seconds)
        {
            banner = text; bannerColor = color; bannerT0 = Time.unscaledTime; bannerUntil = Time.unscaledTime + seconds;
        }
        /// <summary>
        /// Image 0..2 shows one countdown step for one beat; DrawCountdown resets it to -1 when
        /// that beat is over.
        /// </summary>
        public void Countdown(int image) { countdownImage = image; countdownT0 = Time.unscaledTime; }
        public void SongInfo(string title, string sub) { infoTitle = title; infoSub = sub; infoT0 = Time.unscaledTime; }
        /// <summary>
        /// result 1 means won and 2 means lost; 0, the initial value, draws nothing.
        /// </summary>
        public void Result(bool won) { result = won ? 1 : 2; resultT0 = Time.unscaledTime; }

        /// <summary>Called on every beat: FNF iconBop + phase color pulse.</summary>
        public void Beat(int beat)
        {
            // Resets the beat bump to full; Tick brings it back to 0 in 1/6 s.
            iconBop = 1f;
            if (Boss) bossPulse = 1f;
            if (PulseOn && PulseColors != null && PulseColors.Length > 0)
            {
                // The index advances before it is read, so with three colours the first beat shows
                // colour 1, then 2, then 0.
                pulseIndex = (pulseIndex + 1) % PulseColors.Length;
                pulseColor = PulseColors[pulseIndex];
                // Without intensities, each pulse uses 0.6.
                float inten = PulseIntensities != null && PulseIntensities.Length > 0
                    ? PulseIntensities[pulseIndex % PulseIntensities.Length] : 0.6f;
                // Peak alpha is 0.28 × intensity, cut to 30% when screen flashes are off; Tick
                // fades it at 0.9 per second.
                pulseAlpha = 0.28f * inten * (RapBattlePlugin.ScreenFlashes.Value ? 1f : 0.3f);
            }
        }

        public void Tick(float dt)
        {
            // Exponential decay: e^-3.1 per second halves HudBop about every 0.22 s, whatever the
            // frame rate.
            HudBop *= Mathf.Exp(-3.1f * dt);
            // Linear decays to zero: the icon bop in 1/6 s, the boss pulse in 1/3 s, the flash at
            // its own rate, and the pulse at 0.9 alpha per second.
            iconBop = Mathf.MoveTowards(iconBop, 0f, dt * 6f);
            bossPulse = Mathf.MoveTowards(bossPulse, 0f, dt * 3f);
            flashAlpha = Mathf.MoveTowards(flashAlpha, 0f, flashFade * dt);
            pulseAlpha = Mathf.MoveTowards(pulseAlpha, 0f, dt * 0.9f);
            for (int lane = 0; lane < 4; lane++)
            {
                // For each player lane, the strum drops to static once the key is up and its
                // confirm time has passed. A confirm on a note still being held switches to the
                // looping hold frames after 0.4/24/0.1 ≈ 0.167 s, four frames at 24 fps. Enemy
                // strums instead release when song time passes their stored end.
                int anim = lane + 4;
                // hands off, let go: back to static
                if (strumAnim[anim] != 0 && !held[lane] && Time.unscaledTime >= confirmUntil[anim])
                    strumAnim[anim] = 0;
                // confirm on a hold turns into the held frames once it has played
                if (strumAnim[anim] == 2 && b.IsHolding(lane)
                    && Time.unscaledTime - strumT0[anim] > 0.4f / 24f / 0.1f)
                { strumAnim[anim] = 3; strumT0[anim] = Time.unscaledTime; }
                // the enemy's strum goes back to static once its note is over
                if (strumAnim[lane] != 0 && Now > confirmUntil[lane]) strumAnim[lane] = 0;
            }
            // A splash lasts 0.30 s, about seven frames at the 24 fps DrawStrumline plays them at.
            for (int i = splashes.Count - 1; i >= 0; i--)
                if (Time.unscaledTime - splashes[i].T0 > 0.30f) splashes.RemoveAt(i);
            for (int i = popups.Count - 1; i >= 0; i--)
            {
                Popup p = popups[i];
                // Life + 0.25 matches DrawPopups' 0.25 s fade, so a popup is removed just as it
                // reaches zero alpha.
                if (Time.unscaledTime - p.T0 > p.Life + 0.25f) { popups.RemoveAt(i); continue; }
                // Popups start with a negative (upward) velocity and are pulled back down: rating
                // popups at 240 px/s², others at 550 px/s².
                p.Vy += (p.Rating ? 240f : 550f) * dt; p.Y += p.Vy * dt;
            }
        }

        private void InitStyle()
        {
            // The style is built once, lazily from Draw, because GUI.skin can only be read during
            // a GUI pass; Text depends on it existing.
            style = new GUIStyle(GUI.skin.label);
            style.richText = false;
            style.wordWrap = false;
            style.clipping = TextClipping.Overflow;
            if (FnfAssets.Font != null) style.font = FnfAssets.Font;
        }

        // ---------------- drawing ----------------
        public void Draw()
        {
            // Every Draw* helper uses Text, which needs the style, so it is created before
            // anything is drawn.
            if (style == null) InitStyle();
            // All layout uses a virtual screen 720 units high. For example, a 1080-pixel-high
            // window gives a scale of 1.5.
            float scale = Screen.height / 720f;
            float widthInHud = Screen.width / scale;
            // Centres the 1280-wide layout. At 2560×1080, the width is about 1706.7 units and the
            // shift about 213.3; at 16:9 the shift is 0.
            float fieldShift = (widthInHud - 1280) * 0.5f;
            // Scale is applied after the translation, so fieldShift is given in virtual units
            // rather than in pixels.
            Matrix4x4 baseMatrix = Matrix4x4.Scale(new Vector3(scale, scale, 1))
                                 * Matrix4x4.Translate(new Vector3(fieldShift, 0, 0));
            // Overlays are drawn before the shake and bop matrix, so they stay fixed while the HUD
            // moves.
            GUI.matrix = baseMatrix;

            // darken/pulse/vignette/flash cover the whole screen (FNF puts them outside the HUD group)
            DrawOverlays(new Rect(-fieldShift - 2, -2, widthInHud + 4, 724));

            // While a glitch is active, a new random offset is picked every frame, up to 14 ×
            // intensity per axis.
            Vector2 shake = Vector2.zero;
            if (Time.unscaledTime < glitchUntil)
                shake = new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * 14f * glitchIntensity;
            // The zoom is applied around the centre (640, 360): move there, scale, then move back,
            // so the HUD grows outward from the middle.
            float bop = 1f + HudBop;
            GUI.matrix = baseMatrix
                       * Matrix4x4.Translate(new Vector3(640 + shake.x, 360 + shake.y, 0))
                       * Matrix4x4.Scale(new Vector3(bop, bop, 1))
                       * Matrix4x4.Translate(new Vector3(-640, -360, 0));

            // The strumlines and health bar are skipped when faded out or when no chart is loaded;
            // popups and text layers still draw.
            float hudAlpha = Mathf.Clamp01(HudAlpha.Value(Now));
            if (b.Chart != null && hudAlpha > 0.01f)
            {
                // Drawn enemy first, then player, so the player's lanes draw on top where they
                // overlap after a swap.
                DrawStrumline(false, hudAlpha);   // enemy first, so player renders on top
                DrawStrumline(true, hudAlpha);
                DrawHealth(hudAlpha);
            }
            DrawPopups();
            DrawCountdown();
            DrawAttack();
            DrawLyrics();
            DrawBanner();
            DrawInfo();
            DrawResult();
            DrawLoading();
            DrawWatching();

            // Resets the shared GUI state that the helpers leave behind, so later GUI code is
            // unaffected.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
        }

        private void DrawOverlays(Rect full)
        {
            // Layers are drawn bottom to top: darken, beat pulse, vignette, boss vignette, glitch
            // bars, then flash. Each later layer tints the ones below it.
            float dark = Mathf.Clamp01(Dark.Value(Now));
            if (dark > 0.005f)
                Fill(full, new Color(DarkColor.r, DarkColor.g, DarkColor.b, dark));
            if (pulseAlpha > 0.005f)
                Fill(full, new Color(pulseColor.r, pulseColor.g, pulseColor.b, pulseAlpha));
            if (Vignette > 0.01f && FnfAssets.Vignette != null)
            {
                GUI.color = new Color(0, 0, 0, Mathf.Clamp01(Vignette));
                GUI.DrawTexture(full, FnfAssets.Vignette, ScaleMode.StretchToFill, true);
            }
            if (Boss && FnfAssets.Vignette != null)
            {
                float inten = RapBattlePlugin.ScreenFlashes.Value ? 1f : 0.4f;
                GUI.color = new Color(0.85f, 0f, 0.05f, (0.3f + 0.35f * bossPulse) * inten);
                GUI.DrawTexture(full, FnfAssets.Vignette, ScaleMode.StretchToFill, true);
            }
            // Glitch bars are drawn only when screen flashes are on. There are 2 to 8 bars with
            // random rows each frame, each 2–18 px tall scaled by 0.5 + intensity.
            if (Time.unscaledTime < glitchUntil && RapBattlePlugin.ScreenFlashes.Value)
            {
                int bars = 2 + (int)(glitchIntensity * 6);
                for (int i = 0; i < bars; i++)
                {
                    float y = Random.Range(0f, 720f);
                    Color c = Random.value > 0.5f ? new Color(1, 0, 0.4f, 0.25f) : new Color(0, 1, 1, 0.25f);
                    Fill(new Rect(full.x, y, full.width, Random.Range(2f, 18f) * (0.5f + glitchIntensity)), c);
                }
            }
            // The flash is drawn last, so a full flash covers everything else in the overlay.
            if (flashAlpha > 0.005f) Fill(full, new Color(flashColor.r, flashColor.g, flashColor.b, flashAlpha));
        }

        private float StrumX(bool player, int lane)
        {
            // Enemy lanes are at 112, 224, 336 and 448.
            float enemyX = 112f + lane * 112f;
            // Player lanes are at 832 to 1168, or at 472 to 808 with middlescroll.
            float playerX = RapBattlePlugin.Middlescroll.Value ? 472f + lane * 112f : 832f + lane * 112f;
            // As Swap goes from 0 to 1, each side slides to the other's position; at 1 the two
            // strumlines have swapped sides.
            float tt = Mathf.Clamp01(Swap.Value(Now));
            float x = player ? Mathf.Lerp(playerX, enemyX, tt) : Mathf.Lerp(enemyX, playerX, tt);
            // The sine's period is 1/SwaySpeed seconds of song time. Each lane lags the previous
            // one by 0.8 rad, the enemy side is offset by a further 2 rad, and the amplitude is
            // SwayAmount × 70 units.
            if (SwayAmount > 0.001f)
                x += Mathf.Sin(Now / 1000f * Mathf.PI * 2f * SwaySpeed + lane * 0.8f + (player ? 0 : 2)) * SwayAmount * 70f;
            return x;
        }

        /// <summary>0 = arrows at the top (FNF), 1 = at the bottom. Notes scroll the other way.</summary>
        private float DownAmount()
        {
            // The Flip tween inverts the Downscroll setting, so with downscroll on, a Flip of 1
            // puts the arrows back at the top.
            float t = Mathf.Clamp01(Flip.Value(Now));
            return RapBattlePlugin.Downscroll.Value ? 1f - t : t;
        }

        private void DrawStrumline(bool player, float alpha)
        {
            // With middlescroll, the opponent's strums and notes are not drawn at all.
            if (!player && RapBattlePlugin.Middlescroll.Value) return;   // opponent's notes hide

            float down = DownAmount();
            // The strum row is at Y = 100 in upscroll and 620 in downscroll, and is interpolated
            // in between during a flip.
            float strumY = Mathf.Lerp(100, 620, down);
            // With sign = +1, future notes sit below the strum and rise toward it; with -1 they
            // sit above it and fall.
            float sign = Mathf.Lerp(1f, -1f, down);
            // Y offset is (note time − now) × speed. For example, at ScrollSpeed 2, a note 500 ms
            // away is 450 units from the strum.
            float speed = 0.45f * b.ScrollSpeed;   // px/ms, FNF's song.speed
            for (int lane = 0; lane < 4; lane++)
                DrawStrum(player, lane, StrumX(player, lane), strumY, alpha);

            var notes = b.Chart.Notes;
            float now = Now;
            // Look-ahead in milliseconds that covers about 900 units of travel; at ScrollSpeed 2
            // that is 1000 ms. The 0.1 floor avoids dividing by zero.
            float span = 900f / Mathf.Max(0.1f, speed);   // how far ahead we can see

            // notes that fell off the bottom never come back, so the start of the
            // visible window only moves forward (no per note scan every frame)
            while (drawStart < notes.Count && notes[drawStart].Time + notes[drawStart].Length < now - 2000) drawStart++;

            // sustains first, so every note head paints over the top of one
            for (int i = drawStart; i < notes.Count; i++)
            {
                // Both loops stop at the first note past the look-ahead window, so Chart.Notes is
                // expected in time order.
                NoteData n = notes[i];
                if (n.Time > now + span) break;
                // Only this side's sustains are drawn here, and finished holds are skipped.
                if (n.Player != player || n.Length <= 0 || n.HoldDone) continue;
                float tailT = n.Time + n.Length;
                // A tail more than 200 ms in the past is already off the strum.
                if (tailT < now - 200) continue;
                float px = StrumX(player, n.Lane);
                // A player sustain is engaged while it is being held, and an enemy sustain until
                // song time reaches its tail.
                bool engaged = n.Hit && (n.Holding || (!player && now < tailT));
                // A hit sustain that is no longer engaged and was not dropped has completed, so it
                // is not drawn.
                if (n.Hit && !engaged && !n.Dropped) continue;
                // a sustain still being held draws from the strum; any other from where its head is
                float headY = engaged ? strumY : strumY + sign * (n.Time - now) * speed;
                float tailY = strumY + sign * (tailT - now) * speed;
                // Dropped or missed trails are drawn faded to 0.3, and live ones at 0.75.
                float a = alpha * (n.Dropped || n.Missed ? 0.3f : 0.75f);
                DrawHold(n.Lane, px, headY, tailY, sign, a);
            }

            for (int i = drawStart; i < notes.Count; i++)
            {
                NoteData n = notes[i];
                if (n.Time > now + span) break;
                // Hit notes vanish. Missed heads keep scrolling past the strum, but drawn faded.
                if (n.Player != player || n.Hit) continue;
                // Notes outside −120..840, the 720-unit screen plus a margin of about one note,
                // are skipped before drawing.
                float y = strumY + sign * (n.Time - now) * speed;
                // cull off-screen cheaply
                if (y < -120 || y > 840) continue;
                float a = alpha * (n.Missed ? 0.35f : 1f);
                DrawNote(n, StrumX(player, n.Lane), y, a);
            }

            if (player)
                foreach (Splash sp in splashes)
                {
                    // Splash frames play at 24 fps. The frame name combines the variant with the
                    // lane's colour from SplashColors.
                    int f = (int)((Time.unscaledTime - sp.T0) * 24);
                    AtlasFrame fr = FnfAssets.Splashes != null
                        ? FnfAssets.Splashes.Frame("note impact " + sp.Variant + " " + SplashColors[sp.Lane], f) : null;
                    if (fr != null)
                        DrawFrame(FnfAssets.Splashes.Texture, fr, StrumX(true, sp.Lane), strumY, 0.8f, new Color(1, 1, 1, 0.75f * alpha), false);
                }
        }

        private void DrawStrum(bool player, int lane, float x, float y, float alpha)
        {
            // Enemy lanes use slots 0–3 and player lanes slots 4–7 in the animation arrays.
            int anim = player ? lane + 4 : lane;   // 0-3 enemy, 4-7 player
            Atlas a = FnfAssets.Strums;
            // Without the strum atlas, each strum is drawn as a plain grey 100-unit square.
            if (a == null)
            {
                Fill(Centered(x, y, 100, 100), new Color(0.6f, 0.6f, 0.65f, 0.6f * alpha));
                return;
            }
            // Frame number at 24 fps since the animation started.
            int frameNo = (int)((Time.unscaledTime - strumT0[anim]) * 24);
            AtlasFrame f;
            switch (strumAnim[anim])
            {
                // Press and confirm play once and hold on frame 3.
                case 1: f = a.Frame("press" + Dirs[lane], Mathf.Min(frameNo, 3)); break;
                case 2: f = a.Frame("confirm" + Dirs[lane], Mathf.Min(frameNo, 3)); break;
                // The hold animation loops over four frames.
                case 3: f = a.Frame("confirmHold" + Dirs[lane], frameNo % 4); break;
                default: f = a.Frame("static" + Dirs[lane], 0); break;
            }
            if (f != null) DrawFrame(a.Texture, f, x, y, NoteScale, new Color(1, 1, 1, alpha), false);
        }

        private void DrawNote(NoteData n, float x, float y, float alpha)
        {
            // f is null when the note atlas is missing, and the fallbacks below use flat fills
            // instead.
            AtlasFrame f = FnfAssets.Notes != null ? FnfAssets.Notes.Frame("note" + Dirs[n.Lane], 0) : null;
            // An avoid note is tinted dark red and pulses at 12 rad/s (about 0.52 s per cycle)
            // between 50% and 100% of that tint, with a red X drawn on top.
            if (n.Avoid)      // scrolls like a note, hitting it is a fail
            {
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 12f);
                if (f != null) DrawFrame(FnfAssets.Notes.Texture, f, x, y, NoteScale,
                    new Color(0.32f * pulse, 0.04f, 0.08f, alpha), false);
                else Fill(Centered(x, y, 96, 96), new Color(0.3f, 0, 0, alpha));
                Text(Centered(x, y, 100, 100), "X", 64, new Color(1, 0.15f, 0.15f, alpha), TextAnchor.MiddleCenter);
                return;
            }
            if (f != null) DrawFrame(FnfAssets.Notes.Texture, f, x, y, NoteScale, new Color(1, 1, 1, alpha), false);
            else Fill(Centered(x, y, 96, 96), new Color(NoteColors[n.Lane].r, NoteColors[n.Lane].g, NoteColors[n.Lane].b, alpha));
        }

        /// <summary>Sustain trail between the note head and the strum (the notes.png
        /// Hold Pieces column: cap then tiled body).</summary>
        private void DrawHold(int lane, float x, float headY, float tailY, float sign, float alpha)
        {
            // Length along the scroll direction; it is positive when the tail lies on the far side
            // of the head, for either sign.
            float visual = (tailY - headY) * sign;   // distance from where the note sits to its tail
            // Trails of a pixel or less are not drawn.
            if (visual <= 1) return;

            // Trail width is 52 × 0.7 = 36.4 units, which is the texture's column width scaled to
            // match the notes.
            float w = 52f * NoteScale;
            Texture2D t = FnfAssets.Holds;
            if (t == null)
            {
                Color nc = NoteColors[lane];
                // The fallback bar is w × NoteScale ≈ 25.5 units wide, starting w × 0.35 ≈ 12.7
                // left of x, so it stays centred on the lane. In downscroll it extends upward from
                // the head.
                Fill(sign > 0
                    ? new Rect(x - w * 0.35f, headY, w * NoteScale, visual)
                    : new Rect(x - w * 0.35f, headY - visual, w * NoteScale, visual),
                    new Color(nc.r, nc.g, nc.b, alpha));
                return;
            }

            // UV width of one 52-px column. Each lane owns two adjacent columns: lane × 2 for the
            // stretched body and lane × 2 + 1 for the end cap.
            float capW = 52f / t.width, bodyW = 64f;
            float bodyH = bodyW * NoteScale;
            // The rect named cap samples the body column (lane × 2) at full height, minus 2 px at
            // each edge.
            Rect cap = new Rect(capW * (lane * 2), 2f / t.height, capW, (t.height - 4f) / t.height);

            // the body runs down to the end cap, which shrinks when the trail is shorter than it
            float body = Mathf.Min(bodyH, visual);
            // With NoteScale 0.7 the end cap is 44.8 units tall. A trail of 100 units gets 55.2 of
            // body and a full cap. A trail of 20 gets no body and a cap cropped to about 45%.
            float rest = visual - body;
            float capFrac = body / bodyH;
            // Samples the top 64 px of the lane's cap column; its height shrinks by capFrac so
            // that a short cap is cropped rather than squashed.
            Rect endCap = new Rect(capW * (lane * 2 + 1), 1 - bodyW / t.height, capW, (bodyW / t.height) * capFrac);

            // One tint is set for both draw calls below.
            GUI.color = new Color(1, 1, 1, alpha);
            if (sign > 0)
            {
                if (rest > 0)       // body from the note's head down to the cap
                    GUI.DrawTextureWithTexCoords(new Rect(x - w * 0.5f, headY, w, rest), t, cap);
                // and the cap, so it ends where the body does
                GUI.DrawTextureWithTexCoords(new Rect(x - w * 0.5f, headY + rest, w, body), t, endCap);
            }
            else
            {
                if (rest > 0)
                    GUI.DrawTextureWithTexCoords(new Rect(x - w * 0.5f, headY - rest, w, rest), t, cap);
                // A negative UV height mirrors the cap vertically, so in downscroll it points
                // upward.
                Rect flipped = new Rect(endCap.x, endCap.y + endCap.height, endCap.width, -endCap.height);
                GUI.DrawTextureWithTexCoords(new Rect(x - w * 0.5f, headY - visual, w, body), t, flipped);
            }
        }

        private void DrawHealth(float alpha)
        {
            float down = DownAmount();
            // The bar sits on the side away from the strums: near the top (79.2) when the arrows
            // are mostly at the bottom, otherwise near the bottom (640.8).
            float barY = down > 0.5f ? 79.2f : 640.8f;
            float barW = FnfAssets.HealthBar != null ? FnfAssets.HealthBar.width : 601;
            float barH = FnfAssets.HealthBar != null ? FnfAssets.HealthBar.height : 19;
            Rect bar = new Rect(640 - barW * 0.5f, barY - barH * 0.5f, barW, barH);
            Fill(new Rect(bar.x - 4, bar.y - 4, bar.width + 8, bar.height + 8), new Color(0, 0, 0, alpha));

            // Health runs from 0 to 2. For example, 1.5 gives a frac of 0.75, so the boundary
            // falls a quarter of the way in: the left quarter is enemy red and the rest is player
            // blue.
            float frac = Mathf.Clamp01(b.Health / 2f);
            // filled from the right, like FNF's bar: the enemy's share on the left
            float boundary = bar.x + bar.width * (1f - frac);
            Fill(new Rect(bar.x, bar.y, boundary - bar.x, bar.height), new Color(EnemyColor.r, EnemyColor.g, EnemyColor.b, alpha));
            Fill(new Rect(boundary, bar.y, bar.xMax - boundary, bar.height), new Color(V1Color.r, V1Color.g, V1Color.b, alpha));

            // Squaring the bump makes it shrink faster near the end; at a bump of 1 the label size
            // goes from 26 to 31.
            float iscale = 1f + 0.2f * iconBop * iconBop;
            int fs = (int)(26 * iscale);
            // A side's name turns reddish when it holds less than 20% of the bar.
            bool playerLow = frac < 0.2f, enemyLow = frac > 0.8f;
            Text(new Rect(boundary - 330, barY - 30, 316, 60), b.EnemyName, fs, new Color(1, enemyLow ? .55f : 1, enemyLow ? .55f : 1, alpha), TextAnchor.MiddleRight);
            Text(new Rect(boundary + 14, barY - 30, 200, 60), b.PlayerLabel, fs, new Color(1, playerLow ? .55f : 1, playerLow ? .55f : 1, alpha), TextAnchor.MiddleLeft);

            // The tag is [SFC] with no misses and no ratings other than sick, [FC] with no misses
            // but some lesser ratings, and nothing once there is a miss.
            string full = b.Misses == 0 ? (b.Judged[1] + b.Judged[2] + b.Judged[3] == 0 ? " [SFC]" : " [FC]") : "";
            // Score uses N0 thousands separators from the current culture. Accuracy is shown as a
            // percentage with two decimals, and the tag appears only after something has been
            // counted.
            string txt = "Score: " + b.Score.ToString("N0")
                + "   Misses: " + b.Misses
                + "   Accuracy: " + (b.Accuracy * 100f).ToString("0.00") + "%"
                + (b.AccuracyCount > 0 ? full : "");
            Text(new Rect(140, barY + 18, 1000, 30), txt, 18, new Color(1, 1, 1, alpha), TextAnchor.MiddleCenter);
        }

        private void DrawPopups()
        {
            foreach (Popup p in popups)
            {
                float age = Time.unscaledTime - p.T0;
                // Full opacity for Life seconds, then a linear fade over 0.25 s.
                float al = age < p.Life ? 1 : Mathf.Clamp01(1 - (age - p.Life) / 0.25f);
                if (p.Tex != null)
                {
                    float w = p.Tex.width * p.Scale, h = p.Tex.height * p.Scale;
                    GUI.color = new Color(1, 1, 1, al);
                    GUI.DrawTexture(new Rect(p.X - w * 0.5f, p.Y - h * 0.5f, w, h), p.Tex);
                }
                else Text(Centered(p.X, p.Y, 600, 80), p.Text, p.Size, new Color(p.Color.r, p.Color.g, p.Color.b, al), TextAnchor.MiddleCenter);
            }
        }

        private void DrawCountdown()
        {
            if (countdownImage < 0) return;
            // Each countdown image lasts one beat; Crochet is in milliseconds.
            float age = Time.unscaledTime - countdownT0, dur = b.Crochet / 1000f;
            if (age > dur) { countdownImage = -1; return; }
            float sc = 1f - Mathf.Clamp01(age / dur);
            // Smoothstep (3s² − 2s³) eases the fade from 1 to 0 instead of dropping linearly.
            sc = sc * sc * (3f - 2f * sc);
            // The index is clamped to 0..2, so any larger image number shows the last one.
            Texture2D t = FnfAssets.Countdown[Mathf.Clamp(countdownImage, 0, 2)];
            if (t != null)
            {
                float w = t.width * 0.8f, h = t.height * 0.8f;
                GUI.color = new Color(1, 1, 1, sc);
                GUI.DrawTexture(new Rect(640 - w * 0.5f, 360 - h * 0.5f, w, h), t);
            }
            else
            {
                string[] words = { "READY?", "SET", "GO!" };
                Text(Centered(640, 360, 800, 200), words[Mathf.Clamp(countdownImage, 0, 2)], 110, new Color(1, 1, 1, sc), TextAnchor.MiddleCenter);
            }
        }

        /// <summary>Frame-perfect attack telegraph: label + depleting ring + key hint.</summary>
        private void DrawAttack()
        {
            Attack atk = b.CurrentAttack;
            if (atk == null) return;
            // The telegraph's duration in ms, from warning to impact, with a 1 ms floor so the
            // division cannot be by zero.
            float dur = Mathf.Max(1f, atk.HitAt - atk.Warn);
            // Progress from 0 at warning to 1 at impact. For example, with a warning at 1000,
            // impact at 1500 and now at 1250, u is 0.5.
            float u = Mathf.Clamp01((Now - atk.Warn) / dur);   // 0 at warning, 1 at impact
            Color col = atk.Parry ? new Color(0.35f, 0.85f, 1f) : new Color(1f, 0.82f, 0.15f);
            // telegraph locked to the beat: scales up on each beat, then settles
            float punch = 1f + 0.12f * iconBop;
            // When watching a remote player, the key bindings are left out because they are not
            // the viewer's.
            string key = b.IsRemote ? (atk.Parry ? "PARRY!" : "DODGE!")
                : (atk.Parry ? "PARRY!  [" + b.PunchKey + "]" : "DODGE!  [" + b.DodgeKey + "]");
            Text(Centered(640, 215, 900, 90), key, (int)(54 * punch), col, TextAnchor.MiddleCenter);
            if (atk.Parry && !b.IsRemote)
                Text(Centered(640, 262, 900, 40), "(or dodge with [" + b.DodgeKey + "])", 18,
                    new Color(1, 1, 1, 0.8f), TextAnchor.MiddleCenter);

            if (FnfAssets.Ring != null)
            {
                float ring = 150f;
                GUI.color = new Color(1, 1, 1, 0.45f);
                GUI.DrawTexture(Centered(640, 380, ring, ring), FnfAssets.Ring);
                // The coloured ring closes from 3.2 × 150 = 480 units to 150, meeting the fixed
                // ring at impact while its alpha rises from 0.35 to 1.
                float shrink = Mathf.Lerp(3.2f, 1f, u) * ring;   // closing in on the ring by impact
                GUI.color = new Color(col.r, col.g, col.b, 0.35f + 0.65f * u);
                GUI.DrawTexture(Centered(640, 380, shrink, shrink), FnfAssets.Ring);
            }
        }

        /// <summary>Big lyric line with a fade-out and optional glitch.</summary>
        private void DrawLyrics()
        {
            if (string.IsNullOrEmpty(lyrics) || Time.unscaledTime > lyricsUntil) return;
            // Fades out over the last 0.3 s of the lyric.
            float fade = Mathf.Clamp01((lyricsUntil - Time.unscaledTime) / 0.3f);
            // Placed clear of the strums: high at 190 when the arrows are at the bottom, and low
            // at 545 otherwise.
            float y = DownAmount() > 0.5f ? 190f : 545f;
            float jitter = lyricsGlitch ? Random.Range(-3f, 3f) : 0f;
            Text(Centered(640 + jitter, y, 1200, 60), lyrics, 30, new Color(lyricsColor.r, lyricsColor.g, lyricsColor.b, fade), TextAnchor.MiddleCenter);
        }

        private void DrawBanner()
        {
            if (string.IsNullOrEmpty(banner) || Time.unscaledTime > bannerUntil) return;
            float age = Time.unscaledTime - bannerT0;
            // The banner starts at 1.35× size and settles quickly (about 1.14× after 0.1 s); the
            // font starts at 86 and approaches 64.
            float pop = 1f + 0.35f * Mathf.Exp(-age * 9f);
            float fade = Mathf.Clamp01((bannerUntil - Time.unscaledTime) / 0.3f);
            Text(Centered(640, 160, 1200, 120), banner, (int)(64 * pop), new Color(bannerColor.r, bannerColor.g, bannerColor.b, fade), TextAnchor.MiddleCenter);
        }

        /// <summary>Song name slide-in.</summary>
        private void DrawInfo()
        {
            float age = Time.unscaledTime - infoT0;
            if (age > 6f || infoTitle == null) return;
            // Slides in over 0.4 s, holds, then slides out between 5.4 s and 6 s. Subtracting the
            // second smoothstep brings t back to 0.
            float t = Mathf.SmoothStep(0, 1, Mathf.Clamp01(age / 0.4f))
                    - Mathf.SmoothStep(0, 1, Mathf.Clamp01((age - 5.4f) / 0.6f));
            // Moves from off-screen left (−520) to 30 units from the edge.
            float x = Mathf.Lerp(-520, 30, t);
            Fill(new Rect(x - 30, 590, 560, 92), new Color(0, 0, 0, 0.55f * t));
            Text(new Rect(x, 594, 520, 44), infoTitle, 30, new Color(1, 1, 1, t), TextAnchor.MiddleLeft);
            Text(new Rect(x, 636, 520, 36), infoSub, 17, new Color(0.85f, 0.85f, 0.9f, t), TextAnchor.MiddleLeft);
        }

        private void DrawResult()
        {
            if (result == 0) return;
            float age = Time.unscaledTime - resultT0;
            // The font starts at 144 locally, or 108 when watching remotely, and settles to 96 or
            // 72.
            float pop = 1f + 0.5f * Mathf.Exp(-age * 7f);   // scale 1.5 settling to 1
            int size = (int)((b.IsRemote ? 72 : 96) * pop);
            if (result == 1)
            {
                Text(Centered(640, 330, 1200, 160), b.IsRemote ? b.PlayerLabel + " WINS!" : "YOU WIN!",
                    size, new Color(1, 0.85f, 0.25f), TextAnchor.MiddleCenter);
                Text(Centered(640, 420, 1200, 60), "MIC DROP", 32,
                    Color.white, TextAnchor.MiddleCenter);
            }
            else
            {
                Text(Centered(640, 330, 1200, 160), b.IsRemote ? b.PlayerLabel + " LOST" : "GAME OVER",
                    size, new Color(1, 0.2f, 0.25f), TextAnchor.MiddleCenter);
            }
        }

        private void DrawWatching()
        {
            if (!b.IsRemote) return;
            Text(new Rect(20, 8, 600, 30), "WATCHING " + b.PlayerLabel, 18, new Color(1, 1, 1, 0.75f), TextAnchor.MiddleLeft);
            if (b.RemotePaused)
                Text(Centered(640, 360, 1200, 100), b.PlayerLabel + " PAUSED", 48, new Color(1, 1, 1, 0.9f), TextAnchor.MiddleCenter);
        }

        private void DrawLoading()
        {
            if (!b.Loading) return;
            // The title's size wobbles by ±6 around 90, faster in boss fights.
            float t = Time.unscaledTime;
            Text(Centered(640, 300, 1200, 140), Boss ? "BOSS RAP BATTLE!" : "RAP BATTLE!",
                (int)(90 + 6 * Mathf.Sin(t * (Boss ? 14f : 8f))),
                Boss ? new Color(1f, 0.12f, 0.15f) : new Color(1f, 0.3f, 0.45f), TextAnchor.MiddleCenter);
            Text(Centered(640, 380, 1200, 60), b.PlayerLabel + "  vs  " + b.EnemyName, 34, Color.white, TextAnchor.MiddleCenter);
            Text(Centered(640, 430, 1200, 40), b.Status, 20, new Color(0.8f, 0.8f, 0.85f), TextAnchor.MiddleCenter);
        }

        private static Rect Centered(float x, float y, float w, float h) { return new Rect(x - w * 0.5f, y - h * 0.5f, w, h); }
        /// <summary>
        /// Fill tints Unity's built-in white texture through GUI.color, so it draws a solid box in
        /// any colour.
        /// </summary>
        private static void Fill(Rect r, Color c) { GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); }

        private static void DrawFrame(Texture2D tex, AtlasFrame f, float cx, float cy, float scale, Color color, bool flipY)
        {
            // centered on (cx, cy), shifted by the frame's own offset
            float x = cx - f.FrameW * scale * 0.5f + f.OffX * scale;
            // Centres the untrimmed frame size on (cx, cy), applies the atlas offset, and then
            // draws only the trimmed W × H region.
            float y = cy - f.FrameH * scale * 0.5f + f.OffY * scale;
            // A negative UV height samples the frame upside down.
            Rect uv = flipY ? new Rect(f.Uv.x, f.Uv.y + f.Uv.height, f.Uv.width, -f.Uv.height) : f.Uv;
            GUI.color = color;
            GUI.DrawTextureWithTexCoords(new Rect(x, y, f.W * scale, f.H * scale), tex, uv);
        }

        private void Text(Rect r, string s, int size, Color c, TextAnchor anchor)
        {
            // The shared style is changed on every call, so each label sets its own size and
            // alignment. The style must already exist, which Draw ensures.
            style.fontSize = Mathf.Max(1, size);
            style.alignment = anchor;
            // With GUI.color white, the colour comes only from textColor, so any tint left by
            // earlier draws does not carry over.
            GUI.color = Color.white;
            // black outline, thicker for bigger text
            float o = Mathf.Max(1.5f, size / 14f);
            // An outline made of four black copies offset left, right, up and down, each with the
            // text's alpha. The offset is size/14 with a floor of 1.5: about 2.1 at size 30 and
            // 1.5 at size 18.
            style.normal.textColor = new Color(0, 0, 0, c.a);
            GUI.Label(new Rect(r.x - o, r.y, r.width, r.height), s, style);
            GUI.Label(new Rect(r.x + o, r.y, r.width, r.height), s, style);
            GUI.Label(new Rect(r.x, r.y - o, r.width, r.height), s, style);
            GUI.Label(new Rect(r.x, r.y + o, r.width, r.height), s, style);
            style.normal.textColor = c;
            GUI.Label(r, s, style);
        }
    }
}
