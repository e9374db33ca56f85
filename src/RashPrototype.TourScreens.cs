using System;
using Kickstand.Menus;
using UnityEngine;

public partial class RashPrototype : MonoBehaviour, ITourMenuState
{
    private void DrawTourOpening()
    {
        tourBoard.PageHeader("WORLD TOUR");
        Texture2D frame = titleIntro != null ? titleIntro.CurrentFrame : null;
        // Falls back to a static title image when the intro has no frame yet.
        if (!frame) frame = ModernTexture("Remaster/KickstandBrand/title_screen");
        if (frame) GUI.DrawTexture(MenuSkin.At(new Rect(72f, 246f, 1030f, 660f)), frame, ScaleMode.ScaleToFit);
        // Menu choices appear only once the intro has finished or when there is none. Until then
        // the footer shows the skip prompt.
        if (!titleIntro || titleIntro.MenuReady)
        {
            if (TourButton(1150f, 434f, 690f, 96f, "NEW GAME", openingIndex == 0)) { openingIndex = 0; ActivateOpening(); }
            if (OpeningHasContinue &&
                TourButton(1150f, 551f, 690f, 96f, "CONTINUE", openingIndex == 1))
            {
                openingIndex = 1; ActivateOpening();
            }
        }
        bool readyPrompt = !titleIntro || titleIntro.MenuReady;
        TourFooter(null, readyPrompt ? openingMessage : (controls.Prompts.Select + "    Skip"));
    }

