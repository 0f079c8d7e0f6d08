/*
 * Holds the UI's shared colour palette, the game fonts it uses and textures drawn pixel by pixel
 * in code. Fonts are looked up once by name among the loaded Font assets, with fallbacks within
 * and between the Norse and Averia families. The Title, Body and BodyBold properties start that
 * lookup and can return null, which Apply ignores. Frame, Solid, Rule and the cached Valknut
 * sprite all draw through Make.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Allfather
{
    public static class Theme
    {
        public static readonly Color Orange = new Color(1f, 0.69f, 0.31f, 1f);
        public static readonly Color Amber = new Color(0.93f, 0.58f, 0.20f, 1f);
        public static readonly Color Text = new Color(0.94f, 0.90f, 0.82f, 1f);
        public static readonly Color Muted = new Color(0.68f, 0.62f, 0.54f, 1f);
        public static readonly Color Bronze = new Color(0.55f, 0.40f, 0.22f, 1f);
        public static readonly Color Panel = new Color(0.075f, 0.06f, 0.045f, 0.94f);
        public static readonly Color Slot = new Color(0.11f, 0.085f, 0.06f, 0.88f);

        static bool _looked;
        static Font _norse, _norseBold, _averia, _averiaBold;
        static void Look()
        {
            if (_looked) return;
            // The flag is set before the search, so a failed lookup is not retried, and an
            // exception leaves whichever fonts were already found.
            _looked = true;
            try
            {
                var fonts = UnityEngine.Resources.FindObjectsOfTypeAll<Font>();
                // Returns the first loaded font whose name matches, ignoring case.
                System.Func<string, Font> f = (n) => fonts.FirstOrDefault(x => x != null && x.name.Equals(n, System.StringComparison.OrdinalIgnoreCase));
                _norseBold = f("Norsebold") ?? f("Norse-Bold") ?? f("NorseBold");
                _norse = f("Norse") ?? _norseBold;
                _averiaBold = f("AveriaSerifLibre-Bold") ?? f("AveriaSansLibre-Bold");
                _averia = f("AveriaSerifLibre-Regular") ?? f("AveriaSansLibre-Regular") ?? _averiaBold;
                Plugin.Log.LogInfo("Theme: fonts norse=" + (_norseBold != null ? _norseBold.name : "-") + " averia=" + (_averia != null ? _averia.name : "-"));
            }
            catch { }
        }
        public static Font Title { get { Look(); return _norseBold ?? _norse ?? _averiaBold; } }
        public static Font Body { get { Look(); return _averia ?? _averiaBold; } }
        public static Font BodyBold { get { Look(); return _averiaBold ?? _averia; } }
        /// Apply a font to a GUIStyle, if the font was found
        public static void Apply(GUIStyle s, Font f) { if (f != null) s.font = f; }

        static Texture2D Make(int w, int h, System.Func<int, int, Color> px)
        {
            // Clamp wrapping keeps edges from bleeding when stretched, no mipmaps are made, and
            // HideAndDontSave keeps the texture out of the scene and unloaded only on demand.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            // Each pixel comes from the callback; y = 0 is the bottom row in Unity textures.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) t.SetPixel(x, y, px(x, y));
            t.Apply(); return t;
        }
        /// A framed plate: fill with a trim border and a dark inner line
        public static Texture2D Frame(Color fill, Color trim, int trimPx)
        {
            return Make(32, 32, (x, y) =>
            {
                // e is the pixel's distance in pixels from the nearest edge of the 32 by 32 plate.
                int e = Mathf.Min(Mathf.Min(x, 31 - x), Mathf.Min(y, 31 - y));
                // With trimPx 2, the e = 0 ring is trim at 70% brightness, the e = 1 ring is full
                // trim, the e = 2 ring is the black inner line and the rest is fill.
                if (e < trimPx) { float bright = e == 0 ? 0.7f : 1f; return new Color(trim.r * bright, trim.g * bright, trim.b * bright, Mathf.Max(trim.a, fill.a)); }
                if (e == trimPx) return new Color(0, 0, 0, fill.a);
                // subtle vertical gradient so the fill is not flat
                float g = Mathf.Lerp(0.03f, -0.015f, (y / 32f) * -1 + 1);
                return new Color(fill.r + g, fill.g + g * 0.8f, fill.b + g * 0.6f, fill.a);
            });
        }
        /// <summary>
        /// A 1 by 1 texture of one colour, which stretches to any size.
        /// </summary>
        public static Texture2D Solid(Color c) { return Make(1, 1, (x, y) => c); }
        /// A slim rule for under headings, fading at both ends
        public static Texture2D Rule(Color c)
        {
            return Make(64, 2, (x, y) =>
            {
                float fade = 1 - Mathf.Abs(x / 63f * 2f - 1f); // 1 at middle, 0 at ends
                // Alpha is full over the middle part of the rule. Example: x = 16 gives fade about
                // 0.51 and alpha about 0.91 times c.a; x = 0 gives 0.
                return new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(fade * 1.8f));
            });
        }
        static UnityEngine.Sprite _valknut;
        /// Three interlocked triangles, the Valknut, made in the theme's colours
        public static UnityEngine.Sprite Valknut()
        {
            // The sprite is built once and then reused.
            if (_valknut != null) return _valknut;
            // three triangles rotated 120 degrees, anti-aliased strokes
            var segs = new List<Vector4>(); // x1 y1 x2 y2
            for (int t = 0; t < 3; t++)
            {
                float a0 = (270f + t * 120f) * Mathf.Deg2Rad; // centres spread out, points in
                var c = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 0.32f * 0.55f;
                var pts = new Vector2[3];
                // Each triangle has circumradius 0.32 with its vertices at 90, 210 and 330
                // degrees, so every triangle points up; its centre is offset 0.176 from the
                // middle.
                for (int k = 0; k < 3; k++) { float a = (90f + k * 120f) * Mathf.Deg2Rad; pts[k] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.32f; }
                for (int k = 0; k < 3; k++) segs.Add(new Vector4(pts[k].x, pts[k].y, pts[(k + 1) % 3].x, pts[(k + 1) % 3].y));
            }
            var gold = new Color(1f, 0.76f, 0.32f, 1f);
            var tex = Make(128, 128, (x, y) =>
            {
                // Maps each pixel centre to the range -0.5 to 0.5; the +0.036 moves the drawing
                // about 4.6 pixels down in the texture.
                var p = new Vector2((x + 0.5f) / 128f - 0.5f, (y + 0.5f) / 128f - 0.5f + 0.036f);
                // distance to nearest segment, in pixels
                float dmin = 9f;
                foreach (var s in segs)
                {
                    var a = new Vector2(s.x, s.y); var b = new Vector2(s.z, s.w);
                    // u is the projection onto the segment, clamped so points past an end measure
                    // to that endpoint.
                    var ab = b - a; float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                    dmin = Mathf.Min(dmin, (p - (a + ab * u)).magnitude);
                }
                float px = dmin * 128f;
                // Full gold within 4.2 px of a line, fading to none at 5.2 px; the dark outline
                // keeps alpha 0.85 out to 7 px and fades to zero at 8 px.
                float ink = Mathf.Clamp01(5.2f - px);
                float dark = Mathf.Clamp01(8f - px) * 0.85f;
                if (ink > 0) return Color.Lerp(new Color(0.12f, 0.07f, 0.02f, dark), gold, ink);
                return new Color(0.12f, 0.07f, 0.02f, dark);
            });
            // The pivot is at the centre, at 100 pixels per unit.
            _valknut = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            _valknut.name = "Allfather_valknut";
            return _valknut;
        }
    }
}
