using Xunit;

[Collection("CSV")]
public class CSVTests
{
    [Fact]
    public void ReadsOneValueOfEachCellType()
    {
        Assert.Equal("빨간 물약", CSV.GetString(5001, ITEM_POTION.Name));
        Assert.Equal("빨간 물약", CSV.Get<string>(5001, ITEM_POTION.Name));
        Assert.Equal(100, CSV.GetInt(5001, ITEM_POTION.Price));
        Assert.Equal(1.5f, CSV.GetFloat(5001, ITEM_POTION.Power));
        Assert.Equal(1.5, CSV.GetDouble(5001, ITEM_POTION.Power));
        Assert.Equal("Heals a little.", CSV.GetString(5001, ITEM_POTION.Desc));
        Assert.Equal("Heals a little.", CSV.Get<string>(5001, ITEM_POTION.Desc));
    }
}
