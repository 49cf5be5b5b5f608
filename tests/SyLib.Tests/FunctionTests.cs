/*
 * Checks exact values, identities and sign rules of the built-in functions by comparing simplified
 * text, including one run in degrees.
 */
using ioman;
using SyLib;
using Xunit;

public class FunctionTests
{
    [Fact]
    public void GivesExactValues()
    {
        // An angle that is a known fraction of π gives an exact fraction, with no decimal.
        Assert.Equal("1/2", Formula.Simplified("sin(π/6)"));
        Assert.Equal("-1/2", Formula.Simplified("sin(-π/6)"));
        Assert.Equal("1/2", Formula.Simplified("cos(π/3)"));
        Assert.Equal("1", Formula.Simplified("tg(π/4)"));
        Assert.Equal("1", Formula.Simplified("ctg(π/4)"));
        Assert.Equal("π/6", Formula.Simplified("arcsin(1/2)"));
        Assert.Equal("π/3", Formula.Simplified("arccos(1/2)"));
        Assert.Equal("π/4", Formula.Simplified("arctg(1)"));
        Assert.Equal("1", Formula.Simplified("ln(e)"));
        Assert.Equal("2", Formula.Simplified("lg(100)"));
        Assert.Equal("1", Formula.Simplified("log(x,x)"));
        // An exponential and a logarithm cancel, as do a square root and a square.
        Assert.Equal("x", Formula.Simplified("e^ln(x)"));
        Assert.Equal("x", Formula.Simplified("sqrt(x)^2"));
        Assert.Equal("3", Formula.Simplified("abs(-3)"));
        Assert.Equal("1", Formula.Simplified("mod(7,3)"));
        Assert.Equal("257/100", Formula.Simplified("round(2.567,2)"));
        Assert.Equal("2", Formula.Simplified("trunc(2.7)"));
        Assert.Equal("mat(2,3,2,1)", Formula.Simplified("numden(2/3)"));
        Assert.Equal("b", Formula.Simplified("if(2<1,a,b)"));
        Assert.Equal("sh(x)", Formula.Simplified("sh(x)"));
        // The Pythagorean identity and arcsin+arccos=π/2 are recognised across a sum.
        Assert.Equal("1", Formula.Simplified("sin(x)^2+cos(x)^2"));
        Assert.Equal("π/2", Formula.Simplified("arcsin(x)+arccos(x)"));
        Assert.Equal("1", Formula.Simplified("tg(x)*ctg(x)"));
        // The tangent of π/2 raises ErrorNum11_Divergence rather than returning a value.
        Assert.Equal(Error.ErrorNum11_Divergence, Assert.Throws<SSException>(() => Formula.Simplified("tg(π/2)")).Error);
        // corner_ISO is static, so the finally block restores radians; without that, later tests
        // would read their angles in degrees.
        LangSelection.corner_ISO = CornerType.DEG;
        try
        {
            Assert.Equal("1/2", Formula.Simplified("sin(30)"));
            Assert.Equal("1/2", Formula.Simplified("cos(60)"));
            // In radians, the same value comes out as {2*π}/3, as the next test shows.
            Assert.Equal("120", Formula.Simplified("arccos(-1/2)"));
        }
        finally
        {
            LangSelection.corner_ISO = CornerType.RAD;
        }
    }

    [Fact]
    public void KeepsSignsAndInversesOfArguments()
    {
        Assert.Equal("{2*π}/3", Formula.Simplified("arccos(-1/2)"));
        // A negated argument of arccos or arcctg is moved out as π minus the function.
        Assert.Equal("π-arccos(x)", Formula.Simplified("arccos(-x)"));
        Assert.Equal("π-arccos(1/3)", Formula.Simplified("arccos(-1/3)"));
        Assert.Equal("π-arcctg(2)", Formula.Simplified("arcctg(-2)"));
        Assert.Equal("sqrt(sin(x))+sqrt(cos(x))", Formula.Simplified("sqrt(sin(x))+sqrt(cos(x))"));
        // These identities apply to the functions themselves and not to their reciprocals.
        Assert.NotEqual("1", Formula.Simplified("1/sin(x)^2+1/cos(x)^2"));
        Assert.NotEqual("π/2", Formula.Simplified("1/arcsin(x)+1/arccos(x)"));
        Assert.NotEqual("π/2", Formula.Simplified("1/arctg(x)+1/arcctg(x)"));
        Assert.Equal("tg(x)/ctg(x)", Formula.Simplified("tg(x)/ctg(x)"));
        Assert.Equal("abs(1/{-3+x})", Formula.Simplified("abs(1/(x-3))"));
        Assert.Equal("trunc(1/{-3+x})", Formula.Simplified("trunc(1/(x-3))"));
        Assert.Equal("0", Formula.Simplified("x*trunc(1/4)"));
        // The last constructor argument, true, makes this operand give -2 where 2.5 would give 2,
        // so truncation goes toward zero.
        Assert.Equal("-2", Expression.Trunc(new MItem(new MItem[0], MathMethods.NumberToString(2.5), MItemType.Operand, MItemOrigin.BuiltIn, true)).ToString());
        // A power or a reciprocal inside ln or lg becomes a factor outside it, but a negative
        // factor stays inside.
        Assert.Equal("-2*ln(x)", Formula.Simplified("ln(x^-2)"));
        Assert.Equal("-ln(x*y)", Formula.Simplified("ln(1/(x*y))"));
        Assert.Equal("-1", Formula.Simplified("ln(1/e)"));
        Assert.Equal("-1", Formula.Simplified("lg(1/10)"));
        Assert.Equal("ln(-2*x)", Formula.Simplified("ln(-2*x)"));
        Assert.Equal("lg(-x*y)", Formula.Simplified("lg(-x*y)"));
        Assert.Equal("2/3", Formula.Simplified("abs((3/2)^-1)"));
        Assert.Equal("2/3", Formula.Simplified("abs(-2/3)"));
        // A2t turns f(2,π/2) into an expression that simplifies to 2*i.
        Assert.Equal("2*i", Expression.SimplifyEx(Expression.A2t(Expression.Parse("f(2,π/2)"))).ToString());
    }
}
