using System.Collections;

namespace ioman
{
    /// <summary>
    /// Reads formula text by operator priority (the shunting-yard method) and hands each piece to
    /// the hooks of the derived class: operands to the result stack, operators, functions and
    /// brackets to the operator stack. PushFromStack unwinds the top of the operator stack into
    /// the result, so the finished tree is the top of result.
    /// </summary>
    public abstract class Conversion
    {
        /// <summary>
        /// Finished subtrees.
        /// </summary>
        protected Stack result = new Stack();
        /// <summary>
        /// Pending operators, functions and brackets.
        /// </summary>
        protected Stack stack = new Stack();
        /// <summary>
        /// The argument count of each open function call.
        /// </summary>
        protected Stack stk = new Stack();
        /// <summary>
        /// The priority of the operator on top of stack; 0 for a bracket, a function or none.
        /// </summary>
        protected int prior;

        /// <summary>
        /// One entry for each open bracket: true where it opens the arguments of a function call.
        /// </summary>
        private Stack calls = new Stack();
        private const string Operators = "+-*/^!±%†≡≠<≤>≥";

        #region Hooks
        protected abstract void PushOperand(ref string value);
        protected abstract void PushOperator(ref string value, int child);
        protected abstract void PushFunction(ref string value);
        protected abstract void PushBracket(ref string value);
        protected abstract void PushFromStack();
        #endregion

        /// <summary>
        /// The priority of an operator; 0 for anything else. Comparisons bind loosest, then + - ±
        /// %, then * / †, then ^ and the postfix !.
        /// </summary>
        public static int Priority(string value)
        {
            switch (value)
            {
                case "≡":
                case "≠":
                case "<":
                case "≤":
                case ">":
                case "≥":
                    return 4;
                case "+":
                case "-":
                case "±":
                case "%":
                    return 6;
                case "*":
                case "/":
                case "†":
                    return 8;
                case "^":
                    return 9;
                case "!":
                    return 10;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Reads the formula. Binary operators of equal priority group from the left, except ^
        /// which groups from the right. - ± % may stand before an operand, where they bind tighter
        /// than * / † and looser than ^ (-a*b is (-a)*b, -x^2 is -(x^2), 2^-1*4 is (2^-1)*4); !
        /// stands after it.
        /// </summary>
        /// <param name="value">The formula text.</param>
        /// <returns>The result stack, whose top is the tree of the whole formula.</returns>
        public Stack ToPostfix(ref string value)
        {
            // True where the next piece must be an operand: at the start, after an operator, an
            // opening bracket or an argument separator.
            bool operand = true;
            int i = 0;
            while (i < value.Length)
            {
                char c = value[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (char.IsDigit(c) || (c == LangSelection.sep && i + 1 < value.Length && char.IsDigit(value[i + 1])))
                {
                    int start = i;
                    while (i < value.Length && char.IsDigit(value[i]))
                        i++;
                    if (i < value.Length && value[i] == LangSelection.sep)
                    {
                        i++;
                        while (i < value.Length && char.IsDigit(value[i]))
                            i++;
                    }
                    string number = value.Substring(start, i - start);
                    Expect(operand);
                    PushOperand(ref number);
                    operand = false;
                }
                else if (char.IsLetter(c) || c == '_' || c == '∞')
                {
                    int start = i++;
                    while (c != '∞' && i < value.Length && (char.IsLetterOrDigit(value[i]) || value[i] == '_'))
                        i++;
                    string name = value.Substring(start, i - start);
                    Expect(operand);
                    int next = i;
                    while (next < value.Length && char.IsWhiteSpace(value[next]))
                        next++;
                    // A name followed by a bracket is a function call, whose arguments are counted
                    // in stk from one.
                    if (next < value.Length && value[next] == '(')
                    {
                        PushFunction(ref name);
                        OpenBracket(true);
                        stk.Push(1);
                        i = next + 1;
                    }
                    else
                    {
                        PushOperand(ref name);
                        operand = false;
                    }
                }
                else if (c == '(')
                {
                    Expect(operand);
                    OpenBracket(false);
                    i++;
                }
                else if (c == ')' || c == LangSelection.fun)
                {
                    Expect(!operand);
                    while (prior > 0)
                        PushFromStack();
                    if (calls.Count == 0 || (c != ')' && !(bool)calls.Peek()))
                        throw new SSException(Error.BadOperand);
                    if (c == ')')
                    {
                        // The bracket of a call closes its argument list, then the call itself is
                        // unwound with its arguments.
                        PushFromStack();
                        if ((bool)calls.Pop())
                            PushFromStack();
                    }
                    else
                    {
                        stk.Push((int)stk.Pop() + 1);
                        operand = true;
                    }
                    i++;
                }
                else if (Operators.IndexOf(c) > -1)
                {
                    string op = c.ToString();
                    i++;
                    if (c == '!')
                    {
                        // Postfix: it takes the operand just read.
                        Expect(!operand);
                        PushOperator(ref op, 1);
                        PushFromStack();
                    }
                    else if (operand)
                    {
                        // A prefix plus changes nothing and is passed over.
                        if (c == '+')
                            continue;
                        if (c != '-' && c != '±' && c != '%')
                            throw new SSException(Error.BadOperand);
                        // It takes the priority of *, and so is unwound before a * / † that follows.
                        PushOperator(ref op, 1);
                        prior = Priority("*");
                    }
                    else
                    {
                        int p = Priority(op);
                        while (prior > p || (prior == p && c != '^'))
                            PushFromStack();
                        PushOperator(ref op, 2);
                        prior = p;
                        operand = true;
                    }
                }
                else
                {
                    throw new SSException(Error.ErrorNum6_UnknownError);
                }
            }
            Expect(!operand);
            while (prior > 0)
                PushFromStack();
            if (calls.Count > 0)
                throw new SSException(Error.BadOperand);
            return result;
        }

        private static void Expect(bool condition)
        {
            if (!condition)
                throw new SSException(Error.BadOperand);
        }

        private void OpenBracket(bool call)
        {
            string bracket = "(";
            PushBracket(ref bracket);
            calls.Push(call);
            prior = 0;
        }
    }
}
