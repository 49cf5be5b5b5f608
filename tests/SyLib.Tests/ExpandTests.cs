/*
 * Checks that Expansion multiplies products out over sums.
 */
using SyLib;
using Xunit;

public class ExpandTests
{
    private static string Expanded(string text)
    {
        MItem value = Expression.Parse(text);
        // Prepare runs first, and its result is what gets passed to Expand.
        value = Expansion.Prepare(ref value);
        return Expansion.Expand(ref value).ToString();
    }

    [Fact]
    public void MultipliesOutProducts()
    {
        Assert.Equal("a*c+a*d+b*c+b*d", Expanded("(a+b)*(c+d)"));
        Assert.Equal("a*c-b^2*c", Expanded("(a-b^2)*c"));
        Assert.Equal("2*x", Expanded("2/x^(-1)"));
    }

    [Fact]
    public void GivesBothOutcomesOfPlusMinusAndPercent()
    {
        // Both outcomes come first: 5±2 gives 7 and 3, and a%b gives a-b and a+b.
        Assert.Equal("sys(7,3,2,1)", Formula.Simplified("5±2"));
        Assert.Equal("sys(b,-b,2,1)", Formula.Simplified("±b"));
        Assert.Equal("sys(a-b,a+b,2,1)", Formula.Simplified("a%b"));
    }
}