    void ConfirmTourTrack()
    {
        QueueCourseLoad(() =>
        {
            ApplyTrackTheme();
            screen = GameScreen.MainMenu;
            PersistPlayer();
        });
    }
    private void DrawTourTrack()
    {
        tourBoard.DrawMap(this, pin =>
        {
            int mapped = TourSlot(pin);
            // A pin is ignored unless the campaign allows that track at the current level.
            if (RashCampaignProgress.Available(mapped, level)) trackIndex = mapped;
        }, pin => TourPinAvailable(pin), "SELECT TRACK");
        RashCountryCatalog.Country track = RashCountryCatalog.Get(trackIndex);
        // level is 1-based here; level 1 reads miles[0].
        TourText(60f, 668f, 630f, 98f, track.miles[level - 1].ToString("0.0") + " MILES", 60, true);
        TourText(60f, 770f, 585f, 76f, "LEVEL " + level + "    /    " +
                (campaign.Qualified(level, trackIndex) ? "QUALIFIED" : "UNQUALIFIED"), 32, false);
        int[] countries = RashCampaignRules.Get(level).countries;
        for (int i = 0; i < countries.Length; i++)
        {
            int country = countries[i];
            // Three buttons per row. Country 4 in the list sits at x 1115, y 778.
            if (TourButton(730 + 385 * (i % 3), 683 + 95 * (i / 3), 365f, 80f,
                RashCountryCatalog.Get(country).name.ToUpperInvariant(), country == trackIndex, true))
                trackIndex = country;
        }
        if (TourButton(730f, 880f, 580f, 73f, "CONFIRM TRACK")) ConfirmTourTrack();
        TourFooter(() => screen = GameScreen.MainMenu);
    }
    private void DrawTourShop()
    {
        int page = shopMenu.Page;
        tourBoard.PageHeader(page == 0 ? "BIKE SHOP" : page == 1 ? ShopHome[shopMenu.Category] :
            page == 3 ? "CUSTOMIZE" : "UPGRADES");
        // A negative preview index means there is no 3D bike. The text falls back to the garage
        // bike.
        int preview = page == 1 ? shopMenu.SelectedBike : ShopPreviewBike();
        RashBikeCatalog.Bike bike = preview >= 0 ? RashBikeCatalog.Get(preview) : garage.Bike;
        bool modal = shopMenu.Confirm;
        // Disables every shop control while the purchase prompt is up. The finally block restores
        // the caller's GUI.enabled, including when a button click returns early.
        bool wasEnabled = GUI.enabled;
        try
        {
            GUI.enabled = wasEnabled && !modal;
            TourFill(58f, 250f, 980f, 663f, TourPanel);
            if (page == 0)
            {
                // Cursors at 3 or above are not class rows, so keep showing the last home
                // selection, clamped to the three classes.
                int chosen = shopMenu.Cursor < 3 ? shopMenu.Cursor :
                    Mathf.Clamp(shopMenu.HomeSelection, 0, 2);
                TourText(92f, 268f, 910f, 74f, ShopHome[chosen], 52, true);
                TourText(92f, 350f, 910f, 134f, ClassIntro[chosen], 32, false);
                Texture2D art = ModernTexture("KSTour/" + ClassArt[chosen] + "-lineup");
                if (art) GUI.DrawTexture(MenuSkin.At(new Rect(85f, 488f, 925f, 320f)),
                    art, ScaleMode.ScaleToFit);
            }
            else
            {
                TourText(92f, 274f, 912f, 82f, bike.name.ToUpperInvariant(), 54, true);
            }
            if (preview >= 0)
                DrawShopBike(MenuSkin.At(new Rect(90f, 362f, 913f, 435f)), preview);
            string statsOrCash = page == 1 ? bike.horsepower + " HP     " + bike.mph + " MPH     " +
                bike.kg + " KG     $" + bike.price.ToString("N0") :
                "CASH  $" + garage.Cash.ToString("N0") + "       TRADE-IN  $" + garage.TradeIn.ToString("N0");
            TourText(93f, 816f, 916f, 75f, statsOrCash, 35, true);
            if (page == 1)
            {
                TourText(1090f, 260f, 766f, 66f, "CASH + TRADE    $" +
                    (garage.Cash + garage.TradeIn).ToString("N0"), 34, true);
                TourText(1090f, 333f, 766f, 46f, "FROM THE SALESMAN", 25, true);
                TourText(1090f, 383f, 766f, 143f, bike.description, 31, false);
            }
            else
            {
                TourText(1090f, 285f, 768f, 100f, page == 0 ? "CHOOSE A CLASS" :
                    page == 3 ? "PAINT AND RIDING GEAR" : "AVAILABLE UPGRADES", 42, true);
                if (page == 2 && shopMenu.Cursor < 4)
                    TourText(1090f, 390f, 768f, 95f, RashOptions.UpgradeDescriptions[shopMenu.Cursor], 30, false);
            }
            // Pages 0 and 1 have six rows: on page 1 that is five bikes and BACK. Page 2 has four
            // upgrades and BACK. Page 3 has two color rows and BACK. The last row is always BACK.
            int rows = page == 0 || page == 1 ? 6 : page == 3 ? 3 : 5;
            for (int i = 0; i < rows; i++)
            {
                int slot = page == 2 ? RashShop.GridSlot(i, true) : i;
                float x, y, width;
                if (page == 1)
                {
                    // Two columns of three. Slot 4 sits at x 1473, y 654.
                    width = 378f; x = 1080 + 393 * (slot / 3); y = 536 + 118 * (slot % 3);
                }
                else
                {
                    // Two rows of three. Slot 4 sits at x 1343, y 636.
                    width = 250f; x = 1080 + 263 * (slot < 3 ? slot : slot - 3);
                    y = 515 + 121 * (slot >= 3 ? 1 : 0);
                }
                string label;
                if (page == 0) label = ShopHome[i];
                else if (page == 3) label = i == 0 ? "BIKE COLOR" : i == 1 ? "PLAYER COLOR" : "BACK";
                else if (i == rows - 1) label = "BACK";
                else if (page == 1)
                {
                    // Five bikes per category. Category 2 at row 3 is bike 13.
                    RashBikeCatalog.Bike option = RashBikeCatalog.Get(shopMenu.Category * 5 + i);
                    label = option.name + (option.index == garage.OwnedBike ? "  (Owned)" : "");
                }
                else
                {
                    // Upgrade i is owned when bit i of garage.Upgrades is set.
                    label = RashShop.UpgradeNames[i] + ((garage.Upgrades & (1 << i)) != 0 ? "  (Owned)" :
                        "  $" + RashBikeCatalog.UpgradePrice(garage.OwnedBike, i));
                }
                if (TourButton(x, y, width, 92f, label, shopMenu.Cursor == i, true))
                {
                    shopMenu.Cursor = i;
                    // Return right after processing the click. The input can change page, cursor
                    // or bike, and the rest of this frame would otherwise draw from values read
                    // before that change.
                    ProcessShopInput(0, 0, true, false);
                    return;
                }
            }
            TourFooter(() => ProcessShopInput(0, 0, false, true), !string.IsNullOrEmpty(shopMenu.Message) ? shopMenu.Message :
                page == 1 ? "Drag or use the right stick to rotate the bike" : null);
        }
        finally
        {
            GUI.enabled = wasEnabled;
        }
        // The purchase dialog is drawn after GUI.enabled is restored, so it stays clickable above
        // the disabled panel.
        if (!shopMenu.Confirm) return;
        int cost = page == 1 ? bike.price : RashBikeCatalog.UpgradePrice(garage.OwnedBike, shopMenu.Cursor);
        string name = page == 1 ? bike.name : RashShop.UpgradeNames[shopMenu.Cursor];
        // Only a bike purchase credits the trade-in. For example, cash 5,000, price 8,000 and
        // trade-in 4,000 give 1,000. With unlimited money the shown cash does not change.
        int after = garage.UnlimitedMoney ? garage.Cash : garage.Cash - cost + (page == 1 ? garage.TradeIn : 0);
        TourDialog("BUY " + name.ToUpperInvariant() + "?", "Price $" + cost.ToString("N0") +
            "      Cash after purchase $" + after.ToString("N0"), shopMenu.Yes,
            () => { shopMenu.Yes = true; ProcessShopInput(0, 0, true, false); },
            () => ProcessShopInput(0, 0, false, true));
    }


