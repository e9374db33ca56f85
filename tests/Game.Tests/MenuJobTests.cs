using UnityEngine;
using Xunit;
using static GameHarness;

// Each menu job driven from the player start with the keys a player types.
[Collection("Game")]
public class MenuJobTests
{
    static string Pref(string key) => PlayerPrefs.GetString(key);
    /// <summary>
    /// Whole rendered menu text, lines joined by newlines.
    /// </summary>
    static string Shown => GameHarness.Screen;

    [Fact]
    public void NewGameSavesAFreshCampaignAndContinueCarriesOnTheSavedOne()
    {
        // A fresh boot has no campaign, so only NEW GAME is offered.
        Boot(); Frames(5); Press(KeyCode.Return);
        Assert.Contains("NEW GAME", Shown);
        Assert.DoesNotContain("CONTINUE", Shown);
        // NEW GAME writes all three saves at once: garage with 1000 cash, player profile and
        // campaign.
        Keys("Return"); Frames(2);
        Assert.Contains("$1,000", Shown);
        Assert.Contains("\"cash\":1000", Pref("RASH_GARAGE_V1"));
        Assert.Contains("PLAYER A", Pref("RASH_PLAYER_V1"));
        Assert.True(RashSaveGame.Decode(Pref("RASH_CAMPAIGN_V1"), out _));
        SaveCampaign(5000, "RIDER");
        // CONTINUE rebuilds the garage save from the campaign, so the cash there becomes 5000.
        Start(false);
        Assert.Contains("$5,000", Shown);
        Assert.Contains("RIDER", Shown);
        Assert.Contains("\"cash\":5000", Pref("RASH_GARAGE_V1"));
    }

    [Fact]
    public void AMalformedPlayerProfileGivesTheDefaultsAndTheMenuStillOpens()
    {
        // Truncated JSON must fall back to the default profile rather than stop the menu.
        Boot(); PlayerPrefs.SetString("RASH_PLAYER_V1", "{\"name\":"); PlayerPrefs.Save();
        Start(false);
        Assert.Contains("START RACE", Shown);
        Assert.Contains("PLAYER A", Shown);
    }

    [Fact]
    public void EscapeOnTheMainMenuAsksToExitNoStaysAndYesQuits()
    {
        Start();
        // The four entries form a 2x2 grid. Right reaches BIKE SHOP, Down SELECT TRACK, and Down
        // then Right GAME OPTIONS; the key strings below rely on this.
        Assert.Contains("START RACE\nBIKE SHOP\nSELECT TRACK\nGAME OPTIONS", Shown);
        Keys("Escape");
        Assert.Contains("EXIT GAME?", Shown);
        // The prompt starts on No. RightArrow moves it to Yes, which quits with exit code 0.
        Keys("Return");
        Assert.DoesNotContain("EXIT GAME?", Shown);
        Assert.False(Engine.QuitRequested);
        Keys("Escape RightArrow Return");
        Assert.True(Engine.QuitRequested);
        Assert.Equal(0, Engine.ExitCode);
    }

    [Fact]
    public void ConfirmTrackLoadsTheCourseAndSavesTheChoice()
    {
        Start();
        Keys("DownArrow Return RightArrow");
        Assert.Contains("ISLE OF MAN\n7.0 MILES", Shown);
        Keys("LeftArrow");
        Assert.Contains("SELECT TRACK\nBRAZIL\n6.0 MILES", Shown);
        // Cleared so the Decode below proves the track confirm wrote a fresh campaign.
        PlayerPrefs.SetString("RASH_CAMPAIGN_V1", "");
        Keys("Return"); Frames(10);
        Assert.Contains("NEXT RACE\nBRAZIL", Shown);
        Assert.True(RashSaveGame.Decode(Pref("RASH_CAMPAIGN_V1"), out var saved));
        // Brazil is stored as country 0.
        Assert.Equal(0, saved.country);
        Assert.NotNull(RashCourse.Data);
    }

