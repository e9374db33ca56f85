using UnityEngine;
using Xunit;

// The rules under the menu jobs: the shop and garage, the save envelope, the options pages and settings.
[Collection("Game")]
public class MenuRuleTests
{
    /// <summary>
    /// True when the input leaves the shop, as the closing steps of each test check.
    /// </summary>
    static bool Step(RashShop shop, RashGarage garage, int h = 0, int v = 0, bool select = false, bool back = false) => shop.Input(garage, h, v, select, back);

    [Fact]
    public void TheShopSellsThroughTheGarageWithTradeInAndRefusesShortCash()
    {
        GameHarness.Boot();
        // A garage built with true reads and writes RashGarage.SaveKey, checked after the sale.
        var garage = new RashGarage(true, new RashGarage.SaveData { cash = 2000 });
        var shop = new RashShop();
        shop.Open();
        Step(shop, garage, select: true); Step(shop, garage, select: true);
        Assert.Equal((1, "YOUR BIKE", false), (shop.Page, shop.Message, shop.Confirm));
        Step(shop, garage, v: 1); Step(shop, garage, v: 1); Step(shop, garage, select: true); Step(shop, garage, select: true);
        // A refused sale leaves cash at 2000 and sets no purchase.
        Assert.Equal(("NOT ENOUGH CASH", false, 2000), (shop.Message, shop.Purchased, garage.Cash));
        Step(shop, garage, v: -1); Step(shop, garage, select: true); Step(shop, garage, h: 1); Step(shop, garage, select: true);
        Step(shop, garage, select: true); Step(shop, garage, back: true);
        // Back from the confirm cancels it with nothing owned or paid.
        Assert.Equal((false, 0, 2000), (shop.Confirm, garage.OwnedBike, garage.Cash));
        Step(shop, garage, select: true); Step(shop, garage, select: true);
        // The trade-in sale takes 2000 to 750 and leaves a trade-in value of 750.
        Assert.Equal((true, 1, 750, 750), (shop.Purchased, garage.OwnedBike, garage.Cash, garage.TradeIn));
        Assert.Contains("\"cash\":750", PlayerPrefs.GetString(RashGarage.SaveKey));
        Step(shop, garage, back: true); Step(shop, garage, v: 1); Step(shop, garage, select: true);
        Step(shop, garage, select: true); Step(shop, garage, select: true); Step(shop, garage, select: true);
        Assert.Equal((1, 610, "UPGRADE INSTALLED"), (garage.Upgrades, garage.Cash, shop.Message));
        Step(shop, garage, h: 1); Step(shop, garage, select: true); Step(shop, garage, select: true);
        Assert.Equal((3, "NOT ENOUGH CASH", 610), (shop.Cursor, shop.Message, garage.Cash));
        Assert.False(Step(shop, garage, back: true));
        // The first back returns to the shop's root page. Only the second leaves.
        Assert.True(Step(shop, garage, back: true));
    }

    [Fact]
    public void ShopCursorsWrapOverEachPagesGrid()
    {
        var garage = new RashGarage();
        var shop = new RashShop();
        // Up from slot 0 wraps to 3 on the root grid.
        Step(shop, garage, v: -1);
        Assert.Equal(3, shop.Cursor);
        Step(shop, garage, h: -1); Step(shop, garage, h: -1); Step(shop, garage, h: -1);
        Assert.Equal(0, shop.Cursor);
        Step(shop, garage, v: 1); Step(shop, garage, select: true); Step(shop, garage, h: 1);
        // Page 2 has five slots. Down from 3 gives 4, and from 4 wraps back to 3.
        Assert.Equal((2, 3), (shop.Page, shop.Cursor));
        Step(shop, garage, v: 1);
        Assert.Equal(4, shop.Cursor);
        Step(shop, garage, v: 1);
        Assert.Equal(3, shop.Cursor);
        // Mapping a slot twice with true gives the slot back, for slots 0 to 4.
        for (int i = 0; i < 5; i++) Assert.Equal(i, RashShop.GridSlot(RashShop.GridSlot(i, true), true));
        Step(shop, garage, back: true); Step(shop, garage, h: -1); Step(shop, garage, select: true);
        Step(shop, garage, v: 1); Step(shop, garage, v: 1);
        Assert.Equal((1, 2, 12), (shop.Page, shop.Cursor, shop.SelectedBike));
        Step(shop, garage, h: 1);
        Assert.Equal((5, 14), (shop.Cursor, shop.SelectedBike));
        Step(shop, garage, select: true);
        Assert.Equal((0, 2), (shop.Page, shop.Cursor));
        Step(shop, garage, h: 1); Step(shop, garage, h: 1); Step(shop, garage, h: 1);
        Assert.True(Step(shop, garage, select: true));
    }

