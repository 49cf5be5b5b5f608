using System;
using ioman;
using SyLib;

/// <summary>
/// Reads a formula, and a variable if one is given, and prints what the library makes of them.
/// Usage: example "formula" [variable]
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || args.Length > 2)
        {
            Console.Error.WriteLine("usage: example \"formula\" [variable]");
            return 2;
        }
        try
        {
            Console.WriteLine("tree:       " + Expression.Parse(args[0]));
            Console.WriteLine("simplified: " + Expression.SimplifyEx(Expression.Parse(args[0])));
            MItem prepared = Expression.Parse(args[0]);
            prepared = Expansion.Prepare(ref prepared);
            Console.WriteLine("expanded:   " + Expansion.Expand(ref prepared));
            if (args.Length == 2)
                Console.WriteLine("derivative: " + Expression.DifferentiateEx(Expression.Parse(args[0]), Expression.Parse(args[1])));
            return 0;
        }
        catch (SSException e)
        {
            Console.WriteLine(e.Message);
            return 1;
        }
    }
}
