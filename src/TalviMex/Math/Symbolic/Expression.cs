/*
 * Simplifies and differentiates MItem expression trees symbolically. Simplify first offers a node
 * to the enabled symbolic plugins, then hands operators to SimplifyOperator and functions to
 * SimplifyFunction; both simplify the children recursively and fold what they can, such as table
 * angles of trig functions, logarithm laws and matrix queries. Differentiate works recursively in
 * the same way through DifferentiateOperator, DifferentiateFunction and the Diff_ helpers.
 * SimplifyEx and DifferentiateEx run a fixed pipeline: Expansion.Prepare, InverseActions to turn
 * compact forms back into their expanded patterns, the core step, then DirectActions to restore
 * the compact forms. The rewrite rules and several constant terms are built lazily into static
 * caches, and every angle result follows GlobalParams.AnglesTypeMath.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using TalviMex.Manager;

namespace TalviMex.Math.Symbolic {
    
    public class Expression {
        /// <summary>
        /// Lazily filled caches behind the Get* properties in the constants region. Each stays null
        /// until its property is first read, and the same instance is handed out on every later
        /// read, so changing one of these objects would change it for all later table lookups.
        /// </summary>
        static MItem getOne;
        static MItem getOneToTwo;
        static MItem getSquareTwoToTwo;
        static MItem getSquareThreeToTwo;
        static MItem getSquareThree;
        static MItem getOneToSquareThree;
        
        /// <summary>
        /// Returns the straight angle in the unit chosen by GlobalParams.AnglesTypeMath: the symbol
        /// π for radians and the number 180 otherwise. Every table lookup and inverse-trig result
        /// divides it or subtracts from it, so in degrees GetCorner180() / 6 is 30 and in radians
        /// it is π/6. Switching the global unit changes every such result without touching the
        /// tables.
        /// </summary>
        static MItem GetCorner180() {
            if (GlobalParams.AnglesTypeMath == AnglesType.Radian)
                return new MItem("π");
            else
                return (MItem)180;
        }

        /// <summary>
        /// Reports whether a tree is built only from constants. A Value leaf counts when its Origin
        /// is Constant, and any other node counts when each of its children does. The loop stops at
        /// the first failing child, and a non-value node with no children stays true.
        /// </summary>
        static bool IsConstExpression(MItem item) {
            bool isConst = true;
            
            if (item.Type == TermType.Value)
                isConst = item.Origin == TermOrigin.Constant;
            else
                for (int i = 0; i < item.Items.Length; i++) {
                    isConst &= IsConstExpression(item[i]);
                    if (!isConst)
                        break;
                }
            
            return isConst;
        }
         
        /// <summary>
        /// Builds item ^ root after flipping Inverse on root, so a root index 2 becomes the
        /// exponent 1/2 and ConvertToPower(3, 2) stands for the square root of 3. The flag is
        /// flipped on the object that is passed in, so that argument is changed and not copied.
        /// </summary>
        static MItem ConvertToPower(MItem item, MItem root) {
            root.Inverse = !root.Inverse;
            return MItem.Create(new MItem[] { item, root }, "^", TermType.Operator, TermOrigin.Default);
        }
		
        /// <summary>
        /// Evaluates sin of an argument that is already simplified. A non-inverted inverse trig
        /// function is replaced by an identity: sin(arcsin y) = y, sin(arccos y) = (1 - y^2)^(1/2),
        /// sin(arctg y) = y / (1 + y^2)^(1/2) and sin(arcctg y) = 1 / (1 + y^2)^(1/2). Any other
        /// argument is matched against table angles. When nothing matches, the plain sin node from
        /// Sin is returned.
        /// </summary>
        static MItem SimplifySin(MItem item) {
            MItem result = null;

            // обратные тригонометрические функции
            if (item.Type == TermType.Function) {
                // An inverted function node (1/f) is not an inverse trig call, so it gets no
                // identity and ends at the Sin fallback.
                if (!item.Inverse) {
                    if (item.Text == Function.Arcsin)
                        result = item[0];
                    else if (item.Text == Function.Arccos)
                        result = ConvertToPower((MItem)1 - (item[0] ^ (MItem)2), (MItem)2);
                    else if (item.Text == Function.Arctg)
                        result = item[0] / ConvertToPower((MItem)1 + (item[0] ^ (MItem)2), (MItem)2);
                    else if (item.Text == Function.Arcctg)
                        result = (MItem)1 / ConvertToPower((MItem)1 + (item[0] ^ (MItem)2), (MItem)2);
                }
            }
            // табличные значения
            else {
                // The table is looked up on the argument without its sign, and the sign is put
                // back after the lookup because sin is odd. Each test subtracts a candidate angle
                // and compares the difference with Constants.Zero, so a hit relies on MItem
                // subtraction reducing equal angles to zero. For example, in degrees an argument
                // of 30 gives 30 - 180/6 = 0 and the result 1/2.
                MItem angle = item.GetItemWithOptions(true, false);
                // Only 0, 1/6, 1/4, 1/3, 1/2, 2/3, 3/4, 5/6 and 1 of the straight angle are
                // tabled. Any other angle, such as 7/6 of it, misses every test and leaves result
                // null.
                if (angle == Constants.Zero)
                    result = new MItem("0");
                else if (angle - GetCorner180() / (MItem)6 == Constants.Zero)
                    result = new MItem("1") / (MItem)2;
                else if (angle - GetCorner180() / (MItem)4 == Constants.Zero)
                    result = (MItem)1 / ConvertToPower(new MItem("2"), (MItem)2);
                else if (angle - GetCorner180() / (MItem)3 == Constants.Zero)
                    result = (ConvertToPower(new MItem("3"), (MItem)2) / (MItem)2);
                else if (angle - GetCorner180() / (MItem)2 == Constants.Zero)
                    result = (MItem)1;
                else if (angle - (MItem)2 * GetCorner180() / (MItem)3 == Constants.Zero)
                    result = (ConvertToPower(new MItem("3"), (MItem)2) / (MItem)2);
                else if (angle - (MItem)3 * GetCorner180() / (MItem)4 == Constants.Zero)
                    result = (MItem)1 / ConvertToPower(new MItem("2"), (MItem)2);
                else if (angle - (MItem)5 * GetCorner180() / (MItem)6 == Constants.Zero)
                    result = new MItem("1") / (MItem)2;
                else if (angle - GetCorner180() == Constants.Zero)
                    result = new MItem("0");

            }
            // не табличные значения
            if (result == null)
                result = TalviMex.Math.Symbolic.Expression.Sin(item);
            else if (item.Negative)
                result.Negative = !result.Negative;

            // A table hit on a negative argument has been negated here by flipping the sign flag
            // of the result, so sin(-30) in degrees gives -1/2. The Sin fallback moves the sign
            // out by itself.
            return result;
        }
		
        /// <summary>
        /// Mirrors SimplifySin for cos. The identities are cos(arccos y) = y, cos(arcsin y) = (1 -
        /// y^2)^(1/2), cos(arctg y) = 1 / (1 + y^2)^(1/2) and cos(arcctg y) = y / (1 + y^2)^(1/2).
        /// Then comes the same table of angles from 0 to the straight angle, with cos values, and
        /// the fallback is Cos.
        /// </summary>
        static MItem SimplifyCos(MItem item) {
            MItem result = null;

            // обратные тригонометрические функции
            if (item.Type == TermType.Function) {
                if (!item.Inverse) {
                    if (item.Text == Function.Arccos)
                        result = item[0];
                    else if (item.Text == Function.Arcsin)
                        result = ConvertToPower((MItem)1 - (item[0] ^ (MItem)2), (MItem)2);
                    else if (item.Text == Function.Arctg)
                        result = (MItem)1 / ConvertToPower((MItem)1 + (item[0] ^ (MItem)2), (MItem)2);
                    else if (item.Text == Function.Arcctg)
                        result = item[0] / ConvertToPower((MItem)1 + (item[0] ^ (MItem)2), (MItem)2);
                }
            }
            // табличные значения
            else {
                // The sign of the argument is dropped for the lookup and never put back, since
                // cos(-x) = cos(x). In radians both π/3 and -π/3 give 1/2, and angles past the
                // right angle give negative values, such as -1/2 for 2/3 of the straight angle.
                MItem angle = item.GetItemWithOptions(true, false);
                if (angle == Constants.Zero)
                    result = new MItem("1");
                else if (angle - GetCorner180() / (MItem)6 == Constants.Zero)
                    result = ConvertToPower(new MItem("3"), (MItem)2) / (MItem)2;
                else if (angle - GetCorner180() / (MItem)4 == Constants.Zero)
                    result = (MItem)1 / ConvertToPower((MItem)2, (MItem)2);
                else if (angle - GetCorner180() / (MItem)3 == Constants.Zero)
                    result = new MItem("1") / (MItem)2;
                else if (angle - GetCorner180() / (MItem)2 == Constants.Zero)
                    result = (MItem)0;
                else if (angle - (MItem)2 * GetCorner180() / (MItem)3 == Constants.Zero)
                    result = -new MItem("1") / (MItem)2;
                else if (angle - (MItem)3 * GetCorner180() / (MItem)4 == Constants.Zero)
                    result = (MItem)(-1) / ConvertToPower(new MItem("2"), (MItem)2);
                else if (angle - (MItem)5 * GetCorner180() / (MItem)6 == Constants.Zero)
                    result = -ConvertToPower(new MItem("3"), (MItem)2) / (MItem)2;
                else if (angle - GetCorner180() == Constants.Zero)
                    result = -new MItem("1");
            }
            // не табличные значения
            if (result == null)
                result = TalviMex.Math.Symbolic.Expression.Cos(item);

            // No sign step follows the lookup, and the Cos fallback also drops the sign of the
            // argument.
            return result;
        }

        /// <summary>
        /// Same scheme for tg. The identities are tg(arctg y) = y, tg(arcctg y) = 1/y, tg(arcsin y)
        /// = y / (1 - y^2)^(1/2) and tg(arccos y) = (1 - y^2)^(1/2) / y. In the table, the right
        /// angle throws EvaluationException with Error.InfinityResult instead of producing a value.
        /// </summary>
        static MItem SimplifyTg(MItem item) {
            MItem result = null;

            // обратные тригонометрические функции
            if (item.Type == TermType.Function) {
                if (!item.Inverse) {
                    if (item.Text == Function.Arctg)
                        result = item[0];
                    else if (item.Text == Function.Arcctg)
                        result = (MItem)1 / item[0];
                    else if (item.Text == Function.Arcsin)
                        result = item[0] / ConvertToPower((MItem)1 - (item[0] ^ (MItem)2), (MItem)2);
                    else if (item.Text == Function.Arccos)
                        result = ConvertToPower((MItem)1 - (item[0] ^ (MItem)2), (MItem)2) / item[0];
                }
            }
            // табличные значения
            else {
                // The lookup uses the unsigned argument, and a negative argument flips the sign of
                // a table hit afterwards, so tg(-45) in degrees gives -1. Reaching 90 or π/2
                // aborts the whole simplification through the exception.
                MItem angle = item.GetItemWithOptions(true, false);
                if (angle == Constants.Zero)
                    result = new MItem("0");
                else if (angle - GetCorner180() / (MItem)6 == Constants.Zero)
                    result = new MItem("1") / ConvertToPower(new MItem("3"), (MItem)2);
                else if (angle - GetCorner180() / (MItem)4 == Constants.Zero)
                    result = new MItem("1");
                else if (angle - GetCorner180() / (MItem)3 == Constants.Zero)
                    result = ConvertToPower(new MItem("3"), (MItem)2);
                else if (angle - GetCorner180() / (MItem)2 == Constants.Zero)
                    throw new EvaluationException(Error.InfinityResult);
                else if (angle - (MItem)2 * GetCorner180() / (MItem)3 == Constants.Zero)
                    result = -ConvertToPower(new MItem("3"), (MItem)2);                
                else if (angle - (MItem)3 * GetCorner180() / (MItem)4 == Constants.Zero)
                    result = -new MItem("1");
                else if (angle - (MItem)5 * GetCorner180() / (MItem)6 == Constants.Zero)
                    result = -new MItem("1") / ConvertToPower(new MItem("3"), (MItem)2);
                else if (angle - GetCorner180() == Constants.Zero)
                    result = new MItem("0");
            }
            // не табличные значения
            if (result == null) {
                // Tan moves the sign of a negative argument out by itself, so the argument is
                // passed unchanged.
                result = Tan(item);
            }
            else if (item.Negative)
                result.Negative = !result.Negative;

            return result;
        }

        /// <summary>
        /// Same scheme for ctg. The identities are ctg(arcctg y) = y, ctg(arctg y) = 1/y,
        /// ctg(arcsin y) = (1 - y^2)^(1/2) / y and ctg(arccos y) = y / (1 - y^2)^(1/2). In the
        /// table both 0 and the straight angle throw Error.InfinityResult, and the right angle
        /// gives 0.
        /// </summary>
        static MItem SimplifyCtg(MItem item) {
            MItem result = null;

            // обратные тригонометрические функции
            if (item.Type == TermType.Function) {
                if (!item.Inverse) {
                    if (item.Text == Function.Arcctg)
                        result = item[0];
                    else if (item.Text == Function.Arctg)
                        result = (MItem)1 / item[0];
                    else if (item.Text == Function.Arcsin)
                        result = ConvertToPower((MItem)1 - (item[0] ^ (MItem)2), (MItem)2) / item[0];
                    else if (item.Text == Function.Arccos)
                        result = item[0] / ConvertToPower((MItem)1 - (item[0] ^ (MItem)2), (MItem)2);
                }
            }
            // табличные значения
            else {
                // Example in radians: π/6 gives 3^(1/2), and -π/6 gives -(3^(1/2)) through the
                // sign flip after the lookup.
                MItem angle = item.GetItemWithOptions(true, false);
                if (angle == Constants.Zero)
                    throw new EvaluationException(Error.InfinityResult);
                else if (angle - GetCorner180() / (MItem)6 == Constants.Zero)
                    result = ConvertToPower(new MItem("3"), (MItem)2);
                else if (angle - GetCorner180() / (MItem)4 == Constants.Zero)
                    result = new MItem("1");
                else if (angle - GetCorner180() / (MItem)3 == Constants.Zero)
                    result = new MItem("1") / ConvertToPower(new MItem("3"), (MItem)2);
                else if (angle - GetCorner180() / (MItem)2 == Constants.Zero)
                    result = new MItem("0");
                else if (angle - (MItem)2 * GetCorner180() / (MItem)3 == Constants.Zero)
                    result = -new MItem("1") / ConvertToPower(new MItem("3"), (MItem)2);
                else if (angle - (MItem)3 * GetCorner180() / (MItem)4 == Constants.Zero)
                    result = -new MItem("1");
                else if (angle - (MItem)5 * GetCorner180() / (MItem)6 == Constants.Zero)
                    result = -ConvertToPower(new MItem("3"), (MItem)2);
                else if (angle - GetCorner180() == Constants.Zero)
                    throw new EvaluationException(Error.InfinityResult);
            }
            // не табличные значения
            if (result == null)
                result = Cot(item);
            else if (item.Negative)
                result.Negative = !result.Negative;

            return result;
        }

		#region Константы для операций, выполняемых в методах Simplify
		/// <summary>
		/// Cached constant 1, used as a comparison target in the inverse-trig tables.
		/// </summary>
		static MItem GetOne {
			get {
				if (getOne == null)
					getOne = new MItem("1");
				return getOne;
			}
		}

		/// <summary>
		/// Cached value 2, built with the last flag of the constructor set. The inverse-trig tables
		/// use it where 1/2 belongs: SimplifyArcSin maps it to the straight angle over 6, and
		/// GetSquareTwoToTwo and GetSquareThreeToTwo multiply by it.
		/// </summary>
		static MItem GetOneToTwo {
			get {
				if (getOneToTwo == null)
					getOneToTwo = new MItem(new MItem[0], "2", TermType.Value, TermOrigin.Constant, false, true);
				return getOneToTwo;
			}
		}

		/// <summary>
		/// Cached 2^(1/2) * GetOneToTwo, the table entry that arcsin and arccos match at a quarter
		/// of the straight angle.
		/// </summary>
		static MItem GetSquareTwoToTwo {
			get {
				if (getSquareTwoToTwo == null)
					getSquareTwoToTwo = ConvertToPower(new MItem("2"), (MItem)2) * GetOneToTwo;
				return getSquareTwoToTwo;
			}
		}

		/// <summary>
		/// Cached 3^(1/2) * GetOneToTwo. Arcsin matches it at the straight angle over 3, and arccos
		/// matches it at the straight angle over 6.
		/// </summary>
		static MItem GetSquareThreeToTwo {
			get {
				if (getSquareThreeToTwo == null)
					getSquareThreeToTwo = ConvertToPower(new MItem("3"), (MItem)2) * GetOneToTwo;
				return getSquareThreeToTwo;
			}
		}

		/// <summary>
		/// Cached 3^(1/2) from ConvertToPower. Arctg matches it at a third of the straight angle,
		/// and arcctg matches it at a sixth.
		/// </summary>
		static MItem GetSquareThree {
			get {
				if (getSquareThree == null)
					getSquareThree = ConvertToPower(new MItem("3"), (MItem)2);
				return getSquareThree;
			}
		}

		/// <summary>
		/// Cached 1 / 3^(1/2). It is the arctg entry for a sixth of the straight angle and the
		/// arcctg entry for a third.
		/// </summary>
		static MItem GetOneToSquareThree {
			get {
				if (getOneToSquareThree == null)
					getOneToSquareThree = (MItem)1 / ConvertToPower(new MItem("3"), (MItem)2);
				return getOneToSquareThree;
			}
		}
		#endregion

		#region Методы, выполняющиеся при Simplify обратных тригонометрических функций
		/// <summary>
		/// Simplifies arcsin of an argument that is already simplified. The default is the node
		/// from ArcSin, and it is kept whenever no rule applies. A non-inverted sin argument
		/// cancels, arcsin(sin x) = x, and the sign is kept, so arcsin(-sin x) is -x. Values,
		/// products and sqrt nodes go through the table, where 0, 1/2, 2^(1/2)/2, 3^(1/2)/2 and 1
		/// map to 0 and to the straight angle over 6, 4, 3 and 2.
		/// </summary>
		static MItem SimplifyArcSin(MItem item) {
			MItem result = ArcSin(item);


			// Sqrt is excluded here so that a sqrt argument reaches the table branch instead.
			if (item.Type == TermType.Function && item.Text != Function.Sqrt) {
				if (item.Text == Function.Sin && !item.Inverse) {
					result = item[0];
					if (item.Negative)
						result.Negative = !result.Negative;
				}
			}
			else if (item.Type == TermType.Value ||
				(item.Type == TermType.Operator && item.Text == "*" || item.Text == Function.Sqrt)) {
				// The table condition groups as (Operator and '*') or (Text is Sqrt), because &&
				// binds tighter than ||. So any Value, any product and any sqrt node is looked up,
				// and the lookup uses the unsigned argument.
				MItem angle = item.GetItemWithOptions(true, false);
				if (angle == Constants.Zero)
					result = (MItem)0;
				else if (angle - GetOneToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)6;
				else if (angle - GetSquareTwoToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)4;
				else if (angle - GetSquareThreeToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)3;
				else if (angle - GetOne == Constants.Zero)
					result = GetCorner180() / (MItem)2;
				// A miss leaves the Arcsin node from ArcSin, which already carries the sign. A hit
				// takes the sign of the argument because arcsin is odd, so arcsin(-1/2) in degrees
				// gives -30.
				if (result.Text != Function.Arcsin)
					result.Negative = item.Negative;
			}
			return result;
		}

		/// <summary>
		/// Simplifies arccos. It receives the argument as SimplifyFunction passes it, without a
		/// Simplify pass. A non-inverted cos argument cancels to its angle, and a negated cos gives
		/// the straight angle minus that angle. The table maps 0, 1/2, 2^(1/2)/2, 3^(1/2)/2 and 1
		/// to the straight angle over 2, 3, 4 and 6, and to 0.
		/// </summary>
		static MItem SimplifyArcCos(MItem item) {
			MItem result = ArcCos(item);

			if (item.Type == TermType.Function && item.Text != Function.Sqrt) {
				if (item.Text == Function.Cos && !item.Inverse)
					if (item.Negative)
						result = GetCorner180() - item[0];
					else
						result = item[0];
			}
			else if (item.Type == TermType.Value ||
				(item.Type == TermType.Operator && item.Text == "*" || item.Text == Function.Sqrt)) {
				// The lookup uses the unsigned argument. The sign is applied below by subtracting
				// from the straight angle rather than by flipping a flag, because arccos is not
				// odd.
				MItem angle = item.GetItemWithOptions(true, false);
				if (angle == Constants.Zero)
					result = GetCorner180() / (MItem)2;
				else if (angle - GetOneToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)3;
				else if (angle - GetSquareTwoToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)4;
				else if (angle - GetSquareThreeToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)6;
				else if (angle - GetOne == Constants.Zero)
					result = (MItem)0;
				// arccos(-y) = π - arccos(y), with π being the straight angle in the current unit.
				// For example, y = -1/2 gives 180 - 60 = 120 in degrees. A miss is ArcCos(item),
				// which already holds it.
				if (item.Negative && result != ArcCos(item)) {
					result = GetCorner180() - result;
				}
			}

			return result;
		}

		/// <summary>
		/// Simplifies arcsec by testing the reciprocal of the argument against the cosine table,
		/// since arcsec y = arccos(1/y). Each branch runs Simplify on 1/angle again with the store
		/// of the caller, so a plugin that handles the reciprocal is recorded as a dependency.
		/// Example in degrees: an argument of 2 makes Simplify(1/2) match GetOneToTwo, giving 180/3
		/// = 60. An argument whose string is ∞ gives the right angle.
		/// </summary>
		static MItem SimplifyArcSec(MItem item, Store store) {
			MItem result = ArcSec(item);
			if (item.Type == TermType.Value ||
				(item.Type == TermType.Operator && item.Text == "*" || item.Text == Function.Sqrt)) {
				MItem angle = item.GetItemWithOptions(true, false);

				if (angle.ToString() == "∞")
					result = GetCorner180() / (MItem)2;
				else if (Simplify((MItem)1 / angle, store) - GetOneToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)3;
				else if (Simplify((MItem)1 / angle, store) - GetSquareTwoToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)4;
				else if (Simplify((MItem)1 / angle, store) - GetSquareThreeToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)6;
				else if (Simplify((MItem)1 / angle, store) - GetOne == Constants.Zero)
					result = (MItem)0;
				// A miss is recognized by the Arcsec text of the default node. On a hit, a
				// negative argument maps to the straight angle minus the angle, so arcsec(-2) in
				// degrees is 180 - 60 = 120.
				if (result.Text != Function.Arcsec && item.Negative) {
					result = GetCorner180() - result;
				}
			}
			return result;
		}

		/// <summary>
		/// Arccosec counterpart of SimplifyArcSec, from arccosec y = arcsin(1/y). ∞ gives 0, and
		/// the reciprocals 1/2, 2^(1/2)/2, 3^(1/2)/2 and 1 give the straight angle over 6, 4, 3 and
		/// 2. The function is odd, so on a hit the sign of the argument is copied onto the result,
		/// and arccosec(-2) in degrees is -30.
		/// </summary>
		static MItem SimplifyArcCosec(MItem item, Store store) {
			MItem result = ArcCosec(item);

			if (item.Type == TermType.Value ||
				(item.Type == TermType.Operator && item.Text == "*" || item.Text == Function.Sqrt)) {
				MItem angle = item.GetItemWithOptions(true, false);
				if (angle.ToString() == "∞")
					result = (MItem)0;
				else if (Simplify((MItem)1 / angle, store) - GetOneToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)6;
				else if (Simplify((MItem)1 / angle, store) - GetSquareTwoToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)4;
				else if (Simplify((MItem)1 / angle, store) - GetSquareThreeToTwo == Constants.Zero)
					result = GetCorner180() / (MItem)3;
				else if (Simplify((MItem)1 / angle, store) - GetOne == Constants.Zero)
					result = GetCorner180() / (MItem)2;
				if (result.Text != Function.Arccosec) {
					result.Negative = item.Negative;
				}
			}
			return result;
		}

		/// <summary>
		/// Simplifies arctg. A non-inverted tg argument cancels and keeps its sign, since arctg is
		/// odd. The table maps 0, 1/3^(1/2), 1, 3^(1/2) and ∞ to 0 and to the straight angle over
		/// 6, 4, 3 and 2. Example in radians: 3^(1/2) gives π/3.
		/// </summary>
		static MItem SimplifyArcTg(MItem item) {
			MItem result = ArcTg(item);

			if (item.Type == TermType.Function && item.Text != Function.Sqrt) {
				if (item.Text == Function.Tg && !item.Inverse) {
					result = item[0];
					if (item.Negative)
						result.Negative = !result.Negative;
				}
			}
			else if (item.Type == TermType.Value ||
				(item.Type == TermType.Operator && item.Text == "*" || item.Text == Function.Sqrt)) {
				// The lookup uses the unsigned argument, and ∞ is recognized by its Text after the
				// numeric tests.
				MItem angle = item.GetItemWithOptions(true, false);
				if (angle == Constants.Zero)
					result = (MItem)0;
				else if (angle - GetOneToSquareThree == Constants.Zero)
					result = GetCorner180() / (MItem)6;
				else if (angle - GetOne == Constants.Zero)
					result = GetCorner180() / (MItem)4;
				else if (angle - GetSquareThree == Constants.Zero)
					result = GetCorner180() / (MItem)3;
				else if (angle.Text == "∞")
					result = GetCorner180() / (MItem)2;
				if (item.Text != Function.Arctg) {
					result.Negative = item.Negative;
				}
			}
			return result;
		}

		/// <summary>
		/// Simplifies arcctg, which SimplifyFunction also passes without a Simplify pass. A
		/// non-inverted ctg argument cancels, and a negated one gives the straight angle minus the
		/// angle, from arcctg(-y) = π - arcctg(y). The table maps ∞, 3^(1/2), 1, 1/3^(1/2) and 0 to
		/// 0 and to the straight angle over 6, 4, 3 and 2, the reverse order of arctg.
		/// </summary>
		static MItem SimplifyArcCtg(MItem item) {
			MItem result = ArcCtg(item);

			if (item.Type == TermType.Function && item.Text != Function.Sqrt) {
				if (item.Text == Function.Ctg && !item.Inverse) {
					if (item.Negative)
						result = GetCorner180() - item[0];
					else
						result = item[0];
				}
			}
			else if (item.Type == TermType.Value ||
				(item.Type == TermType.Operator && item.Text == "*" || item.Text == Function.Sqrt)) {
				// Example in degrees: an argument of -1 matches GetOne once its sign is dropped
				// and gives 45. The negative step below then turns it into 180 - 45 = 135.
				MItem angle = item.GetItemWithOptions(true, false);
				if (angle.Text == "∞")
					result = (MItem)0;
				else if (angle - GetSquareThree == Constants.Zero)
					result = GetCorner180() / (MItem)6;
				else if (angle - GetOne == Constants.Zero)
					result = GetCorner180() / (MItem)4;
				else if (angle - GetOneToSquareThree == Constants.Zero)
					result = GetCorner180() / (MItem)3;
				else if (angle == Constants.Zero)
					result = GetCorner180() / (MItem)2;
				// A miss is ArcCtg(item), which already holds the straight angle for a negative
				// argument.
				if (item.Negative && result != ArcCtg(item)) {
					result = GetCorner180() - result;
				}
			}
			return result;
		}
		#endregion

		#region Методы выполняющиеся при Simplify суммы функции (арктангенсов, арккотангенсов...)
		/// <summary>
		/// Recognizes sin(x)^2 + cos(x)^2, in either order, as a pair of summands. Both must be '^'
		/// nodes with two children, exponent text 2, equal signs and MathEqual inner arguments. The
		/// result is 1, or -1 when both terms are negated. Null means the pattern does not fit, and
		/// SummaOfTwoItem then tries the next identity. Terms with different signs, such as sin^2 x
		/// - cos^2 x, are left alone.
		/// </summary>
		static MItem SimplifySummaOfSinAndCos(MItem item1, MItem item2) {
			//sin^2|cos^2+cos^2|sin^2
			if (item1.Text == "^" && item2.Text == "^" &&
					item1.Negative == item2.Negative &&
					item1.Items.Length == 2 &&
					item2.Items.Length == 2 &&
					item1.Items[1].Text == "2" &&
					item2.Items[1].Text == "2") {
				if (((item1.Items[0].Text == Function.Sin) &&
					(item2.Items[0].Text == Function.Cos) ||
					(item1.Items[0].Text == Function.Cos &&
					item2.Items[0].Text == Function.Sin)) &&
					(item1.Items[0].Items[0].MathEqual(item2.Items[0].Items[0])))
					return (MItem)(item1.Negative ? ( - 1) : (1));
			}
			return null;
		}
		
		/// <summary>
		/// Recognizes arcsin(y) + arccos(y), in either order, with equal signs and MathEqual
		/// arguments, and returns the right angle, negated when both terms are negative. In
		/// degrees, -arcsin y - arccos y gives -90. Null means no match.
		/// </summary>
		static MItem SimplifySummaOfArcSinAndArcCos(MItem item1, MItem item2) {
			//arccos|arcsin+arcsin|arccos
			if (item1.Negative == item2.Negative) {
				if (((item1.Text == Function.Arcsin) &&
					(item2.Text == Function.Arccos) ||
					(item1.Text == Function.Arccos &&
					item2.Text == Function.Arcsin))) {
					if (item1.Items[0].MathEqual(item2.Items[0])) {
						if (!item1.Negative)
							return GetCorner180() / (MItem)2;
						else
							return -GetCorner180() / (MItem)2;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Same rule for arctg(y) + arcctg(y), which also sum to the right angle. Null means no
		/// match.
		/// </summary>
		static MItem SimplifySummaOfArcTgAndArcCtg(MItem item1, MItem item2) {
			//arctg|arcctg+arcctg|arctg
			if (item1.Negative == item2.Negative) {
				if ((((item1.Text == Function.Arctg) &&
					(item2.Text == Function.Arcctg) ||
					(item1.Text == Function.Arcctg &&
					item2.Text == Function.Arctg)))) {
					if (item1.Items[0].MathEqual(item2.Items[0])) {
						if (!item1.Negative)
							return GetCorner180() / (MItem)2;
						else
							return -GetCorner180() / (MItem)2;
					}
				}
			}
			return null;
		}

		#endregion

		#region Методы выполняющиеся при Differentiate функций существующих в главном меню

		/// <summary>
		/// Each Diff_ helper applies the chain rule to a function whose inner argument is Item[0],
		/// multiplying the outer derivative by Differentiate(Item[0], Variable). For ln the result
		/// is u'/u.
		/// </summary>
		static MItem Diff_Ln(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / Item[0];
		}

		/// <summary>
		/// Base-10 logarithm: u' / (u * ln 10).
		/// </summary>
		static MItem Diff_Lg(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / (Item[0] * Ln(new MItem("10")));
		}

		/// <summary>
		/// Logarithm with base Item[1]: u' / (u * ln b). Only ln b enters the formula, so the base
		/// contributes no derivative of its own.
		/// </summary>
		static MItem Diff_Log(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / (Item[0] * Ln(new MItem(Item[1])));
		}

		/// <summary>
		/// |u| gives u' * |u| / u, which is u' times the sign of u.
		/// </summary>
		static MItem Diff_Abs(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) * Abs(Item[0]) / Item[0];
		}

		/// <summary>
		/// sin u gives u' cos u.
		/// </summary>
		static MItem Diff_Sin(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) * Cos(Item[0]);
		}

		/// <summary>
		/// cos u gives -u' sin u.
		/// </summary>
		static MItem Diff_Cos(MItem Item, MItem Variable) {
			return -Differentiate(Item[0], Variable) * Sin(Item[0]);
		}

		/// <summary>
		/// sqrt u gives u' / (2 sqrt u).
		/// </summary>
		static MItem Diff_Sqrt(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / ((MItem)2 * Sqrt(Item[0]));
		}

		/// <summary>
		/// The n-th root gives u' / (n * nthroot(u^(n-1), n)); for n = 3 this is u' / (3 *
		/// u^(2/3)). The index Item[1] is not differentiated.
		/// </summary>
		static MItem Diff_Nthroot(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / (Item[1] * Nthroot(Item[0] ^ (Item[1] - (MItem)1), Item[1]));
		}

		/// <summary>
		/// tg u gives u' / cos^2 u.
		/// </summary>
		static MItem Diff_Tan(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / (Cos(Item[0]) ^ (MItem)2);
		}

		/// <summary>
		/// ctg u gives -u' / sin^2 u.
		/// </summary>
		static MItem Diff_Cotan(MItem Item, MItem Variable) {
			return -Differentiate(Item[0], Variable) / (Sin(Item[0]) ^ (MItem)2);
		}

		/// <summary>
		/// sec u gives u' tg u sec u, and Diff_Cosec below gives -u' ctg u cosec u.
		/// </summary>
		static MItem Diff_Sec(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) * Tan(Item[0]) * Sec(Item[0]);
		}

		static MItem Diff_Cosec(MItem Item, MItem Variable) {
			return -Differentiate(Item[0], Variable) * Cot(Item[0]) * Cosec(Item[0]);
		}

		/// <summary>
		/// In the hyperbolic pair, sh u gives u' ch u and ch u gives u' sh u, with no sign change.
		/// </summary>
		static MItem Diff_Sinh(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) * Cosh(Item[0]);
		}

		static MItem Diff_Cosh(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) * Sinh(Item[0]);
		}

		/// <summary>
		/// th u gives u' sech^2 u, and cth u below gives -u' cosech^2 u.
		/// </summary>
		static MItem Diff_Tanh(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) * (Sech(Item[0]) ^ (MItem)2);
		}

		static MItem Diff_Cotanh(MItem Item, MItem Variable) {
			return -Differentiate(Item[0], Variable) * (Cosech(Item[0]) ^ (MItem)2);
		}

		/// <summary>
		/// arcsin u gives u' / sqrt(1 - u^2), and arccos gives the same negated.
		/// </summary>
		static MItem Diff_Asin(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / Sqrt((MItem)1 - (Item[0] ^ (MItem)2));
		}

		static MItem Diff_Acos(MItem Item, MItem Variable) {
			return -Differentiate(Item[0], Variable) / Sqrt((MItem)1 - (Item[0] ^ (MItem)2));
		}

		/// <summary>
		/// arctg u gives u' / (1 + u^2), and arcctg gives the same negated.
		/// </summary>
		static MItem Diff_Atan(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / ((MItem)1 + (Item[0] ^ (MItem)2));
		}

		static MItem Diff_Acot(MItem Item, MItem Variable) {
			return -Differentiate(Item[0], Variable) / ((MItem)1 + (Item[0] ^ (MItem)2));
		}

		/// <summary>
		/// arcsec u gives u' / (|u| sqrt(u^2 - 1)), where the absolute value covers negative u.
		/// Arccosec gives the negation.
		/// </summary>
		static MItem Diff_Asec(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / (Abs(Item[0]) * Sqrt((Item[0] ^ (MItem)2) - (MItem)1));
		}

		static MItem Diff_Acsc(MItem Item, MItem Variable) {
			return -Differentiate(Item[0], Variable) / (Abs(Item[0]) * Sqrt((Item[0] ^ (MItem)2) - (MItem)1));
		}

		/// <summary>
		/// The inverse hyperbolic sine gives u' / sqrt(u^2 + 1), and Diff_Arch below uses sqrt(u^2
		/// - 1).
		/// </summary>
		static MItem Diff_Arsh(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / Sqrt((Item[0] ^ (MItem)2) + (MItem)1);
		}

		static MItem Diff_Arch(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / Sqrt((Item[0] ^ (MItem)2) - (MItem)1);
		}

		/// <summary>
		/// Diff_Arth and Diff_Arcth build the same expression u' / (1 - u^2), as the inverse
		/// hyperbolic tangent and cotangent share that derivative on their separate domains.
		/// </summary>
		static MItem Diff_Arth(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / ((MItem)1 - (Item[0] ^ (MItem)2));
		}

		static MItem Diff_Arcth(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) / ((MItem)1 - (Item[0] ^ (MItem)2));
		}

		/// <summary>
		/// exp u gives u' exp u.
		/// </summary>
		static MItem Diff_Exp(MItem Item, MItem Variable) {
			return Differentiate(Item[0], Variable) * Exp(Item[0]);
		}

		#endregion


		/// <summary>
		/// Реализует алгоритмы дифференцирования для операторов
		/// </summary>
		static MItem DifferentiateOperator(MItem item, MItem Variable) {
			// Differentiates an operator node by its Text, ignoring the own sign and inverse flags
			// of the node, which Differentiate applies. A sum becomes the sum of the derivatives,
			// starting from the first child. A product of any number of factors uses the general
			// product rule, one term per factor with that factor differentiated, so (a*b*c)' =
			// a'bc + ab'c + abc'.
			MItem result;
			// Any other operator text, and '/' or '^' with a child count other than two, reaches
			// the final throw of OperationNoHavedInSymbolicVersion.
			if (item.Text == "+") {
				result = Differentiate(item[0], Variable);
				for (int i = 1, count = item.Items.Length; i < count; i++)
					result += Differentiate(item[i], Variable);
			}
			else if (item.Text == "*") {
				// The product accumulator starts from 0 and each term starts from 1, so every term
				// is the full product with one factor replaced by its derivative.
				result = (MItem)0;
				for (int i = 0; i < item.Items.Length; i++) {
					MItem buff = (MItem)1;
					for (int j = 0; j < item.Items.Length; j++)
						buff *= (i == j ? Differentiate(item[j], Variable) : item[j]);
					result += buff;
				}
			}
			else if (item.Text == "/" && item.Items.Length == 2) {
				// Quotient rule for two operands: (u'v - uv') / v^2.
				result = (Differentiate(item[0], Variable) * item[1] - item[0] * Differentiate(item[1], Variable)) / (item[1] ^ (MItem)2);
			}
			else if (item.Text == "^" && item.Items.Length == 2) {
				// General power rule (u^v)' = u^v (v' ln u + u' v / u). For a constant exponent v'
				// is 0, and this reduces to u^v * u' * v / u; (x^3)' comes out as x^3 * 3 / x
				// before simplification. The ln u term is built in every case, so Ln throws when
				// the base equals Constants.Zero.
				result = (item[0] ^ item[1]) * (Differentiate(item[1], Variable) * Ln(item[0]) + Differentiate(item[0], Variable) * item[1] / item[0]);
			}
			else
				throw new EvaluationException(Error.OperationNoHavedInSymbolicVersion);
			return result;
		}

		/// <summary>
		/// Реализует алгоритмы дифференцирования для функций
		/// </summary>
		static MItem DifferentiateFunction(MItem item, MItem Variable) {
			// Dispatches a function node by its Text to the matching Diff_ helper. A function
			// without a rule becomes an unevaluated Diff node holding the function and a new MItem
			// made from the variable, so the derivative stays symbolic. Known functions get no
			// sign handling here, because Differentiate negates afterwards.
			MItem result;

			if (item.Text == Function.Ln) {
				result = Diff_Ln(item, Variable);
			}
			else if (item.Text == Function.Lg) {
				result = Diff_Lg(item, Variable);
			}
			else if (item.Text == Function.Log) {
				result = Diff_Log(item, Variable);
			}
			else if (item.Text == Function.Abs) {
				result = Diff_Abs(item, Variable);
			}
			else if (item.Text == Function.Sin) {
				result = Diff_Sin(item, Variable);
			}
			else if (item.Text == Function.Cos) {
				result = Diff_Cos(item, Variable);
			}
			else if (item.Text == Function.Sqrt) {
				result = Diff_Sqrt(item, Variable);
			}
			else if (item.Text == Function.Nthroot) {
				result = Diff_Nthroot(item, Variable);
			}
			else if (item.Text == Function.Tg) {
				result = Diff_Tan(item, Variable);
			}
			else if (item.Text == Function.Ctg) {
				result = Diff_Cotan(item, Variable);
			}
			else if (item.Text == Function.Sec) {
				result = Diff_Sec(item, Variable);
			}
			else if (item.Text == Function.Cosec) {
				result = Diff_Cosec(item, Variable);
			}
			else if (item.Text == Function.Sh) {
				result = Diff_Sinh(item, Variable);
			}
			else if (item.Text == Function.Ch) {
				result = Diff_Cosh(item, Variable);
			}
			else if (item.Text == Function.Th) {
				result = Diff_Tanh(item, Variable);
			}
			else if (item.Text == Function.Cth) {
				result = Diff_Cotanh(item, Variable);
			}
			else if (item.Text == Function.Arcsin) {
				result = Diff_Asin(item, Variable);
			}
			else if (item.Text == Function.Arccos) {
				result = Diff_Acos(item, Variable);
			}
			else if (item.Text == Function.Arctg) {
				result = Diff_Atan(item, Variable);
			}
			else if (item.Text == Function.Arcctg) {
				result = Diff_Acot(item, Variable);
			}
			else if (item.Text == Function.Arcsec) {
				result = Diff_Asec(item, Variable);
			}
			else if (item.Text == Function.Arccosec) {
				result = Diff_Acsc(item, Variable);
			}
			else if (item.Text == Function.Arsh) {
				result = Diff_Arsh(item, Variable);
			}
			else if (item.Text == Function.Arch) {
				result = Diff_Arch(item, Variable);
			}
			else if (item.Text == Function.Arth) {
				result = Diff_Arth(item, Variable);
			}
			else if (item.Text == Function.Arcth) {
				result = Diff_Arcth(item, Variable);
			}
			else if (item.Text == Function.Exp) {
				result = Diff_Exp(item, Variable);
			}
			else if (item.Text == Function.El && item.Items.Length == 2 && item[1].IsNumber() &&
				Variable.Text == item.Text && Variable.Items.Length == item.Items.Length && Variable[1].IsNumber()) {
					// Differentiation with respect to a vector element. When the item and the
					// variable are both two-child El nodes with numeric indices, the result is 1
					// if the variable equals item.GetItemWithOptions(true, false), whose sign
					// Differentiate applies afterwards, and 0 otherwise. So d El(v,2) / d El(v,2)
					// is 1, and d El(v,3) / d El(v,2) is 0.
					result = (MItem)(Variable == item.GetItemWithOptions(true, false)?1:0);
			}
			else {
				// An unknown function is kept as Diff(item, variable), and the sign flag of the
				// item is passed to the new node.
				result = new MItem(new MItem[] { item, new MItem(Variable) }, Function.Diff, TermType.Function, TermOrigin.Default, item.Negative, false);
			}

			return result;
		}

		/// <summary>
		/// Дифференцирование выражения
		/// </summary>
		static public MItem Differentiate(MItem item/*может быть параметром, если item Value*/, MItem Variable) {
			// Entry point of the recursive derivative. Inverse nodes use (1/f)' = -f'/f^2, where
			// _item is the node without its inverse flag, so 1/x gives -1/x^2. Other nodes
			// dispatch on Type: operators and functions go to their helpers. A Value gives 1 when
			// the variable is a Value with the same Text and 0 otherwise, so numbers and other
			// symbols differentiate to 0. Any other Type throws.
			MItem result;
			
			if (item.Inverse) {
				MItem _item = item.GetItemWithOptions(false, true);
				result = -Differentiate(_item, Variable) / (_item ^ (MItem)2);
			}
			else {
				if (item.Type == TermType.Operator) {
					result = DifferentiateOperator(item, Variable);
				}
				else if (item.Type == TermType.Function) {
					result = DifferentiateFunction(item, Variable);
				}
				else if (item.Type == TermType.Value) {
					result = (MItem)(Variable.Type == TermType.Value && Variable.Text == item.Text ? 1 : 0);
				}
				else {
					throw new EvaluationException(Error.OperationNoHavedInSymbolicVersion);
				}
				// The helpers work only on the structure of the node, so the derivative of a
				// negated node is negated here: (-f)' = -f'.
				if (item.Negative)
					result = -result;
			}
            
			return result;
		}

        /// <summary>
        /// Дифференцирование выражения
        /// </summary>
        static public MItem DifferentiateEx(MItem value, MItem Variable, Store store) {
            // Full differentiation pipeline, whose order matters. Expansion.Prepare runs first, as
            // in SimplifyEx. InverseActions then turns rule outputs such as sqrt(x) back into
            // x^{1/2}, so only the power rule is needed, and Simplify normalizes the tree.
            // Differentiate works on that result, and DirectActions rewrites powers and sin/cos
            // quotients back into sqrt, nthroot, tg and ctg. The derivative itself is not
            // simplified again.
            value = Expansion.Prepare(ref value);
            value = InverseActions(value);
            value = Simplify(value, store);
            value = Differentiate(value, Variable);
            value = DirectActions(value);
            return value;
        }
        #region функции из главного меню

		/// <summary>
		/// Folds |x| where it can. A number gives its absolute value as text, a constant reciprocal
		/// loses its sign, and a product made only of constant values is multiplied out
		/// numerically. Anything else becomes an Abs node.
		/// </summary>
		static public MItem Abs(MItem item) {
			if (item.IsNumber())
				return new MItem(System.Math.Abs(item.ToNumber()).ToString());

			// A constant reciprocal is returned through GetItemWithOptions(true, false), the same
			// call the trig helpers use to drop a sign, so |-1/4| gives 1/4.
			if (item.Inverse && item.Origin == TermOrigin.Constant)
				return item.GetItemWithOptions(true, false);

			if (item.Type == TermType.Operator && item.Text == "*") {
				double result = 1;
				// The factors are scanned from the last one back, and inverse factors contribute
				// their reciprocal. Reaching i == -1 means every factor was a constant value, so 3
				// * 1/4 gives 0.75. A non-constant factor stops the scan and the Abs node is built
				// instead. The own sign of the product needs no handling, since the absolute value
				// drops it.
				int i = item.Items.Length - 1;
				for (; i >= 0; i--) {
					if (item[i].Type != TermType.Value || item[i].Origin != TermOrigin.Constant)
						break;
					if (item[i].Inverse)
						result *= 1 / item[i].ToNumber();
					else
						result *= item[i].ToNumber();
				}
				if (i == -1)
					return new MItem(MathMethods.LongNumberSystem(System.Math.Abs(result)));
			}
            return  MItem.Create(new MItem[] { item }, Function.Abs, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// With two numbers, the remainder comes from C#'s % on doubles, which takes the sign of
		/// the dividend: -7 mod 3 gives -1, and a divisor of 0 gives NaN. Otherwise the result is
		/// an unevaluated Mod node.
		/// </summary>
		static public MItem Mod(MItem c1, MItem c2) {
			if (c1.IsNumber() && c2.IsNumber())
				return new MItem(MathMethods.LongNumberSystem(c1.ToNumber() % c2.ToNumber()));
			return MItem.Create(new MItem[2] { c1, c2 }, Function.Mod, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Rounds c1 to c2 decimal digits when both are numbers, and the digit count must be a
		/// whole number, otherwise ParameterMustBeInteger. System.Math.Round(double, int) rounds
		/// midpoints to even, so 2.5 to 0 digits gives 2. It throws ArgumentOutOfRangeException for
		/// digit counts outside 0 to 15.
		/// </summary>
		static public MItem Round(MItem c1, MItem c2) {
			if (c1.IsNumber() && c2.IsNumber()) {
				double d = c2.ToNumber();
				if ((int)d != d)
					throw new EvaluationException(Error.ParameterMustBeInteger);
                return new MItem(MathMethods.LongNumberSystem(System.Math.Round(c1.ToNumber(), (int)c2.ToNumber())));
			}
			else
				return MItem.Create(new MItem[2] { c1, c2 }, Function.Round, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Numbers, constant reciprocals and products made only of constants fold to a plain
		/// number, and any other argument becomes a Trunc node.
		/// </summary>
		static public MItem Trunc(MItem item) {
			// Truncate rounds towards zero, so -2.5 gives -2.
			if (item.IsNumber())
				return new MItem(System.Math.Truncate(item.ToNumber()).ToString());

			// A constant reciprocal 1/n truncates to the plain number floor(1/n).
			if (item.Inverse && item.Origin == TermOrigin.Constant)
				return new MItem(new MItem[0], MathMethods.LongNumberSystem(System.Math.Floor(1 / Convert.ToDouble(item.Text))), TermType.Value, TermOrigin.Constant, item.Negative, false);

			if (item.Type == TermType.Operator && item.Text == "*") {
				double result = 1;
				// As in Abs, the constant factors are multiplied from the last one back. When all
				// of them are constant, the product is floored and the sign of the node is flipped
				// afterwards, so -(3 * 1/2) gives floor(1.5) = 1 and then -1.
				int i = item.Items.Length - 1;
				for (; i >= 0; i--) {
					if (item[i].Type != TermType.Value || item[i].Origin != TermOrigin.Constant)
						break;
					if (item[i].Inverse)
						result *= 1 / item[i].ToNumber();
					else
						result *= item[i].ToNumber();
				}
				if (i == -1) {
					MItem normal = new MItem(MathMethods.LongNumberSystem(System.Math.Floor(result)));
					if (item.Negative) normal.Negative = !normal.Negative;
					return normal;
				}
			}
            return MItem.Create(new MItem[] { item }, Function.Trunc, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Applies logarithm laws to the structure of the argument, and a zero argument throws
		/// NegativeValueNoHaveRealLogarithmOrRoot. A power becomes its exponent times the ln of its
		/// base, a product becomes a sum and difference of logs, 1 gives 0 and e gives 1. Anything
		/// else is an Ln node, so numbers other than 1 are not evaluated.
		/// </summary>
		static public MItem Ln(MItem item) {
			if (item == Constants.Zero)
				throw new EvaluationException(Error.NegativeValueNoHaveRealLogarithmOrRoot);

			if (item.Text == "^") {
				// The sign and inverse flags of the power node are moved onto the base before the
				// exponent is pulled out, so 1/(x^3) becomes 3 * ln(1/x).
				MItem pow = item[0];
				if (item.Negative)
					pow = -pow;

				if (item.Inverse)
					pow = (MItem)1 / pow;

				return item[1] * Ln(pow);
			}
			else if (item.Text == "*") {
				MItem result = Constants.Zero;
				for (int i = 0; i < item.Items.Length; i++) {
					// A factor is subtracted when its inverse flag differs from that of the
					// product, using the factor without its inverse flag. So x * 1/y gives ln x -
					// ln y, and the inverted product 1/(x*y) gives -ln x - ln y.
					bool inverse = item.Inverse;
					if (item[i].Inverse) inverse = !inverse;
					if (inverse)
						result -= Ln(item[i].GetItemWithOptions(false, true));
					else
						result += Ln(item[i]);
				}
				return result;
			}
			else if (item == (MItem)1)
				return Constants.Zero;
			else if (item.Type == TermType.Value && item.Text == "e")
				return (MItem)1;
            return MItem.Create(new MItem[] { item }, Function.Ln, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Base-10 version of Ln with the same power and product laws, plus the folding of exact
		/// powers of ten.
		/// </summary>
		static public MItem Lg(MItem item) {
			if (item == Constants.Zero)
				throw new EvaluationException(Error.NegativeValueNoHaveRealLogarithmOrRoot);

			if (item.Text == "^") {
				MItem pow = item[0];
				if (item.Negative)
					pow = -pow;

				if (item.Inverse)
					pow = (MItem)1 / pow;

				return item[1] * Lg(pow);
			}
			else if (item.Text == "*") {
				MItem result = Constants.Zero;
				for (int i = 0; i < item.Items.Length; i++) {
					bool inverse = item.Inverse;
					if (item[i].Inverse) inverse = !inverse;
					if (inverse)
						result -= Lg(item[i].GetItemWithOptions(false, true));
					else
						result += Lg(item[i]);
				}
				return result;
			}
			else if (item == (MItem)1)
				return Constants.Zero;
			// Exact powers of ten fold to their exponent by repeated division: 1000 goes to 100,
			// 10 and 1 in three steps and gives 3. Numbers that do not land exactly on 1, such as
			// 50, and numbers below 1, such as 0.01, stay Lg nodes.
			if (item.IsNumber()) {
				double res = item.ToNumber();
				int power = 0;
				while (res > 1) {
					res /= 10;
					power++;
				}
				if (res == 1)
					return (MItem)power;
			}
            return MItem.Create(new MItem[] { item }, Function.Lg, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Logarithm to any base by change of base, ln x / ln b. A zero argument or a zero base
		/// throws. Base 1 throws DividingByZero because ln 1 is 0 in the denominator.
		/// </summary>
		static public MItem Log(MItem item, MItem Base) {
			if (item == Constants.Zero)
				throw new EvaluationException(Error.NegativeValueNoHaveRealLogarithmOrRoot);
			if (Base == Constants.Zero)
				throw new EvaluationException(Error.BaseOfLogarithmNotZero);
			if (Base == (MItem)1)
				throw new EvaluationException(Error.DividingByZero);

			return Ln(item) / Ln(Base);
		}

		/// <summary>
		/// Never folds; the result is always an Exp node.
		/// </summary>
		static public MItem Exp(MItem item) {
            return MItem.Create(new MItem[] { item }, Function.Exp, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Builds a sin node. A negative argument is moved out, since sin(-x) = -sin(x).
		/// </summary>
		static public MItem Sin(MItem item) {
            if (item.Negative)
                return -MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Sin, TermType.Function, TermOrigin.Default);
			return MItem.Create(new MItem[] { item }, Function.Sin, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Builds a cos node from the argument without its sign, since cos(-x) = cos(x).
		/// </summary>
		static public MItem Cos(MItem item) {
            return MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Cos, TermType.Function, TermOrigin.Default);
        }

		static public MItem Sqrt(MItem item) {
			return MItem.Create(new MItem[] { item }, Function.Sqrt, TermType.Function, TermOrigin.Default);
		}

		static public MItem Nthroot(MItem item1, MItem item2) {
			return MItem.Create(new MItem[2] { item1, item2 }, Function.Nthroot, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// A negative argument is handled through the extra flag of Create, where Sin and Cot use
		/// unary minus instead.
		/// </summary>
		static public MItem Tan(MItem item) {
            if (item.Negative)
                return MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Tg, TermType.Function, TermOrigin.Default, true, false);
			return MItem.Create(new MItem[] { item }, Function.Tg, TermType.Function, TermOrigin.Default);	
		}

		/// <summary>
		/// Odd like Sin: ctg(-x) becomes -ctg(x).
		/// </summary>
		static public MItem Cot(MItem item) {
            if (item.Negative)
                return -MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Ctg, TermType.Function, TermOrigin.Default);
			return MItem.Create(new MItem[] { item }, Function.Ctg, TermType.Function, TermOrigin.Default);	
		}

		/// <summary>
		/// Even like Cos: the sign of the argument is dropped.
		/// </summary>
		static public MItem Sec(MItem item) {
            return MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Sec, TermType.Function, TermOrigin.Default);
        }

		/// <summary>
		/// Odd: the sign is moved outside the node.
		/// </summary>
		static public MItem Cosec(MItem item) {
            if (item.Negative)
                return -MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Cosec, TermType.Function, TermOrigin.Default);
			return MItem.Create(new MItem[] { item }, Function.Cosec, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Odd: sh(-x) becomes -sh(x).
		/// </summary>
		static public MItem Sinh(MItem item) {
            if (item.Negative)
                return -MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Sh, TermType.Function, TermOrigin.Default);
			return MItem.Create(new MItem[] { item }, Function.Sh, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Even: the sign of the argument is dropped.
		/// </summary>
		static public MItem Cosh(MItem item) {
            return MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Ch, TermType.Function, TermOrigin.Default);
        }

		/// <summary>
		/// Even: the sign of the argument is dropped.
		/// </summary>
		static public MItem Sech(MItem item) {
            return MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Sech, TermType.Function, TermOrigin.Default);
        }

		/// <summary>
		/// Odd: the sign moves outside the node.
		/// </summary>
		static public MItem Cosech(MItem item) {
            if (item.Negative)
                return -MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.CosecH, TermType.Function, TermOrigin.Default);
			return MItem.Create(new MItem[] { item }, Function.CosecH, TermType.Function, TermOrigin.Default);	
		}

		/// <summary>
		/// Odd: a negative argument gives an Arcsin node of the unsigned argument, built with the
		/// extra flag of Create.
		/// </summary>
		static public MItem ArcSin(MItem item) {
            if (item.Negative)
                return MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Arcsin, TermType.Function, TermOrigin.Default, true);
			return MItem.Create(new MItem[] { item }, Function.Arcsin, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// A negative argument uses arccos(-y) = π/2 + arcsin(y), with the right angle in the
		/// current unit, so arccos(-1/2) in degrees becomes 90 + arcsin(1/2). For a negative
		/// argument the result is therefore a sum, not an Arccos node.
		/// </summary>
		static public MItem ArcCos(MItem item) {
            if (item.Negative)
                return (GetCorner180() / (MItem)2) + MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Arcsin, TermType.Function, TermOrigin.Default);
			return MItem.Create(new MItem[] { item }, Function.Arccos, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Arcsec and arccosec nodes keep the argument as given, and their signs are handled in
		/// SimplifyArcSec and SimplifyArcCosec.
		/// </summary>
		static public MItem ArcSec(MItem item) {
            return MItem.Create(new MItem[] { item }, Function.Arcsec, TermType.Function, TermOrigin.Default);
		}

		static public MItem ArcCosec(MItem item) {
            return MItem.Create(new MItem[] { item }, Function.Arccosec, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Odd, handled like ArcSin.
		/// </summary>
		static public MItem ArcTg(MItem item) {
            if (item.Negative)
                return MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Arctg, TermType.Function, TermOrigin.Default, true);
			return MItem.Create(new MItem[] { item }, Function.Arctg, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// A negative argument uses arcctg(-y) = π - arcctg(y), with the straight angle in the
		/// current unit.
		/// </summary>
		static public MItem ArcCtg(MItem item) {
            if (item.Negative)
                return GetCorner180() - MItem.Create(new MItem[] { item.GetItemWithOptions(true, false) }, Function.Arcctg, TermType.Function, TermOrigin.Default);
			return MItem.Create(new MItem[] { item }, Function.Arcctg, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Reads one element of a column vector with a 1-based index. The index must be a whole
		/// number within 1 to Rows, and the matrix must have exactly one column, otherwise
		/// ValueOutOfRange is thrown. A negated vector flips the sign flag of the element, and a
		/// non-matrix or a non-numeric index gives an El node.
		/// </summary>
		static public MItem El(MItem item0, MItem item1) {
			if (item0 is MMatrix && item1.IsNumber()) {
				double d = item1.ToNumber();
				if (d != (int)d)
					throw new EvaluationException(Error.ValueOutOfRange);
				int index = (int)d;

				MMatrix matrix = (MMatrix)item0;
				if (index < 1 || index > matrix.Rows || matrix.Cols != 1)
					throw new EvaluationException(Error.ValueOutOfRange);
				
				MItem result = matrix[index - 1, 0];
				result.Negative = item0.Negative ? !result.Negative : result.Negative;
				return result;
			}

			return MItem.Create(new MItem[2] { item0, item1 }, Function.El, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Two-index form that reads matrix[row-1, col-1], with both 1-based indices checked
		/// against Rows and Cols. El(A, 2, 3) reads the element at zero-based (1, 2).
		/// </summary>
		static public MItem El(MItem item0, MItem item1, MItem item2) {
			if (item0 is MMatrix &&
					item1.IsNumber() && item2.IsNumber()) {
				double d1 = item1.ToNumber();
				double d2 = item2.ToNumber();
				if ((d1 != (int)d1) ||
					(d2 != (int)d2))
					throw new EvaluationException(Error.ValueOutOfRange);
				int row = (int)d1;
				int col = (int)d2;

				MMatrix matrix = (MMatrix)item0;
				if (row < 1 || col < 1 || row > matrix.Rows || col > matrix.Cols)
					throw new EvaluationException(Error.ValueOutOfRange);

				MItem result = matrix[row - 1, col - 1];
				result.Negative = item0.Negative ? !result.Negative : result.Negative;
				return result;
			}

			return MItem.Create(new MItem[3] { item0, item1, item2 }, Function.El, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// The row count of a matrix as a number, otherwise an unevaluated Rows node; Cols below
		/// does the same for columns.
		/// </summary>
		static public MItem Rows(MItem item) {
			if (item is MMatrix)
				return (MItem)((MMatrix)item).Rows;

			return MItem.Create(new MItem[1] { item }, Function.Rows, TermType.Function, TermOrigin.Default);
		}

		static public MItem Cols(MItem item) {
			if (item is MMatrix)
				return (MItem)((MMatrix)item).Cols;

			return MItem.Create(new MItem[1] { item }, Function.Cols, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Copies row 'value' (1-based) of a matrix into a new 1 x Cols matrix. The bare catch
		/// swallows every exception in the block. That covers both the plain Exception for a
		/// non-integer index and the EvaluationException for an index outside 1 to Rows, so any
		/// failure yields an unevaluated Row node instead of an error.
		/// </summary>
		static public MItem Row(MItem item, MItem value) {
			if (item is MMatrix && value.IsNumber()) {
				try {
					double d = value.ToNumber();
					if (d != (int)d)
						throw new Exception();
					int index = (int)d;

					MMatrix matrix = (MMatrix)item;
					if (matrix.Rows < index || index < 1)
						throw new EvaluationException(Error.ParameterMustBeInteger);

					MMatrix result = new MMatrix(false,false,1, matrix.Cols);
					for (int i = 0, n = matrix.Cols; i < n; i++) {
						result[0, i] = matrix[index - 1, i];
					}

					return result;
				}
				catch { }
			}

			return MItem.Create(new MItem[2] { item, value }, Function.Row, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Column counterpart of Row: builds a Rows x 1 matrix from column 'value', with the same
		/// fallback to a Col node on any failure.
		/// </summary>
		static public MItem Col(MItem item, MItem value) {
			if (item is MMatrix && value.IsNumber()) {
				try {
					double d = value.ToNumber();
					if (d != (int)d)
						throw new Exception();
					int index = (int)d;

					MMatrix matrix = (MMatrix)item;
					if (matrix.Cols < index || index < 1)
						throw new EvaluationException(Error.ParameterMustBeInteger);

					MMatrix result = new MMatrix(false, false, matrix.Rows, 1);
					for (int i = 0, n = matrix.Rows; i < n; i++) {
						result[i, 0] = matrix[i, index - 1];
					}

					return result;
				}
				catch { }
			}

			return MItem.Create(new MItem[2] { item, value }, Function.Col, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// For a matrix, the element count. Items holds the elements followed by the row and column
		/// counts, as Matrix and Identity lay them out, so a 2 x 3 matrix gives 8 - 2 = 6.
		/// </summary>
		static public MItem Length(MItem item) {
			if (item is MMatrix)
				return (MItem)(item.Items.Length - 2);

			return MItem.Create(new MItem[1] { item }, Function.Length, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Builds an r x c zero matrix as a Mat function node. Both sizes must be whole numbers of
		/// at least 1. Anything else, including a ToNumber failure caught by the bare catch, gives
		/// an unevaluated Matrix node.
		/// </summary>
		static public MItem Matrix(MItem item1, MItem item2) {
			int r = 0;
			int c = 0;
			try {
				double d1 = item1.ToNumber();
				double d2 = item2.ToNumber();
				if (d1 < 1 || d2 < 1 || d1 != (int)d1 || d2 != (int)d2)
					throw new Exception();
				r = (int)d1;
				c = (int)d2;
			}
			catch {
				return MItem.Create(new MItem[2] { item1, item2 }, Function.Matrix, TermType.Function, TermOrigin.Default);
			}
			// The Mat layout holds the r*c elements in row-major order, with element (i, j) at j +
			// i*c, followed by the row count and the column count. For 2 x 3, items 0 to 5 are
			// zero, items[6] = 2 and items[7] = 3. Every cell refers to the same Constants.Zero
			// object.
			MItem[] items = new MItem[r * c + 2];
			for (int i = 0; i < r; i++)
				for (int j = 0; j < c; j++)
					items[j + i * c] = Constants.Zero;
			items[r * c] = (MItem)r;
			items[r * c + 1] = (MItem)c;
			return MItem.Create(items, Function.Mat, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Builds an n x n identity matrix in the same Mat layout: index i*n + i holds 1 and every
		/// other cell is zero, so n = 2 gives 1, 0, 0, 1, 2, 2. An invalid n falls back to an
		/// Identity node.
		/// </summary>
		static public MItem Identity(MItem item) {
			int n = 0;
			try {
				double d = item.ToNumber();
				if (d < 1 || d != (int)d)
					throw new Exception();
				n = (int)d;
			}
			catch {
				return MItem.Create(new MItem[] { item }, Function.Identity, TermType.Function, TermOrigin.Default);
			}
			MItem[] items = new MItem[n * n + 2];
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					if (i == j)
						items[j + i * n] = (MItem)1;
					else
						items[j + i * n] = Constants.Zero;
			items[n * n] = (MItem)n;
			items[n * n + 1] = (MItem)n;
			return MItem.Create(items, Function.Mat, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Turns a column vector into a square diagonal matrix, and anything else throws NotMatrix.
		/// item[i] reads the i-th item of the vector, which for a single column is row i.
		/// </summary>
		static public MItem Diag(MItem item) {
			if (!(item is MMatrix) || ((MMatrix)item).Cols != 1)
				throw new EvaluationException(Error.NotMatrix);

			int n = ((MMatrix)item).Rows;
			MItem[] items = new MItem[n * n + 2];
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					if (i == j) {
						items[j + i * n] = item[i];
						// A negated vector passes its sign to each diagonal element by flipping
						// the flag of that element.
						if (item.Negative) items[j + i * n].Negative = !items[j + i * n].Negative;
					}
					else
						items[j + i * n] = Constants.Zero;
			items[n * n] = (MItem)n;
			items[n * n + 1] = (MItem)n;
			return MItem.Create(items, Function.Mat, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Concatenates vertically. With a matrix first, every argument must be a matrix with the
		/// same column count, otherwise OnlyMatrices is thrown. The result has the summed row
		/// count, and the sign of each source is applied by flipping the flags of the copied
		/// elements. A 2 x 3 matrix over a 1 x 3 matrix gives 3 x 3, with the second matrix in
		/// zero-based row 2.
		/// </summary>
		static public MItem Stack(MItem[] items) {
			if (items[0] is MMatrix) {
				MMatrix matrix = (MMatrix)items[0];
				MMatrix[] matrix2 = new MMatrix[items.Length - 1];
				int rows = matrix.Rows;

				for (int i = 1, k = 0; i < items.Length; i++, k++) {
					if (!(items[i] is MMatrix))
						throw new EvaluationException(Error.OnlyMatrices);
					matrix2[k] = (MMatrix)items[i];
					if (matrix.Cols != matrix2[k].Cols)
						throw new EvaluationException(Error.OnlyMatrices);
					rows += matrix2[k].Rows;
				}

				MMatrix result = new MMatrix(false, false, rows, matrix.Cols);

				// i2 is the output row, and it carries on from the first matrix into the loop over
				// the others.
				int i2 = 0;
				for (int i1 = 0; i1 < matrix.Rows; i1++, i2++)
					for (int j = 0; j < matrix.Cols; j++) {
						result[i2, j] = matrix[i1, j];
                        if (matrix.Negative) result[i2, j].Negative = !result[i2, j].Negative;
                    }

				for (int k = 0; k < matrix2.Length; k++)
					for (int i1 = 0; i1 < matrix2[k].Rows; i1++, i2++)
						for (int j = 0; j < matrix2[k].Cols; j++) {
							result[i2, j] = matrix2[k][i1, j];
                            if (matrix2[k].Negative) result[i2, j].Negative = !result[i2, j].Negative;
                        }

				return result;
			}
			else {
				// Without a matrix first, the scalar arguments become one column. A sys node in
				// first place, or any matrix further on, throws OnlyMatrices.
				if (items[0].Type == TermType.Function && items[0].Text == Function.Sys)
					throw new EvaluationException(Error.OnlyMatrices);
				MMatrix result = new MMatrix(false, false, items.Length, 1);
				for (int i = 0; i < items.Length; i++) {
					if (items[i] is MMatrix)
						throw new EvaluationException(Error.OnlyMatrices);
					result[i, 0] = items[i];
				}
				return result;
			}
		}

		/// <summary>
		/// Horizontal counterpart of Stack: the row counts must be equal, the column counts are
		/// summed, and the output column j2 carries on across the sources. A negated source is
		/// applied here with unary minus on each element rather than by flipping flags. Scalars
		/// without a matrix first become one row.
		/// </summary>
		static public MItem Augment(MItem[] items) {
			if (items[0] is MMatrix) {
				MMatrix matrix = (MMatrix)items[0];
				MMatrix[] matrix2 = new MMatrix[items.Length - 1];
				int cols = matrix.Cols;

				for (int i = 1, k = 0; i < items.Length; i++, k++) {
					if (!(items[i] is MMatrix))
						throw new EvaluationException(Error.OnlyMatrices);
					matrix2[k] = (MMatrix)items[i];
					if (matrix.Rows != matrix2[k].Rows)
						throw new EvaluationException(Error.OnlyMatrices);
					cols += matrix2[k].Cols;
				}

				MMatrix result = new MMatrix(false, false, matrix.Rows, cols);

				int j2 = 0;
				for (int j1 = 0; j1 < matrix.Cols; j1++, j2++)
					for (int i = 0; i < matrix.Rows; i++)
						result[i, j2] = matrix.Negative ? -matrix[i, j1] : matrix[i, j1];

				for (int k = 0; k < matrix2.Length; k++)
					for (int j1 = 0; j1 < matrix2[k].Cols; j1++, j2++)
						for (int i = 0; i < matrix2[k].Rows; i++)
							result[i, j2] = matrix2[k].Negative ? -matrix2[k][i, j1] : matrix2[k][i, j1];

				return result;
			}
			else {
				if (items[0].Type == TermType.Function && items[0].Text == Function.Sys)
					throw new EvaluationException(Error.OnlyMatrices);
				MMatrix result = new MMatrix(false, false, 1, items.Length);
				for (int i = 0; i < items.Length; i++) {
					if (items[i] is MMatrix)
						throw new EvaluationException(Error.OnlyMatrices);
					result[0, i] = items[i];
				}
				return result;
			}
		}

		/// <summary>
		/// Extracts the inclusive block of rows startR to endR and columns startC to endC, all
		/// 1-based. The indices are cast to int, so fractions are truncated. Any index outside the
		/// matrix, or a start past its end, throws ParameterMustBeInteger. Rows 2 to 3 and columns
		/// 1 to 2 of a 3 x 3 matrix give a 2 x 2 result whose [0,0] is source[1,0].
		/// </summary>
		static public MItem Submatrix(MItem item, MItem startR, MItem endR, MItem startC, MItem endC) {
			if (item is MMatrix && startR.IsNumber() && endR.IsNumber() && startC.IsNumber() && endC.IsNumber()) {
				int startRow = (int)startR.ToNumber()-1;
				int endRow = (int)endR.ToNumber()-1;
				int startCol = (int)startC.ToNumber()-1;
				int endCol = (int)endC.ToNumber()-1;

				MMatrix source = (MMatrix)item;

				if (source.Rows <= startRow || startRow < 0 ||
					source.Cols <= startCol || startCol < 0 ||
					source.Rows <= endRow || endRow < 0	||
					source.Cols <= endCol || endCol < 0 ||
					startRow > endRow || startCol > endCol)
					throw new EvaluationException(Error.ParameterMustBeInteger);

				MMatrix result = new MMatrix(false, false, endRow - startRow + 1, endCol - startCol + 1);

				for (int i = startRow, k=0; k < result.Rows; i++, k++)
					for (int j = startCol, m=0; m < result.Cols; j++, m++)
						result[k, m] = source[i, j];
				return result;
			}
			return MItem.Create(new MItem[5] { item, startR, endR, startC, endC }, Function.Submatrix, TermType.Function, TermOrigin.Default);
		}

		/// <summary>
		/// Splits a term into numerator and denominator using GetNumeratorList and
		/// GetDenumeratorList. An empty list gives 1, a single entry is used as it is, and several
		/// entries are multiplied in a new '*' node built from copied arrays. The sign of the term
		/// goes onto the numerator. The result is a 2 x 1 Mat with the numerator above the
		/// denominator, so lists holding x and y, z give [x; y*z].
		/// </summary>
		static public MItem Numden(MItem item) {
			List<MItem> listNumerator = item.GetNumeratorList();
			List<MItem> listDenominator = item.GetDenumeratorList();

            MItem numerator;
            MItem denominator;
            
			if (listNumerator.Count == 0)
				numerator = (MItem)1;
			else if (listNumerator.Count == 1)
				numerator = listNumerator[0];
			else
				numerator = new MItem(MItem.ToArrayCopy(listNumerator), "*", TermType.Operator, TermOrigin.Default);

			if (listDenominator.Count == 0)
				denominator = (MItem)1;
			else if (listDenominator.Count == 1)
				denominator = listDenominator[0];
			else
				denominator = new MItem(MItem.ToArrayCopy(listDenominator), "*", TermType.Operator, TermOrigin.Default);
			
            if (item.Negative)
				numerator.Negative = !numerator.Negative;
			
            return MItem.Create(new MItem[] { numerator, denominator, (MItem)2, (MItem)1 }, Function.Mat, TermType.Function, TermOrigin.Default);
		}

		#endregion 

		/// <summary>
		/// Ordering used by SortOperand; it returns true when item1 must move after item2. For two
		/// values, a variable goes after a non-variable, so 3 and x are ordered 3, x, and values of
		/// the same kind keep their order. When either side is a Mat function no swap happens, so a
		/// matrix never changes position and nothing passes it. Otherwise the TermType enum order
		/// decides.
		/// </summary>
		static bool IsMoreOperand(MItem item1, MItem item2) {
            if (item1.Type == item2.Type && item1.Type == TermType.Value) {
                if (item1.Origin == TermOrigin.Variable && item2.Origin != TermOrigin.Variable)
					return true;
				return false;
			}
            
            if (item1.Type == TermType.Function && item1.Text == Function.Mat||
                item2.Type == TermType.Function && item2.Text == Function.Mat)
                return false;
            
            return item1.Type > item2.Type;
		}

		/// <summary>
		/// Bubble sort of the children in place through the indexer. A swap happens only when
		/// IsMoreOperand is strictly true, so equal operands keep their relative order. The ref
		/// parameter is never reassigned.
		/// </summary>
		static void SortOperand(ref MItem item) {
			for (int i = (int)(item.Items.Length) - 1; i > 0; i--)
				for (int j = 0; j < i; j++)
					if (IsMoreOperand(item[j], item[j + 1])) {
						MItem buff = item[j + 1];
						item[j + 1] = item[j];
						item[j] = buff;
					}
		}

        /// <summary>
        /// Combines two summands by trying the sin^2 + cos^2, arcsin + arccos and arctg + arcctg
        /// identities in that order, falling back to the + operator of MItem. The null tests use
        /// ReferenceEquals rather than ==, so the overloaded equality of MItem is never invoked on
        /// a null. The caller counts a result whose Text is not '+' as a successful merge.
        /// </summary>
        static MItem SummaOfTwoItem(MItem item1, MItem item2) {
            MItem res = SimplifySummaOfSinAndCos(item1, item2);
            if (!ReferenceEquals(res, null))
				return res;
			res = SimplifySummaOfArcSinAndArcCos(item1, item2);
			if (!ReferenceEquals(res, null))
				return res;
            res = SimplifySummaOfArcTgAndArcCtg(item1, item2);
			if (!ReferenceEquals(res, null))
				return res;
            res = item1 + item2;
            return res;
        }
        
        /// <summary>
        /// Addition simplifying.
        /// </summary>
        static MItem SimplifyForOperatorPlus(MItem item, Store store) {
            // The summands are sorted before they are simplified, so the order follows their
            // original shapes.
            SortOperand(ref item);

			MItem result = null;

			// Each summand is simplified in place before the merging starts.
			for (int i = 0; i < item.Items.Length; i++) 
				item[i] = Simplify(item[i], store);
			
            // Greedy pairwise merge: each remaining term in turn absorbs every later term that
            // SummaOfTwoItem can combine with it, and the absorbed term is removed from the array.
            // j is not advanced after a removal because the next term has shifted into slot j. For
            // 2, 3, x, if + folds 2 and 3 into 5, the result is 5 + x. The work grows with the
            // square of the term count.
            for (int i = 0; i < item.Items.Length; i++) { //не оптимизирую, т.к. это для обычных выражений а не абстрактных
				MItem buff = item[i];
				MItem sum;
				
                for (int j = i + 1; j < item.Items.Length;) {
					sum = SummaOfTwoItem(buff, item[j]);
					if (sum.Text != "+") {
						buff = sum;
						item.Items = MItem.ItemsRemoveAt(item.Items, j);
					}
					else
						j++;
				}
				
                // The merged pieces are joined with += in their order; result stays null only for
                // a node with no children.
                if (ReferenceEquals(result, null)) 
					result = buff; 
				else
					result += buff;
			}
			
            return result;
		}
        
        /// <summary>
        /// Multiplication simplifying.
        /// </summary>
		static MItem SimplifyForOperatorMultiplication(MItem item, Store store) {
			//удаление и перенос выше операторов умножения
            List<MItem> listTransferItems = new List<MItem>();

			// Each factor is simplified, and a factor that simplifies to a product is flattened
			// into this one. The sign of the inner product moves onto its first factor, and its
			// inverse flag is toggled onto every factor, so 1/(a*b) contributes 1/a and 1/b, and
			// -(a*b) contributes -a and b. These flags are changed on the children of the inner
			// product itself.
			for (int i = 0; i < item.Items.Length; i++) {
				MItem itemBuffer = Simplify(item.Items[i], store);
				
                if (itemBuffer.Text == "*") {
					itemBuffer.Items[0].Negative = itemBuffer.Negative ? !itemBuffer.Items[0].Negative : itemBuffer.Items[0].Negative;
					for (int j = 0; j < itemBuffer.Items.Length; j++) {
						itemBuffer.Items[j].Inverse = itemBuffer.Inverse ? !itemBuffer.Items[j].Inverse : itemBuffer.Items[j].Inverse;
						listTransferItems.Add(itemBuffer.Items[j]);
					}
				}
				else
					listTransferItems.Add(itemBuffer);
			}
			
            item.Items = MItem.ToArrayCopy(listTransferItems); //в результате в выражении нет операторов умножения, поэтому работаем с массивом
            // Sorting happens after flattening, so the factors lifted out of inner products are
            // ordered together with the rest.
            SortOperand(ref item);
            
            MItem res = null;

			// Same greedy merge as for sums, but with the * operator of MItem. A product whose
			// Text is not '*' means the pair combined, and the absorbed factor is removed while
			// inner stays in place. For 2, 3, x, if * folds 2 and 3 into 6, the result is 6 * x.
			for (int outer = 0; outer < item.Items.Length; outer++) {
				MItem buff = item.Items[outer];
				MItem mul;

                for (int inner = outer + 1; inner < item.Items.Length; ) {
					mul = buff * item.Items[inner];
					if (mul.Text != "*") {
						buff = mul;
						item.Items = MItem.ItemsRemoveAt(item.Items, inner); //выполнено перемещение элемента
					}
					else
						inner++; //переход к следующему элементу
				}
                
                if (ReferenceEquals(res, null))
					res = buff;
				else
					res *= buff;
			}
			
            // When several factors remain, the final product is sorted once more, because the
            // merges can change the shapes of the factors.
            if (res.Text == "*")
				SortOperand(ref res);

			return res;
		}

		/// <summary>
		/// Simplifies the base and the exponent, then combines them with the ^ operator of MItem.
		/// When that operator returns something other than a '^' node, such as a number or a
		/// product, the new tree gets one more Simplify pass; a '^' node is returned as it stands.
		/// </summary>
		static MItem SimplifyForOperatorPower(MItem item, Store store) {
            MItem res = Simplify(item[0], store) ^ Simplify(item[1], store);
			if (res.Type != TermType.Operator || res.Text != "^")
				res = Simplify(res, store);
			return res;
		}
        
		/// <summary>
		/// A numeric argument is cast to long, so 4.7 is treated as 4, and negative values throw
		/// ArgumentMustBeUnsignedInteger. The product 2 * 3 * ... * n is formed in double, so 0 and
		/// 1 give 1, 5 gives 120, and from 171 on the double overflows to infinity. A non-numeric
		/// argument without variables throws the same error, and one with a variable stays a '!'
		/// node.
		/// </summary>
		static MItem SimplifyFactorial(MItem item, Store store) {
			MItem res = Simplify(item[0], store);
			if (res.IsNumber()) {
				double val = (long)res.ToNumber();
				if (val < 0)
					throw new EvaluationException(Error.ArgumentMustBeUnsignedInteger);

				double factorial = 1;
				for (int i = 2; i <= val; i++)
					factorial *= i;

                return new MItem(MathMethods.LongNumberSystem(factorial));
			}
			if (!res.ContainsVariable())
				throw new EvaluationException(Error.ArgumentMustBeUnsignedInteger);
            return new MItem(new MItem[] { res }, "!", TermType.Operator, TermOrigin.Constant);
		}
        
        /// <summary>
        /// Dispatches an operator node by its Text, sending sums, products, powers and factorials
        /// to their helpers. The '†' operator needs both operands to simplify to matrices, returns
        /// their VMultiplication, and otherwise throws BothItemMustBeMatrix. Comparisons evaluate
        /// to 1 or Constants.Zero once both sides simplify to numbers. If either side does not, the
        /// node itself is returned with its operands replaced by their simplified forms. Any other
        /// operator gets its children simplified in place and is otherwise returned unchanged.
        /// </summary>
        static MItem SimplifyOperator(MItem item, Store store) {
            MItem result;

            switch (item.Text) {
                #region operators
                #region Plus & Multiplication
                case "+":
                    result = SimplifyForOperatorPlus(item, store);
                    break;
                case "*":
                    result = SimplifyForOperatorMultiplication(item, store);
                    break;
                #endregion
                
                case "^":
                    result = SimplifyForOperatorPower(item, store);
                    break;

                case "!":
                    result = SimplifyFactorial(item, store);
                    break;
                case "†":
						MItem m1 = Simplify(item[0], store);
						MItem m2 = Simplify(item[1], store);

						if (m1 is MMatrix && m2 is MMatrix) {
							result = ((MMatrix)m1).VMultiplication((MMatrix)m2);
							break;
						}
					throw new EvaluationException(Error.BothItemMustBeMatrix);

				#region logic operators
                // ≡ and ≠ compare with the == operator of MItem, while the ordering comparisons
                // below compare the ToNumber values as doubles, so 2 < 3 gives 1.
                case "≡":
                    {
                        item[0] = Simplify(item[0], store);
                        item[1] = Simplify(item[1], store);
                        if(!item[0].IsNumber() || !item[1].IsNumber())
                        {
                            result = item;
                            break;
                        }
                        result = (item[0] == item[1]? (MItem)1: Constants.Zero);      
                        break;
                    }
                case "≠":
                    {
                        item[0] = Simplify(item[0], store);
                        item[1] = Simplify(item[1], store);
                        if (!item[0].IsNumber() || !item[1].IsNumber())
                        {
                            result = item;
                            break;
                        }
                        result = (item[0] == item[1] ? Constants.Zero : (MItem)1);
                        break;
                    }
                case "≤":
                    {
                        item[0] = Simplify(item[0], store);
                        item[1] = Simplify(item[1], store);
                        if (!item[0].IsNumber() || !item[1].IsNumber())
                        {
                            result = item;
                            break;
                        }
                        result = (item[0].ToNumber()<=item[1].ToNumber() ? (MItem)1 : Constants.Zero);
                        break;
                    }
                case "<":
                    {
                        item[0] = Simplify(item[0], store);
                        item[1] = Simplify(item[1], store);
                        if (!item[0].IsNumber() || !item[1].IsNumber())
                        {
                            result = item;
                            break;
                        }
                        result = (item[0].ToNumber()< item[1].ToNumber() ? (MItem)1 : Constants.Zero);
                        break;
                    }
                case "≥":
                    {
                        item[0] = Simplify(item[0], store);
                        item[1] = Simplify(item[1], store);
                        if (!item[0].IsNumber() || !item[1].IsNumber())
                        {
                            result = item;
                            break;
                        }
                        result = (item[0].ToNumber() >= item[1].ToNumber() ? (MItem)1 : Constants.Zero);
                        break;
                    }
                case ">":
                    {
                        item[0] = Simplify(item[0], store);
                        item[1] = Simplify(item[1], store);
                        if (!item[0].IsNumber() || !item[1].IsNumber())
                        {
                            result = item;
                            break;
                        }
                        result = (item[0].ToNumber() > item[1].ToNumber() ? (MItem)1 : Constants.Zero);
                        break;
                    }
                #endregion
                #endregion // end operators

                default:
                    for (int i = 0, n= item.Items.Length; i <n;i++ ) 
                        item[i] = Simplify(item[i], store);
                    
                    result = item;
                    break;
            }
            // The operator's own inverse and sign are applied after its operands are simplified.
            // Inverse is toggled rather than copied, so an inverted operand of an inverted node
            // cancels out; a node that is kept as it is has them already.
            result.Inverse = item.Inverse && (object)result != (object)item ? !result.Inverse : result.Inverse;
            if (item.Negative && (object)result != (object)item)
                result = -result;

            return result;
        }

        /// <summary>
        /// Dispatches a function node by its Text and argument count. The arguments are usually
        /// simplified first and then passed to the folding helper of the same name. The inverse
        /// flag of the node is then combined with that of the result, and the sign of the node is
        /// applied on top of whatever the helper returned.
        /// </summary>
        static MItem SimplifyFunction(MItem item, Store store) {
			MItem result;

			#region functions

			if (item.Text == Function.Ln && item.Items.Length == 1) {
				result = Ln(Simplify(item[0], store));
			}
			else if (item.Text == Function.Lg && item.Items.Length == 1) {
				result = Lg(Simplify(item[0], store));
			}
			else if (item.Text == Function.Log && item.Items.Length == 2) {
				result = Log(Simplify(item[0], store), Simplify(item[1], store));
			}
			else if (item.Text == Function.Abs && item.Items.Length == 1) {
				result = Abs(Simplify(item[0], store));
			}
			else if (item.Text == Function.Mod && item.Items.Length == 2) {
				result = Mod(Simplify(item[0], store), Simplify(item[1], store));
			}
			else if (item.Text == Function.Trunc && item.Items.Length == 1) {
				result = Trunc(Simplify(item[0], store));
			}
			else if (item.Text == Function.Round && item.Items.Length == 2) {
				result = Round(Simplify(item[0], store), Simplify(item[1], store));
			}
			else if (item.Text == Function.Sin && item.Items.Length == 1) {
				// Sin, cos, tg and ctg go through their table and identity helpers.
				result = SimplifySin(Simplify(item[0], store));
			}
			else if (item.Text == Function.Cos && item.Items.Length == 1) {
				result = SimplifyCos(Simplify(item[0], store));
			}
			else if (item.Text == Function.Sec && item.Items.Length == 1) {
				// Sec and cosec are rewritten as 1/cos and 1/sin of the simplified argument, with
				// no table lookup.
				result = (MItem)1 / Cos(Simplify(item[0], store));
			}
			else if (item.Text == Function.Cosec && item.Items.Length == 1) {
				result = (MItem)1 / Sin(Simplify(item[0], store));
			}
			else if (item.Text == Function.Tg && item.Items.Length == 1) {
				result = SimplifyTg(Simplify(item[0], store));
			}
			else if (item.Text == Function.Ctg && item.Items.Length == 1) {
				result = SimplifyCtg(Simplify(item[0], store));
			}
			else if (item.Text == Function.Arcsin && item.Items.Length == 1) {
				result = SimplifyArcSin(Simplify(item[0], store));
			}
			else if (item.Text == Function.Arccos && item.Items.Length == 1) {
				// Arccos and arcctg receive the argument without a Simplify pass. Arcsec and
				// arccosec receive it together with the store and simplify only the reciprocals
				// they test.
				result = SimplifyArcCos(item[0]);
			}
			else if (item.Text == Function.Arcsec && item.Items.Length == 1) {
				result = SimplifyArcSec(item[0], store);
			}
			else if (item.Text == Function.Arccosec && item.Items.Length == 1) {
				result = SimplifyArcCosec(item[0], store);
			}
			else if (item.Text == Function.Arctg && item.Items.Length == 1) {
				result = SimplifyArcTg(Simplify(item[0], store));
			}
			else if (item.Text == Function.Arcctg && item.Items.Length == 1) {
				result = SimplifyArcCtg(item[0]);
			}
			else if (item.Text == Function.Numden && item.Items.Length == 1) {
				result = Numden(Simplify(item[0], store));
			}
			else if (item.Text == Function.El && item.Items.Length == 2) {
				// The index is simplified first. An El with a literal matrix and a numeric index
				// extracts the element and then simplifies it. Otherwise the matrix argument is
				// simplified and El decides.
				MItem m1 = Simplify(item[1], store);
				if (item[0] is MMatrix && m1.IsNumber()) {
					result = Simplify(El(item[0], m1), store);
				}
				else {
					result = El(Simplify(item[0], store), m1);
				}
			}
			else if (item.Text == Function.El && item.Items.Length == 3) {
				MItem m1 = Simplify(item[1], store);
				MItem m2 = Simplify(item[2], store);
				if (item[0] is MMatrix && m1.IsNumber() && m2.IsNumber()) {
					result = Simplify(El(item[0], m1, m2), store);
				}
				else {
					result = El(Simplify(item[0], store), m1, m2);
				}
			}
			else if (item.Text == Function.Matrix && item.Items.Length == 2) {
				result = Matrix(Simplify(item[0], store), Simplify(item[1], store));
			}
			else if (item.Text == Function.Identity && item.Items.Length == 1) {
				result = Identity(Simplify(item[0], store));
			}
			else if (item.Text == Function.Diag && item.Items.Length == 1) {
				result = Diag(Simplify(item[0], store));
			}
			else if (item.Text == Function.Rows && item.Items.Length == 1) {
				// A literal matrix argument is read directly without simplification, and Cols and
				// Length below do the same.
				if (item[0] is MMatrix) {
					result = (MItem)((MMatrix)item[0]).Rows;
				}
				else {
					result = Rows(Simplify(item[0], store));
				}
			}
			else if (item.Text == Function.Cols && item.Items.Length == 1) {
				if (item[0] is MMatrix) {
					result = (MItem)((MMatrix)item[0]).Cols;
				}
				else {
					result = Cols(Simplify(item[0], store));
				}
			}
			else if (item.Text == Function.Row && item.Items.Length == 2) {
				result = Row(Simplify(item[0], store), Simplify(item[1], store));
			}
			else if (item.Text == Function.Col && item.Items.Length == 2) {
				result = Col(Simplify(item[0], store), Simplify(item[1], store));
			}
			else if (item.Text == Function.Length && item.Items.Length == 1) {
				if (item[0] is MMatrix) {
					result = (MItem)(item[0].Items.Length - 2);
				}
				else {
					result = Length(Simplify(item[0], store));
				}
			}
			else if (item.Text == Function.Invert && item.Items.Length == 1) {
				// Invert is rewritten as 1 divided by the simplified argument.
				result = (MItem)1 / Simplify(item[0], store);
			}

			else if (item.Text == Function.Submatrix && item.Items.Length == 5) {
				result = Submatrix(Simplify(item[0], store), Simplify(item[1], store),Simplify(item[2], store),
				Simplify(item[3], store), Simplify(item[4], store));
			}

			else if (item.Text == Function.Stack) {
				// Stack and Augment accept any argument count, and their arguments are simplified
				// in place before the concatenation.
				for (int i = 0, n = item.Items.Length; i < n; i++) {
					item[i] = Simplify(item[i], store);
				}
				result = Stack(item.Items);
			}
			else if (item.Text == Function.Augment) {
				for (int i = 0, n = item.Items.Length; i < n; i++) {
					item[i] = Simplify(item[i], store);
				}
				result = Augment(item.Items);
			}
			else if (item.Text == Function.Det && item.Items.Length == 1) {
				// Det, Rank, Tr and Transpose evaluate only when the simplified argument is a
				// matrix; otherwise they rebuild the node with that argument.
				item[0] = Simplify(item[0], store);
				if (item[0] is MMatrix)
					result = ((MMatrix)item[0]).Determinant();
				else
					result = MItem.Create(new MItem[1] { item[0] }, item.Text, TermType.Function, TermOrigin.Default);
			}
			else if (item.Text == Function.Rank && item.Items.Length == 1) {
				item[0] = Simplify(item[0], store);
				if (item[0] is MMatrix)
					result = ((MMatrix)item[0]).Rank();
				else
					result = MItem.Create(new MItem[1] { item[0] }, item.Text, TermType.Function, TermOrigin.Default);
			}
			else if (item.Text == Function.Tr && item.Items.Length == 1) {
				item[0] = Simplify(item[0], store);
				if (item[0] is MMatrix)
					result = ((MMatrix)item[0]).Trace();
				else
					result = MItem.Create(new MItem[1] { item[0] }, item.Text, TermType.Function, TermOrigin.Default);
			}
            
			else if (item.Text == Function.Transpose && item.Items.Length == 1) {
				item[0] = Simplify(item[0], store);
				if (item[0] is MMatrix)
					result = ((MMatrix)item[0]).Transpose();
				else
					result = MItem.Create(new MItem[1] { item[0] }, item.Text, TermType.Function, TermOrigin.Default);
			}
            
			else if (item.Text == Function.Vminor && item.Items.Length == 3) { // Vminor(A,n,m)
				// Vminor, Minor and Alg take row and column indices that are simplified and cast
				// to int, so 2.9 becomes 2. With a non-matrix first argument, the node is rebuilt
				// from the simplified argument and the simplified indices.
				item[0] = Simplify(item[0], store);
				if (item[0] is MMatrix)
					result = ((MMatrix)item[0]).VMinor((int)Simplify(item[1], store).ToNumber(), (int)Simplify(item[2], store).ToNumber());
                else {
                    result = MItem.Create(new MItem[1] { item[0] }, item.Text, TermType.Function, TermOrigin.Default);
                    result.Items = MItem.ItemsAddRange(result.Items, new MItem[] { Simplify(item[1], store) });
                    result.Items = MItem.ItemsAddRange(result.Items, new MItem[] { Simplify(item[2], store) });
                }
			}
            
			else if (item.Text == Function.Minor && item.Items.Length == 3) { // Minor(A,n,m)
				item[0] = Simplify(item[0], store);
				if (item[0] is MMatrix)
					result = ((MMatrix)item[0]).Minor((int)Simplify(item[1], store).ToNumber(), (int)Simplify(item[2], store).ToNumber());
				else {
                    result = MItem.Create(new MItem[1] { item[0] }, item.Text, TermType.Function, TermOrigin.Default);
                    result.Items = MItem.ItemsAddRange(result.Items, new MItem[] { Simplify(item[1], store) });
                    result.Items = MItem.ItemsAddRange(result.Items, new MItem[] { Simplify(item[2], store) });
                }
			}
			else if (item.Text == Function.Alg && item.Items.Length == 3) { // Alg(A,n,m)
				item[0] = Simplify(item[0], store);
				if (item[0] is MMatrix)
					result = ((MMatrix)item[0]).Alg((int)Simplify(item[1], store).ToNumber(), (int)Simplify(item[2], store).ToNumber());
				else {
                    result = MItem.Create(new MItem[1] { item[0] }, item.Text, TermType.Function, TermOrigin.Default);
                    result.Items = MItem.ItemsAddRange(result.Items, new MItem[] { Simplify(item[1], store) });
                    result.Items = MItem.ItemsAddRange(result.Items, new MItem[] { Simplify(item[2], store) });
                }
			}
			else if (item.Text == Function.Mat && item.Items.Length >= 3) {
				// A Mat node with at least three items, one element plus the two counts, becomes
				// an MMatrix built from its simplified items.
				MItem[] items = new MItem[item.Items.Length];
				for (int i = 0, n = items.Length; i < n; i++) {
					items[i] = Simplify(item[i], store);
				}
				result = new MMatrix(items, false, false);
			}

			else if (item.Text == Function.If && item.Items.Length == 3) {
				// If evaluates lazily. A condition that simplifies to 1 selects and simplifies
				// only the second argument, and 0 selects only the third. Any other condition
				// keeps an If node with all three arguments simplified, so if(2 < 3, a, b) gives
				// a.
				MItem m1 = Simplify(item[0], store);
				if (m1 == (MItem)1)
					result = Simplify(item[1], store);
				else if (m1 == Constants.Zero)
					result = Simplify(item[2], store);
				else {
                    result = MItem.Create(new MItem[3] { m1, Simplify(item[1], store), Simplify(item[2], store) }, item.Text, TermType.Function, TermOrigin.Default);
                }
			}
			else { // Неизвестная функция и массив
                // Unknown functions and arrays keep their Text and get their arguments simplified
                // into a new array.
                result = MItem.Create(new MItem[0], item.Text, TermType.Function, TermOrigin.Default);
                
                MItem[] items = new MItem[item.Items.Length];
                for (int i = 0, n = item.Items.Length; i < n; i++)
                    items[i] = Simplify(item[i], store);
                result.Items = items;                
			}
			#endregion // end functions
			
			// The inverse flag combines by exclusive or, so an inverted node whose helper returned
			// an inverted result ends up not inverted. A negated node is then negated with unary
			// minus.
			result.Inverse = item.Inverse != result.Inverse;
			if (item.Negative)
				result = -result;
            return result;
        }

		/// <summary>
		/// Simplifying by standart actions.
		/// </summary>
		static public MItem Simplify(MItem item, Store store) {
			// Core recursive simplifier. Enabled plugins implementing
			// IPluginMathSymbolicEvaluation are asked first, in list order. The first one that
			// returns true supplies the result through the ref parameter, and its Info is recorded
			// in the store as a dependency, so store must not be null when a plugin answers.
			// Otherwise Value nodes come back as the same object, operators and functions go to
			// their dispatchers, and any other Type throws.
			MItem result = null;
			bool bolFlag = false;
			foreach (PluginInfo pluginInfo in GlobalParams.plugins) {
				if (pluginInfo.Enabled && pluginInfo.Plugin is IPluginMathSymbolicEvaluation) {
					IPluginMathSymbolicEvaluation plugin = (IPluginMathSymbolicEvaluation)pluginInfo.Plugin;
					if (plugin.SymbolicEvaluation(item, ref result)) {
                        store.AddDependence(pluginInfo.Info);
						bolFlag = true;
						break;
					}
				}
			}
			if (bolFlag)
				return result;
            
			if (item.Type == TermType.Value) {
				if (item.Text == "#") // result of FOR
					throw new EvaluationException(Error.InternalError); // Не должно сюда заходить
				else
					return item;
			}

			if (item.Type == TermType.Operator) {
				if (item.Text == "$") // lazy variable
					throw new EvaluationException(Error.LazyVariableNotInitialized); 
				return SimplifyOperator(item, store);
			}
			
			if (item.Type == TermType.Function) {
				return SimplifyFunction(item, store);
			}

			throw new EvaluationException(Error.OperationNoHavedInSymbolicVersion);
		}
        #region Additionally
  		/// <summary>
  		/// Matches one subtree against a rule pattern and fills args with the wildcard bindings. A
  		/// rule Value that is not a constant, or whose Text starts with a quote, is a wildcard. If
  		/// the inverse flags agree, it binds to the item with the inverse flag removed, and a
  		/// wildcard seen before must match an equal item by the == of MItem. Signs are not compared
  		/// at a wildcard, so the bound item keeps its sign.
  		/// </summary>
  		static bool AcceptRuleIn(MItem item, MItem rule, ref Dictionary<string, MItem> args) {
			if (rule.Type == TermType.Value && 
                (rule.Origin != TermOrigin.Constant || rule.Text[0] == '\''))
				if (item.Inverse == rule.Inverse) {
					MItem buff = item.Inverse ? item.GetItemWithOptions(false, true) : item;
                    MItem matched;

                    // Repeated wildcards enforce equality: in sin(x)/cos(x), the x bound inside
                    // sin must equal the argument of cos.
                    if (args.TryGetValue(rule.Text, out matched))
						return buff == matched;
                    else
						args.Add(rule.Text, buff);

					return true;
				}
            
            // Non-wildcard nodes must agree in Type, Text, child count, inverse and sign. A
            // wildcard whose inverse flag differs also lands here and fails on the inverse
            // comparison.
            if (item.Type != rule.Type || item.Text != rule.Text || 
                item.Items.Length != rule.Items.Length || 
                item.Inverse != rule.Inverse || item.Negative != rule.Negative)
				return false;

			// Children are matched from the last to the first. Bindings made before a later child
			// fails stay in args, and AcceptRule clears the table on failure.
			for (int i = item.Items.Length - 1; i >= 0; i--)
				if (!AcceptRuleIn(item.Items[i], rule.Items[i], ref args))
					return false;

			return true;
		}
        
        /// <summary>
        /// Substitutes bindings into a copy of a rule output. A Value whose Text is a bound name is
        /// replaced by a new MItem made from the bound subtree, with the sign and inverse of the
        /// placeholder toggled on top. Other nodes recurse into their children through ref, so an
        /// nthroot output with x bound to y+1 and b bound to 3 becomes the nthroot of y+1 with
        /// index 3.
        /// </summary>
        static void AcceptRuleOut(Dictionary<string, MItem> args, ref MItem result) {
			if (result.Type == TermType.Value) {
				foreach (var _arg in args) {
					if (result.Text == _arg.Key) {
                        bool negative = result.Negative, inverse = result.Inverse;
						result = new MItem(_arg.Value);
						if (negative) result.Negative = !result.Negative;
						if (inverse) result.Inverse = !result.Inverse;
						return;
					}
				}
			}
			else
				for (int i = result.Items.Length - 1; i >= 0; i--)
					AcceptRuleOut(args, ref result.Items[i]);
		}
        
        /// <summary>
        /// Applies one rewrite rule throughout a tree. At the top, the type, text and child count
        /// must match ruleIn, and then each child is matched. On a match, the result is a new MItem
        /// from ruleOut with the sign and inverse of the item toggled onto it and the bindings
        /// substituted. The rule is then applied to each child of the result, so rewrites happen at
        /// every depth, including inside a freshly built output.
        /// </summary>
        public static MItem AcceptRule(MItem item, MItem ruleIn, MItem ruleOut) {
			MItem result = item;

			if (item.Type == ruleIn.Type && item.Text == ruleIn.Text &&
					item.Items.Length == ruleIn.Items.Length) {
				Dictionary<string, MItem> args = new Dictionary<string, MItem>();
				for (int i = ruleIn.Items.Length - 1; i >= 0; i--) {
					if (!AcceptRuleIn(item.Items[i], ruleIn.Items[i], ref args)) {
						args.Clear();
						break;
					}
				}
				// A match is recognized only by a non-empty binding table, so a pattern without
				// wildcards never fires.
				if (args.Count > 0) {
					result = new MItem(ruleOut);
					if (item.Negative)
						result.Negative = !result.Negative;
					if (item.Inverse)
						result.Inverse = !result.Inverse;
					AcceptRuleOut(args, ref result);
				}
			}
			// When no rule fires at the top, result is item itself, and the rewritten children are
			// written back into the tree of the caller.
			for (int i = result.Items.Length - 1; i >= 0; i--)
				result[i] = AcceptRule(result[i], ruleIn, ruleOut);
			return result;
		}
			
		#endregion
       
        /// <summary>
        /// Selects which pipeline applies a rule: Direct rules only in DirectActions (ruleIn to
        /// ruleOut), Inverse rules only in InverseActions (ruleOut back to ruleIn), and Both in
        /// each.
        /// </summary>
        public enum RuleType {
			Direct,
			Inverse,
			Both
		}
		
        /// <summary>
        /// Pairs a pattern with its replacement and its direction. It holds strings while the rules
        /// are written and parsed MItem trees once they are converted.
        /// </summary>
        public class RuleParams<T> {
			public T ruleIn;
			public T ruleOut;
            public RuleType type;
			public RuleParams(T ruleIn, T ruleOut, RuleType type) {
				this.ruleIn = ruleIn;
				this.ruleOut = ruleOut;
				this.type = type;
			}
		}
		
        /// <summary>
        /// Cache for Rules, built on first read and kept in this static field. Later changes to the
        /// separator or decimal settings do not rebuild it.
        /// </summary>
        static List<RuleParams<MItem>> rules;
		public static List<RuleParams<MItem>> Rules {
			get {
				if (rules == null) {
					// The argument separator comes from GlobalParams, so the multi-argument rule
					// strings parse under the settings current when the cache is built.
					string function_args = GlobalParams.ArgumentsSeparator.ToString();
					var _rules = new List<RuleParams<string>>();
					// Order matters here. The 1/2 rule comes before the general 1/b rule, so
					// DirectActions turns x^{1/2} into sqrt(x), and by the time the nthroot rule
					// runs no such power is left for it to match.
					_rules.Add(new RuleParams<string>("x^{1/2}", "sqrt(x)", RuleType.Both));
					_rules.Add(new RuleParams<string>("x^{1/b}", "nthroot(x" + function_args + "b)", RuleType.Both));
					// The two sys rules are Inverse only. InverseActions expands x±y and x%y into
					// sys nodes holding two expressions and the counts 2 and 1, and DirectActions
					// never folds them back.
					_rules.Add(new RuleParams<string>("sys(x+y"+ function_args+"x-y"+ function_args+"2"+ function_args+"1)", "x±y", RuleType.Inverse));
					_rules.Add(new RuleParams<string>("sys(x-y"+ function_args+"x+y"+ function_args+"2"+ function_args+"1)", "x%y", RuleType.Inverse));
					// The trigonometric quotient and product rules are Direct only, so they
					// shorten results after simplification and are never undone before it.
					_rules.Add(new RuleParams<string>("sin(x)/cos(x)", Function.Tg + "(x)", RuleType.Direct));
					_rules.Add(new RuleParams<string>("cos(x)/sin(x)", Function.Ctg + "(x)", RuleType.Direct));
					_rules.Add(new RuleParams<string>("sin(x)*" + Function.Ctg + "(x)", Function.Cos + "(x)", RuleType.Direct));
					_rules.Add(new RuleParams<string>("cos(x)*" + Function.Tg + "(x)", Function.Sin + "(x)", RuleType.Direct));
					_rules.Add(new RuleParams<string>(Function.Tg + "(x)*" + Function.Ctg + "(x)", "1", RuleType.Direct));
					_rules.Add(new RuleParams<string>(Function.Ctg + "(x)*" + Function.Tg + "(x)", "1", RuleType.Direct));

					var _rules_2 = new List<RuleParams<MItem>>();
					// Each string is turned into standard terms, its decimal symbols are
					// corrected, and it is converted to MItem, prepared and simplified. The
					// patterns therefore take the same simplified shape as the trees they are
					// matched against. A fresh Store is used for each Simplify, so dependencies
					// recorded while building the rules are discarded.
					foreach (var _rule in _rules) {
						Term[] Terms = TalviMex.Manager.Converter.ToTermsStandard(_rule.ruleIn);
						TalviMex.Manager.Converter.CorrectExpressionTerms(ref Terms, GlobalParams.DecimalSymbolStandard, GlobalParams.DecimalSymbol);
						MItem item_rule = Converter.ToMItem(Terms);
						item_rule = Expansion.Prepare(ref item_rule);
						item_rule = Simplify(item_rule, new Store());

						Terms = TalviMex.Manager.Converter.ToTermsStandard(_rule.ruleOut);
						TalviMex.Manager.Converter.CorrectExpressionTerms(ref Terms, GlobalParams.DecimalSymbolStandard, GlobalParams.DecimalSymbol);
						MItem item_2 = Converter.ToMItem(Terms);
						item_2 = Expansion.Prepare(ref item_2);
						item_2 = Simplify(item_2, new Store());

						_rules_2.Add(new RuleParams<MItem>(item_rule,item_2, _rule.type));
					}
					rules = _rules_2;
				}
				return rules;
			}
		}
		
        /// <summary>
        /// Applies every rule that is not Direct with its sides swapped, matching ruleOut and
        /// producing ruleIn, so sqrt(y) becomes y^{1/2} before simplification. The rules run one
        /// after another in list order over the whole tree.
        /// </summary>
        public static MItem InverseActions(MItem item) {
			MItem result = item;
			foreach (var _rule in Rules)
				if (_rule.type != RuleType.Direct) {
					result = AcceptRule(result, _rule.ruleOut, _rule.ruleIn);
				}
			return result;
		}

		/// <summary>
		/// Applies every rule that is not Inverse, from ruleIn to ruleOut, restoring compact forms
		/// such as sqrt and tg after simplification or differentiation.
		/// </summary>
		public static MItem DirectActions(MItem item) {
			MItem result = item;
            foreach (var _rule in Rules)
				if (_rule.type != RuleType.Inverse) {
					result = AcceptRule(result, _rule.ruleIn, _rule.ruleOut);
				}
			return result;
		}
		/// <summary>
		/// Simplification pipeline: Prepare, undo the compact forms with InverseActions, Simplify,
		/// then restore them with DirectActions. It is the same order as DifferentiateEx without
		/// the derivative.
		/// </summary>
		public static MItem SimplifyEx(MItem value, Store store) {
			value = Expansion.Prepare(ref value);
			value = InverseActions(value);
			value = Simplify(value, store);
			value = DirectActions(value);
			return value;
		}
		
	}
}
