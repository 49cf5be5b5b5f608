/*
 * Parses infix text into MItem trees and rewrites those trees symbolically: it differentiates
 * them, simplifies them, and builds or takes apart matrices. Parsing works through the Push
 * overrides and PushFromStack, which the base Conversion uses when Parse runs ToPostfix. Leaves go
 * on the result stack, and operators, functions and brackets wait on the operator stack until they
 * are popped into finished nodes. SimplifyEx and DifferentiateEx both run Expansion.Prepare and
 * then Simplify, and both finish with RestoreSqrtAndNthroot, which turns reciprocal powers back
 * into roots. Simplify dispatches on node type to SimplifyOperator and SimplifyFunction, which
 * simplify children and then call the named helpers and the known-angle tables, whose angles
 * follow the unit from GetCorner180. Many steps change the Items, Negative and Inverse of the
 * nodes they are given instead of building new ones.
 */
using System;
using ioman;
namespace SyLib {

/// <summary>
/// Represents the Expression class.
/// </summary>
public class Expression : Conversion
{
    /// <summary>
    /// The parser declares no fields of its own. The stacks, stk and prior used below come from
    /// Conversion, so each Parse call starts from a new instance.
    /// </summary>
    public Expression()
    {
    }

    /// <summary>
    /// Pushes the operand.
    /// </summary>
    /// <param name="value">The value.</param>
    protected override void PushOperand(ref string value)
    {
        // An operand goes straight onto the output stack as a finished leaf. Only operators,
        // functions and brackets wait on the operator stack.
        result.Push(new MItem(value));
    }

    /// <summary>
    /// Pushes the operator.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="child">The child.</param>
    protected override void PushOperator(ref string value, int child)
    {
        // The operator gets child empty slots. PushFromStack later pops exactly that many finished
        // operands from the output stack into them, so child must equal the number of operands the
        // operator takes.
        stack.Push(new MItem(new MItem[child], value, MItemType.Operator, MItemOrigin.BuiltIn, false, false));
    }

    /// <summary>
    /// Pushes the function.
    /// </summary>
    /// <param name="value">The value.</param>
    protected override void PushFunction(ref string value)
    {
        // A function starts with a single argument slot and Origin Undefined. When its closing
        // bracket is handled, PushFromStack grows the slot array to the argument count taken from
        // stk.
        stack.Push(new MItem(new MItem[1], value, MItemType.Function, MItemOrigin.Undefined, false, false));
    }

    /// <summary>
    /// Pushes the bracket.
    /// </summary>
    /// <param name="value">The value.</param>
    protected override void PushBracket(ref string value)
    {
        // The bracket node only marks a position on the operator stack. PushFromStack builds tree
        // nodes only for functions and operators, so its one slot is never filled.
        stack.Push(new MItem(new MItem[1], value, MItemType.Bracket, MItemOrigin.BuiltIn, false, false));
    }

    /// <summary>
    /// Pushes from stack.
    /// </summary>
    protected override void PushFromStack()
    {
        // The top of the operator stack is removed, and item1 is the node now under it. item1 is
        // null once the stack is empty, which is why each later use of item1 first checks
        // stack.Count.
        MItem item = (MItem)stack.Pop();
        MItem item1 = stack.Count > 0 ? (MItem)stack.Peek() : null;

        if (item.Type == MItemType.Bracket && stack.Count > 0 && item1.Type == MItemType.Function)
        {
            // A bracket that closes directly over a function sets that function's real argument
            // count. The number popped from stk, minus the slots the function already has, is
            // appended as empty slots. For f(a, b, c), with one slot and 3 popped, two slots are
            // added, making three.
            item1.Items = SyLib.MItem.ItemsAddRange(item1.Items, new SyLib.MItem[(int)stk.Pop() - item1.Items.Length]);
        }
        // Brackets only mark positions, so they are dropped here without becoming nodes.
        if (item.Type == MItemType.Function || item.Type == MItemType.Operator)
        {
            MItem[] items = new MItem[item.Items.Length];

            // Operands come off the output stack in reverse, so filling from the last slot down
            // restores their left-to-right order. For a - b, b is popped into items[1] and then a
            // into items[0].
            for (int i = items.Length - 1; i >= 0; i--)
                items[i] = (MItem)result.Pop();

            // A prefix minus that opens a product or quotient is the sign of the whole of it, as
            // MItem's * keeps a sign: -1/2 is -(1/2), of the same value as (-1)/2.
            if (items.Length == 2 && Priority(item.Text) == Priority("*") && items[0].Text == "-" && items[0].Items.Length == 1)
            {
                // Traced for -1/2: items[0] is the prefix minus holding 1, and items[1] is 2. The
                // 1 moves into the quotient, the quotient 1/2 goes inside the minus, and the minus
                // node is what goes onto the output stack.
                MItem minus = items[0];
                items[0] = minus[0];
                minus[0] = SyLib.MItem.Create(items, item.Text, item.Type, item.Origin);
                result.Push(minus);
            }
            else
                result.Push(SyLib.MItem.Create(items, item.Text, item.Type, item.Origin));
        }
        // The current priority is reset from whatever is now on top of the stack, or 0 when it is
        // empty, so later operators compare against the right level. A prefix - ± % (an operator
        // with one operand) stands at the level of *.
        prior = stack.Count > 0 ? Priority(item1.Type == MItemType.Operator && item1.Items.Length == 1 ? "*" : item1.Text) : 0;
    }

    /// <summary>
    /// Parses the specified string.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>MItem.</returns>
    public static MItem Parse(string value)
    {
        // The finished tree is the top of what ToPostfix returns. The as cast gives null if that
        // top is not an MItem.
        return new Expression().ToPostfix(ref value).Pop() as MItem;
    }

    /// <summary>
    /// Diff_Ln the specified item.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Ln(MItem Item, MItem Variable)
    {
        // This is the chain rule for the natural logarithm, (ln u)' = u'/u, with u taken from
        // Items[0]. For ln(3x) by x, the result is the derivative of 3x over 3x.
        return Differentiate(Item.Items[0], Variable) / Item.Items[0];
    }

    /// <summary>
    /// Diff_s the g.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Lg(MItem Item, MItem Variable)
    {
        // This computes (lg u)' = u'/(u·ln 10). The 10 is built as an operand, so Ln finds no rule
        // for it and returns an unevaluated ln 10 node rather than a number.
        return Differentiate(Item.Items[0], Variable) / (Item.Items[0] * Ln(new MItem("10")));
    }

    /// <summary>
    /// Diff_s the log.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Log(MItem Item, MItem Variable)
    {
        // This computes (log_b u)' = u'/(u·ln b), with u in Items[0] and the base b in Items[1].
        // The base is treated as a constant, so its own derivative never enters the result.
        return Differentiate(Item.Items[0], Variable) / (Item.Items[0] * Ln(new MItem(Item.Items[1])));
    }

    /// <summary>
    /// Diff_s the abs.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Abs(MItem Item, MItem Variable)
    {
        // This computes (|u|)' = u'·|u|/u, writing the sign of u as |u|/u. At u = 0 the quotient
        // has a zero denominator.
        return Differentiate(Item.Items[0], Variable) * Abs(Item.Items[0]) / Item.Items[0];
    }

    /// <summary>
    /// Diff_s the sin.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Sin(MItem Item, MItem Variable)
    {
        // This computes (sin u)' = u'·cos u. Cos drops the sign of its argument, which matches cos
        // being even.
        return Differentiate(Item.Items[0], Variable) * Cos(Item.Items[0]);
    }

    /// <summary>
    /// Diff_s the cos.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Cos(MItem Item, MItem Variable)
    {
        // This computes (cos u)' = -u'·sin u. The unary minus binds to the derivative of the
        // argument before the product is formed.
        return -Differentiate(Item.Items[0], Variable) * Sin(Item.Items[0]);
    }

    /// <summary>
    /// Diff_s the sqrt.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Sqrt(MItem Item, MItem Variable)
    {
        // This computes (√u)' = u'/(2√u). The brackets keep the 2 and the root together as the
        // divisor, and at u = 0 that divisor is zero.
        return Differentiate(Item.Items[0], Variable) / (2 * Sqrt(Item.Items[0]));
    }

    /// <summary>
    /// Diff_s the nthroot.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Nthroot(MItem Item, MItem Variable)
    {
        // Items[1] is the root degree n: (u^(1/n))' = u'/(n·u^((n-1)/n)).
        return Differentiate(Item.Items[0], Variable) / (Item.Items[1] * (Item.Items[0] ^ ((Item.Items[1] - 1) / Item.Items[1])));
    }

    /// <summary>
    /// Diff_s the tan.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Tan(MItem Item, MItem Variable)
    {
        // This computes (tan u)' = u'/cos²u. The brackets around Cos(...) ^ 2 are needed because
        // C# gives ^ lower precedence than /. Without them, the line would read as (u'/cos u) ^ 2.
        return Differentiate(Item.Items[0], Variable) / (Cos(Item.Items[0]) ^ 2);
    }

    /// <summary>
    /// Diff_s the cotan.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Cotan(MItem Item, MItem Variable)
    {
        // This computes (cot u)' = -u'/sin²u. As in Diff_Tan, the square is bracketed because of
        // the precedence of ^ in C#.
        return -Differentiate(Item.Items[0], Variable) / (Sin(Item.Items[0]) ^ 2);
    }

    /// <summary>
    /// Diff_s the sec.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Sec(MItem Item, MItem Variable)
    {
        // This computes (sec u)' = u'·tan u·sec u. Tan and Sec build plain function nodes of the
        // argument, with Sec dropping its sign.
        return Differentiate(Item.Items[0], Variable) * Tan(Item.Items[0]) * Sec(Item.Items[0]);
    }

    /// <summary>
    /// Diff_s the cosec.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Cosec(MItem Item, MItem Variable)
    {
        // This computes (cosec u)' = -u'·cot u·cosec u. Cot and Cosec each move a negative
        // argument's sign in front of the function, as both are odd.
        return -Differentiate(Item.Items[0], Variable) * Cot(Item.Items[0]) * Cosec(Item.Items[0]);
    }

    /// <summary>
    /// Diff_s the sinh.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Sinh(MItem Item, MItem Variable)
    {
        // This computes (sinh u)' = u'·cosh u. Cosh drops the argument's sign, as cosh is even.
        return Differentiate(Item.Items[0], Variable) * Cosh(Item.Items[0]);
    }

    /// <summary>
    /// Diff_s the cosh.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Cosh(MItem Item, MItem Variable)
    {
        // This computes (cosh u)' = u'·sinh u. Sinh moves a negative argument's sign outside, as
        // sinh is odd.
        return Differentiate(Item.Items[0], Variable) * Sinh(Item.Items[0]);
    }

    /// <summary>
    /// Diff_s the tanh.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Tanh(MItem Item, MItem Variable)
    {
        // This computes (tanh u)' = u'·sech²u, built from Sech and squared inside brackets for the
        // C# precedence of ^.
        return Differentiate(Item.Items[0], Variable) * (Sech(Item.Items[0]) ^ 2);
    }

    /// <summary>
    /// Diff_s the cotanh.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Cotanh(MItem Item, MItem Variable)
    {
        // This rule is used for Function.Cth and gives -u'·cosech²u, built with Cosech.
        return -Differentiate(Item.Items[0], Variable) * (Cosech(Item.Items[0]) ^ 2);
    }

    /// <summary>
    /// Diff_s the asin.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Asin(MItem Item, MItem Variable)
    {
        // This computes (arcsin u)' = u'/√(1 - u²). Without the brackets around u ^ 2, C# would
        // read 1 - u ^ 2 as (1 - u) ^ 2.
        return Differentiate(Item.Items[0], Variable) / Sqrt(1 - (Item.Items[0] ^ 2));
    }

    /// <summary>
    /// Diff_s the acos.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Acos(MItem Item, MItem Variable)
    {
        // This computes (arccos u)' = -u'/√(1 - u²), the arcsin rule negated.
        return -Differentiate(Item.Items[0], Variable) / Sqrt(1 - (Item.Items[0] ^ 2));
    }

    /// <summary>
    /// Diff_s the Atan.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Atan(MItem Item, MItem Variable)
    {
        // This computes (arctan u)' = u'/(1 + u²). For u = x, Differentiate gives 1 for x, so the
        // result is 1/(1 + x²) before any simplification.
        return Differentiate(Item.Items[0], Variable) / (1 + (Item.Items[0] ^ 2));
    }

    /// <summary>
    /// Diff_s the Acot.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Acot(MItem Item, MItem Variable)
    {
        // This computes (arccot u)' = -u'/(1 + u²), the arctan rule negated.
        return -Differentiate(Item.Items[0], Variable) / (1 + (Item.Items[0] ^ 2));
    }

    /// <summary>
    /// Diff_s the Asec.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Asec(MItem Item, MItem Variable)
    {
        // This computes (arcsec u)' = u'/(|u|·√(u² - 1)). Abs folds the absolute value at once
        // when u is a plain number.
        return Differentiate(Item.Items[0], Variable) / (Abs(Item.Items[0]) * Sqrt((Item.Items[0] ^ 2) - 1));
    }

    /// <summary>
    /// Diff_s the Acsc.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Acsc(MItem Item, MItem Variable)
    {
        // This computes (arccosec u)' = -u'/(|u|·√(u² - 1)), the arcsec rule negated.
        return -Differentiate(Item.Items[0], Variable) / (Abs(Item.Items[0]) * Sqrt((Item.Items[0] ^ 2) - 1));
    }

