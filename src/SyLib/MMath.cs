/*
 * Rewrites trees of MItem nodes in four ways. It factors a two-term sum of equal powers by sum and
 * difference of powers rules. It pulls shared factors out of a sum. It merges repeated bases in a
 * product, and it folds the numeric factors of a product into one reduced fraction. Products are
 * read through each factor's Inverse flag, treated as a divisor, and its Negative flag, and
 * results are built as new "+" or "*" operator nodes. NumberSimplifier relies on FractionReduction
 * for its numeric part, while Factorization uses the private FactorEqual to find the lowest shared
 * power of each base before handing the factored product to Expression.Simplify.
 */
using ioman;
using System;

namespace SyLib
{
	internal class MMath
	{
		public MMath()
		{
		}

		/// <summary>
		/// Returns the factored form of the two-term sum c1 + c2, with each term's Negative flag
		/// giving its sign.
		/// </summary>
		public static MItem Factor(MItem c1, MItem c2)
		{
			MItem result;
			// Factoring applies only when both terms are powers with the same whole numeric
			// exponent of at least 2. Anything else is returned as an unchanged sum.
			if (c1.Text == "^" && c2.Text == "^" && c1[1] == c2[1] && c1[1].IsNumber() && c1[1].ToNumber() >= 2 && c1[1].ToNumber() % 1 == 0)
			{
				// Two negative terms factor as the negated sum of their magnitudes.
				if (c1.Negative && c2.Negative)
				{
					// Example: -a^3 - b^3 becomes -((a + b)(a^2 - a·b + b^2)).
					return -Factor(-c1, -c2);
				}
				MItem left;
				MItem right;
				bool isDifference;
				// Picks the base order and whether the sum is really a difference: +a^n - b^n
				// keeps the order, -a^n + b^n is swapped to b^n - a^n, and two positive terms stay
				// a sum.
				if (!c1.Negative && c2.Negative)
				{
					left = new MItem(c1[0]);
					right = new MItem(c2[0]);
					isDifference = true;
				}
				else if (!c1.Negative || c2.Negative)
				{
					left = new MItem(c1[0]);
					right = new MItem(c2[0]);
					isDifference = false;
				}
				else
				{
					right = new MItem(c1[0]);
					left = new MItem(c2[0]);
					isDifference = true;
				}
				// The exponent was already checked to be a whole number of at least 2, so the cast
				// loses nothing.
				int power = (int)c1[1].ToNumber();
				// Even difference: a^(2k) - b^(2k) = (a^k - b^k)(a^k + b^k), so a^4 - b^4 gives
				// half 2 and (a^2 - b^2)(a^2 + b^2).
				if (power % 2 == 0 && isDifference)
				{
					int half = power / 2;
					left ^= half;
					right ^= half;
					result = (left - right) * (left + right);
				}
				else if (power % 3 != 0)
				{
					// An even exponent that is no multiple of 3 in a sum, such as a^2 + b^2 or a^4
					// + b^4, has no factoring here, so the sum is rebuilt unchanged.
					if (power % 2 == 0)
					{
						result = MItem.Create(new MItem[] { c1, c2 }, "+", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
					}
					else
					{
						// Odd exponent: the second factor holds left^(power-j)·right^(j-1) for j =
						// 1..power. Its signs alternate from plus for a sum and all stay plus for
						// a difference, so a^5 + b^5 becomes (a + b)(a^4 - a^3·b + a^2·b^2 - a·b^3
						// + b^4).
						MItem sum = MItem.Create(new MItem[0], "+", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
						bool negative = isDifference;
						for (int j = 1; j < power + 1; j++)
						{
							sum.Items = MItem.ItemsAddRange(sum.Items, new MItem[] { (left ^ (power - j)) * (right ^ (j - 1)) });
							if (!isDifference)
							{
								// sum[j - 1] is the term just appended, so its sign is set before
								// the next term joins.
								sum[j - 1].Negative = negative;
								negative = !negative;
							}
						}
						result = ((!isDifference ? left + right : left - right) * sum);
					}
				}
				else
				{
					// Multiple of 3, which is a sum whenever it is even: with k = power / 3,
					// a^(3k) ± b^(3k) = (a^k ± b^k)(a^(2k) ∓ a^k·b^k + b^(2k)), so a^6 + b^6 gives
					// (a^2 + b^2)(a^4 - a^2·b^2 + b^4).
					int third = power / 3;
					left ^= third;
					right ^= third;
					if (isDifference)
					{
						result = (left - right) * ((left ^ 2) + left * right + (right ^ 2));
					}
					else
					{
						result = (left + right) * ((left ^ 2) - left * right + (right ^ 2));
					}
				}
			}
			else
			{
				result = MItem.Create(new MItem[] { c1, c2 }, "+", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
			}
			return result;
		}

		/// <summary>
		/// Sets nod to a through GetItemWithOptions(true, false) and reports whether each term of
		/// value from index 1 on divides by nod to exactly 1. A product term passes if any of its
		/// factors does. A zero a returns false at once and leaves nod untouched.
		/// </summary>
		private static bool IsNod(MItem a, MItem value, ref MItem nod)
		{
			if (a == 0)
			{
				return false;
			}
			nod = a.GetItemWithOptions(true, false);
			for (int i = 1; i < value.Items.Length; i++)
			{
				if (value.Items[i].Text == "*")
				{
					bool found = false;
					for (int j = 0; j < value.Items[i].Items.Length; j++)
					{
						if (value.Items[i].Items[j].GetItemWithOptions(true, false) / nod == 1)
						{
							found = true;
						}
					}
					if (!found)
					{
						return false;
					}
				}
				else if (value.Items[i].GetItemWithOptions(true, false) / nod != 1)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Gathers the numeric factors of a product into one reduced fraction placed before the
		/// remaining factors, and returns anything other than a product as is. Example: 2·x over 4
		/// gives 2/4, reduced to 1/2, so the result is an inverted 2 times x.
		/// </summary>
		public static MItem NumberSimplifier(MItem item)
		{
			if (item.Type != MItemType.Operator || item.Text != "*")
			{
				return item;
			}
			MItemList numeratorList = item.GetNumeratorList();
			MItemList denumeratorList = item.GetDenumeratorList();
			double numerator = 1;
			double denominator = 1;
			int i = 0;
			// Walking from the end lets RemoveAt drop a numeric factor without shifting the
			// entries still to be visited.
			i = numeratorList.Count - 1;
			while (i >= 0)
			{
				if (numeratorList[i].IsNumber())
				{
					numerator = numerator * numeratorList[i].ToNumber();
					numeratorList.RemoveAt(i);
				}
				i--;
			}
			i = denumeratorList.Count - 1;
			while (i >= 0)
			{
				if (denumeratorList[i].IsNumber())
				{
					denominator = denominator * denumeratorList[i].ToNumber();
					denumeratorList.RemoveAt(i);
				}
				i--;
			}
			// Throws when the numeric denominator multiplies to 0, and moves a negative
			// denominator's sign into the numerator.
			MMath.FractionReduction(ref numerator, ref denominator);
			MItem result;
			if (numeratorList.Count > 0 || denumeratorList.Count > 0)
			{
				// The list is sized to one slot for each numeric part other than 1 plus every
				// other factor, so index fills each slot.
				MItemList factors = new MItemList((numerator != 1 ? 1 : 0) + (denominator != 1 ? 1 : 0) + numeratorList.Count + denumeratorList.Count);
				int index = 0;
				if (numerator != 1)
				{
					factors[index++] = new MItem(ioman.MathMethods.NumberToString(numerator));
				}
				if (denominator != 1)
				{
					MItem denominatorItem = new MItem(ioman.MathMethods.NumberToString(denominator));
					// Toggling Inverse turns the reduced denominator into a divisor of the
					// product.
					denominatorItem.Inverse = !denominatorItem.Inverse;
					factors[index++] = denominatorItem;
				}
				for (i = 0; i < numeratorList.Count; i++)
				{
					factors[index++] = numeratorList[i];
				}
				for (i = 0; i < denumeratorList.Count; i++)
				{
					denumeratorList[i].Inverse = !denumeratorList[i].Inverse;
					factors[index++] = denumeratorList[i];
				}
				// A lone factor is returned without a product wrapper.
				if (factors.Count != 1)
				{
					result = new MItem(factors.ToArray(), "*", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
				}
				else
				{
					result = factors[0];
				}
			}
			else if (denominator != 1)
			{
				// Only numbers were present and they reduce to a true fraction, so 6/4 becomes 3
				// times an inverted 2.
				MItem numeratorItem = new MItem(ioman.MathMethods.NumberToString(numerator));
				MItem denominatorItem = new MItem(ioman.MathMethods.NumberToString(denominator));
				denominatorItem.Inverse = !denominatorItem.Inverse;
				result = new MItem(new MItem[] { numeratorItem, denominatorItem }, "*", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
			}
			else
			{
				// The numbers divide evenly, so 8/4 becomes just 2.
				result = new MItem(ioman.MathMethods.NumberToString(numerator));
			}
			// The product's own minus is applied by toggling, so a sign already held by the
			// numerator is kept as well.
			if (item.Negative)
			{
				result.Negative = !result.Negative;
			}
			return result;
		}

		/// <summary>
		/// Returns the lower power of a base shared by c1 and c2, or null when the bases differ. A
		/// term that is not a power counts as its base to the power 1. Example: x^3 and x^2 give
		/// x^2, x and x^5 give x, and a non-numeric exponent on either side returns c1.
		/// </summary>
		private static MItem FactorEqual(MItem c1, MItem c2)
		{
			MItem base1;
			MItem exponent1;
			if (c1.Text == "^")
			{
				base1 = c1[0];
				exponent1 = c1[1];
			}
			else
			{
				base1 = c1;
				exponent1 = 1;
			}
			MItem base2;
			MItem exponent2;
			if (c2.Text == "^")
			{
				base2 = c2[0];
				exponent2 = c2[1];
			}
			else
			{
				base2 = c2;
				exponent2 = 1;
			}
			if (base1 == base2)
			{
				if (!exponent1.IsNumber() || !exponent2.IsNumber())
				{
					return c1;
				}
				else if (exponent1.ToNumber() > exponent2.ToNumber())
				{
					return c2;
				}
				else
				{
					return c1;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Removes terms that cancel and pulls shared factors out of the remaining sum, returning
		/// anything that is not a sum unchanged.
		/// </summary>
		public static MItem Factorization(MItem value)
		{
			if (value.Text != "+")
			{
				return value;
			}
			// A term is cancelled when another uncancelled term equals its negation. Each term
			// pairs only once, so x + x - x keeps one x.
			bool[] cancelled = new bool[value.Items.Length];
			// balance is positive terms minus negative ones, with cancelled terms counted too.
			int balance = 0;
			for (int i = 0; i < value.Items.Length; i++)
			{
				for (int j = 0; j < value.Items.Length; j++)
				{
					if (i != j && !cancelled[i] && !cancelled[j] && value[i].MathEqual(-value[j]))
					{
						cancelled[i] = cancelled[j] = true;
					}
				}
				balance = balance + (!value[i].Negative ? 1 : -1);
			}
			// When negative terms outnumber positive ones, the minus is pulled out: the new sum's
			// flag flips against value and each kept term flips sign, so -a - b + c becomes -(a +
			// b - c).
			MItem sum = MItem.Create(new MItem[0], "+", MItemType.Operator, MItemOrigin.BuiltIn, (balance >= 0 && value.Negative || balance < 0 && !value.Negative ? true : false), value.Inverse);
			for (int k = 0; k < value.Items.Length; k++)
			{
				if (!cancelled[k])
				{
					sum.Items = MItem.ItemsAddRange(sum.Items, new MItem[] { new MItem(value[k]) });
					sum[sum.Items.Length - 1].Negative = (balance >= 0 ? sum[sum.Items.Length - 1].Negative : !sum[sum.Items.Length - 1].Negative);
				}
			}
			if (sum.Items.Length != 0)
			{
				if (sum.Items.Length != 1)
				{
					// common starts as the factors of the first term, or that term itself when it
					// is not a product.
					MItemList common = new MItemList();
					if (sum[0].Text != "*")
					{
						common.Add(sum[0].GetItemWithOptions(true, false));
					}
					else
					{
						for (int l = 0; l < sum[0].Items.Length; l++)
						{
							common.Add(sum[0][l].GetItemWithOptions(true, false));
						}
					}
					// Each later term narrows common: for every candidate and matching factor,
					// FactorEqual keeps the lower power of the shared base, and candidates without
					// a match drop out. For x^3 + x^2, common goes from x^3 to x^2.
					for (int m = 1; m < sum.Items.Length; m++)
					{
						MItemList next = new MItemList();
						if (sum[m].Text != "*")
						{
							for (int n = 0; n < common.Count; n++)
							{
								MItem factor = MMath.FactorEqual(sum[m].GetItemWithOptions(true, false), common[n]);
								if (factor != null)
								{
									next.Add(factor);
								}
							}
						}
						else
						{
							for (int o = 0; o < common.Count; o++)
							{
								for (int p = 0; p < sum[m].Items.Length; p++)
								{
									MItem factor = MMath.FactorEqual(sum[m][p].GetItemWithOptions(true, false), common[o]);
									if (factor != null)
									{
										next.Add(factor);
									}
								}
							}
						}
						common = next;
						if (common.Count == 0)
						{
							// Once no factor is shared by the terms seen so far, none can be
							// shared by the whole sum.
							break;
						}
					}
					if (common.Count > 0)
					{
						// commonProduct is the factor that will stand in front of the reduced sum.
						MItem commonProduct = common[0];
						for (int q = 1; q < common.Count; q++)
						{
							commonProduct = commonProduct * common[q];
						}
						// Divides each term by every common factor. A term equal to it becomes 1
						// or -1 by its sign, and a power of the same base is divided by it. A
						// product factor equal to it is removed. For x^3 + x^2 this leaves x^3/x^2
						// and 1.
						for (int r = 0; r < sum.Items.Length; r++)
						{
							for (int s = 0; s < common.Count; s++)
							{
								if (sum[r].Text != "*")
								{
									if (sum[r].GetItemWithOptions(true, false) == common[s])
									{
										sum[r] = (!sum[r].Negative ? 1 : -1);
									}
									else
									{
										MItem factor = MMath.FactorEqual(sum[r].GetItemWithOptions(true, false), common[s]);
										if (factor != null)
										{
											sum[r] = sum[r] / common[s];
										}
									}
								}
								else
								{
									for (int t = 0; t < sum[r].Items.Length; t++)
									{
										if (sum[r][t].GetItemWithOptions(true, false) != common[s])
										{
											MItem factor = MMath.FactorEqual(sum[r][t].GetItemWithOptions(true, false), common[s]);
											if (factor != null)
											{
												sum[r][t] = sum[r][t] / common[s];
											}
										}
										else
										{
											sum[r].Items = MItem.ItemsRemoveAt(sum[r].Items, t);
										}
									}
									// A product stripped of all factors becomes 1 or -1, and one
									// remaining factor replaces the product while taking its sign.
									// Two or more stay a product.
									if (sum[r].Items.Length == 0)
									{
										sum[r] = (!sum[r].Negative ? 1 : -1);
									}
									else
									{
										if (sum[r].Items.Length != 1)
										{
											continue;
										}
										bool negative = sum[r].Negative;
										sum[r] = sum[r][0];
										sum[r].Negative = negative;
									}
								}
							}
						}
						// The factored form is the product of the common factors and the reduced
						// sum, simplified once more. A common factor of 1 (1 and 1^x share the
						// base 1) leaves the same sum, which would be simplified again without end.
						if (commonProduct != 1)
						{
							sum = Expression.Simplify(commonProduct * sum);
						}
					}
				}
				else
				{
					// A single surviving term is returned alone, with its sign combined with the
					// pulled-out minus and its own Inverse flag kept.
					sum = new MItem(sum[0].Items, sum[0].Text, sum[0].Type, sum[0].Origin, (!sum.Negative ? sum[0].Negative : !sum[0].Negative), sum[0].Inverse);
				}
			}
			else
			{
				// Every term cancelled, so the sum is 0.
				sum = 0;
			}
			return sum;
		}

		/// <summary>
		/// In a product, adds the exponents of equal bases, cancels bases found above and below the
		/// line, and rebuilds the product, returning a non-product unchanged. Example: x^2 · x^3 /
		/// x gives x exponent 5, minus 1 from the denominator, so x^4.
		/// </summary>
		public static MItem PowerSimp(MItem item)
		{
			if (item.Text != "*")
			{
				return item;
			}
			// The four lists run in parallel with one entry per factor. Each factor lands on one
			// side and the other side gets base 1 with exponent 1, which is dropped when the
			// product is rebuilt.
			MItemList numeratorExponents = new MItemList();
			MItemList numeratorBases = new MItemList();
			MItemList denominatorExponents = new MItemList();
			MItemList denominatorBases = new MItemList();
			bool negative = item.Negative;
			for (int i = 0; i < item.Items.Length; i++)
			{
				// A power enters the lists as its base and exponent, so its own minus moves onto
				// the product.
				if (item[i].Text == "^" && item[i].Negative)
				{
					negative = !negative;
				}
				// A power goes below the line when exactly one of its own Inverse flag and its
				// base's flag is set, and any other factor follows its own flag.
				if (!item[i].Inverse)
				{
					if (item[i].Text != "^")
					{
						numeratorBases.Add(item[i].GetItemWithOptions(false, true));
						numeratorExponents.Add(1);
						denominatorBases.Add(1);
						denominatorExponents.Add(1);
					}
					else if (!item[i][0].Inverse)
					{
						denominatorBases.Add(1);
						denominatorExponents.Add(1);
						numeratorBases.Add(item[i][0]);
						numeratorExponents.Add(item[i][1]);
					}
					else
					{
						numeratorBases.Add(1);
						numeratorExponents.Add(1);
						denominatorBases.Add(item[i][0].GetItemWithOptions(false, true));
						denominatorExponents.Add(item[i][1]);
					}
				}
				if (item[i].Inverse)
				{
					if (item[i].Text != "^")
					{
						denominatorBases.Add(item[i].GetItemWithOptions(false, true));
						denominatorExponents.Add(1);
						numeratorBases.Add(1);
						numeratorExponents.Add(1);
					}
					else if (!item[i][0].Inverse)
					{
						numeratorBases.Add(1);
						numeratorExponents.Add(1);
						denominatorBases.Add(item[i][0]);
						denominatorExponents.Add(item[i][1]);
					}
					else
					{
						denominatorBases.Add(1);
						denominatorExponents.Add(1);
						numeratorBases.Add(item[i][0].GetItemWithOptions(false, true));
						numeratorExponents.Add(item[i][1]);
					}
				}
			}
			// Equal bases on one side merge into the first occurrence, which gains the other's
			// exponent while the other becomes 1^1.
			for (int j = 0; j < numeratorBases.Count; j++)
			{
				for (int k = 0; k < numeratorBases.Count; k++)
				{
					if (numeratorBases[j].MathEqual(numeratorBases[k]) && j != k)
					{
						numeratorExponents[j] = numeratorExponents[j] + numeratorExponents[k];
						numeratorExponents[k] = 1;
						numeratorBases[k] = 1;
					}
					if (denominatorBases[j].MathEqual(denominatorBases[k]) && j != k)
					{
						denominatorExponents[j] = denominatorExponents[j] + denominatorExponents[k];
						denominatorExponents[k] = 1;
						denominatorBases[k] = 1;
					}
				}
			}
			// A base found on both sides keeps numerator exponent minus denominator exponent, and
			// its denominator entry is cleared to 1^1.
			for (int l = 0; l < numeratorBases.Count; l++)
			{
				for (int m = 0; m < denominatorBases.Count; m++)
				{
					if (!numeratorBases[l].FactorEqual(1) && !denominatorBases[m].FactorEqual(1) && numeratorBases[l].FactorEqual(denominatorBases[m]))
					{
						numeratorExponents[l] = numeratorExponents[l] - denominatorExponents[m];
						denominatorExponents[m] = 1;
						denominatorBases[m] = 1;
					}
				}
			}
			MItem numerator;
			MItem denominator;
			// With several factors, both sides are rebuilt as products that skip base 1 and
			// exponent 0.
			if (numeratorBases.Count != 1)
			{
				numerator = new MItem(new MItem[0], "*", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
				denominator = new MItem(new MItem[0], "*", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
				for (int n = 0; n < numeratorBases.Count; n++)
				{
					if (!numeratorBases[n].FactorEqual(1) && !numeratorExponents[n].FactorEqual(0))
					{
						numerator.Items = MItem.ItemsAddRange(numerator.Items, new MItem[] { numeratorBases[n] ^ numeratorExponents[n] });
					}
					if (!denominatorBases[n].FactorEqual(1) && !denominatorExponents[n].FactorEqual(0))
					{
						denominator.Items = MItem.ItemsAddRange(denominator.Items, new MItem[] { denominatorBases[n] ^ denominatorExponents[n] });
					}
				}
			}
			else
			{
				numerator = numeratorBases[0] ^ numeratorExponents[0];
				denominator = denominatorBases[0] ^ denominatorExponents[0];
				denominator.Inverse = !denominator.Inverse;
			}
			MItem result;
			// Joins the sides: both empty gives 1, an empty denominator gives the numerator
			// unwrapped if it has one factor, and otherwise the denominator factors are flipped to
			// divisors and appended. With no numerator, the denominator alone is returned as a
			// divisor.
			if (numerator.Items.Length == 0 && denominator.Items.Length == 0)
			{
				result = 1;
			}
			else if (denominator.Items.Length == 0)
			{
				result = (numerator.Items.Length != 1 ? numerator : numerator[0]);
			}
			else if (numerator.Items.Length != 0)
			{
				for (int o = 0; o < denominator.Items.Length; o++)
				{
					denominator[o].Inverse = !denominator[o].Inverse;
					numerator.Items = MItem.ItemsAddRange(numerator.Items, new MItem[] { denominator[o] });
				}
				result = numerator;
			}
			else if (denominator.Items.Length != 1)
			{
				denominator.Inverse = true;
				result = denominator;
			}
			else
			{
				denominator[0].Inverse = !denominator[0].Inverse;
				result = denominator[0];
			}
			// The original product's Inverse flag and the sign gathered from the product and its
			// powers are applied last.
			result.Inverse = (!item.Inverse ? result.Inverse : !result.Inverse);
			result.Negative = (!negative ? result.Negative : !result.Negative);
			return result;
		}

		/// <summary>
		/// Reduces num/den in place to lowest terms with a positive denominator, using Euclid's
		/// algorithm on the absolute values. Example: 6/-4 becomes -6/4, the remainders run 6 % 4 =
		/// 2 and then 4 % 2 = 0, so the divisor is 2 and the result is -3/2.
		/// </summary>
		public static void FractionReduction(ref double num, ref double den)
		{
			if (den == 0)
			{
				throw new SSException(Error.DenominatorZero);
			}
			if (num == 0)
			{
				// A zero numerator becomes 0/1.
				den = 1;
				return;
			}
			if (den < 0)
			{
				num = -num;
				den = -den;
			}
			// A numerator or denominator of exactly 1 shares no divisor above 1, so the search is
			// skipped.
			if (den != 1 && num != 1)
			{
				double gcdNum = Math.Abs(num);
				double gcdDen = Math.Abs(den);
				while (true)
				{
					if (gcdNum == 0)
					{
						break;
					}
					if (gcdDen == 0)
					{
						break;
					}
					if (gcdNum > gcdDen)
					{
						gcdNum = gcdNum % gcdDen;
					}
					else
					{
						gcdDen = gcdDen % gcdNum;
					}
				}
				// One remainder is now 0, so the sum of the two is the greatest common divisor.
				num = num / (gcdNum + gcdDen);
				den = den / (gcdNum + gcdDen);
			}
		}
	}
}
