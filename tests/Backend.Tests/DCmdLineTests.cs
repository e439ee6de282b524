/*
 * Checks that DCmdLine splits each argument at its first colon, finds names regardless of case or
 * a leading slash or dashes, and returns empty text for flags and missing names.
 */
using Quanedex.Common;
using Xunit;

namespace Backend.Tests;

public class DCmdLineTests
{
    [Fact]
    public void SplitsNameAndValueAtTheFirstColon()
    {
        var cmd = new DCmdLine(new[] { "/db:C:\\x", "--debug", "/id:42" });
        Assert.Equal("C:\\x", cmd.GetParamString("DB"));
        Assert.True(cmd.ParamExists("debug"));
        Assert.Equal("", cmd.GetParamString("debug"));
        Assert.Equal(42, cmd.GetParamInt("id"));
        Assert.Equal("", cmd.GetParamString("missing"));
    }
}
