/*
 * Rewrites an MItem expression tree into an expanded sum of products in two passes: Prepare, then
 * Expand. Prepare walks the tree bottom-up. It recasts division, subtraction, negation, roots, ±
 * and % as products, sums, powers and a Sys function call, using the Negative and Inverse flags,
 * and it flattens nested sums and products. Expand walks bottom-up again and multiplies out every
 * product whose factors are plain sums. Expand only recognises '+' nodes as sums, so it expects
 * the tree in the form Prepare leaves.
 */
using System;
using ioman;

namespace SyLib
{
    /// <summary>
    /// Every member is static, so an instance holds no state.
    /// </summary>
    public sealed class Expansion
    {
        public Expansion()
        {
        }

        /// <summary>
        /// Lifts the operands of child nodes with the same operator ('+' or '*') into this node, so
        /// a+(b+c) becomes a+b+c.
        /// </summary>
        private static MItem DeNesting_SingleNode(MItem value)
        {
            if (value.Type == MItemType.Operator && (value.Text == "+" || value.Text == "*"))
            {
                for (int i = 0; i < value.Items.Length; i++)
                    if (value[i].Type == value.Type && value[i].Text == value.Text)
                        if (value.Text != "+" || !value[i].Inverse)
                        {
                            for (int j = 0, c = value[i].Items.Length; j < c; j++)
                            {
                                // The grandchild is inserted in front of the child, which moves to
                                // i+1; the i++ keeps i on the child and x on the new item.
                                value.Items = MItem.ItemsInsertInto(value.Items, i, value[i][j]);
                                int x = i++;
                                // For a sum, the child's negation reaches every term; for a
                                // product, only the first factor gets it. For example, a*(-(b*c))
                                // becomes a*(-b)*c, while a+(-(b+c)) becomes a+(-b)+(-c).
                                // Inversion is passed to every lifted item.
                                if (value.Text == "+" || j == 0)
                                    value[x].Negative = !value[i].Negative ? value[x].Negative : !value[x].Negative;
                                value[x].Inverse = !value[i].Inverse ? value[x].Inverse : !value[x].Inverse;
                            }
                            // The emptied child is removed, and i-- makes the loop look again at
                            // whatever moved into its slot.
                            value.Items = MItem.ItemsRemoveAt(value.Items, i--);
                        }
            }
            return value;
        }

