using SyLib;
using Xunit;

// LangSelection.corner_ISO is static: tests that switch it must not run beside others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Formula
{
    public static string Simplified(string text)
    {
        return Expression.SimplifyEx(Expression.Parse(text)).ToString();
    }
}