    private void DrawTourResults()
    {
        // A game over is "busted" only when its reason contains "BUST", and "wrecked" otherwise. A
        // finished race is "qualified" for places 1 to 3 and "loss" for the rest.
        string outcome = race.State == RashRaceState.Phase.GameOver ?
            (race.GameOverReason.Contains("BUST") ? "busted" : "wrecked") :
            (race.Place <= 3 ? "qualified" : "loss");
        if (developerDialoguePreview)
        {
            modernComment = RashPostRaceDialogue.Preview(optionsMenu.DialogueIndex);
            modernCommentKey = "DEV";
        }
        else if (modernCommentKey != raceId + outcome)
        {
            modernCommentKey = raceId + outcome;
            modernComment = RashPostRaceDialogue.Select(tracks[raceTrackIndex], outcome, level, campaign.AdviserGrudge);
        }
        tourBoard.PageHeader(developerDialoguePreview ? "DIALOGUE PREVIEW" : "RACE RESULTS");
        if (modernComment != null)
        {
            Texture2D portrait = ModernTexture("Remaster/Modern/Portraits/" + modernComment.portrait);
            if (portrait) GUI.DrawTexture(MenuSkin.At(new Rect(76f, 254f, 605f, 590f)),
                portrait, ScaleMode.ScaleToFit);
            TourText(740f, 275f, 1090f, 80f, modernComment.name, 52, true);
            TourText(740f, 375f, 1090f, 300f, string.Join(" ", modernComment.lines), 43, false);
        }
        if (!developerDialoguePreview)
        {
            // 125.3 seconds shows as "02:05.3".
            TourText(740f, 680f, 1100f, 85f, string.Format("PLACE {0} / 16      {1:00}:{2:00.0}",
                race.Place, Mathf.FloorToInt(elapsed / 60f), elapsed % 60f), 52, true);
            RashGarage.Receipt receipt = garage.LastReceipt;
            // A delta of −250 shows as "-$250"; zero shows as "+$0".
            if (receipt != null) TourText(740f, 782f, 1100f, 74f, receipt.Label + "   " +
                (receipt.Delta < 0 ? "-" : "+") + "$" + Math.Abs(receipt.Delta) + "     CASH $" +
                receipt.Cash, 32, false);
        }
        if (TourButton(1280f, 943f, 570f, 88f, "CONTINUE", true)) HandleResultsKey(KeyCode.Return);
    }
    private void TourRows(string[] items, int cursor, Action<int> activate,
        float left = 620f, float top = 268f, float width = 1220f, int perColumn = 7)
    {
        // Column count rounds up. Ten items at seven per column give two columns, each (1220 − 20)
        // / 2 = 600 wide.
        int columns = Mathf.CeilToInt(items.Length / (float)perColumn);
        // Row height is capped at 101 and shrinks to fit 660 units. Eight rows at eight per column
        // give 82.5.
        float height = Mathf.Min(101f, 660f / Mathf.Min(perColumn, items.Length));
        float columnWidth = (width - 20 * (columns - 1)) / columns;
        for (int i = 0; i < items.Length; i++)
            if (TourButton(left + (i / perColumn) * (columnWidth + 20f), top + (i % perColumn) * height,
                columnWidth, height - 10f, items[i], cursor == i, true)) { activate(i); return; }
    }
    private void OptionsBack() { ProcessOptionsInput(0, 0, false, true); }
    private void OptionSelect() { ProcessOptionsInput(0, 0, true, false); }
    private void OptionRows(string[] items, int cursor, Action<int> set, int perColumn = 7)
    {
        TourRows(items, cursor, i => { set(i); OptionSelect(); }, 620f, 268f, 1220f, perColumn);
    }
    private void Stepper(int y, string label, Action previous, Action next)
    {
        if (TourButton(645f, y, 125f, 84f, "−", false, true)) previous();
        TourText(805f, y, 780f, 84f, label, 41, true);
        if (TourButton(1675f, y, 125f, 84f, "+", false, true)) next();
    }
    private static string OptionTitle(RashOptions.View page)
    {
        switch (page)
        {
            case RashOptions.View.Root: return "GAME OPTIONS";
            case RashOptions.View.Name: return "RIDER NAME";
            case RashOptions.View.RiderColor: return "RIDER COLOR";
            case RashOptions.View.BikeColor: return "BIKE COLOR";
            case RashOptions.View.DevLevel: return "RIDER DIFFICULTY";
            case RashOptions.View.Level: return "LEVEL SELECT";
            case RashOptions.View.PoliceSpawn: return "SPAWN POLICE";
            case RashOptions.View.PostRace: return "POST-RACE DIALOGUE";
            case RashOptions.View.CutScenes: return "CUTSCENES";
            case RashOptions.View.NewGame: return "NEW GAME";
            default: return page.ToString().ToUpperInvariant();
        }
    }
    private void DrawTourOptions()
    {
        RashOptions.View page = optionsMenu.Page;
        tourBoard.PageHeader(OptionTitle(page));
        TourText(65f, 282f, 505f, 120f, playerProfile.name.ToUpperInvariant(), 63, true);
        TourText(68f, 421f, 495f, 70f, "LEVEL " + level, 34, false);
        TourText(68f, 500f, 495f, 100f, garage.Bike.name, 36, false);
        string help = optionsMenu.Message;
        switch (page)
        {
            case RashOptions.View.Root:
                // Clone so that replacing item 6 with the vibration state leaves the shared
                // RashOptions.Items array untouched. This needs at least seven items.
                string[] rootItems = (string[])RashOptions.Items.Clone();
                rootItems[6] = "VIBRATION    " + (playerProfile.vibrationDisabled ? "OFF" : "ON");
                OptionRows(rootItems, optionsMenu.Cursor, i => optionsMenu.Cursor = i, 5); break;
            case RashOptions.View.Sound: DrawTourSound(false); help = "Left / right adjusts the selected channel"; break;
            case RashOptions.View.Graphics: OptionRows(RashGraphicsSettings.Items, optionsMenu.GraphicsCursor,
                i => optionsMenu.GraphicsCursor = i); help = "Left / right changes the selected setting"; break;
            case RashOptions.View.RiderColor:
            case RashOptions.View.BikeColor:
                bool rider = page == RashOptions.View.RiderColor;
                int color = rider ? playerProfile.riderColor : playerProfile.bikeColor;
                // A clicked color becomes a step relative to the current color. Going from color 2
                // to color 5 sends +3 through the normal input path.
                TourRows(RashOptions.Colors, color, i => { ProcessOptionsInput(i - color, 0, false, false); },
                    590f, 266f, 550f, 8);
                DrawColorPreview(MenuSkin.At(new Rect(1160f, 284f, 690f, 585f)));
                break;
            case RashOptions.View.Name:
                // Pad to ten characters so indexes 0 to 9 stay in range when the draft is shorter.
                // Only the first ten characters get a button.
                string padded = optionsMenu.Draft.PadRight(10);
                for (int i = 0; i < 10; i++)
                    if (TourButton(620 + 119 * i, 350f, 107f, 108f, padded[i].ToString(), i == optionsMenu.Character, true))
                        optionsMenu.Character = i;
                Stepper(535, "CHANGE CHARACTER", () => ProcessOptionsInput(0, 1, false, false),
                    () => ProcessOptionsInput(0, -1, false, false));
                if (TourButton(640f, 720f, 600f, 84f, "SAVE NAME", true)) OptionSelect();
                help = "Left / right selects a letter. Up / down changes it.";
                break;
            case RashOptions.View.Stats:
                RashLifetimeStats s = playerProfile.stats;
                string[] rows = { "MILES DRIVEN", "RACES COMPLETED", "HITS LANDED", "HITS RECEIVED", "WRECKS", "BUSTED" };
                string[] values = { s.milesDriven.ToString("N2"), s.racesCompleted.ToString(), s.hitsLanded.ToString(),
                    s.hitsReceived.ToString(), s.wrecks.ToString(), s.busted.ToString() };
                for (int i = 0; i < rows.Length; i++)
                {
                    TourFill(620f, 269 + i * 108, 1210f, 93f, TourPanel);
                    TourText(655f, 268 + i * 108, 850f, 93f, rows[i], 34);
                    TourText(1510f, 268 + i * 108, 300f, 93f, values[i], 43, true);
                }
                break;
            case RashOptions.View.Cheats: OptionRows(optionsMenu.CheatChoices, optionsMenu.CheatCursor,
                i => optionsMenu.CheatCursor = i); break;
            case RashOptions.View.Developer: OptionRows(optionsMenu.DeveloperChoices, optionsMenu.DevCursor,
                i => optionsMenu.DevCursor = i, 6); break;
            case RashOptions.View.Weather: OptionRows(optionsMenu.WeatherChoices, optionsMenu.WeatherCursor,
                i => optionsMenu.WeatherCursor = i); break;
            case RashOptions.View.PoliceSpawn: OptionRows(RashOptions.PoliceChoices, optionsMenu.PoliceCursor,
                i => optionsMenu.PoliceCursor = i); break;
            case RashOptions.View.Level:
                Stepper(330, RashCountryCatalog.Get(optionsMenu.Country).name, () => ProcessOptionsInput(-1, 0, false, false),
                    () => ProcessOptionsInput(1, 0, false, false));
                Stepper(485, "LEVEL " + optionsMenu.Level, () => ProcessOptionsInput(0, 1, false, false),
                    () => ProcessOptionsInput(0, -1, false, false));
                if (TourButton(645f, 665f, 760f, 90f, "APPLY LEVEL", true)) OptionSelect();
                break;
            case RashOptions.View.PostRace:
                RashPostRaceDialogue.Comment comment = RashPostRaceDialogue.Preview(optionsMenu.DialogueIndex);
                Stepper(335, comment.name, () => ProcessOptionsInput(0, -1, false, false),
                    () => ProcessOptionsInput(0, 1, false, false));
                Stepper(486, comment.outcome + " / LEVEL " + comment.level, () => ProcessOptionsInput(-1, 0, false, false),
                    () => ProcessOptionsInput(1, 0, false, false));
                if (TourButton(645f, 675f, 760f, 88f, "SHOW DIALOGUE", true)) OptionSelect();
                break;
            case RashOptions.View.CutScenes:
                Stepper(335, ((RashFinishScene.Outcome)optionsMenu.FilmCategory).ToString(),
                    () => ProcessOptionsInput(0, -1, false, false), () => ProcessOptionsInput(0, 1, false, false));
                // The variant is stored 0-based and shown 1-based, out of five.
                Stepper(486, "VARIANT " + (optionsMenu.FilmVariant + 1) + " / 5",
                    () => ProcessOptionsInput(-1, 0, false, false), () => ProcessOptionsInput(1, 0, false, false));
                if (TourButton(645f, 675f, 760f, 88f, "PLAY CUTSCENE", true)) OptionSelect();
                break;
            case RashOptions.View.Weapon:
            case RashOptions.View.DevLevel:
                bool developer = page == RashOptions.View.DevLevel;
                Stepper(380, developer ? "RIDER LEVEL " + optionsMenu.DevRaceLevel :
                    RashCombat.WeaponName(inventory.HeldWeapon), () => ProcessOptionsInput(-1, 0, false, false),
                    () => ProcessOptionsInput(1, 0, false, false));
                if (TourButton(645f, 600f, 820f, 88f, developer ? "APPLY RIDER DIFFICULTY" : "EQUIP WEAPON", true)) OptionSelect();
                break;
            case RashOptions.View.Load:
            case RashOptions.View.NewGame:
                // The load and new-game pages show only the confirm dialog and return before the
                // footer. Declining goes through OptionsBack, the same as the footer's back
                // action.
                TourDialog(page == RashOptions.View.Load ? "RESTORE SAVED GAME?" : "START A FRESH GAME?",
                    "Current progress will be replaced.", optionsMenu.LoadYes,
                    () => { optionsMenu.LoadYes = true; OptionSelect(); }, OptionsBack);
                return;
        }
        TourFooter(OptionsBack, help);
    }
    private void DrawTourSound(bool pause)
    {
        RashAudioSettings.Load();
        for (int row = 0; row < 4; row++)
        {
            int captured = row; float y = 290 + row * 103;
            if (TourButton(620f, y, 875f, 84f, RashAudioSettings.Label(row), (pause ? pauseOptionsIndex : optionsMenu.SoundCursor) == row, true))
                SelectSoundRow(pause, captured);
            if (TourButton(1510f, y, 145f, 84f, "−", false, true)) AdjustSoundRow(-1, pause, captured);
            if (TourButton(1670f, y, 145f, 84f, "+", false, true)) AdjustSoundRow(1, pause, captured);
        }
        // BACK exists only in the pause version and uses index 4, after the four channels.
        if (pause && TourButton(620f, 708f, 875f, 84f, "BACK", pauseOptionsIndex == 4, true)) ActivatePauseOption(4);
    }

