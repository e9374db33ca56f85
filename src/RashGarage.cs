using System;
using UnityEngine;

public sealed class RashGarage
{
    public const string SaveKey="RASH_GARAGE_V1";
    public const int MaxCash=327670;
    [Serializable] public sealed class SaveData
    {
        public int bike,upgrades,version = 1;
        public int cash = 1000;
    }
    public sealed class Receipt { public string Label; public int Delta, Cash; }
    readonly bool persist; SaveData state; string lastRace;
    public Receipt LastReceipt { get; private set; }
    /// <summary>
    /// The JSON round trip returns a copy, so callers cannot alter live state.
    /// </summary>
    public SaveData Export(){return JsonUtility.FromJson<SaveData>(JsonUtility.ToJson(state));}
    public void Store(){Changed();}
    public int Version { get; private set; }
    public bool UnlimitedMoney { get; set; }
    /// <summary>
    /// With unlimited money, buying never deducts and Cash always reports the cap.
    /// </summary>
    public int Cash { get { return UnlimitedMoney ? MaxCash : state.cash; } }
    public int OwnedBike { get { return state.bike; } }
    public int Upgrades { get { return state.upgrades; } }
    public RashBikeCatalog.Bike Bike { get { return RashBikeCatalog.Get(OwnedBike); } }
    public RashBikeCatalog.Stats Stats { get; private set; }
    /// <summary>
    /// Half the price, rounded down to a multiple of 10. 12345 gives 6170.
    /// </summary>
    public int TradeIn { get { return Bike.price / 10 / 2 * 10; } }
    public float CrashDamageScale { get { return (Upgrades & 8) == 0 ? 1f : .75f; } }
    public RashGarage(bool persist=false, SaveData initial=null)
    {
        this.persist = persist;
        // Copies the initial data so the caller's object is never shared.
        if (initial != null) state = JsonUtility.FromJson<SaveData>(JsonUtility.ToJson(initial));
        else if (persist && PlayerPrefs.HasKey(SaveKey))
            try { state = JsonUtility.FromJson<SaveData>(PlayerPrefs.GetString(SaveKey)); }
            catch { state = null; }
        // A failed parse or a different version falls back to the defaults: bike 0 and 1000 cash.
        if (state == null || state.version != 1) state = new SaveData();
        state.cash = Mathf.Clamp(state.cash, 0, MaxCash);
        state.bike = Mathf.Clamp(state.bike, 0, 14);
        // Only the four upgrade bits survive.
        state.upgrades &= 15;
        Stats = RashBikeCatalog.Build(OwnedBike, Upgrades);
    }
    void Changed()
    {
        // Version rises on every change so observers can detect it. Stats must be rebuilt whenever
        // the bike or the upgrades change.
        ++Version; Stats = RashBikeCatalog.Build(OwnedBike, Upgrades);
        if (persist) { PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(state)); PlayerPrefs.Save(); }
    }
    /// <summary>
    /// The trade-in of the current bike counts toward the price, and the owned bike cannot be
    /// bought again.
    /// </summary>
    public bool CanBuy(int bike) { return bike >= 0 && bike < 15 && bike != OwnedBike && Cash + TradeIn >= RashBikeCatalog.Get(bike).price; }
    public bool Buy(int bike)
    {
        if (!CanBuy(bike)) return false;
        if (!UnlimitedMoney) state.cash = Cash + TradeIn - RashBikeCatalog.Get(bike).price;
        // A new bike always starts with no upgrades.
        state.bike = bike; state.upgrades = 0; Changed(); return true;
    }
    public bool BuyUpgrade(int upgrade)
    {
        int bit = 1 << upgrade; int price;
        if (upgrade < 0 || upgrade > 3 || (Upgrades & bit) != 0 || Cash < (price = RashBikeCatalog.UpgradePrice(OwnedBike, upgrade))) return false;
        if (!UnlimitedMoney) state.cash -= price;
        state.upgrades |= bit; Changed(); return true;
    }
    public Receipt Settle(string raceId, int place, int level, bool finished, string reason)
    {
        // Repeating the same race id returns the earlier receipt without paying or charging again.
        // Only the latest race is remembered, and not across saves.
        if (lastRace == raceId) return LastReceipt;
        lastRace = raceId;
        int delta = finished ? RashBikeCatalog.Prize(place, level) :
            reason == "BUSTED" ? -Mathf.Clamp(level, 1, 5) * 200 : -(Bike.price / 10 * 10 / 100) * 10;
        int before = Cash;
        if (!UnlimitedMoney) state.cash = Mathf.Clamp(Cash + delta, 0, MaxCash);
        // Delta is the change actually applied after clamping, so it can be smaller than the prize
        // or charge, and it is zero with unlimited money.
        LastReceipt = new Receipt { Label = finished ? "PRIZE" : reason == "BUSTED" ? "FINE" : "REPAIRS", Delta = Cash - before, Cash = Cash };
        Changed(); return LastReceipt;
    }
}
