using System.Text.RegularExpressions;

namespace DorvoTix.Tests;

public class JobTests
{
    [Fact]
    public void DeviceIsCreatedOnceAndPrinted()
    {
        using var sandbox = new Sandbox();
        var first = sandbox.Json("device").GetProperty("device").GetString();
        Assert.Matches(new Regex("^[0-9a-f]{32}$"), first);
        Assert.Equal(first, sandbox.Json("device").GetProperty("device").GetString());
    }
}