    [Fact]
    public void TheGarageLoadsOnlyInRangeSavesAndUnlimitedMoneyNeitherChargesNorForgetsTheCash()
    {
        GameHarness.Boot();
        // Loading clamps each field: cash 999999 to 327670, bike 20 to 14, upgrades 31 to 15 (four
        // bits), negatives to 0. Version 2 is ignored, giving the defaults 1000, 0, 0.
        foreach (var (saved, cash, bike, upgrades) in new[] { ("{\"version\":1,\"cash\":999999,\"bike\":20,\"upgrades\":31}", 327670, 14, 15),
            ("{\"version\":1,\"cash\":-5,\"bike\":-1,\"upgrades\":2}", 0, 0, 2), ("{\"version\":2,\"cash\":5}", 1000, 0, 0) })
        {
            PlayerPrefs.SetString(RashGarage.SaveKey, saved);
            var loaded = new RashGarage(true);
            Assert.Equal((cash, bike, upgrades), (loaded.Cash, loaded.OwnedBike, loaded.Upgrades));
        }
        var garage = new RashGarage(false, new RashGarage.SaveData { cash = 100, upgrades = 3 });
        // Upgrade slots are 0 to 3. Slot 1 is already set in mask 3, and bike 15 is past the last
        // bike, 14.
        Assert.False(garage.BuyUpgrade(4) || garage.BuyUpgrade(-1) || garage.BuyUpgrade(1) || garage.CanBuy(15));
        garage.UnlimitedMoney = true;
        Assert.True(garage.Buy(14) && garage.BuyUpgrade(3));
        // While unlimited is on, cash reads 327670 and upgrades read 8, slot 3 alone. Turning it
        // off shows the real 100 again.
        Assert.Equal((327670, 14, 8), (garage.Cash, garage.OwnedBike, garage.Upgrades));
        garage.UnlimitedMoney = false;
        Assert.Equal(100, garage.Cash);
    }

    [Fact]
    public void TheSaveEnvelopeRoundTripsAndRejectsATamperedOrOutOfRangeGame()
    {
        var game = new RashSaveGame.Snapshot { country = 2, level = 3, weapon = 1, weaponUsesTracked = true, weaponUses = -1, adviserGrudge = 2,
            garage = new RashGarage.SaveData { cash = 4321, bike = 7, upgrades = 5 }, player = new RashPlayerProfile { name = " ", bikeColor = 40 } };
        string text = RashSaveGame.Encode(game);
        Assert.True(RashSaveGame.Decode(text, out var back));
        Assert.Equal((2, 3, 1, 4321, 7, 5, 2), (back.country, back.level, back.weapon, back.garage.cash, back.garage.bike, back.garage.upgrades, back.adviserGrudge));
        Assert.Equal(("PLAYER A", 14), (back.player.name, back.player.bikeColor));
        // Changing one digit breaks the envelope. Decode then fails and yields null.
        Assert.False(RashSaveGame.Decode(text.Replace("4321", "4322"), out back));
        Assert.Null(back);
        Assert.False(RashSaveGame.Decode("", out _));
        game.weaponUses = 0;
        // With uses tracked, -1 decodes but 0 is rejected.
        Assert.False(RashSaveGame.Decode(RashSaveGame.Encode(game), out _));
        game.weaponUsesTracked = false; game.level = 6;
        Assert.False(RashSaveGame.Decode(RashSaveGame.Encode(game), out _));
        game.level = 5; game.garage.cash = 327671;
        // Unlike the garage loader, Decode rejects cash above 327670 instead of clamping it.
        Assert.False(RashSaveGame.Decode(RashSaveGame.Encode(game), out _));
    }

