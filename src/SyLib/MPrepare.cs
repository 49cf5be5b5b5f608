/*
 * Normalizes an expression tree of MItem nodes. Proceed first rewrites square-root and nth-root
 * calls through Expression.ConvertToPower, then GroupOperators walks the tree from the top down.
 * On the way it turns subtraction and unary minus into Negative flags and division into Inverse
 * flags, and merges nested sums and products into single "+" and "*" nodes. MItem is a reference
 * type, so the nodes passed in are rewritten in place, not copied.
 */
namespace SyLib
{
    using System;

    public class MPrepare
    {
        /// <summary>
        /// Negates a subtree. Each operand of a sum or difference is negated, since -(a-b) equals
        /// (-a)-(-b). A unary minus yields its operand with the sign flipped twice, so the operand
        /// comes back unchanged. A unary plus yields its operand negated, and any other node just
        /// toggles Negative.
        /// </summary>
        private static MItem MultipliedByMinusOne(MItem item)
        {
            if (item.Text == "+" || item.Text == "-")
            {
                if (item.Items.Count > 1)
                {
                    for (int i = 0; i < item.Items.Count; i++)
                        item[i] = MultipliedByMinusOne(item[i]);
                }
                else
                if (item.Items.Count == 1)
                {
                    if (item.Text == "-")
                    {
                        item = MultipliedByMinusOne(item[0]);
                        item.Negative = !item.Negative;
                    }
                    else
                    {
                        item = MultipliedByMinusOne(item[0]);
                    }
                }
            }
            else
            {
                item.Negative = !item.Negative;
            }
            return item;
        }

        /// <summary>
        /// Merges the direct operands of a sum into one list. i does not advance when an operand is
        /// replaced, so the replacement is checked again.
        /// </summary>
        private static MItem GroupOperatorPlus(MItem item)
        {
            int i = 0;
            while (i < item.Items.Count)
            {
                MItem ci = item[i];
                // A binary a-b becomes a+(-b) and falls through to be spliced below. A unary minus
                // is replaced by its operand, which takes the minus sign, the minus node's own
                // sign and its inverse flag. Any other operand count raises TypeConversionError.
                if (ci.Text == "-")
                {
                    if (ci.Items.Count == 2)
                    {
                        ci[1].Negative = !ci[1].Negative;
                        ci.Text = "+";
                    }
                    else
                    if (ci.Items.Count == 1)
                    {
                        bool negative = ci.Negative;
                        bool inverse = ci.Inverse;
                        item[i] = ci[0];
                        item[i].Negative = !item[i].Negative;
                        if (negative) item[i].Negative = !item[i].Negative;
                        if (inverse) item[i].Inverse = !item[i].Inverse;
                        continue;
                    }
                    else
                        throw new Exception(ioman.Error.TypeConversionError);
                }
                if (ci.Text == "+" && !ci.Inverse)
                {
                    // Spliced operands land at index i and i is not advanced, so they are examined
                    // again and a "+" inside them is flattened too. The sign of the sum goes onto
                    // each term; an inverted sum, 1/(a+b), is kept whole.
                    item.Items.RemoveAt(i);
                    for (int j = 0; j < ci.Items.Count; j++)
                    {
                        item.Items.InsertInto(i + j, ci[j]);
                        if (ci.Negative) item[i + j].Negative = !item[i + j].Negative;
                    }
                }
                else
                    i++;
            }
            // The new node keeps the origin and the sign and inverse flags of the node passed in.
            return MItem.Create(item.Items, "+", MItemType.Operator, item.Origin, item.Negative, item.Inverse);
        }

