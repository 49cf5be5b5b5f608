using System;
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
        /// What each entry of stack is, in the same order: an operator's priority, or a mark below.
        /// </summary>
        private Stack marks = new Stack();
        private const int Bracket = -1;
        private const int CallBracket = -2;
        private const int Call = -3;
        /// <summary>
        /// A prefix operator binds tighter than * and looser than ^: -a*b is (-a)*b, -x^2 is -(x^2).
        /// </summary>
        private const int Prefix = 9;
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
        /// which groups from the right; - ± % may stand before an operand, ! after it.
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
                        string bracket = "(";
                        PushFunction(ref name);
                        Mark(Call);
                        PushBracket(ref bracket);
                        Mark(CallBracket);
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
                    string bracket = "(";
                    Expect(operand);
                    PushBracket(ref bracket);
                    Mark(Bracket);
                    i++;
                }
                else if (c == ')' || c == LangSelection.fun)
                {
                    Expect(!operand);
                    while (marks.Count > 0 && (int)marks.Peek() > 0)
                        Unwind();
                    if (marks.Count == 0 || (c != ')' && (int)marks.Peek() != CallBracket))
                        throw new SSException(Error.BadOperand);
                    if (c == ')')
                    {
                        // The bracket of a call closes its argument list, then the call itself is
                        // unwound with its arguments.
                        bool call = (int)marks.Peek() == CallBracket;
                        Unwind();
                        if (call)
                            Unwind();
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
                        Mark(Priority(op));
                        Unwind();
                    }
                    else if (operand)
                    {
                        // A prefix plus changes nothing and is passed over.
                        if (c == '+')
                            continue;
                        if (c != '-' && c != '±' && c != '%')
                            throw new SSException(Error.BadOperand);
                        PushOperator(ref op, 1);
                        Mark(Prefix);
                    }
                    else
                    {
                        int p = Priority(op);
                        while (prior > p || (prior == p && c != '^'))
                            Unwind();
                        PushOperator(ref op, 2);
                        Mark(p);
                        operand = true;
                    }
                }
                else
                {
                    throw new SSException(Error.ErrorNum6_UnknownError);
                }
            }
            Expect(!operand);
            while (marks.Count > 0)
            {
                if ((int)marks.Peek() < 0)
                    throw new SSException(Error.BadOperand);
                Unwind();
            }
            return result;
        }

        private static void Expect(bool condition)
        {
            if (!condition)
                throw new SSException(Error.BadOperand);
        }

        private void Mark(int mark)
        {
            marks.Push(mark);
            prior = Math.Max(mark, 0);
        }

        /// <summary>
        /// Unwinds the top of stack. prior is then taken from the marks, which know a prefix
        /// operator's own priority where its text gives that of the binary one.
        /// </summary>
        private void Unwind()
        {
            marks.Pop();
            PushFromStack();
            prior = marks.Count > 0 ? Math.Max((int)marks.Peek(), 0) : 0;
        }
    }
}
