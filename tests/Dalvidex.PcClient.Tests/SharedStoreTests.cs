using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tests;

/// <summary>The shared library's stores, through the files the service writes and the tray reads.</summary>
[Collection("Config")]
public sealed class SharedStoreTests
{
    public SharedStoreTests()
    {
        // xUnit builds a new instance for each test, so every test starts with no stored config.
        // The "Config" collection keeps these tests from running alongside others that use the
        // same folder.
        if (Directory.Exists(DeviceIdentity.ConfigDirectory)) Directory.Delete(DeviceIdentity.ConfigDirectory, true);
    }

    [Fact]
    public void AdminPasswordIsStoredHashedAndVerified()
    {
        Assert.False(AdminPassword.IsSet());
        // With no password set, every password is rejected.
        Assert.False(AdminPassword.Verify("anything"));

        AdminPassword.Set("s3cret pass");

        Assert.True(AdminPassword.IsSet());
        Assert.True(AdminPassword.Verify("s3cret pass"));
        Assert.False(AdminPassword.Verify("s3cret"));
        // Every config file is searched: the password text appears in none of them.
        var stored = string.Concat(Directory.GetFiles(DeviceIdentity.ConfigDirectory).Select(File.ReadAllText));
        Assert.DoesNotContain("s3cret", stored);
    }

    [Fact]
    public void CafeStoreReadsBackThePosMenuAndBill()
    {
        Assert.Null(CafeStore.TryGetMenu());
        Assert.Null(CafeStore.MenuSha256);

        CafeStore.SetMenu("""
            {"items":[{"id":"7","variation_id":"large","name":"Latte","category":"Hot","price":12.5}],
             "currency_en":"EGP","currency_ar":"ج"}
            """, "menusha");
        CafeStore.SetBill("""
            {"open":true,"allow_orders":false,"limited":true,"time_cost":20,
             "lines":[{"name":"Latte","name_ar":"لاتيه","qty":2,"total":25}],"discount":5,"total":40,"currency_en":"EGP"}
            """, "billsha");

        var menu = CafeStore.TryGetMenu()!;
        var item = Assert.Single(menu.Items);
        Assert.Equal(("7", "large", "Latte", "Hot", 12.5), (item.Id, item.VariationId, item.Name, item.Category, item.Price));
        Assert.Equal("EGP", menu.CurrencyEn);
        Assert.Equal("menusha", CafeStore.MenuSha256);

        var bill = CafeStore.TryGetBill()!;
        Assert.True(bill.Open && bill.Limited && !bill.AllowOrders);
        Assert.True(bill.AllowTime); // not sent: the customer may still ask for time
        Assert.Equal((20, 5, 40), (bill.TimeCost, bill.Discount, bill.Total));
        Assert.Equal(("لاتيه", 2.0, 25.0), (bill.Lines[0].NameAr, bill.Lines[0].Qty, bill.Lines[0].Total));
        Assert.Equal("billsha", CafeStore.BillSha256);

        // An unparseable bill reads as none, while its hash is still stored.
        CafeStore.SetBill("not json", "broken");
        Assert.Null(CafeStore.TryGetBill());
        Assert.Equal("broken", CafeStore.BillSha256);
    }

    [Fact]
    public void BrandingStoreKeepsDesignNameAndLogo()
    {
        Assert.Null(BrandingStore.LogoFilePath);

        BrandingStore.SetDesign("amber");
        // Stored trimmed.
        BrandingStore.SetCafeName("  Corner Cafe ");
        BrandingStore.SetLogo([1, 2, 3], null);

        Assert.Equal("amber", BrandingStore.Design);
        Assert.Equal("Corner Cafe", BrandingStore.CafeName);
        // With null passed, the hash is computed from the logo bytes.
        Assert.Equal("039058c6f2c0cb492c533b0a4d14ef77cc0f78abccced5287d84a1a2011cfb81", BrandingStore.LogoSha256);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(BrandingStore.LogoFilePath!));

        // A null design falls back to the default and leaves the cafe name alone.
        BrandingStore.SetDesign(null);
        BrandingStore.ClearLogo();

        Assert.Equal(BrandingStore.DefaultDesign, BrandingStore.Design);
        Assert.Equal("Corner Cafe", BrandingStore.CafeName);
        Assert.Null(BrandingStore.LogoFilePath);
        Assert.Null(BrandingStore.LogoSha256);
    }

    [Fact]
    public void DeviceIdIsMintedOnceAndKept()
    {
        // The folder was just deleted, so no id exists yet.
        Assert.Null(DeviceIdentity.TryLoad());

        var minted = DeviceIdentity.LoadOrMint();

        Assert.False(string.IsNullOrWhiteSpace(minted));
        Assert.Equal(minted, DeviceIdentity.TryLoad());
        Assert.Equal(minted, DeviceIdentity.LoadOrMint());
    }
}
