using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Builds the 320x72 cockpit into one texture on each call. Coordinates are top-down, but pixel
/// arrays store the bottom row first, hence the 71 - y flips.
/// </summary>
public sealed class RashHudGraphics
{
    /// <summary>
    /// Glyph order of the white font sheet: a character's index times 8 is its column.
    /// </summary>
    private const string WhiteChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ .:-/";
    private readonly Color32[] background;
    private readonly Color32[] pixels = new Color32[320 * 72];
    private readonly Color32[] white;
    private readonly Color32[] green;
    private readonly Color32[] digits;
    private readonly Color32[] placeLabel;
    private readonly Color32[] reels;
    private Color32[] nameSymbols;
    private readonly Texture2D output;

    private static readonly Color32 Black = new Color32(0, 0, 0, 255);
    private static readonly Color32 Dark = new Color32(0, 36, 36, 255);
    private static readonly Color32 Green = new Color32(0, 255, 0, 255);

    public Texture2D Texture { get { return output; } }

    public RashHudGraphics()
    {
        background = Read("hud_base"); white = Read("Hud/font_white"); green = Read("Hud/font_green");
        reels = Read("Hud/odometer_reels"); digits = Read("Hud/speed_digits"); placeLabel = Read("Hud/place_label");
        output = new Texture2D(320, 72, TextureFormat.RGBA32, false) { name = "Live original cockpit", filterMode = FilterMode.Point };
    }

    /// <summary>
    /// A texture without CPU access is copied through a temporary render texture and read back. The
    /// previously active render texture is restored before release.
    /// </summary>
    private static Color32[] Read(string name)
    {
        Texture2D texture = Resources.Load<Texture2D>("RoadRash3/" + name);
        if (texture.isReadable) return texture.GetPixels32();
        RenderTexture target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        Graphics.Blit(texture, target);
        RenderTexture.active = target;
        Texture2D copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
        copy.Apply();
        Color32[] result = copy.GetPixels32();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(target);
        Object.Destroy(copy);
        return result;
    }

    public Texture2D Build(float speed, float elapsed, int rank, float health, float bike, float miles, RashRaceState.Rival rival, int nitro = -1, bool boosting = false, string playerName = "PLAYER A", float maxSpeed = 58f)
    {
        // Every frame starts from the bare background so nothing from the last frame remains.
        System.Array.Copy(background, pixels, pixels.Length);
        // Minutes wrap at 100, so 6125 seconds shows 02:05.
        CompactNumber($"{Mathf.FloorToInt(elapsed / 60f) % 100:00}:{Mathf.FloorToInt(elapsed % 60f):00}", 108, 8, Green);
        RectFill(143, 8, 38, 16, Black);
        string place = rank.ToString(); string suffix = rank == 1 ? "ST" : rank == 2 ? "ND" : rank == 3 ? "RD" : "TH";
        // Centred in the 38-pixel box at 8 pixels per character, so "1ST" starts at 150.
        string order = place + suffix; Text(order, 143 + (38 - order.Length * 8) / 2, 8);
        Blit(placeLabel, 32, 8, 0, 0, 32, 8, 144, 16);
        RectFill(142, 32, 36, 16, Black); string mph = DisplayMph(speed, maxSpeed, elapsed).ToString("000");
        // The "000" format and the 0–999 clamp guarantee three digits. Each digit is a 12-pixel
        // cell in the speed sheet.
        for (int i = 0; i < 3; i++) Blit(digits, 120, 16, (mph[i] - '0') * 12, 0, 12, 16, 142 + i * 12, 32);
        RectFill(192, 11, 33, 5, Dark); Bar(194, 11, 31, 5, bike); Odometer(miles); RectFill(96, 24, 24, 23, Black);
        // Number of lit rev bars, which can be fractional. Speed 29 of 58 gives 4, so bars 0–3 are
        // full.
        float active = Mathf.Clamp01(speed / Mathf.Max(1, maxSpeed)) * 8;
        Color32 red = new Color32(255, 36, 0, 255), darkRed = new Color32(73, 0, 0, 255);
        for (int i = 0; i < 8; i++)
        {
            const int fullHeight = 20; int x = 97 + i * 3;
            RectFill(x, 47 - fullHeight, 1, fullHeight, i >= 6 ? darkRed : Dark);
            float fill = Mathf.Clamp01(active - i);
            // Lit heights rise 3, 5, 8, 10, 13, 15, 17, 20. The last two bars are red.
            int bar = Mathf.Min(fullHeight, 3 + Mathf.RoundToInt(i * 2.4f));
            if (fill > 0) RectFill(x, 47 - bar, 1, bar, Color32.Lerp(i >= 6 ? darkRed : Dark, i >= 6 ? red : Green, fill));
        }
        RectFill(1, 41, 86, 22, Black); RectFill(233, 41, 86, 22, Black);
        Bar(3, 42, 82, 3, health); Bar(235, 42, 82, 3, rival == null ? 0 : rival.Health);
        // Cleaned before measuring, so centring uses the length that is drawn.
        playerName = RashPlayerProfile.CleanName(playerName);
        PlayerName(playerName, 3 + (82 - playerName.Length * 8) / 2, 49);
        string rivalName = rival == null ? "NO RIDER" : rival.Name.ToUpperInvariant(); Text(rivalName, 235 + (82 - rivalName.Length * 8) / 2, 49);
        if (nitro >= 0) { RectFill(132, 60, 56, 9, Black); Text((boosting ? "BOOST " : "NITRO ") + nitro, 132, 60); }
        output.SetPixels32(pixels); output.Apply(false); return output;
    }