        /// <summary>
        /// Rewrites one node into the reduced operator set; the result can be a different node, as
        /// with unary minus.
        /// </summary>
        private static MItem Preparing_SingleNode(MItem value)
        {
            if (value.Type == MItemType.Operator)
            {
                // If value is Division then
                // ... Multiply the first by the second.
                if (value.Text == "/")
                {
                    value.Text = "*";
                    value[1].Inverse = !value[1].Inverse;
                }

                // If value is Subtraction then
                // ... If the item's length is 1 then is Negation else is Substraction.
                else if (value.Text == "-")
                {
                    if (value.Items.Length == 1)
                    {
                        // Unary minus disappears, and the operand itself carries the sign instead.
                        value = value[0];
                        value.Negative = !value.Negative;
                    }
                    else if (value.Items.Length == 2)
                    {
                        value.Text = "+";
                        value[1].Negative = !value[1].Negative;
                    }
                }

                // If value is Plus/Minus or Percentage then
                // ... Both values are inserted into a function that generates the outputs.
                else if (value.Text == "±" || value.Text == "%")
                {
                    // Only the last operand feeds both branches: ± yields (x, -x) and % yields
                    // (-x, x).
                    int x = value.Items.Length - 1;
                    MItem itemA = new MItem(value[x]);
                    MItem itemB = new MItem(value[x]);
                    if (value.Text == "±")
                        itemB.Negative = !itemB.Negative;
                    else
                        itemA.Negative = !itemA.Negative;

                    // Setting the value.
                    value.Text = ioman.Function.Sys;
                    value.Type = MItemType.Function;
                    // With a leading operand, each branch becomes value[0] plus the branch, so a±b
                    // gives Sys(a+b, a+(-b), 2, 1).
                    if (value.Items.Length == 1)
                        value.Items = new MItem[] { itemA, itemB, (MItem)2, (MItem)1 };
                    else
                    {
                        itemA = new MItem(new MItem[] { value[0], itemA },
                            "+", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
                        // Flattening here merges value[0] into the new sum when value[0] is itself
                        // a non-inverted sum.
                        itemA = DeNesting_SingleNode(itemA);

                        itemB = new MItem(new MItem[] { value[0], itemB },
                            "+", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
                        itemB = DeNesting_SingleNode(itemB);

                        value.Items = new MItem[] { itemA, itemB, (MItem)2, (MItem)1 };
                    }
                }
            }
            else if (value.Type == MItemType.Function)
            {
                // If value is Squared Root then
                // ... the function is substituted with a power operator and replaced the exponent with 2.
                if (value.Text == ioman.Function.Sqrt)
                {
                    value.Text = "^";
                    value.Type = MItemType.Operator;
                    // The appended "2" is built with the inverse flag set, so sqrt(x) becomes
                    // x^(1/2).
                    value.Items = MItem.ItemsAddRange(value.Items,
                        new MItem[] { new MItem(new MItem[0], "2", MItemType.Operand, MItemOrigin.BuiltIn, false, true) });
                }

                // If value is N-th Root then
                // ... the function is substituted with a power operator, inverting the value[1] if exists.
                else if (value.Text == ioman.Function.Nthroot)
                {
                    value.Text = "^";
                    value.Type = MItemType.Operator;
                    // Inverting the second operand turns the root of order n into the power 1/n.
                    value[1].Inverse = !value[1].Inverse;
                }
            }
            return value;
        }

        /// <summary>
        /// Children are prepared before their parent, so by the time a parent is flattened, its '/'
        /// and '-' children have already become '*' and '+'.
        /// </summary>
        private static MItem ReversePrepare(MItem value)
        {
            // Inorder Preparing.
            for (int i = value.Items.Length - 1; i >= 0; i--)
                value[i] = ReversePrepare(value[i]);

            // Preparing.
            value = Preparing_SingleNode(value);

            // Denesting to balance.
            value = DeNesting_SingleNode(value);

            return value;
        }

        /// <summary>
        /// Prepare MItem for to expand.
        /// </summary>
        /// <param name="value">MItem to prepare.</param>
        /// <returns>Prepared value.</returns>
        public static MItem Prepare(ref MItem value)
        {
            // The result comes back through the return value; the ref variable itself is not
            // reassigned.
            return ReversePrepare(value);
        }



        /// <summary>
        /// Splits a factor into terms: a non-inverted sum yields its operands, and anything else
        /// yields a one-item list.
        /// </summary>
        private static void CreateTermList(MItem item, out MItemList list)
        {
            if (item.Type == MItemType.Operator && item.Text == "+" && !item.Inverse)
            {
                list = new MItemList(item.Items);
                // A negated sum spreads its sign over its terms, so -(a+b) gives [-a, -b].
                if (item.Negative)
                    for (int a = 0; a < list.Count; a++)
                        list[a].Negative = !list[a].Negative;
            }
            else
                list = new MItemList(new MItem[] { item });
        }

        /// <summary>
        /// Multiplies a product out over its factors' terms, keeping each partial result as a flat
        /// term list.
        /// </summary>
        private static MItem BracketsRemoving_SingleNode(MItem value)
        {
            if (value.Text == "*")
            {
                MItemList left; CreateTermList(value[0], out left);

                for (int a = 1; a < value.Items.Length; a++)
                {
                    MItemList right; CreateTermList(value[a], out right);

                    int x, y;
                    // The result is filled from the end, so it stays in order: for [a,b] times
                    // [c,d], index starts at 4 and the loop writes bd, bc, ad, ac into slots 3
                    // down to 0, giving [ac, ad, bc, bd].
                    int index = left.Count * right.Count;
                    MItemList result = new MItemList(index);
                    for (y = left.Count - 1; y >= 0; y--)
                        for (x = right.Count - 1; x >= 0; x--)
                        {
                            result[--index] = new MItem(
                                new MItem[] { left[y], right[x] }, "*", MItemType.Operator,
                                MItemOrigin.BuiltIn, false, false);

                            // Each new product is flattened and then passed through MMath's number
                            // and power simplifiers before it joins the next round.
                            result[index] = DeNesting_SingleNode(result[index]);
                            result[index] = MMath.NumberSimplifier(result[index]);
                            result[index] = MMath.PowerSimp(result[index]);
                        }

                    left = result;
                }
                // Several terms become a new sum that carries the original product's sign and
                // inversion flags.
                if (left.Count > 1)
                {
                    value = new MItem(left.ToArray(), "+",
                        MItemType.Operator, MItemOrigin.BuiltIn, value.Negative, value.Inverse);
                }
                else
                {
                    // A single term replaces the product, so the product's own flags are folded
                    // into it.
                    if (value.Negative)
                        left[0].Negative = !left[0].Negative;
                    if (value.Inverse)
                        left[0].Inverse = !left[0].Inverse;
                    value = left[0];
                }
            }
            return value;
        }

        /// <summary>
        /// Children are expanded first, so an inner product that has already become a sum can be
        /// distributed by its parent.
        /// </summary>
        private static MItem ReverseExpanding(MItem value)
        {
            // Inorder Expanding.
            for (int i = value.Items.Length - 1; i >= 0; i--)
                value[i] = ReverseExpanding(value[i]);

            // Removing brackets.
            value = BracketsRemoving_SingleNode(value);

            return value;
        }

        /// <summary>
        /// Expand a MItem value.
        /// </summary>
        /// <param name="value">MItem to expand.</param>
        public static MItem Expand(ref MItem value)
        {
            // As with Prepare, the caller receives the result through the return value.
            return ReverseExpanding(value);
        }
    }
}
