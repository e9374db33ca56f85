using System;

public sealed class RashShop
{
    /// <summary>
    /// Pages that the showroom preview tells apart: New is the bike list, which shows the
    /// highlighted bike, and Used is the home page, which shows the class line-up and no bike.
    /// </summary>
    public static class View { public const int Used = 0, New = 1; }
    /// <summary>
    /// Indexed by upgrade, which is also the garage's upgrade bit and the RashOptions
    /// UpgradeDescriptions entry.
    /// </summary>
    public static readonly string[] UpgradeNames = { "ENGINE", "SUSPENSION", "TIRES", "ARMOR" };
    /// <summary>
    /// The upgrade page's five items zigzag over two rows: top slots 0-2 hold engine, armor and
    /// tires, bottom slots 3-4 suspension and EXIT. The map is its own inverse, so it also turns a
    /// slot back into its item.
    /// </summary>
    static readonly int[] UpgradeSlots = { 0, 3, 2, 1, 4 };

    // 0 home, 1 bikes of one class, 2 upgrades, 3 customize.
    public int Page;
    public int Category;
    public int Cursor;
    public int HomeSelection;
    public bool Confirm;
    public bool Yes;
    public string Message = "";
    public bool Purchased { get; private set; }
    /// <summary>
    /// Five bikes per class. EXIT keeps the class's last bike highlighted.
    /// </summary>
    public int SelectedBike => Category * 5 + Math.Min(Cursor, 4);

    public static int GridSlot(int item, bool upgrades) { return upgrades ? UpgradeSlots[item] : item; }

    public void Open() { Page = 0; Cursor = 0; Confirm = false; Message = ""; }

    // Returns true when the player leaves the shop.
    public bool Input(RashGarage garage, int h, int v, bool select, bool back)
    {
        Purchased = false;
        if (h != 0 || v != 0 || select || back) Message = "";
        if (Confirm)
        {
            // Any direction toggles the answer. Back or a select on NO closes the dialog.
            if (h != 0 || v != 0) Yes = !Yes;
            if (back || select) Confirm = false;
            if (!select || back || !Yes) return false;
            // A bike is bought on the bike page; on the upgrade page the cursor is the upgrade.
            Purchased = Page == 1 ? garage.Buy(SelectedBike) : garage.BuyUpgrade(Cursor);
            if (!Purchased) Message = "NOT ENOUGH CASH";
            return false;
        }
        if (back)
        {
            if (Page == 0) return true;
            Page = 0; Cursor = HomeSelection; return false;
        }
        // Home is two rows of three, the bike list two columns of three, customize one row.
        if (Page == 0) Cursor = (Cursor + h + 3 * v + 6) % 6;
        else if (Page == 1) Cursor = (Cursor + v + 3 * h + 6) % 6;
        else if (Page == 3) Cursor = (Cursor + h + v + 3) % 3;
        else if (h != 0 || v != 0)
        {
            int slot = GridSlot(Cursor, true);
            if (v != 0) slot = slot < 3 ? Math.Min(slot + 3, 4) : slot - 3;
            if (h != 0) slot = slot < 3 ? (slot + h + 3) % 3 : 3 + (slot - 3 + h + 2) % 2;
            Cursor = GridSlot(slot, true);
        }
        if (!select) return false;
        if (Page == 0)
        {
            if (Cursor == 5) return true;
            // The three classes open the bike list; UPGRADES and CUSTOMIZE open pages 2 and 3.
            HomeSelection = Cursor;
            if (Cursor < 3) Category = Cursor;
            Page = Cursor < 3 ? 1 : Cursor - 1; Cursor = 0;
            return false;
        }
        // The last item of every other page goes back home.
        if (Cursor == (Page == 1 ? 5 : Page == 2 ? 4 : 2)) { Page = 0; Cursor = HomeSelection; return false; }
        // The colour entries of page 3 are opened by the caller.
        if (Page == 3) return false;
        if (Page == 1 ? SelectedBike == garage.OwnedBike : (garage.Upgrades & 1 << Cursor) != 0)
        { Message = Page == 1 ? "YOUR BIKE" : "UPGRADE INSTALLED"; return false; }
        Confirm = true; Yes = true;
        return false;
    }
}
