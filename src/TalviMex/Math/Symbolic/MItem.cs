/*
 * Represents a symbolic expression as a tree of nodes and does arithmetic on it. Each node is an
 * operand, an operator, a function or a bracket, with its own sign and reciprocal flags. The +, *,
 * / and ^ operators check special values (matrices, infinity, zero, one) in a fixed order, then
 * merge sums and products and fold plain numbers. They pass the result on to MMath simplifiers.
 * Equality comes in a structural form (==), an order-free form for sums and products (MathEqual)
 * and a form that ignores the reciprocal flag (FactorEqual). ToString rebuilds infix text and
 * chooses brackets from operator priorities.
 */
using System;
using System.Collections.Generic;

using Manager = TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
    /// <summary>
    /// A node carries its sign and its reciprocal flag itself, so -x and 1/x need no extra nodes. A
    /// sum stores its terms under "+", and a product stores its factors under "*", where factors
    /// flagged inverse act as the denominator.
    /// </summary>
    public class MItem
    {
        #region Declarations

        /// <summary>
        /// Child nodes. Leaf operands built from a string get an empty array, not null, and the
        /// recursive methods below rely on that.
        /// </summary>
        protected MItem[] items;
        /// <summary>
        /// When set, the whole node is negated. ToString prints it as a leading "-", and ToNumber
        /// prepends "-" before parsing.
        /// </summary>
        protected bool negative;
        /// <summary>
        /// When set, the node stands for its reciprocal. ToString prints it as a "1/" prefix,
        /// except on products, which print it as a numerator/denominator split.
        /// </summary>
        protected bool inverse;
        protected MItemBrackets brackets;
        /// <summary>
        /// Selects the branch taken by arithmetic and by ToString. An unknown value makes ToString
        /// throw INTERNAL.
        /// </summary>
        protected Manager.TermType type;
        /// <summary>
        /// Explicit marks numeric literals, as set by the string constructor for tokens that start
        /// with a digit or the decimal symbol. IsNumber needs Explicit, and the ContainsVariable
        /// methods treat every non-Explicit operand as a variable.
        /// </summary>
        protected Manager.TermOrigin origin;
        /// <summary>
        /// Holds the operator symbol, the function name or the operand literal. Numeric literals
        /// keep the system decimal symbol.
        /// </summary>
        protected string text;

        #endregion

        #region Properties

        /// <summary>
        /// The setter stores the array as given, without copying. Arrays built by ItemsAddRange
        /// therefore share child nodes with their sources.
        /// </summary>
        public MItem[] Items
        {
            get { return (items); }
            set { items = value; }
        }

        /// <summary>
        /// Reads and writes the child array in place. A write through a copy's indexer does not
        /// reach the node the copy was made from, because the constructor copies children.
        /// </summary>
        public MItem this[int Index]
        {
            get { return (items[Index]); }
            set { items[Index] = value; }
        }

        public bool Negative
        {
            get { return (negative); }
            set { negative = value; }
        }

        public bool Inverse
        {
            get { return (inverse); }
            set { inverse = value; }
        }

        public MItemBrackets Brackets
        {
            get { return (brackets); }
            set { brackets = value; }
        }

        public Manager.TermType Type
        {
            get { return (type); }
            set { type = value; }
        }

        public Manager.TermOrigin Origin
        {
            get { return (origin); }
            set { origin = value; }
        }

        public string Text
        {
            get { return (text); }
            set { text = value; }
        }

        #endregion

        #region Create

        /// <summary>
        /// Deep copy through the main constructor. The brackets field is not carried over and keeps
        /// its default.
        /// </summary>
        public MItem(MItem value)
            : this(value.Items, value.Text, value.Type, value.Origin, value.Negative, value.Inverse) { }

        /// <summary>
        /// Copies each non-null child recursively, and null slots stay null. The items argument
        /// itself must not be null, since its Length is read.
        /// </summary>
        public MItem(MItem[] items, string Text, Manager.TermType Type, Manager.TermOrigin Origin, bool Negative, bool Inverse)
        {
            this.items = new MItem[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null)
                {
                    // Matrix children are copied through MMatrix so the copy keeps the subclass.
                    // The arithmetic operators dispatch on that subclass.
                    if (items[i] is MMatrix)
                        this.items[i] = new MMatrix(items[i]);
                    else
                        this.items[i] = new MItem(items[i]);
                }
            }
            this.type = Type;
            this.negative = Negative;
            this.inverse = Inverse;
            this.origin = Origin;
            text = Text;
        }

        /// <summary>
        /// Parses one token. Text must be non-empty, and it must stay non-empty after a leading "-"
        /// is removed, because Text[0] is read both times.
        /// </summary>
        public MItem(string Text)
        {
            items = new MItem[0];
            type = Manager.TermType.Operand;
            // A leading minus becomes the negative flag instead of part of the literal, so "-5" is
            // stored as a negative node with text "5".
            if (Text[0] == "-"[0])
            {
                negative = true;
                Text = Text.Remove(0, 1);
            }
            else
                negative = false;
            inverse = false;
            // Numeric tokens are marked Explicit. Anything else, such as "x", "e", "i" or "∞", is
            // marked Implicit.
            if (Char.IsDigit(Text[0]) || Text[0] == Manager.GlobalParams.DecimalSymbolSystem)
                origin = Manager.TermOrigin.Explicit;
            else
                origin = Manager.TermOrigin.Implicit;

            // A decimal literal is normalised by LongNumber and SetSystemSeparator. If the result
            // still has a fractional part, it is rewritten as a "/" operator over two integer
            // operands.
            if (origin == Manager.TermOrigin.Explicit && Text.IndexOf(Manager.GlobalParams.DecimalSymbolSystem) > -1)
            {
                string number = Manager.MathMethods.SetSystemSeparator(Manager.MathMethods.LongNumber(Convert.ToDouble(Text)));
                string[] Numb = number.Split(new char[] { Manager.GlobalParams.DecimalSymbolSystem });
                // When the normalised string splits into exactly two parts there is a fractional
                // part. Otherwise the normalised string is kept as the operand text.
                if (Numb.Length == 2)
                {
                    type = Manager.TermType.Operator;
                    origin = Manager.TermOrigin.Explicit;
                    text = "/";
                    // Taking out the separator gives the numerator, and the denominator is 10 to
                    // the power of the number of fractional digits. For "12.5" that is 125 and 10,
                    // and for "0.25" it is 25 (from "025") and 100. Both values are then passed to
                    // MMath.FractionReduction by reference.
                    double numerator = Convert.ToDouble(number.Replace(Manager.GlobalParams.DecimalSymbolSystem.ToString(), ""));
                    double denumerator = System.Math.Pow(10, Numb[1].Length);
                    MMath.FractionReduction(ref numerator, ref denumerator);
                    items = new MItem[] { new MItem(Manager.MathMethods.LongNumberSystem(numerator)), new MItem(Manager.MathMethods.LongNumberSystem(denumerator)) };
                }
                else
                    text = number;
            }
            else
                text = Text;
        }


        #endregion

        #region Operators

        /// <summary>
        /// Goes through double.ToString and the string constructor. For example, 1d becomes operand
        /// "1" and -2d becomes a negative operand "2".
        /// </summary>
        public static implicit operator MItem(double value)
        {
            return new MItem(value.ToString());
        }

        /// <summary>
        /// Returns a new node with the sign flipped. Create is used so that a Mat function with
        /// more than two children comes back as an MMatrix.
        /// </summary>
        public static MItem operator -(MItem c1)
        {
            return Create(c1.Items, c1.Text, c1.Type, c1.Origin, !c1.Negative, c1.Inverse);
        }

        /// <summary>
        /// Subtraction is addition of the negated right side, so every rule of + applies to it as
        /// well.
        /// </summary>
        public static MItem operator -(MItem c1, MItem c2)
        {
            return c1 + -c2;
        }

        /// <summary>
        /// The rules are tried in a fixed order: matrix dispatch, infinity, cancellation, zero
        /// identities, numeric folding, a common denominator, merging of sums, combining of
        /// logarithms, then MMath.Factor. Most of the early returns are copies, so the result does
        /// not share nodes with c1 or c2.
        /// </summary>
        public static MItem operator +(MItem c1, MItem c2)
        {
            if (c1 is MMatrix && c2 is MMatrix)
                return (MMatrix)c1 + (MMatrix)c2;
            if (c1 is MMatrix)
                return (MMatrix)c1 + c2;
            if (c2 is MMatrix)
                return c1 + (MMatrix)c2;

            // Infinity rules: ∞ + ∞ stays ∞ and ∞ − ∞ is undefined. An inverse infinity (1/∞) acts
            // as zero, so the other term is the sum.
            if (c1.Text == "∞" && c2.Text == "∞" && c1.Type == c2.Type && c1.Type == Manager.TermType.Operand)
            {
                // When both sides are plain ∞ with the same sign, the result is ∞. Opposite signs
                // throw UNDEF. If either side is a reciprocal, no rule here applies and evaluation
                // continues with the cancellation checks.
                if (!c1.Inverse && !c2.Inverse)
                {
                    if (c1.Negative != c2.Negative)
                        throw new Manager.EvaluationException(Manager.Error.UNDEF);
                    return new MItem(c1);
                }
            }
            else
            {
                // This is reached only when the sides are not both ∞. A single plain ∞ absorbs the
                // other term and keeps its own sign.
                if (c1.Text == "∞" && c1.Type == Manager.TermType.Operand)
                {
                    if (!c1.Inverse)
                        return new MItem(new MItem[] { }, "∞", Manager.TermType.Operand, Manager.TermOrigin.Implicit, c1.Negative, false);
                    else
                        return new MItem(c2);
                }
                if (c2.Text == "∞" && c2.Type == Manager.TermType.Operand)
                {
                    if (!c2.Inverse)
                        return new MItem(new MItem[] { }, "∞", Manager.TermType.Operand, Manager.TermOrigin.Implicit, c2.Negative, false);
                    else
                        return new MItem(c1);
                }
            }

            // MathEqual ignores the order of terms and factors, so (a+b) + -(b+a) cancels to Zero.
            if (c1.MathEqual(-c2))
                return Constants.Zero;
            // == treats any two texts of "0" with the same inverse flag as equal. A signed zero
            // therefore also counts as the additive identity here.
            if (c1 == Constants.Zero)
                return new MItem(c2);
            if (c2 == Constants.Zero)
                return new MItem(c1);

            // Both sides are explicit, non-reciprocal operands. ToNumber includes the signs, so 2
            // plus a negative 5 gives -3, and the constructor parses that string back into a
            // negative operand "3".
            if (c1.IsNumber() && c2.IsNumber())
                return new MItem(Manager.MathMethods.LongNumberSystem(c1.ToNumber() + c2.ToNumber()));

            // Cross-multiplication: a/b + c/d becomes (a·d + c·b)/(b·d), with every product and
            // quotient built recursively by these operators. For example, x·(1/2) + 1/3 gives
            // numerators x·3 and 1·2 over the denominator 3·2, before simplification.
            if (c1.Text == "*" || c2.Text == "*" || c1.Inverse || c2.Inverse)
            {
                List<MItem> Denumerator1 = c1.GetDenumeratorList();
                List<MItem> Denumerator2 = c2.GetDenumeratorList();

                // When neither side has denominators, this branch does nothing and control falls
                // through to merging of sums.
                if (Denumerator1.Count != 0 || Denumerator2.Count != 0)
                {
                    List<MItem> Numerator1 = c1.GetNumeratorList();
                    List<MItem> Numerator2 = c2.GetNumeratorList();
                    MItem NumeratorOutput1 = 1d;
                    MItem NumeratorOutput2 = 1d;
                    MItem DenumeratorOutput = 1d;

                    for (int i = 0; i < Numerator1.Count; i++)
                        NumeratorOutput1 *= Numerator1[i];

                    for (int i = 0; i < Denumerator2.Count; i++)
                    {
                        NumeratorOutput1 *= Denumerator2[i];
                        DenumeratorOutput *= Denumerator2[i];
                    }

                    for (int i = 0; i < Numerator2.Count; i++)
                        NumeratorOutput2 *= Numerator2[i];

                    for (int i = 0; i < Denumerator1.Count; i++)
                    {
                        NumeratorOutput2 *= Denumerator1[i];
                        DenumeratorOutput *= Denumerator1[i];
                    }

                    // The numerator lists leave out the outer sign of a product or of a reciprocal
                    // operand, so each side's sign is applied here to its cross-multiplied
                    // numerator.
                    NumeratorOutput1.Negative = c1.Negative ? !NumeratorOutput1.Negative : NumeratorOutput1.Negative;
                    NumeratorOutput2.Negative = c2.Negative ? !NumeratorOutput2.Negative : NumeratorOutput2.Negative;

                    return (NumeratorOutput1 + NumeratorOutput2) / (DenumeratorOutput);
                }
            }

            MItem Item;
            // Two sums with the same sign are concatenated under that sign. With opposite signs,
            // each sum's sign is pushed onto its own terms, and the result is an unsigned sum. For
            // example, (a+b) + -(c+d) becomes a+b+(-c)+(-d).
            if (c1.Text == "+" && c2.Text == "+")
            {
                if (c1.Negative == c2.Negative)
                    Item = new MItem(ItemsAddRange(c1.Items, c2.Items), c1.Text, c1.Type, c1.Origin, c1.Negative, c1.Inverse);
                else
                {
                    int Index = 0;
                    MItem[] Items = new MItem[c1.Items.Length + c2.Items.Length];
                    for (int i = 0; i < c1.Items.Length; i++)
                    {
                        Items[Index] = new MItem(c1[i]);
                        if (c1.Negative) Items[Index].Negative = !Items[Index].Negative;
                        Index++;
                    }
                    for (int i = 0; i < c2.Items.Length; i++)
                    {
                        Items[Index] = new MItem(c2[i]);
                        if (c2.Negative) Items[Index].Negative = !Items[Index].Negative;
                        Index++;
                    }

                    Item = Create(Items, "+", Manager.TermType.Operator, Manager.TermOrigin.Explicit, false, false);
                }
            }
            else if (c1.Text == "+")
            {
                // The other term is appended unsigned under the sum's sign. If the signs differ,
                // it is appended as negative. For example, -(a+b) + c gives -(a+b-c), and a+b + -c
                // gives a+b-c.
                MItem SubItem = c2.GetItemWithOptions(true, false);
                Item = new MItem(c1);
                if (c1.Negative == c2.Negative)
                    Item.Items = ItemsAddRange(Item.Items, new MItem[] { SubItem });
                else
                {
                    SubItem.Negative = true;
                    Item.Items = ItemsAddRange(Item.Items, new MItem[] { SubItem });
                }
            }
            else if (c2.Text == "+")
            {
                // Same as the branch above, with c2's sum as the container and c1 as the appended
                // term.
                MItem SubItem = c1.GetItemWithOptions(true, false);
                Item = new MItem(c2);
                if (c1.Negative == c2.Negative)
                    Item.Items = ItemsAddRange(Item.Items, new MItem[] { SubItem });
                else
                {
                    SubItem.Negative = true;
                    Item.Items = ItemsAddRange(Item.Items, new MItem[] { SubItem });
                }
            }
            else
            {
                if (!c1.Inverse && !c2.Inverse)
                {
                    if (c1.Text == c2.Text && c1.Items.Length == 1 && c2.Items.Length == 1)
                    {
                        if (c1.Type == Manager.TermType.Function && c2.Type == Manager.TermType.Function)
                        {
                            // Logarithm rules for two single-argument Lg or Ln calls: lg a + lg b
                            // = lg(a·b), and a negated call moves its argument into the
                            // denominator. When both are negated, the result is lg(1/(a·b)) with a
                            // positive sign.
                            if (c1.Text == Manager.Function.Lg || c1.Text == Manager.Function.Ln)
                            {
                                MItem Itm;
                                if (!c1.Negative && !c2.Negative)
                                    Itm = c1.Items[0] * c2.Items[0];
                                else if (!c1.Negative && c2.Negative)
                                    Itm = c1.Items[0] / c2.Items[0];
                                else if (c1.Negative && !c2.Negative)
                                    Itm = c2.Items[0] / c1.Items[0];
                                else
                                    Itm = 1 / (c2.Items[0] * c1.Items[0]);

                                return Create(new MItem[] { Itm }, c1.Text, c1.Type, c1.Origin, false, false);
                            }
                        }
                    }
                }

                // Every other pair is handed to MMath.Factor.
                Item = MMath.Factor(c1, c2);
            }

            // Results of the sum-merging and Factor branches pass through MMath.Factorization. The
            // earlier returns skip it.
            return MMath.Factorization(Item);
        }

        /// <summary>
        /// The product's sign is the XOR of the operand signs. The work is done on unsigned copies,
        /// and the sign is put back once at the end.
        /// </summary>
        public static MItem operator *(MItem c1, MItem c2)
        {
            // A reciprocal whose text is "0" stands for 1/0. This check runs before everything
            // else, including matrix dispatch.
            if ((c1.Inverse && c1.Text == "0") || (c2.Inverse && c2.Text == "0"))
                throw new Manager.EvaluationException(Manager.Error.DIV0);

            if (c1 is MMatrix && c2 is MMatrix)
                return (MMatrix)c1 * (MMatrix)c2;
            if (c1 is MMatrix)
                return (MMatrix)c1 * c2;
            if (c2 is MMatrix)
                return c1 * (MMatrix)c2;

            // Covers both plain (∞·∞, sign by XOR), both reciprocal (zero) and mixed (∞·1/∞ throws
            // UNDEF). These three cases cover every combination, so this branch always returns or
            // throws.
            if (c1.Text == "∞" && c2.Text == "∞" && c1.Type == c2.Type && c1.Type == Manager.TermType.Operand)
            {
                if (!c1.Inverse && !c2.Inverse)
                    return new MItem(c1.Items, c1.Text, c1.Type, c1.Origin, c1.Negative != c2.Negative, false);
                else if (c1.Inverse && c2.Inverse)
                    return Constants.Zero;
                else if (c1.Inverse != c2.Inverse)
                    throw new Manager.EvaluationException(Manager.Error.UNDEF);
            }
            else
            {
                // One plain ∞ makes the result ∞ with the combined sign, and one reciprocal ∞
                // makes it Zero.
                if (c1.Text == "∞" && c1.Type == Manager.TermType.Operand)
                {
                    if (!c1.Inverse)
                        return new MItem(new MItem[] { }, "∞", Manager.TermType.Operand, Manager.TermOrigin.Implicit, c1.Negative != c2.Negative, false);
                    else
                        return Constants.Zero;
                }
                if (c2.Text == "∞" && c2.Type == Manager.TermType.Operand)
                {
                    if (!c2.Inverse)
                        return new MItem(new MItem[] { }, "∞", Manager.TermType.Operand, Manager.TermOrigin.Implicit, c1.Negative != c2.Negative, false);
                    else
                        return Constants.Zero;
                }
            }

            bool Negative = c1.Negative != c2.Negative;
            MItem Item1 = c1.GetItemWithOptions(true, false);
            MItem Item2 = c2.GetItemWithOptions(true, false);

            // Zero absorbs any factor. A factor of One returns the other copy with the combined
            // sign. For example, -1·x gives x marked negative.
            if (Item1 == Constants.Zero || Item2 == Constants.Zero)
                return Constants.Zero;
            if (Item1 == Constants.One)
            {
                Item2.Negative = Negative;
                return Item2;
            }
            if (Item2 == Constants.One)
            {
                Item1.Negative = Negative;
                return Item1;
            }

            // Puts things in order so that when exactly one side is a reciprocal, it is Item2. The
            // branches below then only need the order "plain · reciprocal".
            if (Item1.Inverse && !Item2.Inverse)
            {
                MItem Switch = Item2;
                Item2 = Item1;
                Item1 = Switch;
            }

            MItem Item;
            // Multiplying a plain term by a reciprocal. Item2.Inverse is always true here, so each
            // factor of a reciprocal product has its flag flipped. 1/(a·b) becomes the separate
            // factors 1/a and 1/b in one flat product.
            if (!Item1.Inverse && Item2.Inverse)
            {
                List<MItem> TempItems;
                if (Item1.Text == "*" && Item2.Text == "*")
                {
                    TempItems = new List<MItem>(new MItem[Item1.Items.Length + Item2.Items.Length]);
                    int Index = 0;
                    for (int i = 0; i < Item1.Items.Length; i++)
                        TempItems[Index++] = Item1[i];
                    for (int i = 0; i < Item2.Items.Length; i++)
                    {
                        TempItems[Index] = Item2[i];
                        TempItems[Index].Inverse = Item2.Inverse ? !TempItems[Index].Inverse : TempItems[Index].Inverse;
                        Index++;
                    }
                }
                else if (Item1.Text == "*")
                {
                    TempItems = new List<MItem>(new MItem[Item1.Items.Length + 1]);
                    for (int i = 0; i < Item1.Items.Length; i++)
                        TempItems[i] = Item1[i];
                    TempItems[TempItems.Count - 1] = Item2;
                }
                else if (Item2.Text == "*")
                {
                    TempItems = new List<MItem>(new MItem[Item2.Items.Length + 1]);
                    TempItems[0] = Item1;
                    for (int i = 1; i < TempItems.Count; i++)
                    {
                        TempItems[i] = Item2[i - 1];
                        TempItems[i].Inverse = Item2.Inverse ? !TempItems[i].Inverse : TempItems[i].Inverse;
                    }
                }
                else
                {
                    // Two plain numbers written as n·(1/d) are passed to MMath.FractionReduction,
                    // and the texts are overwritten. Item1 and Item2 are fresh copies from
                    // GetItemWithOptions, so c1 and c2 are not changed.
                    if (Item1.IsNumber() && Item2.GetItemWithOptions(false, true).IsNumber())
                    {
                        double number = Item1.ToNumber();
                        double denumerator = Item2.GetItemWithOptions(false, true).ToNumber();
                        MMath.FractionReduction(ref number, ref denumerator);
                        Item1.text = Manager.MathMethods.LongNumberSystem(number);
                        Item2.text = Manager.MathMethods.LongNumberSystem(denumerator);
                    }
                    TempItems = new List<MItem>(new MItem[2]);
                    TempItems[0] = Item1;
                    TempItems[1] = Item2;
                }
                // ToArrayCopy deep-copies the collected factors, so the new product does not share
                // nodes with Item1 or Item2.
                Item = Create(ToArrayCopy(TempItems), "*", Manager.TermType.Operator, Manager.TermOrigin.Explicit, false, false);
            }
            else if (!Item1.Inverse && !Item2.Inverse)
            {
                // c1.ToNumber and c2.ToNumber include the signs, so -2·3 returns "-6", parsed as a
                // negative "6". This return comes before the shared sign assignment.
                if (Item1.IsNumber() && Item2.IsNumber())
                    return new MItem(Manager.MathMethods.LongNumberSystem(c1.ToNumber() * c2.ToNumber()));
                else if (Item1.Text == "*" && Item2.Text == "*")
                {
                    // Products are flattened: factors of a product operand are added to the same
                    // "*" node instead of being nested.
                    Item = new MItem(Item1);
                    Item.Items = ItemsAddRange(Item.Items, Item2.Items);
                }
                else if (Item1.Text == "*")
                {
                    Item = new MItem(Item1);
                    Item.Items = ItemsAddRange(Item.Items, new MItem[] { Item2 });
                }
                else if (Item2.Text == "*")
                {
                    Item = new MItem(Item2);
                    Item.Items = ItemsAddRange(Item.Items, new MItem[] { Item1 });
                }
                else
                    Item = Create(new MItem[] { Item1, Item2 }, "*", Manager.TermType.Operator, Manager.TermOrigin.Explicit, false, false);
            }
            else if (Item1.Inverse && Item2.Inverse)
            {
                // 1/a · 1/b is turned into 1/(a·b). The two denominators are multiplied as plain
                // terms, and the inverse flag of the result is then flipped.
                Item = (Item1.GetItemWithOptions(false, true) * Item2.GetItemWithOptions(false, true));
                Item.Inverse = !Item.Inverse;
            }
            else
                Item = Create(new MItem[] { Item1, Item2 }, "*", Manager.TermType.Operator, Manager.TermOrigin.Explicit, false, false);

            // The combined sign is applied once, to the whole result, after the factors were
            // handled unsigned.
            Item.Negative = Negative;

            // Every product built here is passed through MMath.NumberSimplifier, then
            // MMath.PowerSimp.
            Item = MMath.NumberSimplifier(Item);
            return MMath.PowerSimp(Item);
        }

        /// <summary>
        /// The divisor is compared with its inverse flag cleared and its sign kept, so dividing by
        /// 1 or by 1/1 returns a copy of c1, while dividing by -1 does not. Otherwise the division
        /// is c1 times c2 with its inverse flag flipped. A zero divisor then becomes the reciprocal
        /// "0" that * rejects with DIV0.
        /// </summary>
        public static MItem operator /(MItem c1, MItem c2)
        {
            if (c2.GetItemWithOptions(false, true) == Constants.One)
                return Create(c1);
            if (c1.Text == "0")
                return Constants.Zero;
            if (c1.MathEqual(c2))
                return Constants.One;
            return c1 * Create(c2.Items, c2.Text, c2.Type, c2.Origin, c2.Negative, !c2.Inverse);
        }

        /// <summary>
        /// Special bases and exponents are handled in a fixed order: matrix, base 1, ∞ exponent, ∞
        /// base, zero exponent, zero base, exponent 1, negative exponent, numeric folding and
        /// powers of i. Nested powers and products are then rewritten, and exponential and
        /// logarithm pairs are cancelled.
        /// </summary>
        public static MItem operator ^(MItem c1, MItem c2)
        {
            // Only a matrix base with a non-matrix exponent is dispatched to MMatrix.
            if (c1 is MMatrix && !(c2 is MMatrix))
                return (MMatrix)c1 ^ c2;
            if (c1.Text == "1" && !c1.Negative)
                return 1;
            // For a nonzero base, a plain ∞ exponent gives ∞ and a negative plain ∞ exponent gives
            // Zero.
            if (c2.Text == "∞" && c2.Type == Manager.TermType.Operand)
            {
                if (c1 == Constants.Zero)
                {
                    if (!c2.Inverse)
                        return Constants.Zero;
                    else return new MItem("∞");
                }
                else if (!c2.Inverse)
                {
                    if (!c2.Negative)
                        return new MItem("∞");
                    else return Constants.Zero;
                }
                else return Constants.Zero;
            }
            // ∞ raised to zero throws UNDEF, ∞ raised to a negative exponent is Zero, and
            // otherwise the result is a copy of the ∞ base, sign included.
            if (c1.Text == "∞" && c1.Type == Manager.TermType.Operand)
            {
                if (c2 == Constants.Zero)
                    throw new Manager.EvaluationException(Manager.Error.UNDEF);
                if (c2.Negative)
                    return Constants.Zero;
                return new MItem(c1);
            }
            // x^0 is 1 for every base except zero, and 0^0 throws UNDEF.
            if (c2 == Constants.Zero)
            {
                if (c1 == Constants.Zero)
                    throw new Manager.EvaluationException(Manager.Error.UNDEF);
                else return 1;
            }
            if (c1 == Constants.Zero)
                return Constants.Zero;
            // Returns c1 itself rather than a copy, so the caller receives the same node it passed
            // in.
            if (c2 == new MItem("1"))
                return c1;
            // A negative exponent is turned into the reciprocal of the positive power. For
            // example, x^-2 becomes 1/(x^2). From here on the exponent has no sign.
            if (c2.Negative)
                return 1 / (c1 ^ c2.GetItemWithOptions(true, false));
            // ToNumber includes the base's sign, so (-2)^3 folds to -8.
            if (c1.IsNumber() && c2.IsNumber())
                return new MItem(Manager.MathMethods.LongNumberSystem(System.Math.Pow(c1.ToNumber(), c2.ToNumber())));
            else if (c1.GetItemWithOptions(false, true).IsNumber() && c2.IsNumber())
            {
                MItem Item = new MItem(Manager.MathMethods.LongNumberSystem(System.Math.Pow(c1.GetItemWithOptions(false, true).ToNumber(), c2.ToNumber())));
                Item.Inverse = !Item.Inverse;
                return Item;
            }
            else if (c1.Type == Manager.TermType.Operand
                && c1.Text == "i"
                && c2.IsNumber())
            {
                double number = c2.ToNumber();
                // Only integer exponents of i are reduced, following the cycle of four. For n=4,
                // 4/2=2 is even, giving 1. For n=2 the result is -1. For n=3, (3+1)/2=2 is even,
                // giving -i. For n=1 the result is i. A fractional exponent falls through to the
                // generic power.
                if (number == (int)number)
                {
                    if (number % 2 == 0)
                    {
                        if ((number / 2d) % 2 == 0)
                            return 1;
                        else return -1;
                    }
                    else
                    {
                        if ((((number + 1) / 2) % 2) == 0)
                            return new MItem("-i");
                        else return new MItem("i");
                    }
                }
            }

            // (a^b)^c becomes a^(b·c), and the reciprocal flag of the outer power moves onto the
            // result. A negated inner power is skipped here and handled by the generic path.
            if (c1.text == "^" && !c1.Negative)
            {
                MItem item = (c1[0] ^ (c1[1] * c2));
                if (c1.Inverse)
                    item.Inverse = !item.Inverse;
                return item;
            }
            else if (c1.text == "*")
            {
                // (x·y)^n becomes x^n · y^n. A negative product carries its sign on its first
                // factor, so the sign gets raised to the power too. The flip is made on the copy,
                // so the caller's c1 is left as it is.
                MItem Item = new MItem(c1);
                if (c1.Negative)
                {
                    Item.Negative = false;
                    Item[0].Negative = !Item[0].Negative;
                }
                // Each raised factor replaces its slot in the copy. The copy keeps c1's Inverse
                // flag, so 1/(x·y) raised to n stays a reciprocal.
                for (int i = 0; i < c1.Items.Length; i++)
                    Item[i] = Item[i] ^ c2;
                return Item;
            }

            // Builds the generic power node. Create copies both operands, so the changes below do
            // not touch c1 or c2.
            MItem Items = Create(new MItem[] { c1, c2 }, "^", Manager.TermType.Operator, Manager.TermOrigin.Explicit, false, false);
            // A negative base with a numeric exponent moves the sign out of the power. The result
            // is negative only for an odd exponent, so (-x)^3 gives -(x^3) and (-x)^2 gives x^2.
            if (c1.Negative && c2.IsNumber())
            {
                Items[0].Negative = false;
                if ((c2.ToNumber() % 2) != 0)
                    Items.Negative = true;
            }
            else
            {
                // x^(k/ln x) becomes e^k. The 1/ln x factor is removed from the exponent product,
                // and its sign goes into the product's sign. The remaining product, or its single
                // factor, becomes the exponent of e. The loop stops because Items now points to a
                // new tree.
                if (Items.Text == "^" && Items[1].Type == Manager.TermType.Operator && Items[1].Text == "*")
                {
                    for (int i = 0; i < Items[1].Items.Length; i++)
                    {
                        if (Items[1][i].Inverse && Items[1][i].Type == Manager.TermType.Function && Items[1][i].Text == Manager.Function.Ln && Items[1][i][0].MathEqual(Items[0]))
                        {
                            Items[1].Negative = Items[1][i].Negative ? !Items[1].Negative : Items[1].Negative;
                            Items[1].Items = ItemsRemoveAt(Items[1].Items, i);

                            if (Items[1].Items.Length >= 2)
                                Items = new MItem("e") ^ Items[1];
                            else
                                Items = new MItem("e") ^ Items[1][0];

                            break;
                        }
                    }
                }
                // Runs at most twice and only while the result is still a power. The first pass
                // pairs base "e" with Ln, and the second pairs base "10" with Lg.
                for (int n = 0; Items.Text == "^" && n < 2; n++)
                {
                    string Base;
                    string Func;
                    if (n == 0)
                    {
                        Base = "e";
                        Func = Manager.Function.Ln;
                    }
                    else
                    {
                        Base = "10";
                        Func = Manager.Function.Lg;
                    }
                    // The base must be that exact unsigned, non-reciprocal operand, and the
                    // exponent must not be a reciprocal.
                    if (!Items[0].Negative && !Items[0].Inverse && Items[0].Type == Manager.TermType.Operand && Items[0].Text == Base && !Items[1].Inverse)
                    {
                        // e^(ln a) becomes a, and 10^(lg a) becomes a. A negated logarithm gives
                        // the reciprocal, so e^(-ln a) becomes 1/a.
                        if (Items[1].Items.Length == 1 && Items[1].Type == Manager.TermType.Function && Items[1].Text == Func)
                        {
                            bool Negative = Items[1].Negative;

                            Items = Items[1][0];
                            if (Negative)
                                Items.Inverse = !Items.Inverse;
                        }
                        else if (Items[1].Type == Manager.TermType.Operator && Items[1].Text == "*")
                        {
                            for (int i = 0; i < Items[1].Items.Length; i++)
                            {
                                if (!Items[1][i].Inverse && Items[1][i].Type == Manager.TermType.Function && Items[1][i].Text == Func && Items[1][i].Items.Length == 1)
                                {
                                    MItem LnItem = Items[1][i][0];

                                    Items[1].Negative = Items[1][i].Negative ? !Items[1].Negative : Items[1].Negative;
                                    Items[1].Items = ItemsRemoveAt(Items[1].Items, i);

                                    if (Items[1].Items.Length >= 2)
                                        Items = LnItem ^ Items[1];
                                    else
                                        Items = LnItem ^ Items[1][0];

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return Items;
        }

        /// <summary>
        /// Structural equality. The reciprocal flags must match. Any two "0" texts are then equal
        /// whatever their sign, type or origin. Otherwise the child count, sign, origin, text and
        /// type must all agree, and the children are compared recursively with the same operator.
        /// </summary>
        public static bool operator ==(MItem c1, MItem c2)
        {
            if (ReferenceEquals(c1, c2))
                return true;
            if (ReferenceEquals(c1, null) || ReferenceEquals(c2, null))
                return false;
            if (c1.Inverse != c2.Inverse)
                return false;
            if (c1.Text == "0" && c2.Text == "0")
                return true;
            if (c1.Items.Length != c2.Items.Length
                || c1.Negative != c2.Negative
                || c1.Origin != c2.Origin
                || c1.Text != c2.Text
                || c1.Type != c2.Type)
                return false;
            for (int i = c1.Items.Length - 1; i >= 0; i--)
            {
                if (c1.Items[i] != c2.Items[i])
                    return false;
            }
            return true;
        }

        public static bool operator !=(MItem c1, MItem c2)
        {
            return !(c1 == c2);
        }

        /// <summary>
        /// Like ==, but the node's own inverse flag and origin are ignored. Children are still
        /// compared with !=, which checks both. value must not be null.
        /// </summary>
        public bool FactorEqual(MItem value)
        {
            if (Text == "0" && value.Text == "0")
                return true;
            if (Items.Length != value.Items.Length
                || Negative != value.Negative
                || Text != value.Text
                || Type != value.Type)
                return false;
            for (int i = Items.Length - 1; i >= 0; i--)
            {
                if (Items[i] != value.Items[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Order-free comparison for sums and products. Every other node falls back to ==. Children
        /// are paired greedily: each child of this node claims the first unclaimed equal child of
        /// value. For example, in a+b against b+a, a claims value[1] and b claims value[0]. The
        /// children themselves are compared with ==, so nested sums must still be in the same
        /// order.
        /// </summary>
        public bool MathEqual(MItem value)
        {
            if (text != value.Text)
                return false;
            if (Text != "+" && Text != "*")
                return this == value;
            if (negative != value.Negative
                || inverse != value.Inverse
                || Items.Length != value.Items.Length)
                return false;

            int[] Status1 = new int[Items.Length];
            int[] Status2 = new int[Items.Length];
            int Count = Items.Length;
            for (int i = 0; i < Count; i++)
            {
                for (int n = 0; n < Count; n++)
                {
                    if (Status1[i] != -1 && Status2[n] != -1)
                    {
                        if (this[i] == value[n])
                        {
                            Status1[i] = -1;
                            Status2[n] = -1;
                        }
                    }
                }
            }
            for (int i = 0; i < Count; i++)
            {
                // Any child left unclaimed on either side means the multisets of children differ.
                if (Status1[i] != -1 || Status2[i] != -1)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Delegates to the structural ==.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this == (MItem)obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion

        #region Functions

        /// <summary>
        /// Copies through the factory, so a matrix-shaped Mat function comes back as an MMatrix.
        /// </summary>
        public static MItem Create(MItem Item)
        {
            return Create(Item.Items, Item.Text, Item.Type, Item.Origin, Item.Negative, Item.Inverse);
        }

        /// <summary>
        /// A Mat function with more than two children becomes an MMatrix. Only the children, sign
        /// and inverse flag are passed to it. Everything else becomes an MItem, whose constructor
        /// deep-copies the children.
        /// </summary>
        public static MItem Create(MItem[] Items, string Text, Manager.TermType Type, Manager.TermOrigin Origin, bool Negative, bool Inverse)
        {
            if (Type == Manager.TermType.Function && Text == Manager.Function.Mat && Items.Length > 2)
                return new MMatrix(Items, Negative, Inverse);
            return new MItem(Items, Text, Type, Origin, Negative, Inverse);
        }

        /// <summary>
        /// Deep-copies every entry, keeping the MMatrix subclass. Null entries stay null.
        /// </summary>
        public static MItem[] ToArrayCopy(List<MItem> c1)
        {
            MItem[] array = new MItem[c1.Count];
            for (int i = 0; i < c1.Count; i++)
            {
                if (c1[i] != null)
                {
                    if (c1[i] is MMatrix)
                        array[i] = new MMatrix(c1[i]);
                    else
                        array[i] = new MItem(c1[i]);
                }
            }
            return array;
        }

        /// <summary>
        /// Concatenates the two arrays without copying the nodes. Callers that need independent
        /// children copy the result afterwards, for example through the constructor.
        /// </summary>
        public static MItem[] ItemsAddRange(MItem[] c1, MItem[] c2)
        {
            MItem[] array = new MItem[c1.Length + c2.Length];
            int Index = 0;
            for (int i = 0; i < c1.Length; i++)
                array[Index++] = c1[i];
            for (int i = 0; i < c2.Length; i++)
                array[Index++] = c2[i];
            return array;
        }

        /// <summary>
        /// index may range from 0 to items.Length inclusive. Entries from index onward move one
        /// slot to the right.
        /// </summary>
        public static MItem[] ItemsInsertInto(MItem[] items, int index, MItem item)
        {
            MItem[] output = new MItem[items.Length + 1];
            for (int i = 0; i < index; i++)
                output[i] = items[i];
            output[index] = item;
            for (int i = index; i < items.Length; i++)
                output[i + 1] = items[i];
            return output;
        }

        public static MItem[] ItemsRemoveAt(MItem[] items, int index)
        {
            return ItemsRemoveRange(items, index, 1);
        }

        /// <summary>
        /// The output is one shorter than the input. From position index onward, each slot reads
        /// items[i + noCount]. For example, with noCount 1, removing index 1 from [a,b,c] gives a,
        /// then c.
        /// </summary>
        public static MItem[] ItemsRemoveRange(MItem[] items, int index, int noCount)
        {
            MItem[] output = new MItem[items.Length - 1];
            int Index = 0;
            for (int i = 0; i < output.Length; i++)
            {
                if (i == index)
                    Index = noCount;
                output[i] = items[i + Index];
            }
            return output;
        }

        /// <summary>
        /// For a product, the numerator is the factors whose inverse flag equals the product's own
        /// flag, returned with their signs and without inverse flags. For 1/(a·(1/b)), that is [b].
        /// A plain non-reciprocal node is its own unsigned numerator, and a plain reciprocal yields
        /// an empty list.
        /// </summary>
        public List<MItem> GetNumeratorList()
        {
            List<MItem> list = new List<MItem>();
            bool Inverse = this.inverse;
            if (text == "*")
            {
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i].Inverse == Inverse)
                        list.Add(items[i].GetItemWithOptions(false, true));
                }
            }
            else if (!Inverse)
                list.Add(GetItemWithOptions(true, false));
            return list;
        }

        /// <summary>
        /// The counterpart of GetNumeratorList. For a product, it returns the factors whose inverse
        /// flag is opposite to the product's flag, without inverse flags. A plain reciprocal
        /// returns itself without sign or flag. For x·(1/y), the numerator is [x] and the
        /// denominator is [y].
        /// </summary>
        public List<MItem> GetDenumeratorList()
        {
            List<MItem> list = new List<MItem>();
            bool Inverse = this.inverse;
            if (text == "*")
            {
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i].Inverse == !Inverse)
                        list.Add(items[i].GetItemWithOptions(false, true));
                }
            }
            else if (Inverse)
                list.Add(GetItemWithOptions(true, true));
            return list;
        }

        /// <summary>
        /// Adds every non-Explicit operand in the tree, this node first and then its children from
        /// last to first. Entries are the live nodes, not copies, and duplicates are kept.
        /// </summary>
        public void GetVariablesList(ref List<MItem> variables)
        {
            if ((type == Manager.TermType.Operand) && (origin != Manager.TermOrigin.Explicit))
                variables.Add(this);

            for (int i = items.Length - 1; i >= 0; i--)
                items[i].GetVariablesList(ref variables);
        }

        /// <summary>
        /// Returns a copy through Create. The flags can only be cleared, never set: the sign
        /// survives only when unSigned is false, and the inverse flag only when unInversed is
        /// false.
        /// </summary>
        public MItem GetItemWithOptions(bool unSigned, bool unInversed)
        {
            return Create(items, text, type, origin, !unSigned && negative, !unInversed && inverse);
        }

        /// <summary>
        /// The sign is allowed, but a reciprocal is not treated as a number. Callers check for
        /// reciprocal numbers through GetItemWithOptions(false, true).
        /// </summary>
        public bool IsNumber()
        {
            return (type == Manager.TermType.Operand) && !inverse && (origin == Manager.TermOrigin.Explicit);
        }

        public double ToNumber()
        {
            return Convert.ToDouble((Negative ? "-" : "") + text);
        }

        /// <summary>
        /// Any non-Explicit operand counts as a variable. That includes tokens such as "e" or "i",
        /// because the string constructor marks them Implicit.
        /// </summary>
        public bool ContainsVariable()
        {
            if ((type == Manager.TermType.Operand) && (origin != Manager.TermOrigin.Explicit))
                return true;

            for (int i = items.Length - 1; i >= 0; i--)
            {
                if (items[i].ContainsVariable())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A match needs the same type, origin and text. Sign and inverse flags are ignored, so -x
        /// matches x.
        /// </summary>
        public bool ContainsVariable(List<MItem> variables)
        {
            if ((type == Manager.TermType.Operand) && (origin != Manager.TermOrigin.Explicit))
            {
                for (int i = variables.Count - 1; i >= 0; i--)
                {
                    if (type == variables[i].type
                        && origin == variables[i].origin
                        && text == variables[i].text)
                        return true;
                }
            }

            for (int i = items.Length - 1; i >= 0; i--)
            {
                if (items[i].ContainsVariable(variables))
                    return true;
            }

            return false;
        }

        #endregion

        #region String

        /// <summary>
        /// At the top level no brackets are requested, and the node's own inverse flag decides
        /// whether "1/" is shown.
        /// </summary>
        public override string ToString()
        {
            return ToString(MItemBrackets.None, this.Text, Inverse);
        }

        /// <summary>
        /// An operator body is wrapped in curly braces after "1/", so a reciprocal sum prints as
        /// "1/{a+b}". Operands and functions get a bare "1/".
        /// </summary>
        private string DisplayInverse(string value, bool inverse, Manager.TermType type)
        {
            if (inverse)
            {
                if (type == Manager.TermType.Operator)
                    return "1/" + SetBrackets(value, MItemBrackets.Invisible);
                else
                    return "1/" + value;
            }
            return value;
        }

        /// <summary>
        /// Visible gives parentheses and Invisible gives curly braces. Other values return the text
        /// unchanged.
        /// </summary>
        private string SetBrackets(string value, MItemBrackets Brackets)
        {
            if (Brackets == MItemBrackets.Visible)
                return "(" + value + ")";
            if (Brackets == MItemBrackets.Invisible)
                return "{" + value + "}";
            return value;
        }

        /// <summary>
        /// Relaxes the parent's bracket request for this child. A request of None stays None. A
        /// signed or reciprocal child keeps the requested kind. Operands, functions and operators
        /// with priority 8 to 10 drop the brackets, except that under "^" an Invisible request
        /// keeps them for those operators.
        /// </summary>
        private MItemBrackets RecommendBrackets(MItem value, MItemBrackets Oper, string args)
        {
            if (Oper == MItemBrackets.None)
                return MItemBrackets.None;

            if (Oper == MItemBrackets.Invisible)
            {
                if (value.negative || value.inverse)
                    return MItemBrackets.Invisible;
                if (value.type == Manager.TermType.Operand || value.type == Manager.TermType.Function || (Manager.Conversion.Priority(value.Text) >= 8 && Manager.Conversion.Priority(value.Text) <= 10 && args != "^"))
                    return MItemBrackets.None;
                return MItemBrackets.Invisible;
            }


            if (Oper == MItemBrackets.Visible)
            {
                if (value.negative || value.inverse)
                    return MItemBrackets.Visible;
                if (value.type == Manager.TermType.Operand || value.type == Manager.TermType.Function || (Manager.Conversion.Priority(value.Text) >= 8 && Manager.Conversion.Priority(value.Text) <= 10))
                    return MItemBrackets.None;
                return MItemBrackets.Visible;
            }

            return MItemBrackets.Visible;
        }

        /// <summary>
        /// Oper is the bracket request from the parent, OperTxt is the parent's operator text, and
        /// DispInverse says whether this node should print its "1/" prefix.
        /// </summary>
        private string ToString(MItemBrackets Oper, string OperTxt, bool DispInverse)
        {
            string output = "";
            string Negative = negative ? "-" : "";

            switch (type)
            {
                // args + args
                case Manager.TermType.Operator:
                    // args ^ args
                    if (Text == "^" && Items.Length == 2)
                        output = items[0].ToString(MItemBrackets.Visible, Text, items[0].Inverse) + Text + items[1].ToString(MItemBrackets.Invisible, Text, items[1].Inverse);
                    // args + args + args
                    else if (Text == "+")
                    {
                        // The first term is printed with its own sign. Each later negative term is
                        // copied, its sign cleared, and written after a "-" with a Visible
                        // request. For example, a + -(b+c) prints as "a-(b+c)", while terms a and
                        // -b give "a-b".
                        output = items[0].ToString(MItemBrackets.None, Text, items[0].Inverse);
                        for (int i = 1, ic = Items.Length; i < ic; i++)
                        {
                            if (items[i].Negative)
                            {
                                MItem Item = new MItem(items[i]);
                                Item.Negative = false;
                                output += "-" + Item.ToString(MItemBrackets.Visible, "-", Item.Inverse);
                            }
                            else
                                output += "+" + items[i].ToString(MItemBrackets.None, Text, items[i].Inverse);
                        }
                        // A negated sum is put in parentheses here, and the shared return adds the
                        // "-", which gives "-(a+b)".
                        if (negative)
                            output = SetBrackets(output, MItemBrackets.Visible);
                    }
                    // args * args
                    else if (Text == "*")
                    {
                        string tempOut = "";
                        string tempMul = "";
                        // A product prints as numerator "/" denominator. Both lists carry no
                        // inverse flags, so factors are rendered with DispInverse false.
                        List<MItem> Numerator = this.GetNumeratorList();
                        List<MItem> Denumerator = this.GetDenumeratorList();
                        bool needNumBraces = false;
                        MItemBrackets itemBrackets;

                        // When there are no numerator factors, the numerator prints as "1", so
                        // 1/(x·y) shows as "1/{x*y}".
                        if (Numerator.Count > 0)
                        {
                            for (int i = 0; i < Numerator.Count; i++)
                            {
                                if (Numerator[i].Type == Manager.TermType.Operator)
                                {
                                    if (!needNumBraces)
                                    {
                                        int FuncPriority = Manager.Conversion.Priority(Numerator[i].Text);
                                        // An operator factor with priority from 1 to 8 sets the
                                        // flag for braces around the whole numerator. Only the
                                        // first such factor is checked.
                                        if (FuncPriority <= 8 && FuncPriority >= 1) needNumBraces = true;
                                    }

                                    if ((Numerator.Count == 1) && needNumBraces)
                                        itemBrackets = MItemBrackets.None;
                                    else
                                        itemBrackets = (Numerator.Count > 1) ? MItemBrackets.Invisible : ((Denumerator.Count > 0) ? MItemBrackets.Visible : MItemBrackets.None);
                                }
                                else
                                    itemBrackets = MItemBrackets.None;
                                tempOut += Numerator[i].ToString(itemBrackets, Text, false) + Text;
                            }
                            // Removes the trailing operator symbol left by appending Text after
                            // every factor.
                            tempOut = tempOut.TrimEnd(Text[0]);
                        }
                        else
                            tempOut = "1";
                        if (Denumerator.Count > 0)
                        {
                            // With a denominator present, a numerator of several factors, or one
                            // that needs braces, is wrapped in curly braces, as in "{a*b}/c".
                            if (Numerator.Count > 1 || needNumBraces)
                                tempOut = SetBrackets(tempOut, MItemBrackets.Invisible);
                        }

                        bool needDenomBraces = false;
                        if (Denumerator.Count > 0)
                        {
                            for (int i = 0; i < Denumerator.Count; i++)
                            {
                                if (Denumerator[i].Type == Manager.TermType.Operator)
                                {
                                    if (!needDenomBraces)
                                    {
                                        int FuncPriority = Manager.Conversion.Priority(Denumerator[i].Text);
                                        // Same rule as the numerator: one operator with priority
                                        // from 1 to 8 makes the whole denominator need braces.
                                        if (FuncPriority <= 8 && FuncPriority >= 1) needDenomBraces = true;
                                    }

                                    if ((Denumerator.Count == 1) && needDenomBraces)
                                        itemBrackets = MItemBrackets.None;
                                    else
                                        itemBrackets = (Denumerator.Count > 1) ? MItemBrackets.Invisible : MItemBrackets.Visible;
                                }
                                else
                                    itemBrackets = MItemBrackets.None;
                                tempMul += Denumerator[i].ToString(itemBrackets, Text, false) + Text;
                            }
                            tempMul = tempMul.TrimEnd(Text[0]);
                        }

                        // Braces are added whenever there are several denominator factors, even
                        // without a numerator.
                        if (Denumerator.Count > 1 || needDenomBraces)
                            tempMul = SetBrackets(tempMul, MItemBrackets.Invisible);

                        if (Denumerator.Count == 0)
                            output += tempOut;
                        else
                            output += tempOut + "/" + tempMul;

                        // Under "/" or "^" the parent's bracket request is used as given, without
                        // the RecommendBrackets relaxation.
                        if (OperTxt == "/" || OperTxt == "^")
                            return SetBrackets(Negative + output, Oper);
                        // Products never call DisplayInverse, because their reciprocal flag is
                        // already shown by the numerator and denominator split.
                        return SetBrackets(Negative + output, RecommendBrackets(this, Oper, OperTxt));
                    }
                    // args ! args
                    else if (Text == "!")
                    {
                        // Postfix "!": the single argument is printed first, in parentheses when
                        // it is an operator node, followed by the symbol.
                        output = Items[0].ToString();
                        if (Items[0].Type == Manager.TermType.Operator)
                            output = SetBrackets(output, MItemBrackets.Visible);
                        output += Text;
                    }
                    // args operator args
                    else if (Items.Length == 1)
                    {
                        // Single-argument operators print as a prefix: the symbol, then the
                        // argument under a Visible request.
                        output = Text + items[0].ToString(MItemBrackets.Visible, Text, items[0].Inverse);
                        if (negative)
                            output = SetBrackets(output, MItemBrackets.Visible);
                    }
                    else if (Items.Length == 2)
                    {
                        // A generic binary operator is put in parentheses when it is negated or
                        // when its priority is below the parent operator's priority.
                        output = items[0].ToString(MItemBrackets.Visible, Text, items[0].Inverse) + Text + items[1].ToString(MItemBrackets.Visible, Text, items[1].Inverse);
                        if (negative)
                            output = SetBrackets(output, MItemBrackets.Visible);
                        else if (Manager.Conversion.Priority(Text) < Manager.Conversion.Priority(OperTxt))
                            output = SetBrackets(output, MItemBrackets.Visible);
                    }
                    else
                        throw new Manager.EvaluationException(Manager.Error.INTERNAL);
                    // The sign goes outside the "1/" prefix, and the outer brackets come from
                    // RecommendBrackets.
                    return SetBrackets(Negative + DisplayInverse(output, DispInverse, Manager.TermType.Operator), RecommendBrackets(this, Oper, OperTxt));
                // function(args)
                case Manager.TermType.Function:
                    // The name and arguments are joined by GlobalParams.ArgumentsSeparator. The
                    // closing parenthesis is added after DisplayInverse, so a reciprocal ln(x)
                    // prints as "1/ln(x)".
                    output = output + Text + "(" + items[0].ToString(MItemBrackets.None, Text, items[0].Inverse);
                    for (int i = 1, ic = Items.Length; i < ic; i++)
                        output += Manager.GlobalParams.ArgumentsSeparator + items[i].ToString(MItemBrackets.None, Text, items[i].Inverse);
                    return SetBrackets(Negative + DisplayInverse(output, DispInverse, Manager.TermType.Function) + ")", RecommendBrackets(this, Oper, OperTxt));
                // (args)
                case Manager.TermType.Bracket:
                    // A bracket node always prints in parentheses and passes the caller's
                    // DispInverse on to its single child.
                    return SetBrackets(Negative + items[0].ToString(MItemBrackets.None, Text, DispInverse), MItemBrackets.Visible);
                // values
                case Manager.TermType.Operand:
                    // Zero prints without a sign, and "1" never gets a "1/" prefix. Other operands
                    // swap the system decimal symbol for the display symbol, unless the text
                    // begins with a double quote.
                    if (text == "0") return SetBrackets(text, RecommendBrackets(this, Oper, OperTxt));
                    else if (text == "1") return SetBrackets(Negative + text, RecommendBrackets(this, Oper, OperTxt));
                    else return SetBrackets(Negative + DisplayInverse((text[0] == '"') ? text : text.Replace(Manager.GlobalParams.DecimalSymbolSystem, Manager.GlobalParams.DecimalSymbol), DispInverse, Manager.TermType.Operand), RecommendBrackets(this, Oper, OperTxt));
                // A term type not handled above throws INTERNAL.
                default:
                    throw new Manager.EvaluationException(Manager.Error.INTERNAL);
            }
        }

        #endregion
    }
}