        /// <summary>
        /// Works like the sum case, but a/b becomes a*(1/b) and even inverted products are spliced,
        /// since 1/(a*b) equals (1/a)*(1/b).
        /// </summary>
        private static MItem GroupOperatorMultiplication(MItem item)
        {
            int i = 0;
            while (i < item.Items.Count)
            {
                MItem ci = item[i];
                if (ci.Text == "/")
                {
                    if (ci.Items.Count == 2)
                    {
                        ci.Text = "*";
                        ci[1].Inverse = !ci[1].Inverse;
                    }
                    else
                        throw new Exception(ioman.Error.TypeConversionError);
                }
                if (ci.Text == "*" || ci.Text == "/")
                {
                    // For example, a product of a negated (a/b) and c becomes the list -a, 1/b, c.
                    item.Items.RemoveAt(i);
                    for (int j = 0; j < ci.Items.Count; j++)
                    {
                        item.Items.InsertInto(i + j, ci[j]);
                        // A child's own Inverse flag is pushed onto each spliced operand, and its
                        // Negative flag onto the first only, because the child node itself
                        // disappears from the tree and one sign negates the whole product.
                        if (ci.Inverse) item[i + j].Inverse = !item[i + j].Inverse;
                        item[i + j].Negative = item[i + j].Negative != (ci.Negative && j == 0);
                    }
                }
                else
                    i++;
            }
            return MItem.Create(item.Items, "*", MItemType.Operator, item.Origin, item.Negative, item.Inverse);
        }

        private static MItem GroupOperators(MItem item)
        {
            MItem clone = item;
            if (clone.Type == MItemType.Operator)
            {
                // A difference a-b-c becomes a+(-b)+(-c) by negating every operand after the
                // first, then is merged as a sum. A unary minus is unwrapped, and the loop repeats
                // because its operand may itself be a sum or difference.
                while (clone.Text == "+" || clone.Text == "-")
                {
                    if (clone.Items.Count > 1)
                    {
                        if (clone.Text == "-")
                        {
                            for (int j = 1; j < clone.Items.Count; j++)
                                clone[j] = MultipliedByMinusOne(clone[j]);
                        }
                        clone = GroupOperatorPlus(clone);
                        break;
                    }
                    else
                    if (clone.Items.Count == 1 && clone.Text == "-")
                    {
                        bool inverse = clone.Inverse;
                        clone = MultipliedByMinusOne(clone[0]);
                        if (inverse) clone.Inverse = !clone.Inverse;
                    }
                    else
                    {
                        break;
                    }
                }
                // This check runs after the loop, so a product exposed by unwrapping a unary minus
                // is merged too.
                if (clone.Text == "*" || clone.Text == "/")
                {
                    if (clone.Text == "/")
                    {
                        if (clone.Items.Count == 2)
                        {
                            clone.Text = "*";
                            clone[1].Inverse = !clone[1].Inverse;
                        }
                        else
                            throw new Exception(ioman.Error.TypeConversionError);
                    }
                    clone = GroupOperatorMultiplication(clone);
                }
            }
            // Children are visited only after this level is merged, so operands spliced up from
            // deeper levels are normalized here.
            for (int i = 0; i < clone.Items.Count; i++)
                clone[i] = GroupOperators(clone[i]);
            return clone;
        }

        /// <summary>
        /// Calls nested anywhere below are rewritten as well, including those inside a replaced
        /// operand, because the recursion runs on the result.
        /// </summary>
        private static MItem ReplacementFunction(MItem item)
        {
            MItem newitem;
            if (item.Type == MItemType.Function)
            {
                if (item.Text == ioman.Function.Sqrt && item.Items.Count == 1)
                    newitem = Expression.ConvertToPower(item[0], 2, item.Origin, item.Negative, item.Inverse);
                else
                if (item.Text == ioman.Function.Nthroot && item.Items.Count == 2)
                    newitem = Expression.ConvertToPower(item[0], item[1], item.Origin, item.Negative, item.Inverse);
                else
                    newitem = item;
            }
            else
                newitem = item;
            for (int i = 0; i < newitem.Items.Count; i++)
                newitem[i] = ReplacementFunction(newitem[i]);
            return newitem;
        }

        /// <summary>
        /// The returned root may be a different node from the one passed in.
        /// </summary>
        public static MItem Proceed(MItem item)
        {
            MItem clone = ReplacementFunction(item);
            return GroupOperators(clone);
        }
    }
}
