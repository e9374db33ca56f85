using System;

public sealed class RashOptions
{
    /// <summary>
    /// Order must match the index checks in the PoliceSpawn page of Input.
    /// </summary>
    public static readonly string[] PoliceChoices = {
        "POLICE MOTORCYCLE", "POLICE SUV", "POLICE SEDAN", "POLICE HELICOPTER", "REMOVE SPAWN", "BACK"
    };
    public enum View
    {
        Root,
        Name,
        Sound,
        RiderColor,
        BikeColor,
        Stats,
        Cheats,
        Level,
        Weapon,
        Load,
        NewGame,
        Developer,
        CutScenes,
        PostRace,
        PoliceSpawn,
        Graphics,
        DevLevel,
        Weather
    }

    /// <summary>
    /// Order must match the root switch cases.
    /// </summary>
    public static readonly string[] Items = {
        "SET NAME", "SET SOUND", "CONTROLLER SET UP", "STATS", "CHEATS", "NEW GAME",
        "VIBRATION", "DEVELOPER", "GRAPHICS", "SAVE GAME", "LOAD GAME", "BACK"
    };
    public static readonly string[] Colors = {
        "ORIGINAL", "RED", "BLUE", "YELLOW", "PURPLE", "WHITE", "BLACK",
        "ORANGE", "TEAL", "LIME", "BURGUNDY", "PINK", "COPPER", "ICE BLUE", "NAVY"
    };
    public static readonly string[] UpgradeDescriptions = {
        "BETTER BIKE PERFORMANCE.", "ITS LIKE RIDING ON AIR.",
        "TRACK WITH TIGER CLAWS.", "YOU WILL FEEL INVINCIBLE."
    };

    /// <summary>
    /// Labels are rebuilt on every access so they show live state. Entry order must match the
    /// DevCursor cases.
    /// </summary>
    public string[] DeveloperChoices => new string[] {
        "3D VEHICLES: " + (RashRoadster3D.Enabled ? "ON" : "OFF"),
        "WORLD SCENERY 3D: " + (RashBrazilScenery3D.Enabled ? "ON" : "OFF"),
        "FREE CAMERA", "AUTO POLICE: " + (RashDevTools.AutoPolice ? "ON" : "OFF"),
        "PERFORMANCE INFO: " + (RashDevTools.PerformanceInfo ? "ON" : "OFF"), "SET LEVEL",
        "RUN RENDER BENCHMARK", "WEATHER",
        "AI COMBAT: "+(RashRaceState.AiCombatIntensity<=0f?"OFF":
            RashRaceState.AiCombatIntensity<1f?"LOW":
            RashRaceState.AiCombatIntensity>1f?"HIGH":"NORMAL"),
        "RETURN TO CAMPAIGN", "SPAWN POLICE", "BRAZIL SCENERY TEST", "CURVE RADIUS LAB", "SWITCHBACK TEST",
        "POST-RACE DIALOGUE", "CUTSCENES", "BACK"
    };
    public string[] WeatherChoices => new string[]{
        "GERMANY: "+KickstandAlpineWeather.Label,
        "RAIN: "+KickstandRainWeather.Label,
        "PUDDLE HAZARDS: "+(KickstandRainWeather.PuddleHazards?"ON":"OFF"),
        "BACK"
    };
    public string[] CheatChoices => new string[] {
        "UNLIMITED MONEY: " + (UnlimitedMoney ? "ON" : "OFF"), "BIKE INVINCIBILITY: " + (RashRaceState.BikeInvincible ? "ON" : "OFF"),                "LEVEL SELECT", "CHOOSE WEAPON", "BACK"
    };

    public int GraphicsCursor;
    public View Page;
    public int WeatherCursor;
    public int FilmCategory;
    public int FilmVariant;
    public int DevCursor;
    public int DialogueIndex;
    public int PoliceCursor;
    public int Cursor;
    public int Character;
    public int BrazilTestTier = 1;
    public int GermanyTestTier = 1;
    public int GermanyDevMap = 3;
    public int DevRaceLevel = 1;
    public int Level = 1;
    public int CheatCursor;
    public int Country;
    public bool UnlimitedMoney;
    public bool LoadYes;
    public int SoundCursor;
    public string Message = "";
    public string Draft = "";

    /// <summary>
    /// Only the root cursor is reset. Sub-page cursors keep their last position.
    /// </summary>
    public void Open() { Page = View.Root; Cursor = 0; Message = ""; }

