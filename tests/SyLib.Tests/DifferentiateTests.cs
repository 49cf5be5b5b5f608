/*
 * Checks symbolic derivatives by comparing their printed text, which is built from
 * Expression.Parse and Expression.DifferentiateEx.
 */
using SyLib;
using Xunit;

public class DifferentiateTests
{
    private static string Derivative(string text, string variable)
    {
        return Expression.DifferentiateEx(Expression.Parse(text), Expression.Parse(variable)).ToString();
    }

    [Fact]
    public void Differentiates()
    {
        Assert.Equal("2*x+cos(x)", Derivative("x^2+sin(x)", "x"));
        Assert.Equal("sin(x)+x*cos(x)", Derivative("x*sin(x)", "x"));
        Assert.Equal("{x*cos(x)-sin(x)}/x^2", Derivative("sin(x)/x", "x"));
        Assert.Equal("x^x*(ln(x)+1)", Derivative("x^x", "x"));
        Assert.Equal("e^sin(x)*cos(x)", Derivative("e^sin(x)", "x"));
        Assert.Equal("cos(ln(x)/2)/{2*x}", Derivative("sin(ln(sqrt(x)))", "x"));
        // f has no rule, so the derivative stays as a diff call.
        Assert.Equal("diff(f(x),x)", Derivative("f(x)", "x"));
        Assert.Equal("-1/{x^2}", Derivative("(-1/sqrt(x))^2", "x"));
    }

    [Fact]
    public void AppliesTheRootAndElementRules()
    {
        MItem x = Expression.Parse("x");
        Assert.Equal("1/{3*x^{2/3}}", Expression.Differentiate(Expression.Parse("nthroot(x,3)"), x).ToString());
        // An element of a matrix can serve as the variable; here el(v,2) counts as a constant with
        // respect to el(v,1).
        Assert.Equal("-1", Derivative("-el(v,1)", "el(v,1)"));
        Assert.Equal("0", Derivative("el(v,2)", "el(v,1)"));
    }
}