    /// <summary>
    /// Shows 2.1 display units per speed unit. Near the top speed the readout alternates between
    /// the top value and one less every third of a second, so a top speed of 58 shows 122 and 121.
    /// </summary>
    public static int DisplayMph(float speed, float maximum, float time)
    {
        int mph = Mathf.Clamp(Mathf.RoundToInt(speed * 2.1f), 0, 999);
        // The cockpit has a brief limiter flash when a bike reaches its themed top speed.
        if (maximum > 0 && speed >= maximum - .05f && speed < maximum + .15f)
            mph = Mathf.Clamp(Mathf.RoundToInt(maximum * 2.1f) - Mathf.FloorToInt(time * 3) % 2, 0, 999);
        return mph;
    }

    /// <summary>
    /// Three reels show tens, units and tenths of a mile, capped at 99.9. The tenths reel rolls
    /// with the fraction, and a higher reel rolls only during the last tenth before it carries. At
    /// 1.95 miles the units reel is half way from 1 to 2.
    /// </summary>
    private void Odometer(float miles)
    {
        float tenths = Mathf.Clamp(miles, 0, 99.9f) * 10;
        for (int place = 0; place < 3; place++)
        {
            float unit = place == 0 ? 100 : place == 1 ? 10 : 1;
            int whole = Mathf.FloorToInt(tenths / unit);
            int digit = whole % 10;
            float motion = place == 2 ? tenths - Mathf.Floor(tenths) : Mathf.Clamp01(tenths - whole * unit - (unit - 1));
            int roll = Mathf.Min(7, Mathf.FloorToInt(motion * 8));
            for (int row = 0; row < 8; row++)
            for (int col = 0; col < 8; col++)
            {
                int source = row - roll; int reel = digit;
                if (source < 0) { source += 8; reel = (digit + 1) % 10; }
                pixels[(31 - row) * 320 + 200 + place * 8 + col] = reels[(7 - source) * 80 + reel * 8 + col];
            }
        }
    }

    /// <summary>
    /// Characters missing from the white font fall back to the menu font, which is loaded on first
    /// need. Only its alpha is used, drawn in a fixed pale tint. A character in neither set leaves
    /// a blank cell.
    /// </summary>
    private void PlayerName(string text, int x, int y)
    {
        foreach (char c in text)
        {
            if (WhiteChars.IndexOf(c) >= 0) Text(c.ToString(), x, y);
            else
            {
                if (nameSymbols == null) nameSymbols = Read("Menus/font_gold");
                const string extended = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ ?!,.;:$()+-'=/";
                int symbol = extended.IndexOf(c);
                if (symbol >= 0)
                for (int row = 0; row < 8; row++)
                for (int col = 0; col < 8; col++)
                    if (nameSymbols[(7 - row) * extended.Length * 8 + symbol * 8 + col].a > 0)
                        RectFill(x + col, y + row, 1, 1, new Color32(219, 255, 255, 255));
            }
            x += 8;
        }
    }