    [Fact]
    public void OptionsPagesWrapTheirChoicesAndActOnlyOnYes()
    {
        var options = new RashOptions();
        var player = new RashPlayerProfile { name = "RIDER" };
        // Returns the action the page asks for, or null when there is none.
        string Input(int h = 0, int v = 0, bool select = false, bool back = false) => options.Input(player, new RashInventory(), h, v, select, back);
        Input(v: -1);
        // Twelve entries in two columns of six. Up from 0 wraps to 11, and Right from 11 wraps to
        // 5.
        Assert.Equal(11, options.Cursor);
        Input(h: 1);
        Assert.Equal(5, options.Cursor);
        options.Cursor = 0; Input(select: true); Input(h: -1);
        // The draft is padded to ten characters. Left from character 0 wraps to 9.
        Assert.Equal((RashOptions.View.Name, "RIDER     ", 9), (options.Page, options.Draft, options.Character));
        Input(back: true);
        Assert.Equal((RashOptions.View.Root, "NAME CHANGE CANCELLED", "RIDER"), (options.Page, options.Message, player.name));
        options.Page = RashOptions.View.Name; options.Draft = "A"; options.Character = 0;
        Input(v: 1);
        Assert.Equal(' ', options.Draft[0]);
        // Below A comes a blank, then '+'.
        Input(v: 1);
        Assert.Equal('+', options.Draft[0]);
        // A draft of only blanks saves as the default PLAYER A.
        Input(v: -1); Assert.Equal("profile", Input(select: true));
        Assert.Equal(("PLAYER A", "NAME SAVED"), (player.name, options.Message));
        options.Page = RashOptions.View.BikeColor;
        // Colour changes are returned as profile at once. Left wraps to 14.
        Assert.Equal("profile", Input(h: -1));
        Assert.Equal(14, player.bikeColor);
        Assert.Null(Input());
        Assert.Equal(("profile", RashOptions.View.Root), (Input(select: true), options.Page));
        options.Cursor = 10; Input(select: true);
        // The load confirm starts on No. Selecting No returns null and goes back to the root.
        Assert.Equal((RashOptions.View.Load, false), (options.Page, options.LoadYes));
        Assert.Null(Input(select: true));
        Assert.Equal(RashOptions.View.Root, options.Page);
        Input(select: true); Input(v: 1);
        Assert.Equal("load", Input(select: true));
        options.Cursor = 5; Input(select: true); Input(h: 1);
        Assert.Equal("newgame", Input(select: true));
        options.Page = RashOptions.View.Level;
        Input(v: 1); Input(h: -1);
        // Down from level 1 wraps to 5.
        Assert.Equal((5, 6), (options.Level, options.Country));
        Input(v: -1);
        Assert.Equal(1, options.Level);
        Assert.Equal("level", Input(select: true));
        Assert.Equal((RashOptions.View.Cheats, "DEBUG LEVEL SELECTED"), (options.Page, options.Message));
        Input(back: true);
        Assert.Equal("exit", Input(back: true));
    }

    [Fact]
    public void VolumesAndGraphicsSettingsStayInTheirRangesAndAreKept()
    {
        GameHarness.Boot();
        // Music is clamped at 0 and master at 100%. Music is stored under both music keys.
        RashAudioSettings.Adjust(1, -1f); RashAudioSettings.Adjust(1, -0.05f); RashAudioSettings.Adjust(0, 0.05f);
        Assert.Equal(("MUSIC: 0%", "MASTER VOLUME: 100%"), (RashAudioSettings.Label(1), RashAudioSettings.Label(0)));
        Assert.Equal((0f, 0f, 1f), (PlayerPrefs.GetFloat("KICKSTAND_AUDIO_MUSIC"), PlayerPrefs.GetFloat("KICKSTAND_AUDIO_MUSIC_V2"), PlayerPrefs.GetFloat("KICKSTAND_AUDIO_MASTER")));
        RashGraphicsSettings.Change(4, -1);
        Assert.Equal((3, "WORLD RESOLUTION: 1440P"), (PlayerPrefs.GetInt(RashGraphicsSettings.ResolutionKey), RashGraphicsSettings.ResolutionLabel));
        RashGraphicsSettings.Change(4);
        // Resolution steps forward from 3, its last value, and wraps to 0.
        RashGraphicsSettings.Change(5, -1);
        Assert.Equal((0, "ANTIALIASING: OFF"), (PlayerPrefs.GetInt(RashGraphicsSettings.ResolutionKey), RashGraphicsSettings.AntialiasingLabel));
        RashGraphicsSettings.Change(0);
        // Turning vsync on also sets QualitySettings.vSyncCount to 1.
        Assert.Equal((true, 1, "VSYNC: ON"), (RashGraphicsSettings.VSyncEnabled, QualitySettings.vSyncCount, RashGraphicsSettings.Label));
    }
}