    [Fact]
    public void TheShopRefusesABikeTooDearSellsOneWithTradeInThenPaintAndAnUpgrade()
    {
        SaveCampaign(2000, "RIDER");
        Start(false);
        Keys("RightArrow Return Return DownArrow DownArrow Return");
        // The confirm page shows the cash left after the sale even when it is negative. The
        // purchase is then refused.
        Assert.Contains("Cash after purchase $-750", Shown);
        Assert.Contains("SHURIKEN 400  (Owned)", Shown);
        Assert.DoesNotContain("FERRUCI 850  (Owned)", Shown);
        Keys("Return");
        Assert.Contains("NOT ENOUGH CASH", Shown);
        Keys("UpArrow Return Return");
        Assert.Contains("Bike purchased.", Shown);
        Assert.Contains("\"cash\":750,\"version\":1,\"upgrades\":0,\"bike\":1", Pref("RASH_GARAGE_V1"));
        Keys("RightArrow Return Escape DownArrow Return Return Return");
        Assert.Contains("ENGINE  (Owned)", Shown);
        // ENGINE takes cash from 750 to 610, so it costs 140. The paint change lands in the player
        // profile, not the garage.
        Assert.Contains("\"cash\":610,\"version\":1,\"upgrades\":1,\"bike\":1", Pref("RASH_GARAGE_V1"));
        Assert.Contains("\"bikeColor\":1", Pref("RASH_PLAYER_V1"));
    }

    [Fact]
    public void OptionsKeepTheNameAVolumeAtZeroGraphicsVibrationAndCheats()
    {
        Start();
        // UpArrow on the first name character steps P to Q.
        Keys("DownArrow RightArrow Return Return UpArrow Return");
        Assert.Contains("NAME SAVED", Shown);
        Assert.Contains("\"name\":\"QLAYER A\"", Pref("RASH_PLAYER_V1"));
        Keys("DownArrow Return DownArrow");
        // Eleven presses pin music at 0% and store 0, never a negative value.
        for (int i = 0; i < 11; i++) Keys("LeftArrow");
        Assert.Contains("MUSIC: 0%", Shown);
        Assert.Equal(0f, PlayerPrefs.GetFloat("KICKSTAND_AUDIO_MUSIC", -1));
        Keys("Escape RightArrow DownArrow Return Return");
        Assert.Contains("VSYNC: ON", Shown);
        Assert.Equal(1, PlayerPrefs.GetInt("KICKSTAND_GRAPHICS_VSYNC"));
        Keys("Escape UpArrow UpArrow Return");
        Assert.Contains("VIBRATION    OFF", Shown);
        Assert.Contains("\"vibrationDisabled\":true", Pref("RASH_PLAYER_V1"));
        Keys("UpArrow UpArrow UpArrow Return");
        Assert.Contains("MILES DRIVEN\n0.00", Shown);
        Keys("Escape DownArrow Return Return");
        Assert.Contains("UNLIMITED MONEY: ON", Shown);
        Keys("Escape Escape");
        // 327670 is the garage's cash ceiling, which unlimited money shows.
        Assert.Contains("$327,670", Shown);
    }

    [Fact]
    public void OptionsRefuseALoadWithoutSaveThenSaveLoadAndStartANewGame()
    {
        Start();
        // With no manual save yet, a load is refused.
        Keys("DownArrow RightArrow Return UpArrow UpArrow Return RightArrow Return"); Frames(10);
        Assert.Contains("NO VALID SAVED GAME", Shown);
        Keys("UpArrow Return");
        Assert.Contains("GAME SAVED", Shown);
        Assert.True(RashSaveGame.Decode(Pref("RASH_MANUAL_SAVE_V1"), out _));
        Keys("Escape UpArrow Return DownArrow Return Return Return Escape Escape");
        // Spending after the manual save drops cash to 960. The load must bring back the saved
        // 1000.
        Assert.Contains("\"cash\":960", Pref("RASH_GARAGE_V1"));
        Keys("DownArrow Return UpArrow UpArrow Return Return");
        Assert.Contains("GAME OPTIONS", Shown);
        Keys("Return RightArrow Return"); Frames(10);
        Assert.Contains("GAME LOADED", Shown);
        Assert.Contains("\"cash\":1000", Pref("RASH_GARAGE_V1"));
        Keys("UpArrow UpArrow UpArrow UpArrow UpArrow Return RightArrow Return"); Frames(10);
        Assert.Contains("NEXT RACE", Shown);
    }

    [Fact]
    public void F5OpensControllerSetupAndF1TheControlsSheetAndBackClosesEachWithoutReachingTheMenu()
    {
        Start();
        Keys("F5");
        Assert.Contains("CONTROLLER SETUP\nUSB CONTROLLER\nSTEP 1 OF 6\nPRESS A FOR BRAKE", Shown);
        Keys("Escape F1");
        Assert.Contains("KEYBOARD CONTROLS", Shown);
        Keys("Escape");
        // Escape closes only the overlay. It must neither leave the sheet up nor open the exit
        // prompt.
        Assert.DoesNotContain("CONTROLS", Shown);
        Assert.DoesNotContain("EXIT GAME?", Shown);
        Keys("DownArrow RightArrow Return DownArrow DownArrow Return");
        Assert.Contains("STEP 1 OF 6", Shown);
    }
}
