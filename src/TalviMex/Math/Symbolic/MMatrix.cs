/*
 * Represents a matrix as a symbolic item whose element list holds the entries in row-major order
 * followed by the row and column counts, and implements addition, multiplication, integer powers,
 * cross product, transpose, trace, determinant, minors, cofactors, rank and inverse over those
 * items. A Negative flag on the matrix acts as a sign on all its entries, and an Inverse flag
 * marks a matrix that products and powers replace with GetInverse before using it. Determinant,
 * minors, cofactors and rank run through Make, a fraction-free Gaussian elimination that leaves
 * its results in the det, detrev and rank fields, so each public wrapper reads them right after
 * the call. GetInverse instead factors the matrix with the row-pivoted LU routines rmatrixlu and
 * rmatrixlu2, then inverts the factors with rmatrixluinverse and rmatrixtrinverse.
 */
using TalviMex.Manager;
using System;
namespace TalviMex.Math.Symbolic
{
	public class MMatrix : MItem
	{
		/// <summary>
		/// Column width of each panel in the blocked LU of rmatrixlu; factorizations whose smaller
		/// dimension is at most this go straight to rmatrixlu2.
		/// </summary>
		public const int lunb = 8;
		/// <summary>
		/// Product of the scale factors and sign flips that Make's elimination applied to rows; the
		/// diagonal product is divided by it at the end.
		/// </summary>
		private MItem detrev;
		/// <summary>
		/// Result slot of Make for Determinant, Minor and Cofactor; it is reset on every Make call.
		/// </summary>
		private MItem det;
		/// <summary>
		/// Count of rows with a nonzero entry after Make's rank elimination.
		/// </summary>
		private int rank;
		/// <summary>
		/// The row count sits in the next-to-last element and the column count in the last one,
		/// both stored as numbers by the sizing constructor.
		/// </summary>
		public int Rows
		{
			get
			{
				return (int)this[this.Items.Length - 2].ToNumber();
			}
		}
		public int Cols
		{
			get
			{
				return (int)this[this.Items.Length - 1].ToNumber();
			}
		}
		/// <summary>
		/// Maps a zero-based row and column to the flat row-major index; in a 2x3 matrix, [1, 2]
		/// reads element 2 + 1 * 3 = 5. Row and col are not checked against the size.
		/// </summary>
		public MItem this[int row, int col]
		{
			get
			{
				return this[col + row * this.Cols];
			}
			set
			{
				this[col + row * this.Cols] = value;
			}
		}
		public MMatrix(MItem value) : base(value)
		{
		}
		/// <summary>
		/// Allocates rows*cols element slots plus two for the sizes; the entries start as null
		/// until the caller fills them.
		/// </summary>
		public MMatrix(bool negative, bool inverse, int rows, int cols) : this(new MItem[rows * cols + 2], negative, inverse)
		{
			this.items[rows * cols] = (MItem)(double)rows;
			this.items[rows * cols + 1] = (MItem)(double)cols;
		}
		public MMatrix(MItem[] items, bool negative, bool inverse) : base(items, TalviMex.Manager.Function.Mat, TermType.Function, TermOrigin.Input, negative, inverse)
		{
		}
		/// <summary>
		/// Element-wise sum of two equal-sized matrices. Signs are handled through the flags: the
		/// result is flagged negative only when both operands are, and when exactly one is negative
		/// its elements are subtracted from the other's. Each loop starts at Length - 3 so the two
		/// trailing size slots are never touched.
		/// </summary>
		public static MItem operator +(MMatrix c1, MMatrix c2)
		{
			if (c1.Rows != c2.Rows || c1.Cols != c2.Cols)
			{
				throw new EvaluationException(Error.MATRIX_SIZE);
			}
			MMatrix result = new MMatrix(c1.Negative && c2.Negative, false, c1.Rows, c1.Cols);
			if (c1.Negative == c2.Negative)
			{
				for (int i = c1.Items.Length - 3; i >= 0; i--)
				{
					result[i] = c1[i] + c2[i];
				}
			}
			else
			{
				if (c2.Negative)
				{
					for (int i = c1.Items.Length - 3; i >= 0; i--)
					{
						result[i] = c1[i] - c2[i];
					}
				}
				else
				{
					if (c1.Negative)
					{
						for (int i = c1.Items.Length - 3; i >= 0; i--)
						{
							result[i] = c2[i] - c1[i];
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Adds the scalar to every element, with the same sign handling as the matrix sum: when
		/// exactly one side is negative, that side is subtracted from the other.
		/// </summary>
		public static MItem operator +(MItem c1, MMatrix c2)
		{
			MMatrix result = new MMatrix(c1.Negative && c2.Negative, false, c2.Rows, c2.Cols);
			if (c1.Negative == c2.Negative)
			{
				for (int i = c2.Items.Length - 3; i >= 0; i--)
				{
					result[i] = c1.GetItemWithOptions(true, false) + c2[i];
				}
			}
			else
			{
				if (c2.Negative)
				{
					for (int i = c2.Items.Length - 3; i >= 0; i--)
					{
						result[i] = c1 - c2[i];
					}
				}
				else
				{
					if (c1.Negative)
					{
						for (int i = c2.Items.Length - 3; i >= 0; i--)
						{
							result[i] = c2[i] - c1.GetItemWithOptions(true, false);
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Mirror of the scalar-plus-matrix case, with the scalar on the right.
		/// </summary>
		public static MItem operator +(MMatrix c1, MItem c2)
		{
			MMatrix result = new MMatrix(c1.Negative && c2.Negative, false, c1.Rows, c1.Cols);
			if (c1.Negative == c2.Negative)
			{
				for (int i = c1.Items.Length - 3; i >= 0; i--)
				{
					result[i] = c1[i] + c2.GetItemWithOptions(true, false);
				}
			}
			else
			{
				if (c2.Negative)
				{
					for (int i = c1.Items.Length - 3; i >= 0; i--)
					{
						result[i] = c1[i] - c2.GetItemWithOptions(true, false);
					}
				}
				else
				{
					if (c1.Negative)
					{
						for (int i = c1.Items.Length - 3; i >= 0; i--)
						{
							result[i] = c2 - c1[i];
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Operands flagged as inverse are replaced by their inverse first. Two column vectors of
		/// equal length give their dot product as a scalar. Otherwise an ordinary row-by-column
		/// product is built (2x3 times 3x1 gives 2x1), and any other size pairing throws.
		/// </summary>
		public static MItem operator *(MMatrix c11, MMatrix c22)
		{
			MMatrix left;
			if (c11.Inverse)
			{
				left = c11.GetInverse();
			}
			else
			{
				left = c11;
			}
			MMatrix right;
			if (c22.Inverse)
			{
				right = c22.GetInverse();
			}
			else
			{
				right = c22;
			}
			if (right.Cols == 1 && left.Cols == 1 && right.Rows == left.Rows)
			{
				MItem sum = 0.0;
				for (int i = 0; i < c11.Rows; i++)
				{
					sum += left[i, 0] * right[i, 0];
				}
				// One negative operand makes the dot product negative; two cancel.
				if (left.Negative != right.Negative)
				{
					sum = -sum;
				}
				return sum;
			}
			if (left.Cols == right.Rows)
			{
				// The product is flagged negative when exactly one factor is, so the entries
				// themselves are computed from the unsigned elements.
				MMatrix product = new MMatrix(left.Negative != right.Negative, false, left.Rows, right.Cols);
				for (int j = 0; j < product.Cols; j++)
				{
					for (int i = 0; i < product.Rows; i++)
					{
						// Reset before accumulating, because the new matrix's element slots start
						// empty.
						product[i, j] = 0.0;
						for (int k = 0; k < left.Cols; k++)
						{
							product[i, j] = product[i, j] + left[i, k] * right[k, j];
						}
					}
				}
				return product;
			}
			throw new EvaluationException(Error.MATRIX_INVALID_PRODUCT);
		}
		/// <summary>
		/// Multiplies every element by the scalar. The result is left unflagged, and each entry's
		/// own Negative is flipped when the source is negative, so the sign moves into the entries.
		/// </summary>
		public static MItem operator *(MItem c1, MMatrix c22)
		{
			MMatrix source;
			if (c22.Inverse)
			{
				source = c22.GetInverse();
			}
			else
			{
				source = c22;
			}
			MMatrix result = new MMatrix(false, false, source.Rows, source.Cols);
			for (int i = 0; i < result.Cols; i++)
			{
				for (int j = 0; j < result.Rows; j++)
				{
					result[j, i] = c1 * source[j, i];
					result[j, i].Negative = (source.Negative ? (!result[j, i].Negative) : result[j, i].Negative);
				}
			}
			return result;
		}
		/// <summary>
		/// Same as the scalar-on-the-left product, with the scalar multiplied on the right of each
		/// entry.
		/// </summary>
		public static MItem operator *(MMatrix c11, MItem c2)
		{
			MMatrix source;
			if (c11.Inverse)
			{
				source = c11.GetInverse();
			}
			else
			{
				source = c11;
			}
			MMatrix result = new MMatrix(false, false, source.Rows, source.Cols);
			for (int i = 0; i < result.Cols; i++)
			{
				for (int j = 0; j < result.Rows; j++)
				{
					result[j, i] = source[j, i] * c2;
					result[j, i].Negative = (source.Negative ? (!result[j, i].Negative) : result[j, i].Negative);
				}
			}
			return result;
		}
		/// <summary>
		/// Only whole-number exponents are accepted; a symbolic exponent or a fraction such as 2.5
		/// throws MATRIX_POW.
		/// </summary>
		public static MItem operator ^(MMatrix c1, MItem c2)
		{
			if (!c2.IsNumber() || c2.ToNumber() % 1 != 0)
			{
				throw new EvaluationException(Error.MATRIX_POW);
			}
			double power = c2.ToNumber();
			if (power == 0.0)
			{
				// Power zero yields ones where the column index equals the row index and zeros
				// elsewhere, in the matrix's own size; i is the column and j the row in the flat
				// index i + j * Cols.
				MMatrix identity = new MMatrix(false, false, c1.Rows, c1.Cols);
				for (int i = 0; i < c1.Cols; i++)
				{
					for (int j = 0; j < c1.Rows; j++)
					{
						if (i == j)
						{
							identity[i + j * c1.Cols] = 1.0;
						}
						else
						{
							identity[i + j * c1.Cols] = 0.0;
						}
					}
				}
				return identity;
			}
			MMatrix baseMatrix;
			// Negative powers multiply the inverse |power| times; a matrix marked as inverse
			// swaps the two. The inverse's own flags are left to the odd-power rule below.
			if ((power < 0.0) != c1.Inverse)
			{
				baseMatrix = new MMatrix(c1.GetInverse().items, false, false);
			}
			else
			{
				baseMatrix = new MMatrix(c1.items, false, false);
			}
			// Starts from one copy of the base and multiplies in |power| - 1 more, so power -3
			// multiplies the inverse by itself twice more.
			MItem result = new MMatrix(baseMatrix.items, false, false);
			for (int i = 1; (double)i < System.Math.Abs(power); i++)
			{
				result *= (MItem)baseMatrix;
			}
			// An odd power carries the original matrix's sign, since (-A)^3 = -(A^3); even powers
			// keep whatever sign the products give.
			if (power % 2.0 != 0.0)
			{
				result.Negative = c1.Negative;
			}
			return result;
		}
		/// <summary>
		/// Cross product of two 3x1 column vectors; any other shape throws MATRIX_WRONG_VMULT.
		/// </summary>
		public MMatrix VMultiplication(MMatrix value)
		{
			if (this.Rows == 3 && this.Cols == 1 && value.Rows == 3 && value.Cols == 1)
			{
				MMatrix result = new MMatrix(false, false, 3, 1);
				MMatrix first;
				MMatrix second;
				// The result is unflagged. When exactly one operand is negative, the operands are
				// swapped instead, which uses a x b = -(b x a) to negate the cross product.
				if (this.negative != value.Negative)
				{
					second = this;
					first = value;
				}
				else
				{
					first = this;
					second = value;
				}
				result[0] = first[1, 0] * second[2, 0] - first[2, 0] * second[1, 0];
				result[1] = first[2, 0] * second[0, 0] - first[0, 0] * second[2, 0];
				result[2] = first[0, 0] * second[1, 0] - first[1, 0] * second[0, 0];
				return result;
			}
			throw new EvaluationException(Error.MATRIX_WRONG_VMULT);
		}
		/// <summary>
		/// Builds a cols x rows matrix whose flat slots are filled in order while the source is
		/// walked column by column, so source column c becomes result row c. Elements that are
		/// matrices are transposed too, and the negative flag is kept.
		/// </summary>
		public MMatrix Transpose()
		{
			int rows = this.Rows;
			int cols = this.Cols;
			MMatrix result = new MMatrix(this.negative, false, cols, rows);
			int col = 0;
			int index = 0;
			while (col < cols)
			{
				for (int i = 0; i < rows; i++)
				{
					result[index++] = ((this[col + i * cols] is MMatrix) ? ((MMatrix)this[col + i * cols]).Transpose() : this[col + i * cols]);
				}
				col++;
			}
			return result;
		}
		/// <summary>
		/// Non-square input throws the same MATRIX_WRONG_DET error that Make uses.
		/// </summary>
		public MItem Trace()
		{
			if (this.Rows != this.Cols)
			{
				throw new EvaluationException(Error.MATRIX_WRONG_DET);
			}
			// The first diagonal entry seeds the sum, so a 1x1 matrix returns its single element.
			MItem sum = this[0, 0];
			for (int i = 1; i < this.Rows; i++)
			{
				sum += this[i, i];
			}
			// On a new item, so that the matrix's own element is left as it is.
			if (this.Negative)
			{
				sum = -sum;
			}
			return sum;
		}
		/// <summary>
		/// A matrix with more rows than columns is transposed first, so Make's elimination always
		/// runs on a matrix at least as wide as it is tall; transposing does not change the rank.
		/// </summary>
		public MItem Rank()
		{
			if (this.Rows > this.Cols)
			{
				return this.Transpose().Rank();
			}
			else
			{
				this.Make(TalviMex.Manager.Function.Rank, 0, 0);
			}
			return (MItem)(double)this.rank;
		}
		/// <summary>
		/// Make returns null for determinant work; the value is picked up from the det field it
		/// sets.
		/// </summary>
		public MItem Determinant()
		{
			this.Make(TalviMex.Manager.Function.Det, 0, 0);
			return this.det;
		}
		/// <summary>
		/// Row and col are one-based; Make removes that row and column and returns the remaining
		/// submatrix.
		/// </summary>
		public MMatrix VMinor(int row, int col)
		{
			return this.Make(TalviMex.Manager.Function.Vminor, row, col);
		}
		/// <summary>
		/// The minor is the determinant of the submatrix left after removing the one-based row and
		/// column.
		/// </summary>
		public MItem Minor(int row, int col)
		{
			this.Make(TalviMex.Manager.Function.Minor, row, col);
			return this.det;
		}
		/// <summary>
		/// Same as Minor, but Make seeds det with (-1)^(row+col), so for row 1, col 2 the minor is
		/// negated.
		/// </summary>
		public MItem Cofactor(int row, int col)
		{
			this.Make(TalviMex.Manager.Function.Alg, row, col);
			return this.det;
		}
		/// <summary>
		/// Shared elimination engine. The action string selects the task. det, detrev and rank are
		/// reset first, so each public wrapper must read them right after this call.
		/// </summary>
		private MMatrix Make(string action, int row, int col)
		{
			this.detrev = (MItem)1.0;
			this.det = (MItem)1.0;
			this.rank = 1;
			if (action == TalviMex.Manager.Function.Det || action == TalviMex.Manager.Function.Alg || action == TalviMex.Manager.Function.Vminor || action == TalviMex.Manager.Function.Minor || action == TalviMex.Manager.Function.Invert)
			{
				if (this.Rows != this.Cols)
				{
					throw new EvaluationException(Error.MATRIX_WRONG_DET);
				}
			}
			int rows = this.Rows;
			int cols = this.Cols;
			// Inversion works on the matrix augmented with an identity block, so it needs twice as
			// many columns.
			if (action == TalviMex.Manager.Function.Invert)
			{
				cols *= 2;
			}
			if (action == TalviMex.Manager.Function.Vminor || action == TalviMex.Manager.Function.Minor || action == TalviMex.Manager.Function.Alg)
			{
				cols--;
				rows--;
			}
			MMatrix work = new MMatrix(false, false, rows, cols);
			MMatrix copy = new MMatrix(false, false, rows, cols);
			MMatrix result = new MMatrix(false, false, 1, 1);
			if (action == TalviMex.Manager.Function.Vminor || action == TalviMex.Manager.Function.Minor || action == TalviMex.Manager.Function.Alg)
			{
				if (this.Rows < row || this.Cols < col || row < 1 || col < 1)
				{
					throw new EvaluationException(Error.MATRIX_INVALID_ROW_COL);
				}
				if (this.Rows < 2 && this.Cols < 2)
				{
					throw new EvaluationException(Error.MATRIX_INVALID_MINOR);
				}
				if (action == TalviMex.Manager.Function.Alg)
				{
					// Seeds the cofactor's sign; the diagonal product is later multiplied into
					// this value.
					this.det = (MItem)(double)(((row + col) % 2 == 0) ? 1 : -1);
				}
				int targetRow = 0;
				int targetCol = 0;
				// Walks every source column and row, skipping the removed ones (converted from
				// one-based), while targetRow and targetCol advance only on kept entries.
				int i = 0;
				while (i < cols + 1)
				{
					targetRow = 0;
					if (i != col - 1)
					{
						for (int j = 0; j < rows + 1; j++)
						{
							if (j != row - 1)
							{
								work[targetRow, targetCol] = (copy[targetRow, targetCol] = this[j, i]);
								targetRow++;
							}
						}
						targetCol++;
					}
					i++;
				}
				// For VMinor the submatrix itself is the answer, and it carries over the matrix's
				// sign.
				if (action == TalviMex.Manager.Function.Vminor)
				{
					if (this.negative)
					{
						work.negative = !work.negative;
					}
					return work;
				}
				// Minor and cofactor continue as a determinant of the submatrix.
				action = TalviMex.Manager.Function.Det;
			}
			else if (action == TalviMex.Manager.Function.Rank)
			{
				for (int k = 0; k < cols; k++)
				{
					for (int l = 0; l < rows; l++)
					{
						work[l, k] = (copy[l, k] = this[l, k]);
					}
				}
			}
			else
			{
				for (int k = 0; k < cols; k++)
				{
					for (int l = 0; l < rows; l++)
					{
						// The left half copies the source. In the right half a 1 goes where the
						// column is rows + row, which builds the identity block. For a
						// determinant, cols equals rows, so only the copy branch runs.
						if (k < rows)
						{
							work[l, k] = (copy[l, k] = this[l, k]);
						}
						else
						{
							if (k == rows + l)
							{
								work[l, k] = (copy[l, k] = 1.0);
							}
							else
							{
								work[l, k] = (copy[l, k] = 0.0);
							}
						}
					}
				}
			}
			// Forward elimination below the diagonal. work is the matrix being reduced, and copy
			// is its snapshot from before the current row update, which Gauss and the row swap
			// read. Zero tests compare the item's string form with "0", so they also apply to
			// symbolic entries.
			for (int k = 0; k < rows; k++)
			{
				for (int m = k + 1; m < rows; m++)
				{
					if (copy[m, k].ToString() != "0")
					{
						// Zero pivot: column k is searched from the bottom row upward for a
						// nonzero entry, and that row is swapped with row k.
						if (work[k, k].ToString() == "0")
						{
							for (int n = 0; n < rows - k; n++)
							{
								if (work[rows - 1 - n, k].ToString() != "0")
								{
									for (int i = 0; i < cols; i++)
									{
										// Reading both rows from copy lets the swap write work
										// without a temporary row.
										work[k, i] = copy[rows - 1 - n, i];
										work[rows - 1 - n, i] = copy[k, i];
									}
									// Offsets the loop's increment so the same row m is checked
									// again against the new pivot.
									m--;
									for (int i = 0; i < cols; i++)
									{
										for (int j = 0; j < rows; j++)
										{
											copy[j, i] = work[j, i];
										}
									}
									// A row swap flips the determinant's sign.
									this.detrev *= -1.0;
									break;
								}
							}
						}
						else
						{
							// Fraction-free step that clears row m's entry in column k.
							work = this.Gauss(work, copy, m, k, cols, rows, k);
						}
					}
				}
			}
			// Example: for [[2, 1], [4, 3]], the step turns row 2 into 2*[4, 3] - 4*[2, 1] = [0,
			// 2] and sets detrev to 2, so det = 2 * 2 / 2 = 2.
			for (int o = 0; o < rows; o++)
			{
				this.det *= work[o, o];
			}
			this.det /= this.detrev;
			if (action == TalviMex.Manager.Function.Det)
			{
				return null;
			}
			if (action == TalviMex.Manager.Function.Invert || action == TalviMex.Manager.Function.Rank)
			{
				if (this.det.ToString() == "0" && action == TalviMex.Manager.Function.Invert)
				{
					throw new EvaluationException(Error.MATRIX_NO_INV);
				}
				// Backward elimination above the diagonal, from the last pivot upward, skipping
				// zero pivots. Gauss is called with start column 0, and its return value is
				// dropped because it reduces work in place.
				for (int p = rows - 1; p >= 0; p--)
				{
					for (int q = p - 1; q >= 0; q--)
					{
						if (copy[q, p].ToString() != "0" && work[p, p].ToString() != "0")
						{
							this.Gauss(work, copy, q, p, cols, rows, 0);
						}
					}
				}
				// Divides each row by its pivot taken from copy, skipping rows already at 1 and
				// zero pivots, so the left block becomes the identity for an invertible matrix.
				for (int r = rows - 1; r >= 0; r--)
				{
					if (work[r, r].ToString() != "1" && copy[r, r].ToString() != "1" && copy[r, r].ToString() != "0")
					{
						for (int s = r; s < cols; s++)
						{
							work[r, s] = work[r, s] / copy[r, r];
						}
					}
				}
				if (action == TalviMex.Manager.Function.Invert)
				{
					// The inverse is the right half of the reduced augmented matrix.
					result = new MMatrix(false, false, rows, cols / 2);
					for (int t = 0; t < cols; t++)
					{
						for (int u = 0; u < rows; u++)
						{
							if (t >= cols / 2)
							{
								result[u, t - cols / 2] = work[u, t];
							}
						}
					}
				}
				else
				{
					if (action == TalviMex.Manager.Function.Rank)
					{
						// Counts the rows of the reduced matrix that still have any nonzero entry.
						this.rank = 0;
						for (int v = 0; v < rows; v++)
						{
							for (int w = 0; w < cols; w++)
							{
								if (work[v, w].ToString() != "0")
								{
									this.rank++;
									break;
								}
							}
						}
						return null;
					}
				}
			}
			else
			{
				result = work;
			}
			// A negative matrix gives a negated result through the flag.
			if (this.negative)
			{
				result.negative = !result.negative;
			}
			return result;
		}
		/// <summary>
		/// One fraction-free elimination step: from column k onward, row y becomes pivot * row y -
		/// rev3[y, z] * row z. This scales row y by the pivot, so the pivot is multiplied into
		/// detrev for the determinant to divide out. Afterwards rev3 is resynchronized from rev2;
		/// ss and pp are the column and row counts.
		/// </summary>
		private MMatrix Gauss(MMatrix rev2, MMatrix rev3, int y, int z, int ss, int pp, int k)
		{
			for (int i = k; i < ss; i++)
			{
				rev2[y, i] = rev2[z, z] * rev3[y, i] - rev3[y, z] * rev2[z, i];
			}
			this.detrev *= rev2[z, z];
			for (int j = 0; j < ss; j++)
			{
				for (int k2 = 0; k2 < pp; k2++)
				{
					rev3[k2, j] = rev2[k2, j];
				}
			}
			return rev2;
		}
		/// <summary>
		/// Inverts, in place, a matrix from the LU form rmatrixlu leaves in a. First U is inverted,
		/// then the unit lower factor stored below the diagonal is folded in column by column, and
		/// finally the pivot row swaps are undone as column swaps. Returns false when U has a zero
		/// diagonal entry; n of zero returns true at once.
		/// </summary>
		public bool rmatrixluinverse(ref MMatrix a, ref int[] pivots, int n)
		{
			bool result = false;
			MItem[] work = new MItem[0];
			int i = 0;
			int j = 0;
			int pivot = 0;
			MItem sum = 0.0;
			int k = 0;
			result = true;
			if (n == 0)
			{
				return result;
			}
			work = new MItem[n - 1 + 1];
			if (!this.rmatrixtrinverse(ref a, n, true, false))
			{
				result = false;
				return result;
			}
			// Going from the last column left, column j's stored multipliers are moved to work and
			// cleared, and column j is reduced by the later columns weighted by them; this
			// multiplies inv(U) by inv(L) from the right.
			j = n - 1;
			while (j >= 0)
			{
				i = j + 1;
				while (i <= n - 1)
				{
					work[i] = a[i, j];
					a[i, j] = 0.0;
					i++;
				}
				if (j < n - 1)
				{
					i = 0;
					while (i <= n - 1)
					{
						sum = 0.0;
						k = j + 1;
						while (k <= n - 1)
						{
							sum += a[i, k] * work[k];
							k++;
						}
						a[i, j] = a[i, j] - sum;
						i++;
					}
				}
				j--;
			}
			// Swaps are undone in reverse order of recording. The last pivot of a square
			// factorization is always its own row, so this starts at n - 2.
			j = n - 2;
			while (j >= 0)
			{
				pivot = pivots[j];
				if (pivot != j)
				{
					k = 0;
					while (k <= n - 1)
					{
						work[k] = a[k, j];
						k++;
					}
					k = 0;
					while (k <= n - 1)
					{
						a[k, j] = a[k, pivot];
						k++;
					}
					k = 0;
					while (k <= n - 1)
					{
						a[k, pivot] = work[k];
						k++;
					}
				}
				j--;
			}
			return result;
		}
		/// <summary>
		/// Inverts a triangular n x n matrix in place, taking it as upper when isupper is set. A
		/// unit triangular matrix is taken to have ones on the diagonal, which is then never read;
		/// otherwise a zero diagonal entry makes it return false.
		/// </summary>
		public bool rmatrixtrinverse(ref MMatrix a, int n, bool isupper, bool isunittriangular)
		{
			bool result = false;
			bool nonUnit = false;
			int row = 0;
			int col = 0;
			MItem sum = 0.0;
			MItem diagonal = 0.0;
			MItem[] work = new MItem[0];
			int i = 0;
			result = true;
			work = new MItem[n - 1 + 1];
			nonUnit = !isunittriangular;
			if (isupper)
			{
				// Columns are done left to right: the diagonal becomes its reciprocal, the entries
				// above it become the already inverted leading block times the original column,
				// and that result is scaled by minus the new diagonal.
				for (col = 0; col <= n - 1; col++)
				{
					if (nonUnit)
					{
						if (a[col, col] == 0.0)
						{
							result = false;
							return result;
						}
						a[col, col] = 1.0 / a[col, col];
						diagonal = 0.0 - a[col, col];
					}
					else
					{
						diagonal = -1.0;
					}
					if (col > 0)
					{
						for (i = 0; i <= col - 1; i++)
						{
							// The original column is saved first because its entries are
							// overwritten while they are still needed.
							work[i] = a[i, col];
						}
						row = 0;
						while (row <= col - 1)
						{
							if (row < col - 1)
							{
								sum = 0.0;
								i = row + 1;
								while (i <= col - 1)
								{
									sum += a[row, i] * work[i];
									i++;
								}
							}
							else
							{
								sum = 0.0;
							}
							if (nonUnit)
							{
								a[row, col] = sum + a[row, row] * work[row];
							}
							else
							{
								a[row, col] = sum + work[row];
							}
							row++;
						}
						for (i = 0; i <= col - 1; i++)
						{
							a[i, col] = diagonal * a[i, col];
						}
					}
				}
			}
			else
			{
				// The lower case mirrors the upper one, working from the last column back and
				// filling the entries below the diagonal.
				for (col = n - 1; col >= 0; col--)
				{
					if (nonUnit)
					{
						if (a[col, col] == 0.0)
						{
							result = false;
							return result;
						}
						a[col, col] = 1.0 / a[col, col];
						diagonal = 0.0 - a[col, col];
					}
					else
					{
						diagonal = -1.0;
					}
					if (col < n - 1)
					{
						i = col + 1;
						while (i <= n - 1)
						{
							work[i] = a[i, col];
							i++;
						}
						for (row = col + 1; row <= n - 1; row++)
						{
							if (row > col + 1)
							{
								sum = 0.0;
								i = col + 1;
								while (i <= row - 1)
								{
									sum += a[row, i] * work[i];
									i++;
								}
							}
							else
							{
								sum = 0.0;
							}
							if (nonUnit)
							{
								a[row, col] = sum + a[row, row] * work[row];
							}
							else
							{
								a[row, col] = sum + work[row];
							}
						}
						i = col + 1;
						while (i <= n - 1)
						{
							a[i, col] = diagonal * a[i, col];
							i++;
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Runs the LU factorization and then the LU inverse on lu, built from this matrix through
		/// the single-item constructor. A non-square matrix or a zero diagonal in U throws.
		/// </summary>
		public MMatrix GetInverse()
		{
			if (this.Rows != this.Cols)
			{
				throw new EvaluationException(Error.MATRIX_WRONG_DET);
			}
			MMatrix lu = new MMatrix(this);
			int size = this.Rows;
			int[] pivots = new int[0];
			this.rmatrixlu(ref lu, size, size, ref pivots);
			if (!this.rmatrixluinverse(ref lu, ref pivots, size))
			{
				throw new EvaluationException(Error.MATRIX_NO_INV);
			}
			return lu;
		}
		/// <summary>
		/// Row-pivoted LU of an m x n matrix in place: L sits below the diagonal with an implied
		/// unit diagonal, U sits on and above it, and pivots[i] is the row swapped with row i.
		/// Matrices with n &lt;= 1 or min(m, n) &lt;= lunb go straight to rmatrixlu2. Others are
		/// processed in panels of lunb columns, so 20 columns split as 0-7, 8-15 and 16-19.
		/// </summary>
		public void rmatrixlu(ref MMatrix a, int m, int n, ref int[] pivots)
		{
			MMatrix block = new MMatrix(false, false, 0, 0);
			MItem[] work = new MItem[0];
			int[] blockPivots = new int[0];
			int minMN = 0;
			int row = 0;
			int pivot = 0;
			int k = 0;
			int blockStart = 0;
			int blockEnd = 0;
			int blockWidth = 0;
			int blockSize = 0;
			MItem factor = 0.0;
			int col = 0;
			int offset = 0;
			blockSize = lunb;
			if (n <= 1 | System.Math.Min(m, n) <= blockSize | blockSize == 1)
			{
				this.rmatrixlu2(ref a, m, n, ref pivots);
				return;
			}
			block = new MMatrix(false, false, m - 1 + 1, blockSize - 1 + 1);
			work = new MItem[n - 1 + 1];
			pivots = new int[System.Math.Min(m, n) - 1 + 1];
			minMN = System.Math.Min(m, n);
			blockStart = 0;
			blockEnd = System.Math.Min(minMN, blockSize) - 1;
			// Each panel, from row blockStart down, is copied into block, factored there, and
			// copied back.
			while (blockStart < minMN)
			{
				blockWidth = blockEnd - blockStart + 1;
				row = blockStart;
				while (row <= m - 1)
				{
					offset = blockStart;
					col = 0;
					while (col <= blockWidth - 1)
					{
						block[row - blockStart, col] = a[row, col + offset];
						col++;
					}
					row++;
				}
				this.rmatrixlu2(ref block, m - blockStart, blockWidth, ref blockPivots);
				row = blockStart;
				while (row <= m - 1)
				{
					offset = -blockStart;
					col = blockStart;
					while (col <= blockEnd)
					{
						a[row, col] = block[row - blockStart, col + offset];
						col++;
					}
					row++;
				}
				// Block pivots are relative to blockStart and are made absolute here; the same row
				// swap is then applied to the columns left and right of the panel.
				row = 0;
				while (row <= blockWidth - 1)
				{
					pivot = blockPivots[row];
					pivots[blockStart + row] = blockStart + pivot;
					if (blockPivots[row] != row)
					{
						if (blockStart != 0)
						{
							col = 0;
							while (col <= blockStart - 1)
							{
								work[col] = a[blockStart + row, col];
								col++;
							}
							col = 0;
							while (col <= blockStart - 1)
							{
								a[blockStart + row, col] = a[blockStart + pivot, col];
								col++;
							}
							col = 0;
							while (col <= blockStart - 1)
							{
								a[blockStart + pivot, col] = work[col];
								col++;
							}
						}
						if (blockEnd < n - 1)
						{
							col = blockEnd + 1;
							while (col <= n - 1)
							{
								work[col] = a[blockStart + row, col];
								col++;
							}
							col = blockEnd + 1;
							while (col <= n - 1)
							{
								a[blockStart + row, col] = a[blockStart + pivot, col];
								col++;
							}
							col = blockEnd + 1;
							while (col <= n - 1)
							{
								a[blockStart + pivot, col] = work[col];
								col++;
							}
						}
					}
					row++;
				}
				// Completes the panel rows to the right of the panel by forward substitution with
				// the panel's unit lower part.
				if (blockEnd < n - 1)
				{
					row = blockStart + 1;
					while (row <= blockEnd)
					{
						k = blockStart;
						while (k <= row - 1)
						{
							factor = a[row, k];
							col = blockEnd + 1;
							while (col <= n - 1)
							{
								a[row, col] = a[row, col] - factor * a[k, col];
								col++;
							}
							k++;
						}
						row++;
					}
				}
				// Updates the rows below the panel by subtracting the panel's L times the new U
				// rows, which leaves the trailing matrix for the next panel.
				if (blockEnd < n - 1)
				{
					row = blockEnd + 1;
					while (row <= m - 1)
					{
						k = blockStart;
						while (k <= blockEnd)
						{
							factor = a[row, k];
							col = blockEnd + 1;
							while (col <= n - 1)
							{
								a[row, col] = a[row, col] - factor * a[k, col];
								col++;
							}
							k++;
						}
						row++;
					}
				}
				blockStart = blockEnd + 1;
				blockEnd = System.Math.Min(minMN, blockStart + blockSize) - 1;
			}
		}
		/// <summary>
		/// Unblocked row-pivoted LU in place. pivots and work are allocated before the empty-size
		/// return, so an empty matrix still gets a pivots array.
		/// </summary>
		private void rmatrixlu2(ref MMatrix a, int m, int n, ref int[] pivots)
		{
			int i = 0;
			int j = 0;
			int pivot = 0;
			MItem[] work = new MItem[0];
			MItem factor = 0.0;
			int k = 0;
			pivots = new int[System.Math.Min(m - 1, n - 1) + 1];
			work = new MItem[System.Math.Max(m - 1, n - 1) + 1];
			if (m == 0 | n == 0)
			{
				return;
			}
			for (j = 0; j <= System.Math.Min(m - 1, n - 1); j++)
			{
				// Pivot rule: among numeric entries, the largest absolute value wins. A
				// non-numeric entry further down always takes the pivot, and once one is chosen,
				// numeric entries cannot displace it.
				pivot = j;
				i = j + 1;
				while (i <= m - 1)
				{
					if (a[i, j].IsNumber() && a[pivot, j].IsNumber())
					{
						if (System.Math.Abs(a[i, j].ToNumber()) > System.Math.Abs(a[pivot, j].ToNumber()))
						{
							pivot = i;
						}
					}
					else
					{
						if (!a[i, j].IsNumber())
						{
							pivot = i;
						}
					}
					i++;
				}
				pivots[j] = pivot;
				// When a[pivot, j] compares equal to 0.0, rows are neither swapped nor scaled, but
				// the trailing update below still runs.
				if (a[pivot, j] != 0.0)
				{
					if (pivot != j)
					{
						k = 0;
						while (k <= n - 1)
						{
							work[k] = a[j, k];
							k++;
						}
						k = 0;
						while (k <= n - 1)
						{
							a[j, k] = a[pivot, k];
							k++;
						}
						k = 0;
						while (k <= n - 1)
						{
							a[pivot, k] = work[k];
							k++;
						}
					}
					if (j < m)
					{
						// pivot is reused here as the first row below the diagonal; its pivot
						// value is already saved in pivots[j]. The entries below the diagonal
						// become L multipliers.
						pivot = j + 1;
						factor = 1.0 / a[j, j];
						k = pivot;
						while (k <= m - 1)
						{
							a[k, j] = factor * a[k, j];
							k++;
						}
					}
				}
				// Subtracts multiplier times row j from each lower row over the remaining columns;
				// this is skipped for the last diagonal column.
				if (j < System.Math.Min(m, n) - 1)
				{
					pivot = j + 1;
					i = j + 1;
					while (i <= m - 1)
					{
						factor = a[i, j];
						k = pivot;
						while (k <= n - 1)
						{
							a[i, k] = a[i, k] - factor * a[j, k];
							k++;
						}
						i++;
					}
				}
			}
		}
	}
}
