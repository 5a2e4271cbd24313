using Xunit;

public class KzCalTests
{
    // COM activation doesn't exist under Mono, so the usage path is the one kzcal path that runs here.
    [Theory]
    [InlineData()]
    [InlineData("today")]
    public void UsageErrorExitsTwo(params string[] args)
    {
        var (code, output, err) = Helper.Run("kzcal", args);
        Assert.Equal(2, code);
        Assert.Equal("", output);
        Assert.StartsWith("usage: kzcal status | kzcal busy", err);
    }
}