    /// <summary>
    /// Diff_s the Arsh.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Arsh(MItem Item, MItem Variable)
    {
        // This rule is used for Function.Arsh and gives u'/√(u² + 1). The square is bracketed
        // before the sum for the C# precedence reason given in Diff_Tan.
        return Differentiate(Item.Items[0], Variable) / Sqrt((Item.Items[0] ^ 2) + 1);
    }

    /// <summary>
    /// Diff_s the Arch.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Arch(MItem Item, MItem Variable)
    {
        // This rule is used for Function.Arch and gives u'/√(u² - 1).
        return Differentiate(Item.Items[0], Variable) / Sqrt((Item.Items[0] ^ 2) - 1);
    }

    /// <summary>
    /// Diff_s the Arth.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Arth(MItem Item, MItem Variable)
    {
        // This rule is used for Function.Arth and gives u'/(1 - u²). The denominator is zero at u
        // = 1 and at u = -1.
        return Differentiate(Item.Items[0], Variable) / (1 - (Item.Items[0] ^ 2));
    }

    /// <summary>
    /// Diff_s the Arcth.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Arcth(MItem Item, MItem Variable)
    {
        // This rule is used for Function.Arcth and builds the same expression as Diff_Arth, u'/(1
        // - u²).
        return Differentiate(Item.Items[0], Variable) / (1 - (Item.Items[0] ^ 2));
    }

    /// <summary>
    /// Diff_s the exp.
    /// </summary>
    /// <param name="Item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem Diff_Exp(MItem Item, MItem Variable)
    {
        // This computes (e^u)' = u'·e^u: a new exp node of the same argument, multiplied by the
        // argument's derivative.
        return Differentiate(Item.Items[0], Variable) * Exp(Item.Items[0]);
    }

    /// <summary>
    /// Differentiates the operator.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem DifferentiateOperator(MItem item, MItem Variable)
    {
        MItem item1;

        // Rules exist only for +, for *, and for / and ^ with exactly two operands. item1 collects
        // the derivative in each branch.
        if (item.Text == "+")
        {
            // This is the sum rule. The first term's derivative is taken, and each further term's
            // derivative is added, so a sum of any length is handled.
            item1 = Differentiate(item.Items[0], Variable);
            for (int i = 1, j = item.Items.Length; i < j; i++)
                item1 = item1 + Differentiate(item.Items[i], Variable);
        }
        else if (item.Text == "*")
        {
            // This is the general product rule. For n factors, n terms are summed, and the i-th
            // term has factor i differentiated and the others left as they are, so a·b·c gives
            // a'·b·c + a·b'·c + a·b·c'. Starting from 0 and 1 means the loops need no special
            // first case. A factor stored as a reciprocal goes through the Inverse branch of
            // Differentiate.
            item1 = 0;
            int iMAX = item.Items.Length;
            for (int i = 0, j = 0; i < iMAX; i++)
            {
                j = 0;
                MItem item2 = 1;
                for (; j < iMAX; j++)
                    item2 = item2 * (j != i
                               ? item.Items[j]
                               : Differentiate(item.Items[j], Variable));
                item1 = item1 + item2;
            }
        }
        else if (item.Text == "/" && item.Items.Length == 2)
        {
            // This is the quotient rule, (u/v)' = (u'·v - u·v')/v², taken only when the / node has
            // exactly two operands.
            item1 = (Differentiate(item[0], Variable) * item[1] - item[0] *
                    Differentiate(item[1], Variable)) /
                    (item[1] ^ 2);
        }
        else if (item.Text == "^" && item.Items.Length == 2)
        {
            // This is the general power rule, (u^v)' = u^v·(v'·ln u + u'·v/u), which covers a
            // variable base and a variable exponent alike. For x^3, v' is 0 and the value is
            // x^3·3/x = 3x². Ln is called on the base in every case, so a base equal to 0 raises
            // error 58 from Ln.
            item1 = (item[0] ^ item[1]) * (Differentiate(item[1], Variable) *
                    Ln(item[0]) + Differentiate(item[0], Variable) * item[1] / item[0]);
        }
        else
        {
            // Any other operator raises error 64, for example a kept ! node, a comparison, or a /
            // or ^ whose operand count is not two.
            throw new SSException((Error)64);
        }

        return item1;
    }

    /// <summary>
    /// Differentiates the function.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    private static MItem DifferentiateFunction(MItem item, MItem Variable)
    {
        // The function name in Text picks one rule. Each Diff_ helper reads its argument from
        // Items[0] and applies the chain rule by differentiating that argument itself.
        MItem item1;

        if (item.Text == Function.Ln)
        {
            item1 = Diff_Ln(item, Variable);
        }
        else if (item.Text == Function.Lg)
        {
            item1 = Diff_Lg(item, Variable);
        }
        else if (item.Text == Function.Log)
        {
            item1 = Diff_Log(item, Variable);
        }
        else if (item.Text == Function.Abs)
        {
            item1 = Diff_Abs(item, Variable);
        }
        else if (item.Text == Function.Sin)
        {
            item1 = Diff_Sin(item, Variable);
        }
        else if (item.Text == Function.Cos)
        {
            item1 = Diff_Cos(item, Variable);
        }
        else if (item.Text == Function.Sqrt)
        {
            item1 = Diff_Sqrt(item, Variable);
        }
        else if (item.Text == Function.Nthroot)
        {
            item1 = Diff_Nthroot(item, Variable);
        }
        else if (item.Text == Function.Tg)
        {
            item1 = Diff_Tan(item, Variable);
        }
        else if (item.Text == Function.Ctg)
        {
            item1 = Diff_Cotan(item, Variable);
        }
        else if (item.Text == Function.Sec)
        {
            item1 = Diff_Sec(item, Variable);
        }
        else if (item.Text == Function.Cosec)
        {
            item1 = Diff_Cosec(item, Variable);
        }
        else if (item.Text == Function.Sh)
        {
            item1 = Diff_Sinh(item, Variable);
        }
        else if (item.Text == Function.Ch)
        {
            item1 = Diff_Cosh(item, Variable);
        }
        else if (item.Text == Function.Th)
        {
            item1 = Diff_Tanh(item, Variable);
        }
        else if (item.Text == Function.Cth)
        {
            item1 = Diff_Cotanh(item, Variable);
        }
        else if (item.Text == Function.Arcsin)
        {
            item1 = Diff_Asin(item, Variable);
        }
        else if (item.Text == Function.Arccos)
        {
            item1 = Diff_Acos(item, Variable);
        }
        else if (item.Text == Function.Arctg)
        {
            item1 = Diff_Atan(item, Variable);
        }
        else if (item.Text == Function.Arcctg)
        {
            item1 = Diff_Acot(item, Variable);
        }
        else if (item.Text == Function.Arcsec)
        {
            item1 = Diff_Asec(item, Variable);
        }
        else if (item.Text == Function.Arccosec)
        {
            item1 = Diff_Acsc(item, Variable);
        }
        else if (item.Text == Function.Arsh)
        {
            item1 = Diff_Arsh(item, Variable);
        }
        else if (item.Text == Function.Arch)
        {
            item1 = Diff_Arch(item, Variable);
        }
        else if (item.Text == Function.Arth)
        {
            item1 = Diff_Arth(item, Variable);
        }
        else if (item.Text == Function.Arcth)
        {
            item1 = Diff_Arcth(item, Variable);
        }
        else if (item.Text == Function.Exp)
        {
            item1 = Diff_Exp(item, Variable);
        }
        else if (item.Text == Function.El && item.Items.Length == 2 && item.Items[1].IsNumber() && Variable.Text == item.Text &&
                Variable.Items.Length == item.Items.Length && Variable.Items[1].IsNumber())
        {
            // The sign is left to Differentiate, which applies it to the result.
            item1 = Variable == item.GetItemWithOptions(true, false) ? 1 : 0;
        }
        else
        {
            // A function with no rule, or an El that fails the tests above, is kept as an
            // unevaluated Diff node holding the function and a new MItem made from the variable.
            // An unknown function therefore never stops differentiation.
            item1 = new MItem(new MItem[2] { item, new MItem(Variable) },
                                           Function.Diff, MItemType.Function, MItemOrigin.Undefined, item.Negative, false);
        }

        return item1;
    }

    /// <summary>
    /// Differentiates the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    public static MItem Differentiate(MItem item, MItem Variable)
    {
        // The reciprocal case is checked first, and then operators, functions and operands. The
        // node's own sign is applied after the chosen rule, except in the reciprocal branch.
        MItem item1;

        if (item.Inverse)
        {
            MItem item2 = item.GetItemWithOptions(false, true);
            // This is the reciprocal rule, (1/u)' = -u'/u². It is applied to the node taken
            // through GetItemWithOptions(false, true), the same form Ln and Lg use for a
            // reciprocal.
            item1 = -Differentiate(item2, Variable) / (item2 ^ 2);
        }
        else
        {
            if (item.Type == MItemType.Operator)
            {
                item1 = DifferentiateOperator(item, Variable);
            }
            else if (item.Type == MItemType.Function)
            {
                item1 = DifferentiateFunction(item, Variable);
            }
            else if (item.Type == MItemType.Operand)
            {
                // An operand's derivative is 1 only when the variable is a single operand with the
                // same text. Any other name or number gives 0, so y differentiated by x is 0.
                item1 = Variable.Type == MItemType.Operand && Variable.Text == item.Text
                       ? 1
                       : 0;
            }
            else
            {
                // Brackets and other node types have no derivative rule and raise error 64, the
                // same error as an unsupported operator.
                throw new SSException((Error)64);
            }

            // The sign flag is applied last. For -sin x, the rule gives cos x and this step turns
            // it into -cos x.
            if (item.Negative)
            {
                item1 = -item1;
            }
        }

        return item1;
    }

    /// <summary>
    /// Differentiates the ex.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="Variable">The variable.</param>
    /// <returns>MItem.</returns>
    public static MItem DifferentiateEx(MItem value, MItem Variable)
    {
        // The input is prepared and simplified before differentiating, so the rules see the forms
        // Simplify produces, for example sec rewritten as 1/cos. The derivative itself is not
        // simplified again; only its reciprocal powers are turned back into roots.
        value = Expansion.Prepare(ref value);
        value = Simplify(value);

        value = Differentiate(value, Variable);

        return RestoreSqrtAndNthroot(value);
    }

    /// <summary>
    /// Gets the corner180.
    /// </summary>
    /// <returns>MItem.</returns>
    private static MItem GetCorner180()
    {
        // This is half a turn in the current angle unit: π when the selection is RAD, and 180
        // otherwise. Every table angle below is a fraction of this value, so in degrees 30 matches
        // 180/6.
        return LangSelection.corner_ISO == CornerType.RAD ? new MItem("π") : 180;
    }

    /// <summary>
    /// Determines whether [is const expression] [the specified item].
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns><c>true</c> if [is const expression] [the specified item]; otherwise, <c>false</c>.</returns>
    private static bool IsConstExpression(MItem item)
    {
        // A leaf counts as constant only when it is a built-in operand. An inner node is constant
        // when all its children are, and the loop stops at the first child that is not. A node
        // with no children counts as constant.
        bool b = true;

        if (item.Type == MItemType.Operand)
        {
            b = item.Origin == MItemOrigin.BuiltIn;
        }
        else
            for (int i = 0; i < item.Items.Length; i++)
            {
                b &= IsConstExpression(item.Items[i]);
                if (!b)
                    break;
            }

        return b;
    }

    /// <summary>
    /// Converts to power.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="root">The root.</param>
    /// <returns>MItem.</returns>
    private static MItem ConvertToPower(MItem item, MItem root)
    {
        // The root's Inverse flag is flipped in place so that it stands for its reciprocal, and
        // item is then raised to it. ConvertToPower(3, 2) is 3^(1/2), that is √3. Every caller
        // here passes the literal 2, so only square roots are built.
        root.Inverse = !root.Inverse;
        return SyLib.MItem.Create(new MItem[]
        { item, root}, "^", MItemType.Operator, MItemOrigin.Undefined);
    }       