    // Returns an action string or null
    public string Input(RashPlayerProfile profile, RashInventory inventory, int h, int v, bool select, bool back)
    {
        if (Page == View.Developer)
        {
            if (back) { Page = View.Root; return null; }
            // Horizontal input switches between the first two columns of six: indices below 6 jump forward
            // 6, clamped to the last entry, and the rest jump back 6 (5 -> 11, 11 -> 5). Vertical
            // input wraps through the list and is ignored whenever h is nonzero.
            DevCursor = h != 0 ? (DevCursor < 6 ? Math.Min(DevCursor + 6, DeveloperChoices.Length - 1) : DevCursor - 6) : ((DevCursor + v + DeveloperChoices.Length) % DeveloperChoices.Length);
            if (select) switch (DevCursor)
                {
                    case 0: RashRoadster3D.Enabled = !RashRoadster3D.Enabled; break;
                    case 1: RashBrazilScenery3D.Enabled = !RashBrazilScenery3D.Enabled; break;
                    case 2: return "devFreeCamera";
                    case 3: return "devPolice";
                    case 4: RashDevTools.PerformanceInfo = !RashDevTools.PerformanceInfo; break;
                    case 5: Page = View.DevLevel; return "enterDevLevel";
                    case 6: return "devBenchmark";
                    case 7: Page = View.Weather; break;
    // Steps through 0, 0.5, 1 and 1.5, then wraps to 0, matching the OFF, LOW, NORMAL and HIGH
    // labels.
    case 8: RashRaceState.AiCombatIntensity=RashRaceState.AiCombatIntensity>=1.5f?0f:RashRaceState.AiCombatIntensity+.5f;break;
                    case 9: return "devBrazilReturn";
                    case 10: PoliceCursor=0;Page=View.PoliceSpawn; break;
                    case 11: return "devBrazilTest";
                    case 12: return "devCurveLab";
                    case 13: return "devSwitchbackTest";
                    case 14: Page = View.PostRace; break;
                    case 15: Page = View.CutScenes; break;
                    case 16: Page = View.Root; break;
                }
            return null;
        }
        if (Page == View.DevLevel)
        {
            if (back) { Page = View.Developer; return null; }
            int d = h != 0 ? h : -v;
            // Shifts the 1..5 level to 0-based and adds 5 so that d = -1 stays non-negative: level
            // 1 with d = -1 gives (0 - 1 + 5) % 5 + 1 = 5. Positive v lowers the level.
            DevRaceLevel = (DevRaceLevel - 1 + d + 5) % 5 + 1;
            if (select) { Page = View.Developer; return "applyDevLevel"; }
            return null;
        }
        if (Page==View.Weather)
        {
            if(back){Page=View.Developer;return null;}
            WeatherCursor=(WeatherCursor+v+WeatherChoices.Length)%WeatherChoices.Length;
            if(select||h!=0)
            {
                if(WeatherCursor==0){KickstandAlpineWeather.Cycle();}
                else if(WeatherCursor==1){KickstandRainWeather.Cycle();}
                else if(WeatherCursor==2){KickstandRainWeather.PuddleHazards=!KickstandRainWeather.PuddleHazards;}
                else Page=View.Developer;
            }
            return null;
        }
        if (Page == View.PoliceSpawn) {
            if (back) { Page = View.Developer; return null; }
            PoliceCursor = (PoliceCursor + v + PoliceChoices.Length) % PoliceChoices.Length;
            if (!select) return null;
            // BACK is the last entry and is tested first. Indices 0..3 map to spawn kinds, so
            // anything else falls through to the helicopter.
            if (PoliceCursor == PoliceChoices.Length - 1) { Page = View.Developer; return null; }
            if (PoliceCursor == 4) return "devClearPolice";
            return PoliceCursor == 0 ? "devSpawnBike" : (PoliceCursor == 1 ? "devSpawnSUV" : (PoliceCursor == 2 ? "devSpawnSedan" : "devSpawnHelicopter"));
        }
        if (Page == View.PostRace) {
            if (back) { Page = View.Developer; return null; }
            int last = RashPostRaceDialogue.PreviewCount;
            DialogueIndex = v != 0
                ? RashPostRaceDialogue.NextSpeaker(DialogueIndex, v)
                : (DialogueIndex + h + last) % last;
            if (!select) return null;
            return "previewDialogue";
        }
        if (Page == View.CutScenes) {
            if (back) { Page = View.Developer; return null; }
            // Changing the category resets the variant, and h still applies in the same call. Both
            // wrap over 5 fixed slots.
            if (v != 0) { FilmCategory = (FilmCategory + v + 5) % 5; FilmVariant = 0; }
            FilmVariant = (FilmVariant + h + 5) % 5;
            if (!select) return null;
            return "previewCutscene";
        }
        if (Page == View.Name)
        {
            if (back) { Page = View.Root; Message = "NAME CHANGE CANCELLED"; return null; }
            Character = (Character + h + 10) % 10;
            if (v != 0)
            {
                // Padding keeps every index 0..9 valid when Draft is shorter than ten characters.
                char[] chars = Draft.PadRight(10).ToCharArray();
                int index = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.!?+".IndexOf(chars[Character]);
                // The alphabet has 42 characters, and positive v steps backwards through it. A
                // character outside the set gives IndexOf -1, so v = 1 lands on the second-to-last
                // entry.
                chars[Character] = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.!?+"[(index - v + " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.!?+".Length) % " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.!?+".Length];
                Draft = new string(chars);
            }
            if (select) { profile.name = RashPlayerProfile.CleanName(Draft); Page = View.Root; Message = "NAME SAVED"; return "profile"; }
            return null;
        }
        if (Page == View.Load || Page == View.NewGame)
        {
            // Any direction toggles the yes/no choice. Selecting "no" only returns to the root
            // page.
            if (h != 0 || v != 0) LoadYes = !LoadYes;
            if (back) { Page = View.Root; return null; }
            if (select) {
                // The page is captured before it is reset to Root, because afterwards the new-game
                // and load prompts could no longer be told apart.
                bool confirm = Page == View.NewGame; Page = View.Root;
                if (!LoadYes) return null;
                return confirm ? "newgame" : "load";
            }
            return null;
        }
        if (Page == View.RiderColor || Page == View.BikeColor)
        {
            if (back || select) { Page = View.Root; return "profile"; }
            int delta = h != 0 ? h : v;
            if (Page == View.RiderColor) profile.riderColor = (profile.riderColor + delta + Colors.Length) % Colors.Length;
            else profile.bikeColor = (profile.bikeColor + delta + Colors.Length) % Colors.Length;
            // The profile action is reported only when the colour actually changed.
            return delta != 0 ? "profile" : null;
        }
        if (Page==View.Graphics)
        {
            if(back){Page=View.Root;return null;}
            GraphicsCursor=(GraphicsCursor+v+RashGraphicsSettings.ItemCount)%RashGraphicsSettings.ItemCount;
            if(select||h!=0)
            {
                if(GraphicsCursor==RashGraphicsSettings.ItemCount-1){Page=View.Root;return null;}
                // Row 6 is BACK. A select with no horizontal input counts as +1.
                RashGraphicsSettings.Change(GraphicsCursor,h<0?-1:1);
                return "graphics";
            }
            return null;
        }
        if (Page == View.Sound)
        {
            if (back) Page = View.Root;
            else
            {
                RashAudioSettings.Load();
                // Four rows, with each horizontal press adjusting the setting by 0.05.
                SoundCursor = (SoundCursor + v + 4) % 4;
                if (h != 0)
                {
                    RashAudioSettings.Adjust(SoundCursor, h * 0.05f);
                    return "sound";
                }
            }
            return null;
        }
        if (Page == View.Stats) { if (back || select) Page = View.Root; return null; }
        if (Page == View.Weapon) {
            if (back || select) { Page = View.Cheats; return null; }
            int d = h != 0 ? h : v;
            inventory.HeldWeapon = RashCombat.CycleWeapon(inventory.HeldWeapon, d);
            return null;
        }
        if (Page == View.Level) {
            if (back) { Page = View.Cheats; return null; }
            if (h != 0) Country = (Country + h + 7) % 7;
            // Same 1..5 wrap with v inverted: Level 1 with v = 1 gives (1 - 1 + 4) % 5 + 1 = 5.
            if (v != 0) Level = (Level - v + 4) % 5 + 1;
            if (select) { Page = View.Cheats; Message = "DEBUG LEVEL SELECTED"; return "level"; }
            return null;
        }
        if (Page == View.Cheats) {
            if (back) { Page = View.Root; return null; }
            CheatCursor = (CheatCursor + v + CheatChoices.Length) % CheatChoices.Length;
            // Horizontal input acts only on the two on/off rows. The other rows need select.
            if (select || (h != 0 && CheatCursor <= 1)) {
                if (CheatCursor == 0) { UnlimitedMoney = !UnlimitedMoney; return "money"; }
                // Returns no action, so the caller is not notified of this toggle.
                if (CheatCursor == 1) { RashRaceState.BikeInvincible = !RashRaceState.BikeInvincible; return null; }
                if (CheatCursor == 2) { Page = View.Level; return "enterLevel"; }
                if (CheatCursor == 3) Page = View.Weapon;
                if (CheatCursor == 4) Page = View.Root;
            }
            return null;
        }
        if (back) return "exit";
        // Any horizontal press jumps half the list, which is +6 either way on twelve items (2 -> 8).
        Cursor = (Cursor + v + (h != 0 ? Items.Length / 2 : 0) + Items.Length) % Items.Length;
        if (!select) return null;
        Message = "";
        switch (Cursor) {
            // Set name
            case 0: Page = View.Name; Draft = profile.name.PadRight(10); Character = 0; break;
            case 1: Page = View.Sound; break; // Set sound
            case 2: return "controller"; // Controller setup
            case 3: Page = View.Stats; break; // Stats
            case 4: Page = View.Cheats; CheatCursor = 0; break;
            case 5: Page = View.NewGame; LoadYes = false; break; // New game
            case 6: profile.vibrationDisabled = !profile.vibrationDisabled; Message = "VIBRATION: " + (profile.vibrationDisabled ? "OFF" : "ON"); return "profile"; /* vibration */
            case 7: Page = View.Developer; break;
            case 8: Page = View.Graphics; break;
            case 9: return "save";
            case 10: Page = View.Load; LoadYes = false; break;
            case 11: return "exit";
        }
        return null;
    }
}
