/*
 * Rewrites expression trees in place: Prepare turns division and subtraction into products and
 * sums with inverse or negative flags and flattens nested sums and products. Expand multiplies out
 * every product of sums. Both recurse over a node's children from last to first and only then
 * handle the node itself, so each node sees children that are already rewritten. Both return the
 * possibly replaced root and never assign their ref parameter, so callers must use the returned
 * item.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
    /// <summary>
    /// Shared 0 and 1 operands with no children.
    /// </summary>
    public class Constants
    {
        public static readonly MItem Zero = new MItem(new MItem[0], "0", TermType.Operand, TermOrigin.User);
        public static readonly MItem One = new MItem(new MItem[0], "1", TermType.Operand, TermOrigin.User);
    }

    public sealed class Expansion
    {
        /// <summary>
        /// Lifts the children of a nested node with the same operator into its parent, so +(a, -(b
        /// + c)) becomes +(a, -b, -c) and *(a, *(b, c)) becomes *(a, b, c).
        /// </summary>
        private static MItem DeNesting_SingleNode(MItem value)
        {
            if (value.Type == TermType.FunctionDefined)
            {
                if (value.Text == "+" || value.Text == "*")
                {
                    for (int i = 0; i < value.Items.Length; i++)
                    {
                        if (value[i].Type == value.Type && value[i].Text == value.Text)
                        {
                            // A reciprocal of a sum cannot be spread over its terms, so an inverse
                            // nested sum stays as it is.
                            if (!(value.Text == "+" && value[i].Inverse))
                            {
                                for (int j = 0, jLength = value[i].Items.Length; j < jLength; j++)
                                {
                                    // The code assumes the child lands at index i and pushes the
                                    // nested node one place right, so countj names the new child
                                    // and i keeps pointing at the nested node.
                                    value.Items = MItem.ItemsInsertInto(value.Items, i, value[i][j]);
                                    int countj = i++;
                                    // In a sum each lifted term takes the nested node's negation,
                                    // but in a product only the first factor does, because
                                    // negating one factor negates the whole product. Inversion
                                    // applies to every lifted child in both cases.
                                    if (value.Text == "+" || j == 0)
                                        value[countj].Negative = value[i].Negative ? !value[countj].Negative : value[countj].Negative;
                                    value[countj].Inverse = value[i].Inverse ? !value[countj].Inverse : value[countj].Inverse;
                                }
                                // Removes the now empty nested node and steps i back so the loop
                                // continues with the next original sibling. The lifted children
                                // are not rechecked because they were flattened earlier.
                                value.Items = MItem.ItemsRemoveAt(value.Items, i--);
                            }
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Turns a / b into a * b with b's Inverse flag flipped, unary -a into a with its Negative
        /// flag flipped, and binary a - b into a + b with b negated.
        /// </summary>
        private static MItem Preparing_SingleNode(MItem value)
        {
            if (value.Type == TermType.FunctionDefined)
            {
                if (value.Text == "/")
                {
                    value.Text = "*";
                    value[1].Inverse = !value[1].Inverse;
                }
                else if (value.Text == "-")
                {
                    // Minus nodes with other child counts are left unchanged.
                    if (value.Items.Length == 1)
                    {
                        value = value[0];
                        value.Negative = !value.Negative;
                    }
                    else if (value.Items.Length == 2)
                    {
                        value.Text = "+";
                        value[1].Negative = !value[1].Negative;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Operator rewriting runs before flattening, so a "/" child that becomes "*" can be merged
        /// into a parent product.
        /// </summary>
        private static MItem ReversePrepare(MItem value)
        {
            for (int i = value.Items.Length - 1; i >= 0; i--)
            {
                value[i] = ReversePrepare(value[i]);
            }
            value = Preparing_SingleNode(value);
            value = DeNesting_SingleNode(value);

            return value;
        }

        public static MItem Prepare(ref MItem value)
        {
            return ReversePrepare(value);
        }

        /// <summary>
        /// A sum that is not inverse yields its terms, and the sum's negation is pushed onto each
        /// term. Any other item becomes a one-term list.
        /// </summary>
        private static void CreateTermList(MItem item, out List<MItem> list)
        {
            if (item.Type == TermType.FunctionDefined
                && item.Text == "+" && !item.Inverse)
            {
                list = new List<MItem>(item.Items);
                if (item.Negative)
                {
                    for (int j = 0; j < list.Count; j++)
                    {
                        list[j].Negative = !list[j].Negative;
                    }
                }
            }
            else
            {
                list = new List<MItem>(new MItem[1] { item });
            }
        }

        /// <summary>
        /// Multiplies out a product one factor at a time, keeping the running list of terms in
        /// tList.
        /// </summary>
        private static MItem BracketsRemoving_SingleNode(MItem value)
        {
            if (value.Text == "*")
            {
                List<MItem> tList;
                CreateTermList(value[0], out tList);
                List<MItem> t1List;
                {
                    for (int i = 1; i < value.Items.Length; i++)
                    {
                        CreateTermList(value[i], out t1List);
                        int tCount = tList.Count * t1List.Count;
                        List<MItem> listTmp = new List<MItem>(new MItem[tCount]);
                        // The list is filled from the end, so it comes out ordered by the left
                        // term: (a+b)(c+d) gives a*c, a*d, b*c, b*d.
                        for (int z = tList.Count - 1; z >= 0; z--)
                        {
                            for (int k = t1List.Count - 1; k >= 0; k--)
                            {
                                tCount--;
                                // Built with the constructor that copies its items deeply, so the
                                // flips below never reach a factor that another product shares.
                                listTmp[tCount] = new MItem(new MItem[2] { tList[z], t1List[k] }, "*", TermType.FunctionDefined, TermOrigin.User, false, false);
                                listTmp[tCount] = DeNesting_SingleNode(listTmp[tCount]);
                                listTmp[tCount] = MMath.NumberSimplifier(listTmp[tCount]);
                                listTmp[tCount] = MMath.PowerSimp(listTmp[tCount]);
                            }
                        }
                        tList = listTmp;
                    }
                }
                // Several terms become a sum that carries the product's flags. A single term takes
                // those flags into its own.
                if (tList.Count > 1)
                {
                    value = new MItem(MItem.ToArrayCopy(tList), "+", TermType.FunctionDefined, TermOrigin.User, value.Negative, value.Inverse);
                }
                else
                {
                    if (value.Negative)
                        tList[0].Negative = !tList[0].Negative;
                    if (value.Inverse)
                        tList[0].Inverse = !tList[0].Inverse;
                    value = tList[0];
                }
            }

            return value;
        }

        /// <summary>
        /// Inner products are expanded first, so a parent product sees their results as sums that
        /// CreateTermList splits into terms.
        /// </summary>
        private static MItem ReverseExpanding(MItem value)
        {
            for (int i = value.Items.Length - 1; i >= 0; i--)
            {
                value[i] = ReverseExpanding(value[i]);
            }
            value = BracketsRemoving_SingleNode(value);

            return value;
        }

        public static MItem Expand(ref MItem value)
        {
            return ReverseExpanding(value);
        }
    }
}
