/*
 * Static simplification helpers for expression trees. NumberSimplifier folds the numeric factors
 * of a product into one fraction reduced by FractionReduction. PowerSimp merges repeated bases in
 * a product by adding their exponents. Factorization removes opposite terms from a sum and pulls
 * out a common factor. Factor rewrites a sum or difference of two equal whole powers using the
 * usual identities. FractionReduction throws EvaluationException on a zero denominator, which
 * reaches any caller of NumberSimplifier.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
    class MMath
    {
        public static MItem Factor(MItem c1, MItem c2)
        {
            // Applies only to two powers with the same whole numeric exponent of at least 2;
            // anything else is returned as the plain sum c1 + c2.
            if (c1.Text == "^" && c2.Text == "^" && c1[1] == c2[1]
                && c1[1].IsNumber() && c1[1].ToNumber() >= 2 && c1[1].ToNumber() % 1 == 0)
            {
                // x is the base of the positive power and y the base of the negative one. sGN is
                // true when the pair is a difference x^n - y^n.
                MItem x, y;
                bool sGN;

                // Two negative terms factor as the negated sum of their magnitudes.
                if (c1.Negative && c2.Negative)
                    return -Factor(-c1, -c2);

                // When only c1 is negative the bases swap, so x always belongs to the positive
                // power.
                if (c1.Negative != true && c2.Negative == true)
                {
                    x = new MItem(c1[0]);
                    y = new MItem(c2[0]);
                    sGN = true;
                }
                else if (c1.Negative == true && c2.Negative != true)
                {
                    y = new MItem(c1[0]);
                    x = new MItem(c2[0]);
                    sGN = true;
                }
                else
                {
                    x = new MItem(c1[0]);
                    y = new MItem(c2[0]);
                    sGN = false;
                }

                int n = (int)c1[1].ToNumber();
                // An even n with a difference uses x^n - y^n = (x^(n/2) - y^(n/2))(x^(n/2) +
                // y^(n/2)), so x^4 - y^4 becomes (x^2 - y^2)(x^2 + y^2). An even sum reaches the
                // next branch only when n is a multiple of 3. For example, x^4 + y^4 falls through
                // to the plain sum.
                if (n % 2 == 0 && sGN != false)
                {
                    int nDc = n / 2;
                    x ^= nDc;
                    y ^= nDc;
                    return ((x - y) * (x + y));
                }
                else if (n % 3 == 0)
                {
                    int nDc = n / 3;
                    x ^= nDc;
                    y ^= nDc;
                    if (sGN == true)
                        return (x - y) * ((x ^ 2) + x * y + (y ^ 2));
                    else
                        return (x + y) * ((x ^ 2) - x * y + (y ^ 2));
                }
                else if (n % 2 != 0)
                {
                    // n - nuber odule 2 = 1
                    MItem tRes = MItem.Create(new MItem[0], "+", TermType.FunctionDefined, TermOrigin.User);
                    // For a sum the term signs alternate starting positive, so n = 5 gives x^4 -
                    // x^3y + x^2y^2 - xy^3 + y^4 times (x + y). For a difference the signs are
                    // left as produced and the factor is (x - y).
                    bool negSGN = sGN;
                    for (int i = 1; i < n + 1; i++)
                    {
                        tRes.Items = MItem.ItemsAddRange(tRes.Items, (x ^ (double)(n - i)) * (y ^ (i - Constants.One)));
                        if (!sGN)
                        {
                            tRes[i - 1].Negative = negSGN;
                            negSGN = !negSGN;
                        }
                    }

                    return (sGN == true ? x - y : x + y) * tRes;
                }
                else
                    return MItem.Create(new MItem[2] { c1, c2 }, "+", TermType.FunctionDefined, TermOrigin.User, false, false);
            }
            
            return MItem.Create(new MItem[2] { c1, c2 }, "+", TermType.FunctionDefined, TermOrigin.User, false, false);
        }

        /// <summary>
        /// Returns false when a equals zero. Otherwise nod is taken from a, and each item from
        /// index 1 on must divide by nod to give One. A product passes if any one of its factors
        /// does. Index 0 is not checked.
        /// </summary>
        private static bool IsNod(MItem a, MItem value, ref MItem nod)
        {
            if (a == 0.0)
                return false;
            nod = a.GetItemWithOptions(true, false);
            for (int i = 1; i < value.Items.Length; i++)
            {
                if (value.Items[i].Text == "*")
                {
                    bool contains = false;
                    for (int j = 0; j < value.Items[i].Items.Length; j++)
                    {
                        if (value.Items[i].Items[j].GetItemWithOptions(true, false) / nod == Constants.One)
                            contains = true;
                    }
                    if (contains == false)
                        return false;
                }
                else if (value.Items[i].GetItemWithOptions(true, false) / nod != Constants.One)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only a product node is changed. Any other item is returned as it is.
        /// </summary>
        public static MItem NumberSimplifier(MItem item)
        {
            if (item.Type == TermType.FunctionDefined && item.Text == "*")
            {
                List<MItem> num = item.GetNumeratorList();
                List<MItem> den = item.GetDenumeratorList();

                double mNum = 1.0;
                double dNum = 1.0;

                for (int i = num.Count - 1; i >= 0; i--)
                {
                    if (num[i].IsNumber())
                    {
                        mNum *= num[i].ToNumber();
                        num.RemoveAt(i);
                    }
                }
                for (int i = den.Count - 1; i >= 0; i--)
                {
                    if (den[i].IsNumber())
                    {
                        dNum *= den[i].ToNumber();
                        den.RemoveAt(i);
                    }
                }

                // Example: 6 * x * (1/4) collects 6 and 4, which reduce to 3 and 2. The result is
                // the product 3, 2 marked inverse, x.
                FractionReduction(ref mNum, ref dNum);

                MItem retItem;

                // Only numbers remain. den_1 holds the reduced numerator, and num_1 holds the
                // denominator marked inverse.
                if (num.Count <= 0 && den.Count <= 0)
                {
                    if (dNum == 1)
                        retItem = new MItem(MathMethods.LongNumberSystem(mNum));
                    else
                    {
                        MItem den_1 = new MItem(MathMethods.LongNumberSystem(mNum));
                        MItem num_1 = new MItem(MathMethods.LongNumberSystem(dNum));
                        num_1.Inverse = !num_1.Inverse;
                        retItem = new MItem(new MItem[2] { den_1, num_1 }, "*", TermType.FunctionDefined, TermOrigin.User);
                    }
                }
                else
                {
                    // A numeric part equal to 1 gets no slot. The order is numeric numerator,
                    // inverse numeric denominator, symbolic numerators, then denominators flipped
                    // back to inverse.
                    List<MItem> items = new List<MItem>(new MItem[(mNum == 1 ? 0 : 1) + (dNum == 1 ? 0 : 1) + num.Count + den.Count]);

                    int itemCount = 0;
                    if (mNum != 1)
                        items[itemCount++] = new MItem(MathMethods.LongNumberSystem(mNum));

                    if (dNum != 1)
                    {
                        MItem tDen = new MItem(MathMethods.LongNumberSystem(dNum));
                        tDen.Inverse = !tDen.Inverse;
                        items[itemCount++] = tDen;
                    }

                    for (int i = 0; i < num.Count; i++)
                    {
                        items[itemCount++] = num[i];
                    }

                    for (int i = 0; i < den.Count; i++)
                    {
                        den[i].Inverse = !den[i].Inverse;
                        items[itemCount++] = den[i];
                    }
                    // A product left with one factor is unwrapped to that factor.
                    if (items.Count == 1)
                        retItem = items[0];
                    else
                        retItem = new MItem(MItem.ToArrayCopy(items), "*", TermType.FunctionDefined, TermOrigin.User);
                }

                if (item.Negative)
                    retItem.Negative = !retItem.Negative;

                return retItem;
            }
            return item;
        }

        /// <summary>
        /// Splits each item into base and exponent, treating a non-power as exponent 1. When the
        /// bases compare equal it returns the item with the smaller numeric exponent, so x^2 and
        /// x^5 give x^2 and x with x^3 gives x. It returns c1 when an exponent is not a number and
        /// null when the bases differ.
        /// </summary>
        private static MItem FactorEqual(MItem c1, MItem c2)
        {
            MItem cn1, n1, cn2, n2;
            if (c1.Text == "^")
            {
                cn1 = c1[0];
                n1 = c1[1];
            }
            else
            {
                cn1 = c1;
                n1 = Constants.One;
            }

            if (c2.Text == "^")
            {
                cn2 = c2[0];
                n2 = c2[1];
            }
            else
            {
                cn2 = c2;
                n2 = Constants.One;
            }

            if (cn1 == cn2)
            {
                if (n1.IsNumber() && n2.IsNumber())
                {
                    if (n1.ToNumber() <= n2.ToNumber())
                        return c1;
                    else
                        return c2;
                }

                else
                    return c1;
            }
            return null;
        }

        /// <summary>
        /// Only sums are changed. Any other item is returned as it is.
        /// </summary>
        public static MItem Factorization(MItem value)
        {
            if (value.Text == "+")
            {
                bool[] delFlg = new bool[value.Items.Length];
                int neg = 0;
                for (int i = 0; i < value.Items.Length; i++)
                {
                    for (int j = 0; j < value.Items.Length; j++)
                    {
                        // Marks pairs where one term equals the negation of another, such as a and
                        // -a, so both are dropped. A term joins at most one pair.
                        if (i != j && !delFlg[i] && !delFlg[j] && value[i].MathEqual(-value[j]))
                        {
                            delFlg[i] = delFlg[j] = true;
                        }
                    }
                    // neg is the count of positive terms minus negative ones, counted over all
                    // terms including dropped ones.
                    neg += (value[i].Negative) ? -1 : 1;
                }

                // When negative terms outnumber positive ones, every kept term and the sum itself
                // are negated, which leaves the value unchanged. For example, -a - b + c becomes
                // -(a + b - c).
                MItem retIH = MItem.Create(new MItem[0], "+", TermType.FunctionDefined, TermOrigin.User, ((neg >= 0) ? value.Negative : !value.Negative), value.Inverse);

                int cDel = 0;
                int countItem = 0;
                for (; cDel < value.Items.Length; cDel++)
                {
                    if (!delFlg[cDel])
                    {
                        retIH.Items = MItem.ItemsAddRange(retIH.Items, new MItem(value[cDel]));
                        retIH[countItem].Negative = (neg >= 0) ? retIH[countItem].Negative : !retIH[countItem].Negative;
                        countItem++;
                    }
                }

                // If every term cancelled the result is 0. A single survivor is returned with the
                // sum's negation folded into its sign.
                if (retIH.Items.Length == 0)
                {
                    return (MItem)0d;
                }
                else if (retIH.Items.Length == 1)
                {
                    return new MItem(retIH[0].Items, retIH[0].Text, retIH[0].Type, retIH[0].Origin, retIH.Negative ? !retIH[0].Negative : retIH[0].Negative, retIH[0].Inverse);
                }
                else
                {
                    // Candidate common factors start as the factors of the first term. Each later
                    // term narrows them to the FactorEqual matches, keeping the lower power. For
                    // x^2*y + x^3 the list goes from [x^2, y] to [x^2].
                    List<MItem> facNod = new List<MItem>();
                    if (retIH[0].Text == "*")
                    {
                        for (int j = 0; j < retIH[0].Items.Length; j++)
                            facNod.Add(retIH[0][j].GetItemWithOptions(true, false));
                    }
                    else
                    {
                        facNod.Add(retIH[0].GetItemWithOptions(true, false));
                    }

                    for (int i = 1; i < retIH.Items.Length; i++)
                    {
                        List<MItem> nextFacNod = new List<MItem>();
                        if (retIH[i].Text == "*")
                        {
                            for (int curFN = 0; curFN < facNod.Count; curFN++)
                            {
                                for (int curR = 0; curR < retIH[i].Items.Length; curR++)
                                {
                                    MItem fE;
                                    if ((fE = FactorEqual(retIH[i][curR].GetItemWithOptions(true, false), facNod[curFN])) != null)
                                    {
                                        nextFacNod.Add(fE);
                                    }
                                }
                            }
                        }
                        else
                        {
                            for (int curFN = 0; curFN < facNod.Count; curFN++)
                            {

                                MItem fE;
                                if ((fE = FactorEqual(retIH[i].GetItemWithOptions(true, false), facNod[curFN])) != null)
                                {
                                    nextFacNod.Add(fE);
                                }
                            }
                        }
                        // An empty list means there is no common factor, so the loop stops and the
                        // sum is returned without factoring.
                        facNod = nextFacNod;
                        if (facNod.Count == 0)
                            break;
                    }

                    if (facNod.Count > 0)
                    {
                        MItem nod = facNod[0];
                        for (int i = 1; i < facNod.Count; i++)
                        {
                            nod *= facNod[i];
                        }

                        // Divides each term by each common factor. A factor equal to it is
                        // removed, a power of the same base is divided by it, and a bare term
                        // equal to it becomes 1 or -1.
                        for (int i = 0; i < retIH.Items.Length; i++)
                        {
                            for (int j = 0; j < facNod.Count; j++)
                            {
                                if (retIH[i].Text == "*")
                                {
                                    for (int iC = 0; iC < retIH[i].Items.Length; iC++)
                                    {
                                        if (retIH[i][iC].GetItemWithOptions(true, false) == facNod[j])
                                        {
                                            retIH[i].Items = MItem.ItemsRemoveAt(retIH[i].Items, iC);
                                        }
                                        else
                                        {
                                            MItem ffE;
                                            if ((ffE = FactorEqual(retIH[i][iC].GetItemWithOptions(true, false), facNod[j])) != null)
                                            {
                                                retIH[i][iC] = retIH[i][iC] / facNod[j];
                                            }
                                        }
                                    }
                                    // A product with no factors left becomes 1 or -1, and a
                                    // product with one factor unwraps to that factor, both keeping
                                    // the product's sign.
                                    if (retIH[i].Items.Length == 0)
                                    {
                                        retIH[i] = (MItem)((retIH[i].Negative) ? -1 : 1);
                                    }
                                    else if (retIH[i].Items.Length == 1)
                                    {
                                        bool negTmp = retIH[i].Negative;
                                        retIH[i] = retIH[i][0];
                                        retIH[i].Negative = negTmp;
                                    }
                                }
                                else if (retIH[i].GetItemWithOptions(true, false) == facNod[j])
                                {
                                    retIH[i] = (MItem)((retIH[i].Negative) ? -1 : 1);
                                }
                                else
                                {
                                    MItem fE;
                                    if ((fE = FactorEqual(retIH[i].GetItemWithOptions(true, false), facNod[j])) != null)
                                    {
                                        retIH[i] = retIH[i] / facNod[j];
                                    }
                                }
                            }
                        }

                        // Multiplies the common factor back onto the reduced sum and simplifies it
                        // with a new, empty Store.
                        retIH = Expression.Simplify(nod * retIH, new Store());
                    }
                }

                return retIH;
            }

            return value;
        }

        /// <summary>
        /// Only products are changed. Each factor's base and exponent go into four parallel lists:
        /// den/num for factors that are not inverse and powCD/powCN for inverse ones. The unused
        /// pair gets 1 so that every index refers to the same factor.
        /// </summary>
        public static MItem PowerSimp(MItem item)
        {
            if (item.Text != "*")
                return item;

            List<MItem> num = new List<MItem>();
            List<MItem> den = new List<MItem>();

            List<MItem> powCD = new List<MItem>();
            List<MItem> powCN = new List<MItem>();
            for (int i = 0; i < item.Items.Length; i++)
            {
                if (!item[i].Inverse)
                {
                    if (item[i].Text == "^")
                    {
                        // A power whose base is marked inverse is moved to the opposite pair, with
                        // the base's inverse mark removed.
                        if (item[i][0].Inverse)
                        {
                            powCD.Add(item[i][0].GetItemWithOptions(false, true));
                            powCN.Add(item[i][1]);
                            den.Add(1d); num.Add(1d);
                        }
                        else
                        {
                            den.Add(item[i][0]);
                            num.Add(item[i][1]);
                            powCD.Add(1d); powCN.Add(1d);
                        }
                    }
                    else
                    {
                        den.Add(item[i].GetItemWithOptions(false, true));
                        num.Add(1d);
                        powCD.Add(1d);
                        powCN.Add(1d);
                    }
                }
                else
                {
                    if (item[i].Text == "^")
                    {
                        if (item[i][0].Inverse)
                        {
                            den.Add(item[i][0].GetItemWithOptions(false, true));
                            num.Add(item[i][1]);
                            powCD.Add(Constants.One);
                            powCN.Add(Constants.One);
                        }
                        else
                        {
                            powCD.Add(item[i][0]);
                            powCN.Add(item[i][1]);
                            den.Add(Constants.One);
                            num.Add(Constants.One);
                        }
                    }
                    else
                    {
                        powCD.Add(item[i].GetItemWithOptions(false, true));
                        powCN.Add(Constants.One);
                        den.Add(Constants.One);
                        num.Add(Constants.One);
                    }
                }
            }

            // Equal bases within the same pair merge by adding exponents, so x^2 * x^3 gives x^5.
            // The absorbed slot becomes base 1, exponent 1.
            for (int i = 0; i < den.Count; i++)
            {
                for (int j = 0; j < den.Count; j++)
                {
                    if (i != j && den[i].MathEqual(den[j]))
                    {
                        num[i] = num[i] + num[j];
                        num[j] = Constants.One;
                        den[j] = Constants.One;
                    }
                    if (i != j && powCD[i].MathEqual(powCD[j]))
                    {
                        powCN[i] = powCN[i] + powCN[j];
                        powCN[j] = Constants.One;
                        powCD[j] = Constants.One;
                    }
                }
            }
            // A base that appears both plain and inverse keeps only the plain entry, with the
            // exponents subtracted. For example, x^5 with an inverse x gives x^4.
            for (int i = 0; i < den.Count; i++)
            {
                for (int j = 0; j < powCD.Count; j++)
                {
                    if (!den[i].FactorEqual(1.0D) && !powCD[j].FactorEqual(1.0D) && den[i].FactorEqual(powCD[j]))
                    {
                        num[i] = num[i] - powCN[j];
                        powCN[j] = Constants.One;
                        powCD[j] = Constants.One;
                    }
                }
            }

            MItem first, second;
            if (den.Count == 1)
            {
                first = den[0] ^ num[0];
                second = powCD[0] ^ powCN[0];
                second.Inverse = !second.Inverse;
            }
            else
            {
                first = new MItem(new MItem[0], "*", TermType.FunctionDefined, TermOrigin.User);
                second = new MItem(new MItem[0], "*", TermType.FunctionDefined, TermOrigin.User);
                // Entries with base 1 or exponent 0 are skipped, because they contribute nothing
                // to the product.
                for (int i = 0; i < den.Count; i++)
                {
                    if (!den[i].FactorEqual(1.0D) && !num[i].FactorEqual(0d))
                        first.Items = MItem.ItemsAddRange(first.Items, den[i] ^ num[i]);
                    if (!powCD[i].FactorEqual(1.0D) && !powCN[i].FactorEqual(0d))
                        second.Items = MItem.ItemsAddRange(second.Items, powCD[i] ^ powCN[i]);
                }
            }
            MItem res;
            // With no factors left the result is 1. Inverse powers become inverse items, appended
            // to the plain product when one exists, or returned alone.
            if (first.Items.Length == 0 && second.Items.Length == 0)
                res = 1.0d;
            else if (second.Items.Length == 0)
                res = (first.Items.Length == 1) ? first[0] : first;
            else if (first.Items.Length == 0)
            {
                if (second.Items.Length == 1)
                {
                    second[0].Inverse = true;
                    res = second[0];
                }
                else
                {
                    second.Inverse = true;
                    res = second;
                }
            }
            else
            {
                for (int i = 0; i < second.Items.Length; i++)
                {

                    second[i].Inverse = true;
                    first.Items = MItem.ItemsAddRange(first.Items, second[i]);
                }
                res = first;
            }
            // The input's own Inverse and Negative flags are applied to the result.
            res.Inverse = (item.Inverse) ? !res.Inverse : res.Inverse;
            res.Negative = (item.Negative) ? !res.Negative : res.Negative;

            return res;
        }

        /// <summary>
        /// Reduces num/den in place. A zero denominator throws, a zero numerator gives 0/1, and a
        /// negative denominator moves its sign to the numerator.
        /// </summary>
        public static void FractionReduction(ref double num, ref double den)
        {
            if (den == 0)
                throw new EvaluationException(Error.DivisionByZero);
            if (num == 0)
            {
                den = 1;
                return;
            }
            if (den < 0)
            {
                num = -num;
                den = -den;
            }


            // Euclid's algorithm on the absolute values runs until one value reaches zero, so
            // their sum is the gcd. For 6/4 the values go 6,4 → 2,4 → 2,0, the gcd is 2, and the
            // result is 3/2. The step is skipped when either value is already 1.
            if (den != 1 && num != 1)
            {
                double _num = System.Math.Abs(num);
                double _den = System.Math.Abs(den);
                while (_num != 0 && _den != 0)
                {
                    if (_num > _den)
                        _num = _num % _den;
                    else
                        _den = _den % _num;
                }
                num /= (_num + _den);
                den /= (_num + _den);
            }
        }
    }
}