    private void DrawModernPause(float w, float h)
    {
        MenuSkin.Fit(new Rect(0f, 0f, w, h));
        TourFill(0f, 0f, 1920f, 1080f, new Color(0.022f, 0.038f, 0.057f, 0.94f));
        string label = pauseControls ? "CONTROLS" : pauseOptionsPage == 1 ? "OPTIONS" :
            pauseOptionsPage == 2 ? "SOUND" : pauseOptionsPage == 3 ? "CONTROLLER" :
            pauseOptionsPage == 4 ? "GRAPHICS" : "PAUSED";
        TourText(65f, 110f, 800f, 140f, label, 86, true);
        TourFill(58f, 250f, 1802f, 4f, new Color(0.88f, 0.08f, 0.14f));
        TourText(68f, 310f, 505f, 140f, RashCountryCatalog.Get(trackIndex).name.ToUpperInvariant(), 52, true);
        if (pauseControls)
        {
            string[] map = controls.Prompts.Controls;
            // Two columns, with the left one taking the odd entry. Seven entries give four rows,
            // and entry 5 lands in column 1, row 1.
            int rows = (map.Length + 1) / 2;
            for (int i = 0; i < map.Length; i++)
                TourText(612 + (i / rows) * 620, 273 + (i % rows) * 64, 600f, 60f, map[i], 26);
        }
        else if (pauseOptionsPage == 0)
            TourRows(pauseItems, pauseIndex, ActivatePauseChoice);
        else if (pauseOptionsPage == 1)
            TourRows(pauseOptionItems, pauseOptionsIndex, ActivatePauseOption);
        else if (pauseOptionsPage == 2)
            DrawTourSound(true);
        else if (pauseOptionsPage == 3)
            TourRows(pauseControllerItems, pauseOptionsIndex, ActivatePauseOption);
        else if (pauseOptionsPage == 4)
            TourRows(RashGraphicsSettings.Items, pauseOptionsIndex, ActivatePauseOption);
        TourFooter(() =>
        {
            // Back steps out in order: the controls view first, then a pause sub-page, and only
            // then pause choice 0.
            if (pauseControls) pauseControls = false;
            else if (pauseOptionsPage != 0) HandlePauseOptionsKey(KeyCode.Escape);
            else ActivatePauseChoice(0);
        }, pauseOptionsPage == 2 || pauseOptionsPage == 4 ?
            "Left / right adjusts the selected setting" : null);
    }
    private void DrawModernControllerSetup(float w, float h)
    {
        MenuSkin.Fit(new Rect(0f, 0f, w, h));
        tourBoard.PageHeader("CONTROLLER SETUP");
        TourText(72f, 306f, 500f, 270f, controls.DeviceName, 50, true);
        // SetupPhase is 0-based and shown as steps 1 to 6.
        TourText(628f, 290f, 1180f, 100f, "STEP " + (controls.SetupPhase + 1) + " OF 6", 34, false);
        TourText(625f, 408f, 1190f, 215f, controls.SetupPrompt, 66, true);
        TourText(628f, 668f, 1190f, 88f, "Release the control between steps.", 34, false);
        TourFooter(controls.CancelSetup, "Esc    Cancel setup");
    }
    /// <summary>
    /// Legacy bikes and indexes 15 and above get -1, meaning no shop visual.
    /// </summary>
    int TrackShopVisual(int owned) { return trackLegacyBike || owned >= 15 ? -1 : owned; }
    internal bool WireframeInRace
    {
        get { return trackTestSession && screen == GameScreen.Racing; }
    }
    private void DrawTrackSetup(float width)
    {
        // The test panel appears only while racing in a test session. It is hidden in free camera
        // and on the controls view.
        if (!trackTestSession || trackView == null || screen != GameScreen.Racing || devFreeCamera || pauseControls) return;
        float panelWidth = Mathf.Min(560f, width - 12f);
        float x = width - panelWidth - 6f;
        if (GUI.Button(new Rect(x, 6f, 202f, 28f), trackSetupOpen ? "Close test setup" : "Test setup"))
        {
            trackSetupOpen = !trackSetupOpen;
            // Reset both selections from the live race each time the panel is toggled. Bike
            // indexes run from 0 to 14.
            setupBike = Mathf.Clamp(garage.OwnedBike, 0, 14);
            // Maps the current track to a test course. This is the inverse of
            // StartPreviewSelection: course 1 is the Germany test, course 2 is trackIndex 1, and
            // everything else is trackIndex 0.
            setupCourse = trackIndex == 2 ? 1 : trackIndex == 1 ? 2 : 0;
        }
        if (!trackSetupOpen) return;
        GUILayout.BeginArea(new Rect(x, 35f, panelWidth, 398f), GUI.skin.box);
        setupCourse = GUILayout.SelectionGrid(setupCourse, PreviewRoutes, 1);
        GUILayout.Space(6f);
        for (int row = 0; row < 5; row++)
        {
            GUILayout.BeginHorizontal();
            for (int column = 0; column < 3; column++)
            {
                // Column-major order, five bikes per column. Row 2 in column 1 is bike 7.
                int option = row + column * 5;
                if (GUILayout.Toggle(option == setupBike, RashBikeCatalog.Get(option).name, "Button")) setupBike = option;
            }
            GUILayout.EndHorizontal();
        }
        if (GUILayout.Button("Start race"))
        {
            trackSetupOpen = false;
            QueueCourseLoad(StartPreviewSelection);
        }
        GUILayout.Space(6f);
        if (GUILayout.Button(trackPreviewModel ? "Show sprite rider" : "Show 3D rider")) ToggleTrackPreviewModel();
        // The wireframe component is added to the road camera the first time it is switched on.
        // After that, only its enabled flag is flipped.
        bool wires = trackWireframe && trackWireframe.enabled;
        if (GUILayout.Toggle(wires, "Wireframe") != wires)
        {
            if (!trackWireframe)
            {
                trackWireframe = roadCamera.gameObject.AddComponent<RashTrackWireframe>();
                trackWireframe.Owner = this;
            }
            trackWireframe.enabled = !wires;
        }
        if (GUILayout.Button("Outfit: " + RiderAssets.OutfitName(trackOutfit))) CycleTrackPreviewOutfit();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Toggle club")) ToggleTrackPreviewClub();
        if (GUILayout.Button("Equip pipe")) EquipTrackPreviewPipe();
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }
    private void StartPreviewSelection()
    {
        if (garage.OwnedBike != setupBike) garage.Buy(setupBike);
        trackLegacyBike = false;
        trackPreviewModel = true;
        // Showing the 3D rider also installs the rival stand-up check, matching
        // ToggleTrackPreviewModel.
        race.PreviewRivalReadyToStand = TrackRivalReadyToStand;
        if (setupCourse == 1)
        {
            optionsMenu.GermanyDevMap = 3;
            optionsMenu.GermanyTestTier = 1;
            StartGermanyTest();
        }
        else
        {
            if (brazilTestLevel) ExitBrazilSceneryTest(false);
            trackIndex = setupCourse == 2 ? 1 : 0; level = 1;
            ApplyTrackTheme(); StartRace();
        }
        // The orbit camera is reset after the new race starts.
        trackCameraReady = false; trackOrbit = Vector2.zero;
    }
    public void LaunchTrackRacePreview(bool autoDrive, string captureFolder, int bike = 0,
        bool legacyBike = false, bool openShop = false, bool alpine = false)
    {
        // Set before the coroutine starts so WireframeInRace and the test panel see the session
        // from its first frame.
        trackTestSession = true;
        StartCoroutine(PrepareTrackRacePreview(autoDrive, captureFolder, bike, legacyBike, openShop, alpine));
    }
    public void ToggleTrackPreviewModel()
    {
        if (trackView == null) return;
        trackPreviewModel = !trackPreviewModel;
        // The rival stand-up check is only installed while the 3D rider is shown.
        race.PreviewRivalReadyToStand = trackPreviewModel
            ? (Func<RashRaceState.Rival, bool>)TrackRivalReadyToStand : null;
    }

    public void CycleTrackPreviewOutfit()
    {
        // The outfit cannot change while the player is down.
        if (trackView == null || race.PlayerDown > 0f) return;
        // Wraps back to outfit 0 after the last one.
        trackOutfit = (trackOutfit + 1) % RiderAssets.OutfitCount;
        DressPlayerModel();
        Debug.Log("Race preview outfit: " + RiderAssets.OutfitName(trackOutfit));
    }
}
