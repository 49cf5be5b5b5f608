/*
 * Checks simplification of parsed text and of trees built with the MItem operators, including
 * factoring, comparisons and the error codes.
 */
using ioman;
using SyLib;
using Xunit;

public class SimplifyTests
{
    [Fact]
    public void Simplifies()
    {
        Assert.Equal("14", Formula.Simplified("2+3*4"));
        Assert.Equal("3/2", Formula.Simplified("6/4"));
        Assert.Equal("2*x", Formula.Simplified("x+x"));
        Assert.Equal("x", Formula.Simplified("2*x-x"));
        Assert.Equal("x^3", Formula.Simplified("x*x*x"));
        Assert.Equal("x", Formula.Simplified("x^2/x"));
        // A difference of squares and a sum of cubes come out factored.
        Assert.Equal("(a-b)*(a+b)", Formula.Simplified("a^2-b^2"));
        Assert.Equal("(a+b)*(a*(a-b)+b^2)", Formula.Simplified("a^3+b^3"));
        // A comparison simplifies to 1 when it holds and to 0 when it fails.
        Assert.Equal("1", Formula.Simplified("2<3"));
        Assert.Equal("0", Formula.Simplified("2≥3"));
        Assert.Equal("a", Formula.Simplified("if(1<2,a,b)"));
        Assert.Equal("120", Formula.Simplified("5!"));
        // 1^x is left as it stands.
        Assert.Equal("1^x+1", Formula.Simplified("1^x+1"));
    }

    [Fact]
    public void ComputesWithOperatorsOnBuiltTrees()
    {
        // The operators on MItem give simplified results directly, without calling SimplifyEx.
        MItem x = new MItem("x");
        Assert.Equal("2*x", (x + x).ToString());
        Assert.Equal("0", (x - x).ToString());
        Assert.Equal("x^2", (x * x).ToString());
        Assert.Equal("1", (x / x).ToString());
        Assert.Equal("1", (x ^ 0).ToString());
        Assert.Equal("8", ((MItem)2 ^ 3).ToString());
        // Products compare equal regardless of the order of their factors.
        Assert.True(x * 2 == 2 * x);
    }

    [Fact]
    public void RaisesTheCodesError()
    {
        Assert.Equal(Error.ErrorNum11_Divergence, Assert.Throws<SSException>(() => Formula.Simplified("0^0")).Error);
        Assert.Equal(Error.ErrorNum11_Divergence, Assert.Throws<SSException>(() => Formula.Simplified("∞-∞")).Error);
        Assert.Equal(Error.ErrorNum57_DivisionByZero, Assert.Throws<SSException>(() => Formula.Simplified("x/0")).Error);
        // A factorial of a negative number raises code 66, which has no name in Error.
        Assert.Equal((Error)66, Assert.Throws<SSException>(() => Formula.Simplified("(-3)!")).Error);
    }

    [Fact]
    public void KeepsSignsOrderAndOperands()
    {
        // A comparison used as an operand keeps its brackets and is not evaluated.
        Assert.Equal("2-(x<y)", Formula.Simplified("2-(x<y)"));
        Assert.Equal("-(x<y)", Formula.Simplified("-(x<y)"));
        Assert.Equal("1/{x<y}", Formula.Simplified("1/(x<y)"));

        MItem a = new MItem("a");
        MItem b = new MItem("b");
        // Powers are not commutative, so a^b and b^a neither match nor cancel.
        Assert.False((a ^ b).MathEqual(b ^ a));
        Assert.Equal("a^b-b^a", Formula.Simplified("a^b-b^a"));
        Assert.NotEqual("1", ((a ^ b) / (b ^ a)).ToString());

        MItem inverseInfinity = new MItem("∞");
        // With Inverse set, this is 1/∞, which vanishes next to 5.
        inverseInfinity.Inverse = true;
        Assert.Equal("5", (inverseInfinity + 5).ToString());

        MItem q = -(2 * a);
        // Squaring q leaves q unchanged; the square takes both the sign and the factor 2.
        Assert.Equal("4*a^2", (q ^ 2).ToString());
        Assert.Equal("-2*a", q.ToString());

        Assert.Equal("-(a+b)*(a*(a-b)+b^2)", Formula.Simplified("-a^3-b^3"));

        // Only a whole exponent of at least 2 is factored.
        foreach (MItem power in new[] { new MItem(new MItem[0], MathMethods.NumberToString(3.5), MItemType.Operand, MItemOrigin.BuiltIn), new MItem("-5") })
        {
            // MItem.Create builds the power nodes as given, so the sum stays a + node when the
            // exponent is 3.5 or -5.
            MItem sum = MItem.Create(new[] { a, power }, "^", MItemType.Operator, MItemOrigin.BuiltIn) +
                        MItem.Create(new[] { b, power }, "^", MItemType.Operator, MItemOrigin.BuiltIn);
            Assert.Equal("+", sum.Text);
        }
    }
}