    private void Text(string text, int x, int y, bool timer = false)
    {
        string chars = timer ? "0123456789:" : WhiteChars;
        Color32[] source = timer ? green : white;
        int width = chars.Length * 8;
        foreach (char c in text.ToUpperInvariant())
        {
            int index = chars.IndexOf(c);
            if (index >= 0) Blit(source, width, 8, index * 8, 0, 8, 8, x, y);
            x += 8;
        }
    }

    /// <summary>
    /// Digits advance 6 pixels and colons 3, centred on centerX. "12:34" is 27 wide and starts at
    /// 95.
    /// </summary>
    private void CompactNumber(string text, int centerX, int y, Color32 tint)
    {
        // The original timer uses ink-width sprite slots, not monospaced cockpit cells.
        int width = 0; foreach (char c in text) width += char.IsDigit(c) ? 6 : 3;
        int x = centerX - (width - 1) / 2;
        foreach (char c in text)
        {
            int index = c == ':' ? 10 : c - '0'; int inkWidth = c == ':' ? 2 : 5;
            if (c == '.') RectFill(x, y + 6, 2, 1, tint);
            else if (index >= 0 && index <= 10)
            for (int row = 0; row < 7; row++)
            for (int column = 0; column < inkWidth; column++)
            {
                // Ink starts 2 columns into each 8-pixel cell of the 11-glyph green sheet, or 3
                // for the colon. Only alpha is read, and the colour comes from tint.
                int source = index * 8 + (c == ':' ? 3 : 2) + column;
                int resultX = x + column, resultY = y + row;
                if (green[(7 - row) * 88 + source].a > 0 && resultX >= 0 && resultX < 320 && resultY >= 0 && resultY < 72)
                    pixels[(71 - resultY) * 320 + resultX] = tint;
            }
            x += char.IsDigit(c) ? 6 : 3;
        }
    }

    private void Bar(int x, int y, int width, int height, float health)
    {
        RectFill(x, y, width, height, Dark);
        // Values run from 0 to 100: above 50 is green, above 25 yellow, otherwise red.
        Color32 color = health > 50 ? Green : health > 25 ? new Color32(255, 219, 0, 255) : new Color32(255, 36, 0, 255);
        RectFill(x, y, Mathf.RoundToInt(width * Mathf.Clamp01(health / 100)), height, color);
    }

    private void RectFill(int x, int y, int width, int height, Color32 color)
    {
        for (int py = y; py < y + height; py++)
            for (int px = x; px < x + width; px++)
                if (px >= 0 && px < 320 && py >= 0 && py < 72) pixels[(71 - py) * 320 + px] = color;
    }

    private void Blit(Color32[] source, int width, int height, int sx, int sy, int w, int h, int x, int y)
    {
        for (int py = 0; py < h; py++)
        for (int px = 0; px < w; px++)
        {
            int resultX = x + px, resultY = y + py;
            if (resultX < 0 || resultX >= 320 || resultY < 0 || resultY >= 72) continue;
            Color32 c = source[(height - 1 - sy - py) * width + sx + px];
            if (c.a != 0) pixels[(71 - resultY) * 320 + resultX] = c;
        }
    }

    public void Dispose() { if (output) Object.Destroy(output); }
}

/// <summary>
/// On keyboard, A serves as both select and brake, and D as both back and attack. On controllers,
/// attack shares the back button.
/// </summary>
public sealed class RashInputPrompts
{
    public readonly RashInputFamily Family;

    public RashInputPrompts(RashInputFamily family) { Family = family; }
    public string Select => Family == RashInputFamily.Keyboard ? "A / ENTER" : (Family == RashInputFamily.PlayStation ? "X" : "A");
    public string Back => Family == RashInputFamily.Keyboard ? "D / ESC" : (Family == RashInputFamily.PlayStation ? "O" : (Family == RashInputFamily.Genesis ? "C" : "B"));
    public string Gas => Family == RashInputFamily.Keyboard ? "S" : (Family == RashInputFamily.PlayStation ? "R2" : (Family == RashInputFamily.Genesis ? "B" : "RT"));
    public string Brake => Family == RashInputFamily.Keyboard ? "A" : (Family == RashInputFamily.PlayStation ? "L2" : (Family == RashInputFamily.Genesis ? "A" : "LT"));
    public string Attack => Family == RashInputFamily.Keyboard ? "D" : Back;
    public string Pause => Family == RashInputFamily.Keyboard ? "ENTER / P" : (Family == RashInputFamily.PlayStation ? "OPTIONS" : (Family == RashInputFamily.Genesis ? "START" : "MENU"));
    public string Move => Family == RashInputFamily.Keyboard ? "ARROWS" : "STICK / D PAD";
    public string Footer => Select + " SELECT  " + Back + " BACK";
    public string Continue => "PRESS " + Select + " TO CONTINUE";