    /// <summary>
    /// Simplifies the sin.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifySin(MItem item)
    {
        // item1 stays null until a rule matches. A null at the end means the plain sin node is
        // built.
        MItem item1 = null;

        if (item.Type == MItemType.Function)
        {
            if (!item.Inverse)
            {
                // The sine of an inverse function is written algebraically: sin(arcsin x) = x,
                // sin(arccos x) = √(1 - x²), sin(arctg x) = x/√(1 + x²), and sin(arcctg x) = 1/√(1
                // + x²).
                if (item.Text == Function.Arcsin)
                {
                    item1 = item[0];
                }
                else if (item.Text == Function.Arccos)
                {
                    item1 = ConvertToPower(1 - (item[0] ^ 2), 2);
                }
                else if (item.Text == Function.Arctg)
                {
                    item1 = item[0] / ConvertToPower(1 + (item[0] ^ 2), 2);
                }
                else if (item.Text == Function.Arcctg)
                {
                    item1 = 1 / ConvertToPower(1 + (item[0] ^ 2), 2);
                }
            }
        }
        else
        {
            // The table compares the argument, taken through GetItemWithOptions(true, false), with
            // fractions of half a turn. Each test subtracts a known angle and asks whether the
            // difference is 0. In degrees, an argument of 45 matches 180/4 and gives 1/√2. The
            // argument's sign is handled after the table.
            MItem item2 = item.GetItemWithOptions(true, false);

            if ((item2) == 0)
            {
                item1 = new MItem("0");
            }
            else if ((item2 - GetCorner180() / 6) == 0)
            {
                item1 = new MItem("1") / 2;
            }
            else if ((item2 - GetCorner180() / 4) == 0)
            {
                item1 = 1 / ConvertToPower(new MItem("2"), 2);
            }
            else if ((item2 - GetCorner180() / 3) == 0)
            {
                item1 = ConvertToPower(new MItem("3"), 2) / 2;
            }
            else if ((item2 - GetCorner180() / 2) == 0)
            {
                item1 = 1;
            }
            else if ((item2 - (2 * GetCorner180()) / 3) == 0)
            {
                // Angles past a quarter turn take the sine of their supplement, so 120 degrees
                // gives √3/2, the same as 60.
                item1 = ConvertToPower(new MItem("3"), 2) / 2;
            }
            else if ((item2 - (3 * GetCorner180()) / 4) == 0)
            {
                item1 = 1 / ConvertToPower(new MItem("2"), 2);
            }
            else if ((item2 - (5 * GetCorner180()) / 6) == 0)
            {
                item1 = new MItem("1") / 2;
            }
            else if ((item2 - GetCorner180()) == 0)
            {
                item1 = new MItem("0");
            }
        }

        // No rule matched, so the sine is kept as a node. Sin moves a negative argument's sign
        // outside.
        if (item1 == null)
        {
            item1 = Sin(item);
        }
        else if (item.Negative)
        {
            // Sine is odd, so a negative argument flips the sign of the tabled value: sin(-30°)
            // gives -1/2.
            item1.Negative = !item1.Negative;
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the cos.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyCos(MItem item)
    {
        MItem item1 = null;

        if (item.Type == MItemType.Function)
        {
            if (!item.Inverse)
            {
                // The cosine of an inverse function is written algebraically: cos(arccos x) = x,
                // cos(arcsin x) = √(1 - x²), cos(arctg x) = 1/√(1 + x²), and cos(arcctg x) = x/√(1
                // + x²).
                if (item.Text == Function.Arccos)
                {
                    item1 = item[0];
                }
                else if (item.Text == Function.Arcsin)
                {
                    item1 = ConvertToPower(1 - (item[0] ^ 2), 2);
                }
                else if (item.Text == Function.Arctg)
                {
                    item1 = 1 / ConvertToPower(1 + (item[0] ^ 2), 2);
                }
                else if (item.Text == Function.Arcctg)
                {
                    item1 = item[0] / ConvertToPower(1 + (item[0] ^ 2), 2);
                }
            }
        }
        else
        {
            // The table walk is the same as in SimplifySin. Past a quarter turn the cosine values
            // are negative, so 120 degrees gives -1/2 and half a turn gives -1.
            MItem item2 = item.GetItemWithOptions(true, false);

            if ((item2) == 0)
            {
                item1 = new MItem("1");
            }
            else if ((item2 - GetCorner180() / 6) == 0)
            {
                item1 = ConvertToPower(new MItem("3"), 2) / 2;
            }
            else if ((item2 - GetCorner180() / 4) == 0)
            {
                item1 = 1 / ConvertToPower(2, 2);
            }
            else if ((item2 - GetCorner180() / 3) == 0)
            {
                item1 = new MItem("1") / 2;
            }
            else if ((item2 - GetCorner180() / 2) == 0)
            {
                item1 = 0;
            }
            else if ((item2 - (2 * GetCorner180()) / 3) == 0)
            {
                item1 = -new MItem("1") / 2;
            }
            else if ((item2 - (3 * GetCorner180()) / 4) == 0)
            {
                item1 = -1 / ConvertToPower(new MItem("2"), 2);
            }
            else if ((item2 - (5 * GetCorner180()) / 6) == 0)
            {
                item1 = -ConvertToPower(new MItem("3"), 2) / 2;
            }
            else if ((item2 - GetCorner180()) == 0)
            {
                item1 = -new MItem("1");
            }
        }

        // Cosine is even, so unlike SimplifySin nothing is done with the argument's sign when a
        // rule matched. Cos also drops that sign when it builds the node.
        if (item1 == null)
        {
            item1 = Cos(item);
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the tg.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyTg(MItem item)
    {
        MItem item1 = null;

        if (item.Type == MItemType.Function)
        {
            if (!item.Inverse)
            {
                // The tangent of an inverse function is written algebraically: tg(arctg x) = x,
                // tg(arcctg x) = 1/x, tg(arcsin x) = x/√(1 - x²), and tg(arccos x) = √(1 - x²)/x.
                if (item.Text == Function.Arctg)
                {
                    item1 = item[0];
                }
                else if (item.Text == Function.Arcctg)
                {
                    item1 = 1 / item[0];
                }
                else if (item.Text == Function.Arcsin)
                {
                    item1 = item[0] / ConvertToPower(1 - (item[0] ^ 2), 2);
                }
                else if (item.Text == Function.Arccos)
                {
                    item1 = ConvertToPower(1 - (item[0] ^ 2), 2) / item[0];
                }
            }
        }
        else
        {
            MItem item2 = item.GetItemWithOptions(true, false);

            if ((item2) == 0)
            {
                item1 = new MItem("0");
            }
            else if ((item2 - GetCorner180() / 6) == 0)
            {
                item1 = new MItem("1") / ConvertToPower(new MItem("3"), 2);
            }
            else if ((item2 - GetCorner180() / 4) == 0)
            {
                item1 = new MItem("1");
            }
            else if ((item2 - GetCorner180() / 3) == 0)
            {
                item1 = ConvertToPower(new MItem("3"), 2);
            }
            else if ((item2 - GetCorner180() / 2) == 0)
            {
                // The tangent has no value at a quarter turn, so ErrorNum11_Divergence is raised
                // instead of returning a result.
                throw new SSException(Error.ErrorNum11_Divergence);
            }
            else if ((item2 - (2 * GetCorner180()) / 3) == 0)
            {
                item1 = -ConvertToPower(new MItem("3"), 2);
            }
            else if ((item2 - (3 * GetCorner180()) / 4) == 0)
            {
                item1 = -new MItem("1");
            }
            else if ((item2 - (5 * GetCorner180()) / 6) == 0)
            {
                item1 = -new MItem("1") / ConvertToPower(new MItem("3"), 2);
            }
            else if ((item2 - GetCorner180()) == 0)
            {
                item1 = new MItem("0");
            }
        }

        // Tangent is odd. A matched value takes the flipped sign for a negative argument, and Tan
        // puts the sign on an unmatched node.
        if (item1 == null)
        {
            item1 = Tan(item);
        }
        else if (item.Negative)
        {
            item1.Negative = !item1.Negative;
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the CTG.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyCtg(MItem item)
    {
        MItem item1 = null;

        if (item.Type == MItemType.Function)
        {
            if (!item.Inverse)
            {
                // The cotangent of an inverse function is written algebraically: ctg(arcctg x) =
                // x, ctg(arctg x) = 1/x, ctg(arcsin x) = √(1 - x²)/x, and ctg(arccos x) = x/√(1 -
                // x²).
                if (item.Text == Function.Arcctg)
                {
                    item1 = item[0];
                }
                else if (item.Text == Function.Arctg)
                {
                    item1 = 1 / item[0];
                }
                else if (item.Text == Function.Arcsin)
                {
                    item1 = ConvertToPower(1 - (item[0] ^ 2), 2) / item[0];
                }
                else if (item.Text == Function.Arccos)
                {
                    item1 = item[0] / ConvertToPower(1 - (item[0] ^ 2), 2);
                }
            }
        }
        else
        {
            MItem item2 = item.GetItemWithOptions(true, false);

            if ((item2) == 0)
            {
                // The cotangent has no value at 0 or at half a turn, so both raise
                // ErrorNum11_Divergence.
                throw new SSException(Error.ErrorNum11_Divergence);
            }
            else if ((item2 - GetCorner180() / 6) == 0)
            {
                item1 = ConvertToPower(new MItem("3"), 2);
            }
            else if ((item2 - GetCorner180() / 4) == 0)
            {
                item1 = new MItem("1");
            }
            else if ((item2 - GetCorner180() / 3) == 0)
            {
                item1 = new MItem("1") / ConvertToPower(new MItem("3"), 2);
            }
            else if ((item2 - GetCorner180() / 2) == 0)
            {
                item1 = new MItem("0");
            }
            else if ((item2 - (2 * GetCorner180()) / 3) == 0)
            {
                item1 = -new MItem("1") / ConvertToPower(new MItem("3"), 2);
            }
            else if ((item2 - (3 * GetCorner180()) / 4) == 0)
            {
                item1 = -new MItem("1");
            }
            else if ((item2 - (5 * GetCorner180()) / 6) == 0)
            {
                item1 = -ConvertToPower(new MItem("3"), 2);
            }
            else if ((item2 - GetCorner180()) == 0)
            {
                throw new SSException(Error.ErrorNum11_Divergence);
            }
        }

        // As with the tangent, a matched value flips its sign for a negative argument, and Cot
        // handles the sign of an unmatched node.
        if (item1 == null)
        {
            item1 = Cot(item);
        }
        else if (item.Negative)
        {
            item1.Negative = !item1.Negative;
        }

        return item1;
    }

    /// <summary>
    /// Gets the one.
    /// </summary>
    /// <returns>MItem.</returns>
    private static MItem GetOne()
    {
        return new MItem("1");
    }

    /// <summary>
    /// Gets the one to two.
    /// </summary>
    /// <returns>MItem.</returns>
    private static MItem GetOneToTwo()
    {
        // This is the operand 2 with its Inverse flag set, which the code here reads as 1/2. It is
        // BuiltIn and not negative.
        return new MItem(new SyLib.MItem[0], "2", MItemType.Operand, MItemOrigin.BuiltIn, false, true);
    }

    /// <summary>
    /// Gets the square two to two.
    /// </summary>
    /// <returns>MItem.</returns>
    private static MItem GetSquareTwoToTwo()
    {
        // This is √2·(1/2), the value √2/2 that the arcsin and arccos tables compare with.
        return ConvertToPower(new MItem("2"), 2) * GetOneToTwo();
    }

    /// <summary>
    /// Gets the square three to two.
    /// </summary>
    /// <returns>MItem.</returns>
    private static MItem GetSquareThreeToTwo()
    {
        // This is √3·(1/2), the value √3/2 used in the arcsin and arccos tables.
        return ConvertToPower(new MItem("3"), 2) * GetOneToTwo();
    }

    /// <summary>
    /// Gets the square three.
    /// </summary>
    /// <returns>MItem.</returns>
    private static MItem GetSquareThree()
    {
        // This is √3, the tangent of a third of half a turn.
        return ConvertToPower(new MItem("3"), 2);
    }

    /// <summary>
    /// Gets the one to square three.
    /// </summary>
    /// <returns>MItem.</returns>
    private static MItem GetOneToSquareThree()
    {
        // This is 1/√3, the tangent of a sixth of half a turn.
        return 1 / ConvertToPower(new MItem("3"), 2);
    }

    /// <summary>
    /// Simplifies the arc sin.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyArcSin(MItem item)
    {
        // The plain arcsin node is the default, and it is replaced only when a rule below matches.
        MItem item1 = ArcSin(item);

        // Sqrt is kept out of this branch so that a square-root argument falls through to the
        // table branch below.
        if (item.Type == MItemType.Function &&
             item.Text != Function.Sqrt)
        {
            if (item.Text == Function.Sin && !item.Inverse)
            {
                // arcsin(sin x) = x. A negative sin node passes its sign on to x.
                item1 = item[0];

                if (item.Negative)
                {
                    item1.Negative = !item1.Negative;
                }
            }
        }
        else if (item.Type == MItemType.Operand ||
                (item.Type == MItemType.Operator && item.Text == "*") ||
                (item.Text == Function.Sqrt))
        {
            // Only an operand, a product or a square root is compared with the table, which holds
            // 0, 1/2, √2/2, √3/2 and 1. arcsin(1/2) gives a sixth of half a turn, that is 30 in
            // degrees.
            MItem item2 = item.GetItemWithOptions(true, false);

            if ((item2) == 0)
            {
                item1 = 0;
            }
            else if ((item2 - GetOneToTwo()) == 0)
            {
                item1 = GetCorner180() / 6;
            }
            else if ((item2 - GetSquareTwoToTwo()) == 0)
            {
                item1 = GetCorner180() / 4;
            }
            else if ((item2 - GetSquareThreeToTwo()) == 0)
            {
                item1 = GetCorner180() / 3;
            }
            else if ((item2 - GetOne()) == 0)
            {
                item1 = GetCorner180() / 2;
            }

            // If the table matched, item1 is no longer an arcsin node, and it takes the argument's
            // sign because arcsin is odd. arcsin(-1/2) gives -30 in degrees.
            if (item1.Text != Function.Arcsin)
            {
                item1.Negative = item.Negative;
            }
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the arc cos.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyArcCos(MItem item)
    {
        MItem item1 = ArcCos(item);

        if (item.Type == MItemType.Function &&
             item.Text != Function.Sqrt)
        {
            if (item.Text == Function.Cos && !item.Inverse)
            {
                // arccos(-cos x) is half a turn minus x, because cos(π - x) = -cos x.
                if (item.Negative)
                {
                    item1 = GetCorner180() - item[0];
                }
                else
                {
                    item1 = item[0];
                }

            }
        }
        else if (item.Type == MItemType.Operand ||
                (item.Type == MItemType.Operator && item.Text == "*") ||
                (item.Text == Function.Sqrt))
        {
            // This is the cosine table read backwards: 0 gives a quarter turn, 1/2 gives a third
            // of half a turn, and 1 gives 0.
            MItem item2 = item.GetItemWithOptions(true, false);

            if ((item2) == 0)
            {
                item1 = GetCorner180() / 2;
            }
            else if ((item2 - GetOneToTwo()) == 0)
            {
                item1 = GetCorner180() / 3;
            }
            else if ((item2 - GetSquareTwoToTwo()) == 0)
            {
                item1 = GetCorner180() / 4;
            }
            else if ((item2 - GetSquareThreeToTwo()) == 0)
            {
                item1 = GetCorner180() / 6;
            }
            else if ((item2 - GetOne()) == 0)
            {
                item1 = 0;
            }

            // A negative argument maps to half a turn minus the tabled angle. Comparing with
            // ArcCos(item) tells whether any row matched. arccos(-1/2) in degrees is 180 - 60 =
            // 120.
            if (item.Negative && item1 != ArcCos(item))
            {
                item1 = GetCorner180() - item1;
            }
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the arc sec.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyArcSec(MItem item)
    {
        MItem item1 = ArcSec(item);

        if (item.Type == MItemType.Operand ||
           (item.Type == MItemType.Operator && item.Text == "*") ||
           (item.Text == Function.Sqrt))
        {
            MItem item2 = item.GetItemWithOptions(true, false);

            // An argument whose text is ∞ gives a quarter turn.
            if (item2.ToString() == "∞")
            {
                item1 = GetCorner180() / 2;
            }
            else if ((Simplify(1 / item2)) - GetOneToTwo() == 0)
            {
                // The other rows compare the simplified reciprocal with the cosine values. For
                // arcsec(2), 1/2 equals 1/2, which gives a third of half a turn, and Simplify
                // folds 1/item2 before the comparison.
                item1 = GetCorner180() / 3;
            }
            else if ((Simplify(1 / item2)) - GetSquareTwoToTwo() == 0)
            {
                item1 = GetCorner180() / 4;
            }
            else if ((Simplify(1 / item2)) - GetSquareThreeToTwo() == 0)
            {
                item1 = GetCorner180() / 6;
            }
            else if ((Simplify(1 / item2)) - GetOne() == 0)
            {
                item1 = 0;
            }

            // As with arccos, a negative argument maps to half a turn minus the angle found, so
            // arcsec(-2) in degrees is 120.
            if (item1.Text != Function.Arcsec && item.Negative)
            {
                item1 = GetCorner180() - item1;
            }
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the arc CSC.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyArcCosec(MItem item)
    {
        MItem item1 = ArcCosec(item);

        if (item.Type == MItemType.Operand ||
           (item.Type == MItemType.Operator && item.Text == "*") ||
           (item.Text == Function.Sqrt))
        {
            MItem item2 = item.GetItemWithOptions(true, false);

            // ∞ gives 0, and the other rows compare the reciprocal with the sine values.
            // arccosec(2) gives a sixth of half a turn.
            if (item2.ToString() == "∞")
            {
                item1 = 0;
            }
            else if ((Simplify(1 / item2)) - GetOneToTwo() == 0)
            {
                item1 = GetCorner180() / 6;
            }
            else if ((Simplify(1 / item2)) - GetSquareTwoToTwo() == 0)
            {
                item1 = GetCorner180() / 4;
            }
            else if ((Simplify(1 / item2)) - GetSquareThreeToTwo() == 0)
            {
                item1 = GetCorner180() / 3;
            }
            else if ((Simplify(1 / item2)) - GetOne() == 0)
            {
                item1 = GetCorner180() / 2;
            }

            // arccosec is odd, so a matched angle takes the argument's sign.
            if (item1.Text != Function.Arccosec)
            {
                item1.Negative = item.Negative;
            }
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the arc tg.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyArcTg(MItem item)
    {
        MItem item1 = ArcTg(item);

        if (item.Type == MItemType.Function &&
             item.Text != Function.Sqrt)
        {
            if (item.Text == Function.Tg && !item.Inverse)
            {
                // arctg(tg x) = x, and the sign of the tg node moves onto x.
                item1 = item[0];

                if (item.Negative)
                {
                    item1.Negative = !item1.Negative;
                }
            }
        }
        else if (item.Type == MItemType.Operand ||
                (item.Type == MItemType.Operator && item.Text == "*") ||
                (item.Text == Function.Sqrt))
        {
            // The rows compare with 0, 1/√3, 1, √3 and ∞. arctg(1) gives a quarter of half a turn,
            // that is 45 in degrees.
            MItem item2 = item.GetItemWithOptions(true, false);

            if ((item2) == 0)
            {
                item1 = 0;
            }
            else if ((item2 - GetOneToSquareThree()) == 0)
            {
                item1 = GetCorner180() / 6;
            }
            else if ((item2 - GetOne()) == 0)
            {
                item1 = GetCorner180() / 4;
            }
            else if ((item2 - GetSquareThree()) == 0)
            {
                item1 = GetCorner180() / 3;
            }
            else if (item2.Text == "∞")
            {
                item1 = GetCorner180() / 2;
            }

            if (item.Text != Function.Arctg)
            {
                item1.Negative = item.Negative;
            }
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the arc CTG.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyArcCtg(MItem item)
    {
        MItem item1 = ArcCtg(item);

        if (item.Type == MItemType.Function &&
             item.Text != Function.Sqrt)
        {
            if (item.Text == Function.Ctg && !item.Inverse)
            {
                // arcctg(-ctg x) is half a turn minus x.
                if (item.Negative)
                {
                    item1 = GetCorner180() - item[0];
                }
                else
                {
                    item1 = item[0];
                }
            }
        }
        else if (item.Type == MItemType.Operand ||
                (item.Type == MItemType.Operator && item.Text == "*") ||
                (item.Text == Function.Sqrt))
        {
            // This is the arctg table in reverse order: ∞ gives 0, √3 gives a sixth, and 0 gives a
            // quarter turn.
            MItem item2 = item.GetItemWithOptions(true, false);

            if (item2.Text == "∞")
            {
                item1 = 0;
            }
            else if ((item2 - GetSquareThree()) == 0)
            {
                item1 = GetCorner180() / 6;
            }
            else if ((item2 - GetOne()) == 0)
            {
                item1 = GetCorner180() / 4;
            }
            else if ((item2 - GetOneToSquareThree()) == 0)
            {
                item1 = GetCorner180() / 3;
            }
            else if (item2 == 0)
            {
                item1 = GetCorner180() / 2;
            }

            // A negative argument gives half a turn minus the angle found, so arcctg(-1) in
            // degrees is 180 - 45 = 135.
            if (item.Negative && item1 != ArcCtg(item))
            {
                item1 = GetCorner180() - item1;
            }
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the summa of sin and cos.
    /// </summary>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifySummaOfSinAndCos(MItem item1, MItem item2)
    {
        // This matches two squares with exponent 2 that have the same sign, are not reciprocals,
        // are one sin and one cos, and have MathEqual arguments. sin²x + cos²x gives 1, and -sin²x
        // - cos²x gives -1. A null return means no match, and the caller then falls back to plain
        // addition.
        if (item1.Text == "^" && item2.Text == "^" &&
            item1.Negative == item2.Negative && item1.Items.Length == 2 &&
            item2.Items.Length == 2 && item1.Items[1] == 2 &&
            item2.Items[1] == 2 && !item1.Inverse && !item2.Inverse)
        {
            if (((item1.Items[0].Text == Function.Sin && item2.Items[0].Text == Function.Cos) ||
               (item1.Items[0].Text == Function.Cos && item2.Items[0].Text == Function.Sin)) &&
                !item1.Items[0].Inverse && !item2.Items[0].Inverse &&
                item1.Items[0].Items[0].MathEqual(item2.Items[0].Items[0]))
            {
                return (!item1.Negative ? 1 : -1);
            }
        }

        return null;
    }

    /// <summary>
    /// Simplifies the summa of arc sin and arc cos.
    /// </summary>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifySummaOfArcSinAndArcCos(MItem item1, MItem item2)
    {
        // arcsin x + arccos x of MathEqual arguments and equal signs is a quarter turn, or minus a
        // quarter turn when both are negative. Any other pair returns null.
        if (item1.Negative == item2.Negative && !item1.Inverse && !item2.Inverse)
        {
            if (((item1.Text == Function.Arcsin && item2.Text == Function.Arccos) ||
                (item1.Text == Function.Arccos && item2.Text == Function.Arcsin)) &&
                item1.Items[0].MathEqual(item2.Items[0]))
            {
                return !item1.Negative ? GetCorner180() / 2 : -GetCorner180() / 2;
            }
        }

        return null;
    }

    /// <summary>
    /// Simplifies the summa of arc TG and arc CTG.
    /// </summary>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifySummaOfArcTgAndArcCtg(MItem item1, MItem item2)
    {
        // arctg x + arcctg x of MathEqual arguments and equal signs is likewise plus or minus a
        // quarter turn.
        if (item1.Negative == item2.Negative && !item1.Inverse && !item2.Inverse)
        {
            if (((item1.Text == Function.Arctg && item2.Text == Function.Arcctg) ||
                (item1.Text == Function.Arcctg && item2.Text == Function.Arctg)) &&
                item1.Items[0].MathEqual(item2.Items[0]))
            {
                return !item1.Negative ? GetCorner180() / 2 : -GetCorner180() / 2;
            }
        }

        return null;
    }

    /// <summary>
    /// Simplifies the product of TG and CTG.
    /// </summary>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyProductOfTgAndCtg(MItem item1, MItem item2)
    {
        // tg x·ctg x of MathEqual arguments is 1 when both have the same Inverse flag, so (1/tg
        // x)·(1/ctg x) also gives 1. The result is -1 when exactly one factor is negative.
        if (((item1.Text == Function.Tg && item2.Text == Function.Ctg) ||
            (item1.Text == Function.Ctg && item2.Text == Function.Tg)) &&
            item1.Inverse == item2.Inverse && item1.Items[0].MathEqual(item2.Items[0]))
        {
            return (item1.Negative != item2.Negative ? -1 : 1);
        }

        return null;
    }

    /// <summary>
    /// Abs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Abs(MItem item)
    {
        // A plain number is folded with Math.Abs and turned back into an operand from its text.
        if (item.IsNumber())
        {
            double db = Math.Abs(item.ToNumber());
            return new MItem(db.ToString());
        }
        else if (item.Inverse && item.Origin == MItemOrigin.BuiltIn && item.Type == MItemType.Operand)
        {
            // A built-in reciprocal such as 1/4 only needs its sign dropped.
            return item.GetItemWithOptions(true, false);
        }
        else
        {
            if (item.Type == MItemType.Operator && item.Text == "*")
            {
                double num = 1.0;
                double den = 1.0;

                // The scan goes from the last factor backwards and stops at the first factor that
                // is not a literal. i only reaches -1 when every factor is numeric. For 2·(1/4)·3,
                // num is 6 and den is 4. A factor whose Inverse differs from the product's own
                // stands in the denominator.
                int i = item.Items.Length - 1;
                for (; i >= 0; i--)
                {
                    if (item.Items[i].Type != MItemType.Operand ||
                        item.Items[i].Origin != MItemOrigin.BuiltIn)
                        break;

                    if (item.Items[i].Inverse != item.Inverse)
                        den *= item.Items[i].ToNumber();
                    else
                        num *= item.Items[i].ToNumber();
                }

                if (i == -1)
                {
                    // The quotient of the two whole numbers is reduced exactly.
                    MItem value = new MItem(MathMethods.NumberToString(Math.Abs(num))) / new MItem(MathMethods.NumberToString(Math.Abs(den)));
                    return value;
                }
            }
        }

        // Anything else, including a product with a symbolic factor, is wrapped as abs of the
        // item.
        return SyLib.MItem.Create(new MItem[] { item },
                                Function.Abs, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Mod the specified c1.
    /// </summary>
    /// <param name="c1">The c1.</param>
    /// <param name="c2">The c2.</param>
    /// <returns>MItem.</returns>
    public static MItem Mod(MItem c1, MItem c2)
    {
        if (c1.IsNumber() && c2.IsNumber())
        {
            // Numeric operands use the C# double remainder, which takes the sign of the dividend:
            // -7 mod 3 gives -1, and a divisor of 0 gives NaN.
            return new MItem((c1.ToNumber() % c2.ToNumber()).ToString());
        }
        else
        {
            return SyLib.MItem.Create(new MItem[] { c1, c2 },
                                              Function.Mod, MItemType.Function, MItemOrigin.Undefined);
        }
    }

    /// <summary>
    /// Rounds the specified c1.
    /// </summary>
    /// <param name="c1">The c1.</param>
    /// <param name="c2">The c2.</param>
    /// <returns>MItem.</returns>
    public static MItem Round(MItem c1, MItem c2)
    {
        // A decimal such as 2.567 arrives as the product 2567·(1/1000) of built-in numbers, and is
        // rounded as the number it stands for.
        if (c1.Type == MItemType.Operator && c1.Text == "*" && c2.IsNumber())
        {
            double value = c1.Negative ? -1.0 : 1.0;
            int i = c1.Items.Length - 1;
            for (; i >= 0 && c1.Items[i].Type == MItemType.Operand && c1.Items[i].Origin == MItemOrigin.BuiltIn; i--)
                value = c1.Items[i].Inverse ? value / c1.Items[i].ToNumber() : value * c1.Items[i].ToNumber();
            // i is -1 only when every factor was a built-in operand. Otherwise c1 stays a product
            // and the symbolic round node is built below.
            if (i == -1)
                c1 = new MItem(new MItem[0], MathMethods.NumberToString(value), MItemType.Operand, MItemOrigin.BuiltIn);
        }
        if (c1.IsNumber() && c2.IsNumber())
        {
            // The number of decimal places must be a whole number from 0 to 15, the range Math.Round
            // takes, otherwise error 68 is raised. Math.Round here uses its default midpoint
            // rounding to even, so 2.5 rounds to 2.
            double db = c2.ToNumber();
            if ((int)db != db || db < 0 || db > 15)
                throw new SSException((Error)68);

            return new MItem(Math.Round(c1.ToNumber(), (int)c2.ToNumber()).ToString());
        }
        else
        {
            return SyLib.MItem.Create(new MItem[] { c1, c2 },
                                              Function.Round, MItemType.Function, MItemOrigin.Undefined);
        }
    }

    /// <summary>
    /// Truncs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Trunc(MItem item)
    {
        if (item.IsNumber())
        {
            // Math.Truncate rounds toward zero, so a value of -2.5 becomes -2.
            double db = Math.Truncate(item.ToNumber());
            return new MItem(db.ToString());
        }
        else if (item.Inverse && item.Origin == MItemOrigin.BuiltIn && item.Type == MItemType.Operand)
        {
            // For a built-in reciprocal 1/n, floor(1/n) is computed as a plain number.
            return new MItem(new MItem[0], MathMethods.NumberToString(Math.Floor(1.0 / Convert.ToDouble(item.Text))),
                   MItemType.Operand, MItemOrigin.BuiltIn, item.Negative, false);
        }
        else
        {
            // A product of built-in numbers is multiplied out from the last factor back, and the
            // scan stops at the first symbolic factor. 25·(1/10) gives 2.5, which is floored to 2.
            // A negative product has its sign set after flooring, giving -2.
            if (item.Type == MItemType.Operator && item.Text == "*")
            {
                double db = 1.0;

                int i = item.Items.Length - 1;
                for (; i >= 0; i--)
                {
                    if (item.Items[i].Type != MItemType.Operand ||
                        item.Items[i].Origin != MItemOrigin.BuiltIn)
                        break;

                    if (item.Items[i].Inverse)
                        db *= 1.0 / item.Items[i].ToNumber();
                    else
                        db *= item.Items[i].ToNumber();
                }

                if (i == -1)
                {
                    MItem value = new MItem(Math.Floor(db).ToString());
                    if (item.Negative)
                        value.Negative = !value.Negative;

                    return value;
                }
            }
        }

        return SyLib.MItem.Create(new MItem[] { item },
                                Function.Trunc, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Lns the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Ln(MItem item)
    {
        // ln 0 has no value, so error 58 is raised before any rewriting.
        if (item == 0)
            throw new SSException((Error)58);
        // A reciprocal becomes the negated logarithm of its denominator: ln(1/x) = -ln x.
        if (item.Inverse)
            return -Ln(item.GetItemWithOptions(false, true));

        if (item.Text == "^")
        {
            // ln(u^v) = v·ln u. The sign of a negative power moves onto its base first, so -(u^v)
            // is treated as (-u)^v.
            return item[1] * Ln(!item.Negative ? item[0] : -item[0]);
        }
        else if (item.Text == "*")
        {
            // The log of a product is the sum of the logs of its factors, with reciprocal factors
            // subtracted: ln(2·(1/x)) = ln 2 - ln x.
            MItem T = 0;
            for (int i = 0; i < item.Items.Length; i++)
            {
                // The product's own sign goes onto its first factor, as the ^ branch moves it
                // onto the base.
                MItem factor = i == 0 && item.Negative ? -item[i] : item[i];
                if (factor.Inverse)
                    T -= Ln(factor.GetItemWithOptions(false, true));
                else
                    T += Ln(factor);
            }
            return T;
        }

        // ln 1 = 0 and ln e = 1, where the e must be an operand with text e. Anything else stays
        // an unevaluated ln node.
        if (item == 1)
            return 0;
        else if (item.Type == MItemType.Operand && item.Text == "e")
            return 1;
        else
            return SyLib.MItem.Create(new MItem[] { item },
                   Function.Ln, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Decimal logarithm of the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Lg(MItem item)
    {
        // The rewriting matches Ln: lg 0 raises error 58, a reciprocal negates, a power brings its
        // exponent out, and a product splits into a sum.
        if (item == 0)
            throw new SSException((Error)58);
        if (item.Inverse)
            return -Lg(item.GetItemWithOptions(false, true));

        if (item.Text == "^")
            return item[1] * Lg(!item.Negative ? item[0] : -item[0]);

        if (item.Text == "*")
        {
            MItem T = 0;
            for (int i = 0; i < item.Items.Length; i++)
            {
                // The product's own sign goes onto its first factor, as the ^ branch moves it
                // onto the base.
                MItem factor = i == 0 && item.Negative ? -item[i] : item[i];
                if (factor.Inverse)
                    T -= Lg(factor.GetItemWithOptions(false, true));
                else
                    T += Lg(factor);
            }
            return T;
        }

        if (item == 1)
            return 0;
        else if (item.IsNumber())
        {
            // A number is divided by 10 until it is no longer above 1. If it ends at exactly 1 it
            // was a power of ten, and the count of divisions is the result: 1000 goes to 100, 10
            // and 1 and returns 3. 500 ends at 0.5 and stays lg 500. Numbers not above 1 skip the
            // loop and stay unevaluated.
            double db = item.ToNumber();
            int i = 0;
            while (db > 1.0)
            {
                db /= 10.0;
                i++;
            }

            if (db == 1.0)
                return i;
        }

        return SyLib.MItem.Create(new MItem[] { item },
                                Function.Lg, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// logs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="Base">The base.</param>
    /// <returns>MItem.</returns>
    public static MItem Log(MItem item, MItem Base)
    {
        // The logarithm is reduced to ln(item)/ln(Base), so Base must give a nonzero ln. A base of
        // 1 raises error 72, a base of 0 error 71, and an argument of 0 error 58. log_8 x becomes
        // ln x / ln 8.
        if (item == 0)
            throw new SSException((Error)58);
        if (Base == 0)
            throw new SSException((Error)71);
        if (Base == 1)
            throw new SSException((Error)72);

        return Ln(item) / Ln(Base);
    }

    /// <summary>
    /// Exps the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Exp(MItem item)
    {
        // No rewriting is done here, so exp 0 and exp(ln x) both stay exp nodes.
        return SyLib.MItem.Create(new MItem[] { item },
                Function.Exp, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Sins the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Sin(MItem item)
    {
        // Sine is odd, so a negative argument's sign is moved in front: sin(-x) is built as -sin
        // x.
        if (item.Negative)
            return -SyLib.MItem.Create(new MItem[] 
                       { item.GetItemWithOptions(true, false) },
                Function.Sin, MItemType.Function, MItemOrigin.Undefined);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Sin, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Coss the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Cos(MItem item)
    {
        // Cosine is even, so the argument's sign is dropped: cos(-x) is built as cos x.
        return SyLib.MItem.Create(new MItem[]
        { item.GetItemWithOptions(true, false) },
                Function.Cos, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Sqrts the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Sqrt(MItem item)
    {
        return SyLib.MItem.Create(new MItem[] { item },
                Function.Sqrt, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Nthroots the specified item1.
    /// </summary>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns>MItem.</returns>
    public static MItem Nthroot(MItem item1, MItem item2)
    {
        return SyLib.MItem.Create(new MItem[] { item1, item2 },
                Function.Nthroot, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Tans the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Tan(MItem item)
    {
        // Tangent is odd. Its sign goes on through the new node's negative flag rather than
        // through unary minus.
        if (item.Negative)
            return SyLib.MItem.Create(new MItem[]
            { item.GetItemWithOptions(true, false) },
                   Function.Tg, MItemType.Function, MItemOrigin.Undefined, true, false);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Tg, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Cots the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Cot(MItem item)
    {
        // Cotangent is odd, so ctg(-x) is built as -ctg x.
        if (item.Negative)
            return -SyLib.MItem.Create(new MItem[]
            { item.GetItemWithOptions(true, false) },
                Function.Ctg, MItemType.Function, MItemOrigin.Undefined);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Ctg, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Secs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Sec(MItem item)
    {
        // Secant is even, so the argument's sign is dropped.
        return SyLib.MItem.Create(new MItem[]
        { item.GetItemWithOptions(true, false) },
                Function.Sec, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Cosecs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Cosec(MItem item)
    {
        // Cosecant is odd, so the sign is moved in front of the node.
        if (item.Negative)
            return -SyLib.MItem.Create(new MItem[]
            { item.GetItemWithOptions(true, false) },
                Function.Cosec, MItemType.Function, MItemOrigin.Undefined);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Cosec, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Sinhs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Sinh(MItem item)
    {
        // This uses the same sign handling as Sin: sh(-x) is built as -sh x.
        if (item.Negative)
            return -SyLib.MItem.Create(new MItem[] 
                       { item.GetItemWithOptions(true, false) },
                Function.Sh, MItemType.Function, MItemOrigin.Undefined);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Sh, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Coshes the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Cosh(MItem item)
    {
        // This drops the argument's sign, like Cos.
        return SyLib.MItem.Create(new MItem[] 
                       { item.GetItemWithOptions(true, false) },
                       Function.Ch, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Sechs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Sech(MItem item)
    {
        // This drops the argument's sign, like Cos.
        return SyLib.MItem.Create(new MItem[] 
        { item.GetItemWithOptions(true, false) },
                Function.Sech, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Cosechs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Cosech(MItem item)
    {
        // This moves the argument's sign in front, like Sin.
        if (item.Negative)
            return -SyLib.MItem.Create(new MItem[] 
                       { item.GetItemWithOptions(true, false) },
                Function.CosecH, MItemType.Function, MItemOrigin.Undefined);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.CosecH, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// arc sins the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem ArcSin(MItem item)
    {
        // arcsin is odd, so a negative argument gives an arcsin node with its negative flag set.
        if (item.Negative)
            return SyLib.MItem.Create(new MItem[] 
        { item.GetItemWithOptions(true, false) },
        Function.Arcsin, MItemType.Function, MItemOrigin.Undefined, true, false);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Arcsin, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// arc coss the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem ArcCos(MItem item)
    {
        // arccos(-x) is half a turn minus arccos x, so in degrees it is built as 180 - arccos x.
        if (item.Negative)
            return GetCorner180() - SyLib.MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) },
                     Function.Arccos, MItemType.Function, MItemOrigin.Undefined);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Arccos, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// arc secs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem ArcSec(MItem item)
    {
        // No sign handling is done; the argument is wrapped as it is.
        return SyLib.MItem.Create(new MItem[] { item },
                Function.Arcsec, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// arc cosecs the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem ArcCosec(MItem item)
    {
        // No sign handling is done; the argument is wrapped as it is.
        return SyLib.MItem.Create(new MItem[] { item },
                Function.Arccosec, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// arc tans the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem ArcTg(MItem item)
    {
        // arctg is odd, so its sign goes on through the negative flag, as in ArcSin.
        if (item.Negative)
            return SyLib.MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) },
                     Function.Arctg, MItemType.Function, MItemOrigin.Undefined, true, false);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Arctg, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// arc cotans the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem ArcCtg(MItem item)
    {
        // arcctg(-x) is half a turn minus arcctg x, the same shape as ArcCos.
        if (item.Negative)
            return GetCorner180() - SyLib.MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) },
                        Function.Arcctg, MItemType.Function, MItemOrigin.Undefined);

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Arcctg, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// A2t the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem A2t(MItem item)
    {
        // The first part of item is used as r and the second as an angle θ. The result is r·(cos θ
        // + i·sin θ), with i as a plain operand that is not evaluated further.
        MItem item1 = item[0];
        MItem item2 = item[1];

        return (item1 * (Cos(item2) + new MItem("i") * Sin(item2)));
    }

    /// <summary>
    /// El the specified item0.
    /// </summary>
    /// <param name="item0">The item0.</param>
    /// <param name="item1">The item1.</param>
    /// <returns>MItem.</returns>
    public static MItem El(MItem item0, MItem item1)
    {
        // Only a matrix with a numeric index is read here; anything else stays a symbolic El node.
        if (item0 is MMatrix && item1.IsNumber())
        {
            double db = item1.ToNumber();
            // The index must be a whole number, so 2.5 raises error 88.
            if ((int)db != db)
                throw new SSException((Error)88);

            int idx = (int)db;
            MMatrix M = (MMatrix)item0;

            // The one-index form reads a column vector only. A matrix with more than one column,
            // or an index outside 1..Rows, raises error 88. The index is 1-based, so index 1 reads
            // M[0, 0].
            if (idx < 1 || idx > M.Rows || M.Cols != 1)
                throw new SSException((Error)88);

            MItem V = M[idx - 1, 0];
            // If the matrix node itself is negated, the element's sign is flipped, so element 2 of
            // -[3; 4] gives -4.
            V.Negative = !item0.Negative ? V.Negative : !V.Negative;
            return V;
        }

        return SyLib.MItem.Create(new MItem[] { item0, item1 },
               Function.El, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// ELs the specified item0.
    /// </summary>
    /// <param name="item0">The item0.</param>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns>MItem.</returns>
    public static MItem El(MItem item0, MItem item1, MItem item2)
    {
        // The two-index form reads any matrix but needs both indexes to be whole numbers, or error
        // 88 is raised.
        if (item0 is MMatrix && item1.IsNumber() && item2.IsNumber())
        {
            double db1 = item1.ToNumber();
            double db2 = item2.ToNumber();
            if ((int)db1 != db1 || (int)db2 != db2)
                throw new SSException((Error)88);

            int iR = (int)db1;
            int iC = (int)db2;
            MMatrix M = (MMatrix)item0;

            // Both indexes are 1-based and checked against Rows and Cols, so El(M, 2, 3) reads
            // M[1, 2].
            if (iR < 1 ||
                iC < 1 ||
                iR > M.Rows ||
                iC > M.Cols)
                throw new SSException((Error)88);

            MItem V = M[iR - 1, iC - 1];
            V.Negative = !item0.Negative ? V.Negative : !V.Negative;
            return V;
        }

        return SyLib.MItem.Create(new MItem[] { item0, item1, item2 },
                Function.El, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Number of rows of the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Rows(MItem item)
    {
        // A matrix gives its row count directly; anything else stays a rows node.
        if (item is MMatrix)
        {
            MMatrix M = (MMatrix)item;
            return M.Rows;
        }

        return SyLib.MItem.Create(new MItem[] { item },
               Function.Rows, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Number of columns of the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Cols(MItem item)
    {
        if (item is MMatrix)
        {
            MMatrix M = (MMatrix)item;
            return M.Cols;
        }

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Cols, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Rows the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="value">The value.</param>
    /// <returns>MItem.</returns>
    public static MItem Row(MItem item, MItem value)
    {
        if (item is MMatrix && value.IsNumber())
        {
            // A fractional index throws a plain Exception. The filter below catches it, so the
            // call falls back to the symbolic row node. An index outside 1..Rows raises error 68,
            // which the filter lets through.
            try
            {
                double db = value.ToNumber();
                if ((int)db != db)
                    throw new Exception();

                int i = (int)db;

                MMatrix M = (MMatrix)item;

                if (M.Rows < i ||
                    i < 1)
                    throw new SSException((Error)68);

                // The result is a 1×Cols matrix holding row i, counted from 1.
                MMatrix V = new MMatrix(false, false, 1, M.Cols);

                for (int j = 0, jMAX = M.Cols; j < jMAX; j++)
                {
                    V[0, j] = M[i - 1, j];
                }

                return V;
            }
            catch (Exception e) when (!(e is SSException))
            {
            }
        }

        return SyLib.MItem.Create(new MItem[] { item, value },
                Function.Row, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Cols the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="value">The value.</param>
    /// <returns>MItem.</returns>
    public static MItem Col(MItem item, MItem value)
    {
        if (item is MMatrix && value.IsNumber())
        {
            try
            {
                double db = value.ToNumber();
                if ((int)db != db)
                    throw new Exception();

                int i = (int)db;

                MMatrix M = (MMatrix)item;

                if (M.Cols < i ||
                    i < 1)
                    throw new SSException((Error)68);

                // As in Row, the result is a Rows×1 matrix holding column i, and the same two
                // outcomes apply to a fractional or out-of-range index.
                MMatrix V = new MMatrix(false, false, M.Rows, 1);

                for (int j = 0, jMAX = M.Rows; j < jMAX; j++)
                {
                    V[j, 0] = M[j, i - 1];
                }

                return V;
            }
            catch (Exception e) when (!(e is SSException))
            {
            }
        }

        return SyLib.MItem.Create(new MItem[] { item, value },
              Function.Col, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Lengths the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Length(MItem item)
    {
        if (item is MMatrix)
        {
            // The count is every item of the matrix except the last two. Matrix, Identity, Diag
            // and Numden put the row and column counts in those two places.
            return item.Items.Length - 2;
        }

        return SyLib.MItem.Create(new MItem[] { item },
                Function.Length, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Matrices the specified item1.
    /// </summary>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns>MItem.</returns>
    public static MItem Matrix(MItem item1, MItem item2)
    {
        int iR = 0;
        int iC = 0;
        double db;

        // Both sizes must be whole numbers of at least 1. A failing ToNumber, a fraction or a
        // value below 1 all end in the catch, which keeps the call as a symbolic matrix node.
        try
        {
            db = item1.ToNumber();

            if (db < 1 || (int)db != db)
                throw new Exception();

            iR = (int)db;

            db = item2.ToNumber();

            if (db < 1 || (int)db != db)
                throw new Exception();

            iC = (int)db;
        }
        catch
        {
            return SyLib.MItem.Create(new MItem[] { item1, item2 },
                    Function.Matrix, MItemType.Function, MItemOrigin.Undefined);
        }

        // Entries are stored row by row, with entry (i, j) at j + i·iC, and the last two places
        // hold the row and column counts. A 2×3 request gives six zeros followed by 2 and 3.
        MItem[] items = new MItem[iR * iC + 2];

        int i, j;

        for (i = 0; i < iR; i++)
        {
            for (j = 0; j < iC; j++)
            {
                items[j + i * iC] = 0;
            }
        }
        items[iR * iC] = iR;
        items[iR * iC + 1] = iC;

        // The result is a Mat function node, the form that SimplifyFunction turns into an MMatrix.
        return SyLib.MItem.Create(items,
                   Function.Mat, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Identities the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Identity(MItem item)
    {
        int i = 0;
        double db;

        // The size follows the same rules as in Matrix, and any failure keeps the call as a
        // symbolic identity node.
        try
        {
            db = item.ToNumber();

            if (db < 1 || (int)db != db)
                throw new Exception();

            i = (int)db;
        }
        catch
        {
            return SyLib.MItem.Create(new MItem[] { item },
                   Function.Identity, MItemType.Function, MItemOrigin.Undefined);
        }

        // A 3×3 request gives 11 places: ones at 0, 4 and 8, zeros elsewhere, and then 3 and 3.
        MItem[] items = new MItem[i * i + 2];

        int j, k;

        for (j = 0; j < i; j++)
        {
            for (k = 0; k < i; k++)
            {
                if (j == k)
                    items[k + j * i] = 1;
                else
                    items[k + j * i] = 0;
            }
        }
        items[i * i] = i;
        items[i * i + 1] = i;

        return SyLib.MItem.Create(items,
                   Function.Mat, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Diags the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    public static MItem Diag(MItem item)
    {
        // Only a column vector is accepted, and anything else raises error 26. An n-entry vector
        // gives an n×n Mat node.
        if (!(item is MMatrix) || ((MMatrix)item).Cols != 1)
            throw new SSException((Error)26);

        int i = ((MMatrix)item).Rows;

        MItem[] items = new MItem[i * i + 2];

        int j, k;

        for (j = 0; j < i; j++)
        {
            for (k = 0; k < i; k++)
            {
                if (j == k)
                {
                    // Entry j of the vector goes to the diagonal place j + j·i. A negated vector
                    // flips each copied entry.
                    items[k + j * i] = item[j];
                    if (item.Negative)
                        items[k + j * i].Negative = !items[k + j * i].Negative;
                }
                else
                    items[k + j * i] = 0;
            }
        }
        items[i * i] = i;
        items[i * i + 1] = i;

        return SyLib.MItem.Create(items,
                   Function.Mat, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Stacks the specified items.
    /// </summary>
    /// <param name="items">The items.</param>
    /// <returns>MItem.</returns>
    public static MItem Stack(MItem[] items)
    {
        // This joins matrices vertically. When the first item is a matrix, every item must be a
        // matrix with the same column count, or error 24 is raised. A 2×3 matrix stacked with a
        // 1×3 one gives a 3×3 result.
        if (items[0] is MMatrix)
        {
            int i, j, k, indexMatrix;

            MMatrix M1 = (MMatrix)items[0];
            MMatrix[] matrices = new MMatrix[items.Length - 1];

            int sum = M1.Rows;

            i = 1;
            j = 0;
            while (i < items.Length)
            {
                if (!(items[i] is MMatrix))
                    throw new SSException((Error)24);

                matrices[j] = (MMatrix)items[i];
                if (M1.Cols != matrices[j].Cols)
                    throw new SSException((Error)24);

                sum += matrices[j].Rows;

                i++;
                j++;
            }

            MMatrix M2 = new MMatrix(false, false, sum, M1.Cols);

            i = 0;

            for (; i < M1.Rows; i++)
            {
                for (j = 0; j < M1.Cols; j++)
                {
                    M2[i, j] = M1[i, j];
                    if (M1.Negative)
                        M2[i, j].Negative = !M2[i, j].Negative;
                }
            }

            // i keeps counting rows after M1's, so each following matrix lands below the one
            // before it, with its own sign applied to each entry.
            for (indexMatrix = 0; indexMatrix < matrices.Length; indexMatrix++)
            {
                for (j = 0; j < matrices[indexMatrix].Rows; j++)
                {
                    for (k = 0; k < matrices[indexMatrix].Cols; k++)
                    {
                        M2[i, k] = matrices[indexMatrix][j, k];
                        if (matrices[indexMatrix].Negative)
                            M2[i, k].Negative = !M2[i, k].Negative;
                    }
                    i++;
                }
            }

            return M2;
        }
        else if (items[0].Type != MItemType.Function || items[0].Text != Function.Sys)
        {
            // When the first item is not a matrix, all items become the entries of a column
            // vector. A matrix among them raises error 24.
            MMatrix M = new MMatrix(false, false, items.Length, 1);

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] is MMatrix)
                    throw new SSException((Error)24);

                M[i, 0] = items[i];
            }

            return M;
        }

        // A first item that is a Sys function cannot be stacked and raises error 24.
        throw new SSException((Error)24);
    }

    /// <summary>
    /// Augments the specified items.
    /// </summary>
    /// <param name="items">The items.</param>
    /// <returns>MItem.</returns>
    public static MItem Augment(MItem[] items)
    {
        // This joins matrices horizontally. Every item must be a matrix with the same row count,
        // or error 24 is raised, and the column counts add up.
        if (items[0] is MMatrix)
        {
            int i, j, k, indexMatrix;

            MMatrix M1 = (MMatrix)items[0];
            MMatrix[] matrices = new MMatrix[items.Length - 1];

            int sum = M1.Cols;

            i = 1;
            j = 0;
            while (i < items.Length)
            {
                if (!(items[i] is MMatrix))
                    throw new SSException((Error)24);

                matrices[j] = (MMatrix)items[i];
                if (M1.Rows != matrices[j].Rows)
                    throw new SSException((Error)24);

                sum += matrices[j].Cols;

                i++;
                j++;
            }

            MMatrix M2 = new MMatrix(false, false, M1.Rows, sum);

            j = 0;

            for (; j < M1.Cols; j++)
            {
                for (i = 0; i < M1.Rows; i++)
                {
                    // The sign of a negated source matrix goes onto each copied entry, as in Stack.
                    M2[i, j] = M1.Negative ? -M1[i, j] : M1[i, j];
                }
            }

            // j continues from M1's last column, so each matrix's columns follow the ones before.
            // Here i walks the source columns and k the rows.
            for (indexMatrix = 0; indexMatrix < matrices.Length; indexMatrix++)
            {
                for (i = 0; i < matrices[indexMatrix].Cols; i++)
                {
                    for (k = 0; k < matrices[indexMatrix].Rows; k++)
                    {
                        M2[k, j] = matrices[indexMatrix].Negative ? -matrices[indexMatrix][k, i] : matrices[indexMatrix][k, i];
                    }
                    j++;
                }
            }

            return M2;
        }
        else if (items[0].Type != MItemType.Function || items[0].Text != Function.Sys)
        {
            // Scalars become the entries of a single row. A matrix among them raises error 24.
            MMatrix M = new MMatrix(false, false, 1, items.Length);

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] is MMatrix)
                    throw new SSException((Error)24);

                M[0, i] = items[i];
            }

            return M;
        }

        throw new SSException((Error)24);
    }

    /// <summary>
    /// Submatricies the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="startR">The start r.</param>
    /// <param name="endR">The end r.</param>
    /// <param name="startC">The start c.</param>
    /// <param name="endC">The end c.</param>
    /// <returns>MItem.</returns>
    public static MItem Submatrix(MItem item, MItem startR, MItem endR, MItem startC, MItem endC)
    {
        if ((item is MMatrix) && startR.IsNumber() && endR.IsNumber() &&
             startC.IsNumber() && endC.IsNumber())
        {
            int i, r, j, c;

            // The bounds are 1-based and inclusive and become 0-based here. (int) drops any
            // fraction, so 2.7 acts as 2.
            int iStartR = (int)startR.ToNumber() - 1;
            int iEndR = (int)endR.ToNumber() - 1;
            int iStartC = (int)startC.ToNumber() - 1;
            int iEndC = (int)endC.ToNumber() - 1;

            MMatrix M1 = (MMatrix)item;

            // Every bound must lie inside the matrix, and each start must not be past its end, or
            // error 68 is raised. Rows 2 to 3 and columns 1 to 2 of a 3×3 matrix give a 2×2
            // result.
            if (M1.Rows <= iStartR || iStartR < 0 ||
                M1.Cols <= iStartC || iStartC < 0 ||
                M1.Rows <= iEndR || iEndR < 0 ||
                M1.Cols <= iEndC || iEndC < 0 ||
                iStartR > iEndR || iStartC > iEndC)
                throw new SSException((Error)68);

            MMatrix M2 = new MMatrix(false, false, iEndR - iStartR + 1, iEndC - iStartC + 1);

            i = iStartR;
            for (r = 0; r < M2.Rows; r++)
            {
                j = iStartC;
                for (c = 0; c < M2.Cols; c++)
                {
                    M2[r, c] = M1[i, j];
                    j++;
                }
                i++;
            }

            return M2;
        }

        return SyLib.MItem.Create(new MItem[] { item, startR, endR, startC, endC },
               Function.Submatrix, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Numdens the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Numden(MItem item)
    {
        // The item is split into its numerator and denominator factor lists.
        MItemList items1 = item.GetNumeratorList();
        MItemList items2 = item.GetDenumeratorList();

        MItem item1;

        // An empty list stands for 1, a single factor is used as it is, and several factors are
        // joined into one product. The same rule applies to the denominator below.
        if (items1.Count == 0)
        {
            item1 = 1;
        }
        else if (items1.Count == 1)
        {
            item1 = items1[0];
        }
        else
        {
            item1 = new MItem(items1.ToArray(),
                        "*", MItemType.Operator, MItemOrigin.Undefined);
        }
        MItem item2;

        if (items2.Count == 0)
        {
            item2 = 1;
        }
        else if (items2.Count == 1)
        {
            item2 = items2[0];
        }
        else
        {
            item2 = new MItem(items2.ToArray(),
                        "*", MItemType.Operator, MItemOrigin.Undefined);
        }

        // The item's sign goes onto the numerator only.
        if (item.Negative)
            item1.Negative = !item1.Negative;

        // The result is a Mat node with items {numerator, denominator, 2, 1}, which is a 2×1
        // column.
        return SyLib.MItem.Create(new MItem[] { item1, item2, 2, 1 },
                 Function.Mat, MItemType.Function, MItemOrigin.Undefined);
    }

    /// <summary>
    /// Determines whether [is more operand] [the specified item1].
    /// </summary>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns><c>true</c> if [is more operand] [the specified item1]; otherwise, <c>false</c>.</returns>
    private static bool IsMoreOperand(MItem item1, MItem item2)
    {
        // This tells whether item1 must move after item2 when sorting. Between two operands, only
        // a user-defined one before a non-user-defined one is out of order, so non-user-defined
        // operands end up first.
        if (item1.Type == item2.Type && item1.Type == MItemType.Operand)
        {
            if (item1.Origin == MItemOrigin.UserDefined &&
                item2.Origin != MItemOrigin.UserDefined)
                return true;
            return false;
        }

        // A Mat node never swaps with a neighbour, in either direction.
        if ((item1.Type == MItemType.Function && item1.Text == Function.Mat) ||
            (item2.Type == MItemType.Function && item2.Text == Function.Mat))
            return false;

        // Otherwise nodes are ordered by their MItemType value, with smaller values first.
        return item1.Type > item2.Type;
    }

    /// <summary>
    /// Sorts the operand.
    /// </summary>
    /// <param name="item">The item.</param>
    private static void SortOperand(ref MItem item)
    {
        // This is a bubble sort over the children, done in place. Neighbours swap only when
        // IsMoreOperand says so, so items it treats as equal keep their order.
        for (int i = item.Items.Length - 1; i > 0; i--)
            for (int j = 0; j < i; j++)
            {
                if (IsMoreOperand(item.Items[j], item.Items[j + 1]))
                {
                    MItem item1 = item.Items[j + 1];
                    item.Items[j + 1] = item.Items[j];
                    item.Items[j] = item1;
                }
            }
    }

    /// <summary>
    /// Summas the of two item.
    /// </summary>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns>MItem.</returns>
    private static MItem SummaOfTwoItem(MItem item1, MItem item2)
    {
        MItem result;

        // The three identity pairs are tried first. The object casts make each null test a
        // reference check rather than a call to MItem's own comparison operators.
        result = SimplifySummaOfSinAndCos(item1, item2);

        if ((object)result != null)
        {
            return result;
        }

        result = SimplifySummaOfArcSinAndArcCos(item1, item2);

        if ((object)result != null)
        {
            return result;
        }

        result = SimplifySummaOfArcTgAndArcCtg(item1, item2);

        if ((object)result != null)
        {
            return result;
        }

        // If no identity matched, MItem's + decides. The caller treats a result whose Text is not
        // + as a successful merge.
        result = item1 + item2;

        return result;
    }

    /// <summary>
    /// Simplifies for operator plus.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyForOperatorPlus(MItem item)
    {
        // Terms are sorted first and then simplified in place, so the input node's children are
        // replaced.
        SortOperand(ref item);

        MItem result = null;

        for (int i = 0; i < item.Items.Length; i++)
            item[i] = Simplify(item[i]);

        // Each term tries to merge with every later term. For 2 + 3 + x, 2 and 3 merge into 5 and
        // the 3 is removed; 5 and x stay a sum, so x is left for its own pass, and the result is 5
        // + x.
        for (int i = 0; i < item.Items.Length; i++)
        {
            MItem item1 = item.Items[i];
            MItem item2;

            int j = i + 1;
            while (j < item.Items.Length)
            {
                item2 = SummaOfTwoItem(item1, item.Items[j]);

                if (item2.Text != "+")
                {
                    item1 = item2;
                    // A merged term is removed, and j stays where it is, so the next term moves
                    // into position j.
                    item.Items = SyLib.MItem.ItemsRemoveAt(item.Items, j);
                }
                else
                {
                    j++;
                }
            }
            if ((object)result == null)
            {
                result = item1;
            }
            else
            {
                // Terms that survived are added back together in their order.
                result += item1;
            }
        }

        return result;
    }

    /// <summary>
    /// Products the of two item.
    /// </summary>
    /// <param name="item1">The item1.</param>
    /// <param name="item2">The item2.</param>
    /// <returns>MItem.</returns>
    private static MItem ProductOfTwoItem(MItem item1, MItem item2)
    {
        MItem result;

        result = SimplifyProductOfTgAndCtg(item1, item2);

        if ((object)result != null)
        {
            return result;
        }

        result = item1 * item2;

        return result;
    }

    /// <summary>
    /// Simplifies for operator multiplication.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyForOperatorMultiplication(MItem item)
    {
        MItemList factors = new MItemList();
        for (int i = 0; i < item.Items.Length; i++)
        {
            // A factor that simplifies to a product is flattened into this one. Its sign goes onto
            // its first factor, and if the inner product is a reciprocal, each of its factors is
            // inverted, since 1/(a·b) = (1/a)·(1/b).
            MItem I = Simplify(item.Items[i]);

            if (I.Text == "*")
            {
                I.Items[0].Negative = !I.Negative ? I.Items[0].Negative : !I.Items[0].Negative;
                for (int j = 0; j < I.Items.Length; j++)
                {
                    I.Items[j].Inverse = !I.Inverse ? I.Items[j].Inverse : !I.Items[j].Inverse;
                    factors.Add(I.Items[j]);
                }
            }
            else
                factors.Add(I);
        }
        item.Items = factors.ToArray();

        // The flat factor list is sorted before merging, the same as the terms of a sum.
        SortOperand(ref item);

        MItem result = null;
        for (int i = 0; i < item.Items.Length; i++)
        {
            MItem item1 = item.Items[i];
            MItem item2;

            int j = i + 1;
            while (j < item.Items.Length)
            {
                // Pairs merge through ProductOfTwoItem, and a result whose Text is not * counts as
                // merged. The merged factor is removed, as in the sum.
                item2 = ProductOfTwoItem(item1, item.Items[j]);

                if (item2.Text != "*")
                {
                    item1 = item2;
                    item.Items = SyLib.MItem.ItemsRemoveAt(item.Items, j);
                }
                else
                {
                    j++;
                }
            }
            if (result == null)
            {
                result = item1;
            }
            else
            {
                result *= item1;
            }
        }

        // The merged result can be a new product in a different order, so it is sorted again.
        if (result.Text == "*")
            SortOperand(ref result);

        return result;
    }

    /// <summary>
    /// Simplifies for operator power.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyForOperatorPower(MItem item)
    {
        // The base and exponent are simplified and raised again with ^. If that already folded to
        // something other than a power, the new form is simplified once more.
        MItem item1 = Simplify(item[0]) ^ Simplify(item[1]);

        if (item1.Type != MItemType.Operator || item1.Text != "^")
            item1 = Simplify(item1);

        return item1;
    }

    /// <summary>
    /// Simplifies the factorial.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyFactorial(MItem item)
    {
        MItem I = Simplify(item.Items[0]);

        if (I.IsNumber())
        {
            double db = 1.0;
            // The (long) cast truncates toward zero, so 5.9 acts as 5 and -0.5 acts as 0.
            double dN = (long)I.ToNumber();

            if (dN < 0)
                throw new SSException((Error)66);

            // The loop multiplies 2 through n, so 0 and 1 give 1 and 5 gives 120. From 171 on, the
            // double product overflows to infinity.
            for (int i = 2; i <= dN; i++)
                db *= i;

            return new MItem(MathMethods.NumberToString(db));
        }
        else
        {
            // A symbolic operand is kept as a ! node only if it holds a variable. Anything else
            // that is not a number raises error 66, the same as a negative number.
            if (!I.ContainsVariable())
                throw new SSException((Error)66);

            return new MItem(new SyLib.MItem[] { I },
                "!", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
        }
    }

    /// <summary>
    /// Simplifies the operator.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyOperator(MItem item)
    {
        MItem result;

        #region Cases
        // The plus, product, power, factorial and † cases build new results. The comparisons and
        // the default hand back item itself, and the flag handling after the switch depends on
        // this difference.
        switch (item.Text)
        {
            case "+":
                result = SimplifyForOperatorPlus(item);
                break;
            case "*":
                result = SimplifyForOperatorMultiplication(item);
                break;
            case "^":
                result = SimplifyForOperatorPower(item);
                break;
            case "!":
                result = SimplifyFactorial(item);
                break;
            case "†":
                {
                    MItem ml = Simplify(item.Items[0]);
                    MItem mr = Simplify(item.Items[1]);

                    // † is defined only for two matrices, through VMultiplication. Any other
                    // operands raise error 63.
                    if (ml is MMatrix && mr is MMatrix)
                        result = ((MMatrix)ml).VMultiplication((MMatrix)mr);
                    else
                        throw new SSException((Error)63);
                }
                break;
            case "≡":
                {
                    item.Items[0] = Simplify(item.Items[0]);
                    item.Items[1] = Simplify(item.Items[1]);

                    // The comparisons give 1 or 0 only when both sides simplify to numbers;
                    // otherwise the node is kept with its sides simplified. ≡ and ≠ compare with
                    // MItem's ==, while the ordering tests compare ToNumber values.
                    if (item.Items[0].IsNumber() && item.Items[1].IsNumber())
                    {
                        if (item.Items[0] == item.Items[1])
                            result = 1;
                        else
                            result = 0;
                    }
                    else
                        result = item;
                    break;
                }
            case "≠":
                {
                    item.Items[0] = Simplify(item.Items[0]);
                    item.Items[1] = Simplify(item.Items[1]);

                    if (item.Items[0].IsNumber() && item.Items[1].IsNumber())
                    {
                        if (item.Items[0] == item.Items[1])
                            result = 0;
                        else
                            result = 1;
                    }
                    else
                        result = item;
                    break;
                }
            case "≤":
                {
                    item.Items[0] = Simplify(item.Items[0]);
                    item.Items[1] = Simplify(item.Items[1]);

                    if (item.Items[0].IsNumber() && item.Items[1].IsNumber())
                    {
                        if (item.Items[0].ToNumber() <= item.Items[1].ToNumber())
                            result = 1;
                        else
                            result = 0;
                    }
                    else
                        result = item;
                    break;
                }
            case "<":
                {
                    item.Items[0] = Simplify(item.Items[0]);
                    item.Items[1] = Simplify(item.Items[1]);

                    if (item.Items[0].IsNumber() && item.Items[1].IsNumber())
                    {
                        if (item.Items[0].ToNumber() < item.Items[1].ToNumber())
                            result = 1;
                        else
                            result = 0;
                    }
                    else
                        result = item;
                    break;
                }
            case "≥":
                {
                    item.Items[0] = Simplify(item.Items[0]);
                    item.Items[1] = Simplify(item.Items[1]);

                    if (item.Items[0].IsNumber() && item.Items[1].IsNumber())
                    {
                        if (item.Items[0].ToNumber() >= item.Items[1].ToNumber())
                            result = 1;
                        else
                            result = 0;
                    }
                    else
                        result = item;
                    break;
                }
            case ">":
                {
                    item.Items[0] = Simplify(item.Items[0]);
                    item.Items[1] = Simplify(item.Items[1]);

                    if (item.Items[0].IsNumber() && item.Items[1].IsNumber())
                    {
                        if (item.Items[0].ToNumber() > item.Items[1].ToNumber())
                            result = 1;
                        else
                            result = 0;
                    }
                    else
                        result = item;
                    break;
                }
            default:
                {
                    // Any other operator keeps its node, with its children simplified in place.
                    for (int i = 0; i < item.Items.Length; i++)
                        item.Items[i] = Simplify(item.Items[i]);
                    result = item;
                    break;
                }
        }
        #endregion

        // The node's own inverse flag and sign are applied on top of a new result, because the
        // case handlers ignore them; a node that is kept as it is has them already.
        result.Inverse = !item.Inverse || (object)result == (object)item ? result.Inverse : !result.Inverse;
        if (item.Negative && (object)result != (object)item)
            result = -result;

        return result;
    }

    /// <summary>
    /// Simplifies the function.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    private static MItem SimplifyFunction(MItem item)
    {
        MItem result;

        // Each branch is chosen by name and argument count. A call with an unexpected number of
        // arguments falls through to the generic rebuild at the end.
        if (item.Text == Function.Ln && item.Items.Length == 1)
        {
            result = Ln(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Lg && item.Items.Length == 1)
        {
            result = Lg(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Log && item.Items.Length == 2)
        {
            result = Log(Simplify(item.Items[0]), Simplify(item.Items[1]));
        }
        else if (item.Text == Function.Abs && item.Items.Length == 1)
        {
            result = Abs(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Mod && item.Items.Length == 2)
        {
            result = Mod(Simplify(item.Items[0]), Simplify(item.Items[1]));
        }
        else if (item.Text == Function.Trunc && item.Items.Length == 1)
        {
            result = Trunc(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Round && item.Items.Length == 2)
        {
            result = Round(Simplify(item.Items[0]), Simplify(item.Items[1]));
        }
        else if (item.Text == Function.Sin && item.Items.Length == 1)
        {
            result = SimplifySin(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Cos && item.Items.Length == 1)
        {
            result = SimplifyCos(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Sec && item.Items.Length == 1)
        {
            // sec and cosec are rewritten as reciprocals of cos and sin, so they leave these
            // branches as quotients rather than as sec or cosec nodes.
            result = 1 / Cos(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Cosec && item.Items.Length == 1)
        {
            result = 1 / Sin(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Tg && item.Items.Length == 1)
        {
            result = SimplifyTg(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Ctg && item.Items.Length == 1)
        {
            result = SimplifyCtg(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Arcsin && item.Items.Length == 1)
        {
            result = SimplifyArcSin(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Arccos && item.Items.Length == 1)
        {
            result = SimplifyArcCos(item.Items[0]);
        }
        else if (item.Text == Function.Arcsec && item.Items.Length == 1)
        {
            result = SimplifyArcSec(item.Items[0]);
        }
        else if (item.Text == Function.Arccosec && item.Items.Length == 1)
        {
            result = SimplifyArcCosec(item.Items[0]);
        }
        else if (item.Text == Function.Arctg && item.Items.Length == 1)
        {
            result = SimplifyArcTg(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Arcctg && item.Items.Length == 1)
        {
            result = SimplifyArcCtg(item.Items[0]);
        }
        else if (item.Text == Function.Numden && item.Items.Length == 1)
        {
            result = Numden(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.El && item.Items.Length == 2)
        {
            // When the raw first argument is already a matrix and the index is a number, the
            // element is taken first and then simplified. Otherwise the matrix argument is
            // simplified and El tries again.
            MItem I = Simplify(item.Items[1]);
            if (item.Items[0] is MMatrix && I.IsNumber())
                result = Simplify(El(item.Items[0], I));
            else
                result = El(Simplify(item.Items[0]), I);
        }
        else if (item.Text == Function.El && item.Items.Length == 3)
        {
            MItem I1 = Simplify(item.Items[1]);
            MItem I2 = Simplify(item.Items[2]);
            if (item.Items[0] is MMatrix && I1.IsNumber() && I2.IsNumber())
                result = Simplify(El(item.Items[0], I1, I2));
            else
                result = El(Simplify(item.Items[0]), I1, I2);
        }
        else if (item.Text == Function.Matrix && item.Items.Length == 2)
        {
            result = Matrix(Simplify(item.Items[0]), Simplify(item.Items[1]));
        }
        else if (item.Text == Function.Identity && item.Items.Length == 1)
        {
            result = Identity(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Diag && item.Items.Length == 1)
        {
            result = Diag(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Rows && item.Items.Length == 1)
        {
            // A matrix argument gives its row count directly, without being simplified.
            if (item.Items[0] is MMatrix)
                result = ((MMatrix)item.Items[0]).Rows;
            else
                result = Rows(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Cols && item.Items.Length == 1)
        {
            if (item.Items[0] is MMatrix)
                result = ((MMatrix)item.Items[0]).Cols;
            else
                result = Cols(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Row && item.Items.Length == 2)
        {
            result = Row(Simplify(item.Items[0]), Simplify(item.Items[1]));
        }
        else if (item.Text == Function.Col && item.Items.Length == 2)
        {
            result = Col(Simplify(item.Items[0]), Simplify(item.Items[1]));
        }
        else if (item.Text == Function.Length && item.Items.Length == 1)
        {
            if (item.Items[0] is MMatrix)
                result = item.Items[0].Items.Length - 2;
            else
                result = Length(Simplify(item.Items[0]));
        }
        else if (item.Text == Function.Invert && item.Items.Length == 1)
        {
            // Invert is written as 1 over its simplified argument.
            result = 1 / Simplify(item.Items[0]);
        }
        else if (item.Text == Function.Submatrix && item.Items.Length == 5)
        {
            result = Submatrix(Simplify(item.Items[0]),
                 Simplify(item.Items[1]), Simplify(item.Items[2]),
                 Simplify(item.Items[3]), Simplify(item.Items[4]));
        }
        else if (item.Text == Function.Stack)
        {
            // Stack and Augment take any number of arguments, so they are matched by name alone.
            for (int i = 0, iMAX = item.Items.Length; i < iMAX; i++)
                item.Items[i] = Simplify(item.Items[i]);

            result = Stack(item.Items);
        }
        else if (item.Text == Function.Augment)
        {
            for (int i = 0, iMAX = item.Items.Length; i < iMAX; i++)
                item.Items[i] = Simplify(item.Items[i]);

            result = Augment(item.Items);
        }
        else if (item.Text == Function.Det && item.Items.Length == 1)
        {
            // Det, Rank, Tr and Transpose call the matrix's own method on a matrix argument.
            // Otherwise they rebuild the function around the simplified argument.
            item.Items[0] = Simplify(item.Items[0]);
            if (item.Items[0] is MMatrix)
                result = ((MMatrix)item.Items[0]).Determinant();
            else
            {
                MItem it = SyLib.MItem.Create(new MItem[]
                { item.Items[0] }, item.Text, MItemType.Function, MItemOrigin.Undefined);
                result = it;
            }
        }
        else if (item.Text == Function.Rank && item.Items.Length == 1)
        {
            item.Items[0] = Simplify(item.Items[0]);
            if (item.Items[0] is MMatrix)
                result = ((MMatrix)item.Items[0]).Rank();
            else
            {
                MItem it = SyLib.MItem.Create(new MItem[]
                { item.Items[0] }, item.Text, MItemType.Function, MItemOrigin.Undefined);
                result = it;
            }
        }
        else if (item.Text == Function.Tr && item.Items.Length == 1)
        {
            item.Items[0] = Simplify(item.Items[0]);
            if (item.Items[0] is MMatrix)
                result = ((MMatrix)item.Items[0]).Trace();
            else
            {
                MItem it = SyLib.MItem.Create(new MItem[]
                { item.Items[0] }, item.Text, MItemType.Function, MItemOrigin.Undefined);
                result = it;
            }
        }
        else if (item.Text == Function.Transpose && item.Items.Length == 1)
        {
            item.Items[0] = Simplify(item.Items[0]);
            if (item.Items[0] is MMatrix)
                result = ((MMatrix)item.Items[0]).Transpose();
            else
            {
                MItem it = SyLib.MItem.Create(new MItem[]
                { item.Items[0] }, item.Text, MItemType.Function, MItemOrigin.Undefined);
                result = it;
            }
        }
        else if (item.Text == Function.Vminor && item.Items.Length == 3)
        {
            // The two indexes are simplified and cast with (int), which drops any fraction, before
            // the matrix method is called.
            item.Items[0] = Simplify(item.Items[0]);
            if (item.Items[0] is MMatrix)
                result = ((MMatrix)item.Items[0]).VMinor(
                    (int)Simplify(item.Items[1]).ToNumber(),
                    (int)Simplify(item.Items[2]).ToNumber());
            else
            {
                // When the argument is not a matrix, the function is rebuilt with all three
                // simplified arguments.
                MItem it = SyLib.MItem.Create(new MItem[]
                { item.Items[0] }, item.Text, MItemType.Function, MItemOrigin.Undefined);
                it.Items = SyLib.MItem.ItemsAddRange(it.Items, new MItem[] { Simplify(item.Items[1]) });
                it.Items = SyLib.MItem.ItemsAddRange(it.Items, new MItem[] { Simplify(item.Items[2]) });
                result = it;
            }
        }
        else if (item.Text == Function.Minor && item.Items.Length == 3)
        {
            item.Items[0] = Simplify(item.Items[0]);
            if (item.Items[0] is MMatrix)
                result = ((MMatrix)item.Items[0]).Minor(
                    (int)Simplify(item.Items[1]).ToNumber(),
                    (int)Simplify(item.Items[2]).ToNumber());
            else
            {
                MItem it = SyLib.MItem.Create(new MItem[]
                { item.Items[0] }, item.Text, MItemType.Function, MItemOrigin.Undefined);
                it.Items = SyLib.MItem.ItemsAddRange(it.Items, new MItem[] { Simplify(item.Items[1]) });
                it.Items = SyLib.MItem.ItemsAddRange(it.Items, new MItem[] { Simplify(item.Items[2]) });
                result = it;
            }
        }
        else if (item.Text == Function.Alg && item.Items.Length == 3)
        {
            item.Items[0] = Simplify(item.Items[0]);
            if (item.Items[0] is MMatrix)
                result = ((MMatrix)item.Items[0]).Alg(
                    (int)Simplify(item.Items[1]).ToNumber(),
                    (int)Simplify(item.Items[2]).ToNumber());
            else
            {
                MItem it = SyLib.MItem.Create(new MItem[]
                { item.Items[0] }, item.Text, MItemType.Function, MItemOrigin.Undefined);
                it.Items = SyLib.MItem.ItemsAddRange(it.Items, new MItem[] { Simplify(item.Items[1]) });
                it.Items = SyLib.MItem.ItemsAddRange(it.Items, new MItem[] { Simplify(item.Items[2]) });
                result = it;
            }
        }
        else if (item.Text == Function.Mat && item.Items.Length >= 3)
        {
            // A Mat node with at least three items, the entries followed by the two sizes, becomes
            // an MMatrix of simplified entries.
            MItem[] items = new MItem[item.Items.Length];
            for (int i = 0, iMAX = items.Length; i < iMAX; i++)
                items[i] = Simplify(item.Items[i]);

            result = new MMatrix(items, false, false);
        }
        else if (item.Text == Function.If && item.Items.Length == 3)
        {
            // Only the chosen branch is simplified. A # in the branch that is not taken therefore
            // raises no UndefinedValue. A condition that is neither 1 nor 0 keeps the if node with
            // all three parts simplified.
            MItem cond = Simplify(item.Items[0]);

            if (cond == 1)
                result = Simplify(item.Items[1]);
            else if (cond == 0)
                result = Simplify(item.Items[2]);
            else
                result = SyLib.MItem.Create(new MItem[]
                { cond, Simplify(item.Items[1]), Simplify(item.Items[2])},
                    item.Text, MItemType.Function, MItemOrigin.Undefined);
        }
        else
        {
            // Other functions keep their name, and a new node gets each argument simplified.
            result = SyLib.MItem.Create(new MItem[item.Items.Length],
                    item.Text, MItemType.Function, MItemOrigin.Undefined);
            for (int i = 0, iMAX = item.Items.Length; i < iMAX; i++)
                result.Items[i] = Simplify(item.Items[i]);
        }

        // The new Inverse is the exclusive or of the two flags. A reciprocal call whose result is
        // not a reciprocal becomes one, and two reciprocals cancel.
        result.Inverse = !(item.Inverse == result.Inverse);
        if (item.Negative)
            result = -result;

        return result;
    }

    /// <summary>
    /// Simplifies the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem Simplify(MItem item)
    {
        if (item.Type == MItemType.Operand)
        {
            // An operand with text # raises UndefinedValue. Every other operand is returned as the
            // same object, unchanged.
            if (item.Text == "#")
            {
                throw new SSException(Error.UndefinedValue);
            }

            return item;
        }
        else if (item.Type == MItemType.Operator)
        {
            // An operator with text $ raises Redefine before anything else is simplified.
            if (item.Text == "$")
            {
                throw new SSException(Error.Redefine);
            }

            return SimplifyOperator(item);
        }
        else if (item.Type == MItemType.Function)
        {
            return SimplifyFunction(item);
        }

        // Any other node type, such as a bracket left in the tree, raises FatalError.
        throw new SSException(Error.FatalError);
    }

    /// <summary>
    /// Restores the sqrt and nthroot.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>MItem.</returns>
    public static MItem RestoreSqrtAndNthroot(MItem item)
    {
        MItem item1 = item;

        // This matches a power whose exponent is an operand with the Inverse flag set, that is
        // 1/n.
        if (item.Type == MItemType.Operator &&
           item.Text == "^" && item.Items.Length == 2 &&
           item.Items[1].Type == MItemType.Operand &&
           item.Items[1].Inverse)
        {
            // n = 2 gives sqrt(base), and any other n gives nthroot(base, n). The power's sign and
            // Inverse flag carry over to the root node.
            if (item.Items[1].GetItemWithOptions(true, true) == 2)
            {
                item1 = Sqrt(item.Items[0]);
                item1.Negative = item.Negative;
                item1.Inverse = item.Inverse;
            }
            else
            {
                item1 = Nthroot(item.Items[0], item.Items[1].GetItemWithOptions(false, true));
                item1.Negative = item.Negative;
                item1.Inverse = item.Inverse;
            }
        }

        // The recursion runs over the children of the possibly new node and replaces them in
        // place, so roots are restored at every depth.
        for (int i = 0; i < item1.Items.Length; i++)
        {
            item1.Items[i] = RestoreSqrtAndNthroot(item1.Items[i]);
        }

        return item1;
    }

    /// <summary>
    /// Simplifies the ex.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>MItem.</returns>
    public static MItem SimplifyEx(MItem value)
    {
        // This is the same preparation as DifferentiateEx, without the differentiation step. The
        // simplified result comes back with its reciprocal powers shown as roots.
        value = Expansion.Prepare(ref value);
        value = Simplify(value);

        return RestoreSqrtAndNthroot(value);
    }
}

}
