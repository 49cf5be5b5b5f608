/*
 * Checks the tree that Expression.Parse builds, its printed form, and which texts are refused.
 * Decimals such as 2.5 are read only where LangSelection.sep is a point, and arguments are split
 * only where LangSelection.fun is a comma.
 */
using ioman;
using SyLib;
using Xunit;

public class ParseTests
{
    [Fact]
    public void ParsesAndPrintsTheTree()
    {
        // The prefix minus becomes the root node, with the power as its only child.
        MItem minus = Expression.Parse("-x^2");
        Assert.Equal("-", minus.Text);
        Assert.Single(minus.Items);
        Assert.Equal("^", minus[0].Text);
        Assert.Equal("-x^2", minus.ToString());

        // ^ groups from the right, and subtraction from the left.
        Assert.Equal("2^{3^2}", Expression.Parse("2^3^2").ToString());
        Assert.Equal("(a-b)-c", Expression.Parse("a-b-c").ToString());
        Assert.Equal("2*3!", Expression.Parse("2 * 3!").ToString());
        Assert.Equal("5/2+π*∞", Expression.Parse("2.5+π*∞").ToString());
        // Decimals are printed as fractions: 0.0000125 is 1/80000.
        Assert.Equal("1/80000", Expression.Parse("0.0000125").ToString());

        // A prefix minus binds tighter than * / and looser than ^.
        Assert.Equal("2", Formula.Simplified("2^-1*4"));
        // Here -2 is one factor of the product, so the quotient works out to -2*x.
        Assert.Equal("-2*x", Formula.Simplified("x/-2*4"));
        Assert.Equal("e^{-x}*sin(x)", Expression.Parse("e^-x*sin(x)").ToString());

        // A power or quotient under ^ or / keeps its brackets.
        Assert.Equal("(x^2)^3", Expression.Parse("(x^2)^3").ToString());
        Assert.Equal("(x/2)^2", Expression.Parse("(x/2)^2").ToString());
        Assert.Equal("x/(y/z)", Expression.Parse("x/(y/z)").ToString());
        Assert.Equal("-(x^3)^3", Formula.Simplified("(-x^3)^3"));

        // Each argument of a call becomes one item.
        MItem call = Expression.Parse("f(a+b,c,2)");
        Assert.Equal(MItemType.Function, call.Type);
        Assert.Equal(3, call.Items.Length);
        Assert.Equal("f(a+b,c,2)", call.ToString());

        MMatrix matrix = Assert.IsType<MMatrix>(Expression.Parse("mat(1,2,3,4,2,2)"));
        Assert.Equal(2, matrix.Rows);
        // The indexer counts from zero, so [1,0] is row 2, column 1.
        Assert.Equal("3", matrix[1, 0].ToString());
    }

    [Fact]
    public void RefusesMalformedText()
    {
        // Each text breaks a rule of ToPostfix: a name right after a number, an empty argument
        // list, an unclosed or unopened bracket, a trailing operator, a separator outside a call,
        // or an unknown character.
        foreach (string text in new[] { "2x", "sin()", "(a", "a)", "a+", "a,b", "3 $ 4" })
            Assert.Throws<SSException>(() => Expression.Parse(text));
    }
}