    /// <summary>
    /// Xbox and PlayStation get the layout with separate attack buttons, while keyboard and Genesis
    /// get the generic list. A new array is built on each read.
    /// </summary>
    public string[] Controls => Family == RashInputFamily.Xbox || Family == RashInputFamily.PlayStation
        ? ModernControls
        : new[] {
            Family.ToString().ToUpperInvariant() + " CONTROLS",
            Move + "     MOVE",
            Brake + " BRAKE  " + Gas + " GAS  " + Attack + " ATTACK",
            Select + " SELECT  " + Back + " BACK",
            Pause + "     PAUSE / RESUME",
            "DOWN + ATTACK KICK",
            "UP + ATTACK BACKHAND / READY WEAPON",
            "AFTER A FALL: DIRECTIONS WALK",
            "DOUBLE TAP GAS: EQUIPPED NITRO",
            "F1 CONTROLS   F2 HIDE PAUSE",
            "F5 USB SETUP   F6 SPEED 100/110/115/125%",
            "ALT+ENTER WINDOW   F6 SPEED 100/110/115/125%",
            "KEYBOARD A / S / D STILL AVAILABLE",
            "END MOVIE / COMMENT: " + Select
        };

    private string[] ModernControls
    {
        get
        {
            bool playStation = Family == RashInputFamily.PlayStation;
            return new[] {
                Family.ToString().ToUpperInvariant() + " CONTROLS",
                "STICK / D PAD     MOVE",
                Gas + " GAS  " + Brake + " BRAKE",
                (playStation ? "SQUARE" : "X") + " LEFT ATTACK  " + Back + " RIGHT ATTACK",
                (playStation ? "TRIANGLE" : "Y") + " UPPER HAND ATTACK",
                Select + " KICK  " + (playStation ? "R3" : "RS CLICK") + " NITRO WITH GAS",
                (playStation ? "L1" : "LB") + " MIDDLE FINGER  " + (playStation ? "R1" : "RB") + " HORN",
                "F6 SPEED 100/110/115/125%",
                Footer,
                Pause + " PAUSE / RESUME",
                "UP + SIDE: BACKHAND   DOWN + SIDE: KICK",
                "HOLD UPPER ATTACK TO READY WEAPON",
                "AFTER A FALL: DIRECTIONS WALK",
                "F1 CONTROLS   F2 HIDE PAUSE",
                "F5 USB SETUP   F6 SPEED 100/110/115/125%",
                "ALT+ENTER WINDOW   F6 SPEED 100/110/115/125%",
                "KEYBOARD A / S / D STILL AVAILABLE"
            };
        }
    }

    /// <summary>
    /// Only exact matches of these strings are replaced. Anything else, including case or spacing
    /// variants, comes back unchanged.
    /// </summary>
    public string Rewrite(string text)
    {
        switch (text)
        {
            case "ATTACK / ESC RETURN": return Back + " RETURN";
            case "ATTACK / ESC CANCEL": return Back + " CANCEL";
            case "BRAKE / START YES   ATTACK BACK": return Select + " YES  " + Back + " BACK";
            case "BRAKE / START SELECT  ATTACK BACK":
            case "BRAKE / START / ATTACK / ESC BACK":
            case "BRAKE SELECT  ATTACK BACK":
            case "BRAKE / START SELECT  ATTACK / ESC BACK":
                return Footer;
            case "BRAKE / START SAVE NAME": return Select + " SAVE NAME";
            case "PRESS START TO CONTINUE": return Continue;
            case "BRAKE CONFIRM  ATTACK RESUME": return Select + " CONFIRM  " + Back + " RESUME";
            case "UP / DOWN SELECT": return (Family == RashInputFamily.Keyboard ? "UP / DOWN" : "STICK / D PAD") + " SELECT";
            case "LEFT / RIGHT BROWSE": return (Family == RashInputFamily.Keyboard ? "LEFT / RIGHT" : "STICK / D PAD") + " BROWSE";
            default: return text;
        }
    }
}
