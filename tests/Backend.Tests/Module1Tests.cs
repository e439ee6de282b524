/*
 * Checks that Module1.haj compares amounts in whole cents, so 1.239 and 1.241 both round to 124
 * cents and count as equal.
 */
using Xunit;

namespace Backend.Tests;

public class Module1Tests
{
    [Fact]
    public unsafe void CentComparisonRoundsToWholeCents()
    {
        // 0.29 * 100 is 28.999999999999996 in binary floating point
        Assert.Equal(1, Module1.haj(null, 0.29, 0.28));
        Assert.Equal(0, Module1.haj(null, 1.239, 1.241));
    }
}
