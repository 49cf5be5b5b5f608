/*
 * Implements matrix arithmetic on the MItem expression type. A matrix keeps its elements row-major
 * in the inherited item array, followed by two extra items holding the row and column counts. It
 * also carries a negative flag and an inverse flag that are resolved lazily. Determinant, minors,
 * cofactors and rank all go through one elimination routine, Make, which leaves its results in the
 * shared det, detrev and rank fields for the public wrapper to read straight after the call.
 * GetInverse uses a separate path: an LU factorization (blocked or unblocked) followed by a
 * triangular inversion and a pivot undo.
 */
using System;
using ioman;

namespace SyLib
{
	/// <summary>
	/// Elements are MItems, which may be symbolic, so zero and one tests below compare ToString()
	/// results or use MItem operators rather than doubles.
	/// </summary>
	public class MMatrix:MItem
	{
		/// <summary>
		/// Block width for rmatrixlu; when the smaller dimension is 8 or less, the unblocked
		/// rmatrixlu2 runs instead.
		/// </summary>
		public const int lunb = 8;

		public MMatrix(MItem value)
			: base(value)
		{ }
		/// <summary>
		/// Allocates Rows*Cols element slots plus two trailing slots for the dimensions; for
		/// example, a 2x3 matrix gets 8 items, with 2 at index 6 and 3 at index 7. The element
		/// slots are left null.
		/// </summary>
		public MMatrix(bool Negative, bool Inverse, int Rows, int Cols)
		{
			this.text = Function.Mat;
			this.type = MItemType.Function;
			this.origin = MItemOrigin.Undefined;
			this.negative = Negative;
			this.Inverse = Inverse;
			this.items = new MItem[Rows * Cols + 2];
			this.items[Rows * Cols] = (MItem)Rows;
			this.items[Rows * Cols + 1] = (MItem)Cols;
		}
		public MMatrix(MItem[] items, bool Negative, bool Inverse)
			: base(items, Function.Mat, MItemType.Function, MItemOrigin.Undefined, Negative, Inverse)
		{ }
		/// <summary>
		/// Both counts are read back from the two trailing items, so every element loop must stop
		/// before Items.Length - 2.
		/// </summary>
		public int Rows { get { return (int)this[this.Items.Length - 2].ToNumber(); } }
		public int Cols { get { return (int)this[this.Items.Length - 1].ToNumber(); } }
		/// <summary>
		/// Maps (row, col) to a flat row-major index; in a 2x3 matrix, (1,2) lands on 2 + 1*3 = 5.
		/// </summary>
		public MItem this[int row, int col]
		{
			get { return this[col + row * Cols]; }
			set { this[col + row * Cols] = value; }
		}
		/// <summary>
		/// Cross product of two 3x1 column vectors; any other shape throws CanNotVMultiply.
		/// </summary>
		public MMatrix VMultiplication(MMatrix value)
		{
			if (this.Rows == 3 && this.Cols == 1 && value.Rows == 3 && value.Cols == 1)
			{
				MMatrix result = new MMatrix(false, false, 3, 1);
				MMatrix firstVector, secondVector;
				// Swapping the operands negates a cross product, which accounts for a single
				// negative flag; when both flags are set their signs cancel, so the result is
				// created non-negative either way.
				if (this.negative != value.Negative)
				{
					secondVector = this;
					firstVector = value;
				}
				else
				{
					firstVector = this;
					secondVector = value;
				}
				result[0] = (firstVector[1, 0] * secondVector[2, 0] - firstVector[2, 0] * secondVector[1, 0]);
				result[1] = (firstVector[2, 0] * secondVector[0, 0] - firstVector[0, 0] * secondVector[2, 0]);
				result[2] = (firstVector[0, 0] * secondVector[1, 0] - firstVector[1, 0] * secondVector[0, 0]);
				return result;
			}
			else
				throw new SSException(ioman.Error.CanNotVMultiply);
		}

		public MMatrix Transpose()
		{
			// The result keeps the negative flag but clears the inverse flag.
			int rows = this.Rows, cols = this.Cols;
			MMatrix result = new MMatrix(this.negative, false, cols, rows);
			// n walks the result row-major while (j,i) walks the source by columns; [a b c; d e f]
			// becomes [a d; b e; c f]. Elements that are themselves matrices are transposed
			// recursively.
			for (int i = 0, n = 0; i < cols; ++i)
				for (int j = 0; j < rows; ++j)
					result[n++] = (this[i + j * cols] as MMatrix) == null ? this[i + j * cols] :
						(this[i + j * cols] as MMatrix).Transpose();
			return result;
		}
		public MItem Trace()
		{
			// A non-square matrix throws ImpossibleMatrixForTrace.
			if (this.Rows == this.Cols)
			{
				MItem result = this[0, 0];
				for (int i = 1; i < this.Rows; ++i)
					result = result + this[i, i];
				// The matrix's own negative flag is applied to the summed diagonal, not to each
				// element, on a new item so that the matrix's own element is left as it is.
				if (this.Negative)
					result = -result;
				return result;
			}
			else
				throw new SSException(ioman.Error.ImpossibleMatrixForTrace);
		}
		public MItem Rank()
		{
			// Make eliminates down the rows and looks for pivots along the columns, so a tall
			// matrix is transposed first; the rank does not change. The count is read from the
			// transposed object's own rank field.
			if (Rows > Cols)
			{
				MMatrix transposed = Transpose();
				transposed.Make(Function.Rank, 0, 0);
				return (MItem)transposed.rank;
			}
			Make(Function.Rank, 0, 0);
			return (MItem)rank;
		}
		public MItem Determinant()
		{
			// Make returns null for Det; the value is left in the det field.
			Make(Function.Det, 0, 0);
			return det;
		}
		public MMatrix VMinor(int row, int col)
		{
			// row and col are 1-based; the returned submatrix carries this matrix's negative flag.
			return Make(Function.Vminor, row, col);
		}
		public MItem Minor(int row, int col)
		{
			// The minor is the determinant of the submatrix with row and col (1-based) removed.
			Make(Function.Minor, row, col);
			return det;
		}
		public MItem Alg(int row, int col)
		{
			// Cofactor: Make seeds det with the sign (-1)^(row+col) before multiplying in the
			// minor's diagonal.
			Make(Function.Alg, row, col);
			return det;
		}

		/// <summary>
		/// Gaussian elimination on two working copies, rev1 and rev2. Det, Minor and Alg leave det;
		/// Rank leaves rank; Vminor returns the submatrix; Invert returns the right half of a
		/// reduced [A | I]. Every call resets det, detrev and rank first. detrev gathers the
		/// row-scaling factors and row-swap signs that det must be divided by.
		/// </summary>
		private MMatrix Make(string action, int row, int col)
		{
			detrev = (MItem)1;
			det = (MItem)1;
			rank = 1;
			if (action == Function.Det || action == Function.Alg || action == Function.Vminor || action == Function.Minor ||
				action == Function.Invert)
			{
				// Every action except Rank needs a square matrix; the error reported is
				// ImpossibleMatrixForTrace.
				if (this.Rows != this.Cols)
					throw new SSException(ioman.Error.ImpossibleMatrixForTrace);
			}
			int rows = this.Rows;
			int cols = this.Cols;
			// Invert works on the augmented [A | I], so the working width doubles.
			if (action == Function.Invert)
				cols *= 2;
			if (action == Function.Vminor || action == Function.Minor || action == Function.Alg)
			{
				cols--;
				rows--;
			}
			MMatrix rev1 = new MMatrix(false, false, rows, cols);
			MMatrix rev2 = new MMatrix(false, false, rows, cols);
			MMatrix vinv = new MMatrix(false, false, 1, 1);
			int x = 0, y, z, p1, p2, p3, p4, p5, p6, n, i, k, j, l, z1;
			MItem rev;
			if (action == Function.Vminor || action == Function.Minor || action == Function.Alg)
			{
				// row and col are 1-based and must lie within the matrix, otherwise BadMinor is
				// thrown. A 1x1 matrix throws MatrixHasntMinors.
				if (this.Rows < row || this.Cols < col || row < 1 || col < 1)
					throw new SSException(ioman.Error.BadMinor);
				if (this.Rows < 2 && this.Cols < 2)
					throw new SSException(ioman.Error.MatrixHasntMinors);
				if (action == Function.Alg)
					det = (MItem)(((row + col) % 2 != 0) ? -1 : 1);
				x = 0;
				y = 0;
				// z walks the source columns and p1 the source rows, skipping column col-1 and row
				// row-1; x and y are the destination row and column.
				for (z = 0; z < cols + 1; ++z)
				{
					x = 0;
					if (z == col - 1)
						continue;
					for (p1 = 0; p1 < rows + 1; p1++)
					{
						if (p1 == row - 1)
							continue;
						rev = this[p1, z]; rev1[x, y] = rev; rev2[x, y] = rev; x++;
					}
					++y;
				}
				if (action == Function.Vminor)
				{
					// rev1 is created non-negative, so toggling copies this matrix's negative flag
					// onto it.
					if (negative)
						rev1.negative = !rev1.negative;
					return rev1;
				}
				// Minor and Alg go on as a determinant of the submatrix.
				action = Function.Det;
			}
			else if (action == Function.Rank)
				for (p2 = 0; p2 < cols; ++p2)
					for (p3 = 0; p3 < rows; ++p3)
					{
						rev = this[p3, p2]; rev1[p3, p2] = rev; rev2[p3, p2] = rev;
					}
			else
				for (p4 = 0; p4 < cols; ++p4)
					for (p5 = 0; p5 < rows; ++p5)
					{
						// Builds [A | I]; for a 2x2 Invert, columns 2 and 3 get 1 where p4 == 2 +
						// p5, that is at (0,2) and (1,3).
						if (p4 < rows) { rev = this[p5, p4]; rev1[p5, p4] = rev; rev2[p5, p4] = rev; }
						else if (p4 == rows + p5) { rev = (MItem)1; rev1[p5, p4] = rev; rev2[p5, p4] = rev; }
						else { rev = (MItem)0; rev1[p5, p4] = rev; rev2[p5, p4] = rev; }
					}
			for (n = 0; n < rows; ++n)
			{
				// For the rank, a column that is zero from row n down holds no pivot: the first later
				// column that has one is swapped in, which leaves the rank as it is.
				for (k = n; action == Function.Rank && k < cols; ++k)
				{
					for (j = n; j < rows && rev1[j, k].ToString() == "0"; ++j) { }
					if (j < rows)
					{
						for (j = 0; j < rows; ++j)
						{
							rev = rev1[j, n]; rev1[j, n] = rev1[j, k]; rev1[j, k] = rev;
							rev2[j, n] = rev1[j, n]; rev2[j, k] = rev1[j, k];
						}
						break;
					}
				}
				// Forward elimination below pivot n. Rows already zero in column n are skipped. A
				// zero pivot is replaced by swapping in the lowest row that is nonzero in that
				// column, and i-- re-examines the same row. Otherwise Gauss cross-multiplies row i
				// against row n.
				for (i = n + 1; i < rows; ++i)
					if (rev2[i, n].ToString() == "0") continue;
					else if (rev1[n, n].ToString() == "0")
						for (p6 = 0; p6 < rows - n; ++p6)
							if (rev1[rows - 1 - p6, n].ToString() != "0")
							{
								// rev2 still holds the rows from before the swap, so it is the
								// source for both sides; it is then resynced from rev1.
								for (k = 0; k < cols; ++k) { rev1[n, k] = rev2[rows - 1 - p6, k]; rev1[rows - 1 - p6, k] = rev2[n, k]; }
								i--;
								for (k = 0; k < cols; ++k)
									for (j = 0; j < rows; ++j)
										rev2[j, k] = rev1[j, k];
								// A row swap flips the determinant's sign.
								detrev *= (MItem)(-1);
								break;
							}
							else continue;
					else rev1 = Gauss(rev1, rev2, i, n, cols, rows, n);
			}
			// Example: for [[2,1],[4,3]], Gauss turns row 1 into 2*[4,3] - 4*[2,1] = [0,2] and
			// sets detrev to 2; the diagonal product 2*2 = 4, divided by 2, gives the determinant
			// 2.
			for (l = 0; l < rows; ++l)
				det *= rev1[l, l];
			det /= detrev;
			// Each row of a negative matrix carries its minus into the determinant or minor.
			if (this.negative && rows % 2 != 0)
				det = -det;
			// Det, Minor and Alg all end here, with the result in det.
			if (action == Function.Det)
				return null;
			if (action == Function.Invert || action == Function.Rank)
			{
				if (det.ToString() == "0" && action == Function.Invert)
					throw new SSException(ioman.Error.NotInvertible);
				// Back elimination clears the entries above each pivot, from the last column
				// leftwards; Gauss starts at column 0 so the whole row is updated.
				for (k = rows - 1; k >= 0; k--)
					for (j = k - 1; j >= 0; j--)
						if (rev2[j, k].ToString() == "0" || rev1[k, k].ToString() == "0") continue;
						else Gauss(rev1, rev2, j, k, cols, rows, 0);
				// Each row is divided by its pivot taken from rev2. rev1's pivot becomes 1 as soon
				// as column z1 is divided, so it cannot serve as the divisor for the remaining
				// columns.
				for (z1 = rows - 1; z1 >= 0; z1--)
					if (rev1[z1, z1].ToString() != "1")
						if (rev2[z1, z1].ToString() == "1" || rev2[z1, z1].ToString() == "0") continue;
						else
							for (k = z1; k < cols; k++)
								rev1[z1, k] = rev1[z1, k] / rev2[z1, z1];
				if (action == Function.Invert)
				{
					// The inverse is the right half of the reduced augmented matrix.
					vinv = new MMatrix(false, false, rows, cols / 2);
					for (k = 0; k < cols; ++k)
						for (i = 0; i < rows; ++i)
							if (k >= cols / 2)
								vinv[i, k - cols / 2] = rev1[i, k];
				}
				else if (action == Function.Rank)
				{
					// The rank is the number of rows with at least one nonzero entry after
					// reduction.
					for (rank = 0, i = 0; i < rows; ++i)
						for (k = 0; k < cols; ++k)
							if (rev1[i, k].ToString() != "0")
							{
								rank++;
								break;
							}
					return null;
				}
			}
			else vinv = rev1;
			// The inverse of -A is -(A^-1), so a negative flag carries over to the result.
			if (this.negative)
				vinv.negative = !vinv.negative;
			return vinv;
		}
		/// <summary>
		/// Replaces row y of rev2 with rev2[z,z]*row y - rev3[y,z]*row z, starting at column k.
		/// Rows within pp and columns within ss are then copied into rev3 so both copies agree.
		/// </summary>
		private MMatrix Gauss(MMatrix rev2, MMatrix rev3, int y, int z, int ss, int pp, int k)
		{
			// The old row y is read from rev3: at j == z, rev2[y,z] becomes 0, and later columns
			// still need the original multiplier rev3[y,z].
			for (int j = k; j < ss; ++j)
				rev2[y, j] = rev2[z, z] * rev3[y, j] - rev3[y, z] * rev2[z, j];
			// Multiplying row y by the pivot scales the determinant by it, so the pivot is
			// recorded for Make to divide out.
			detrev = detrev * rev2[z, z];
			for (int i = 0; i < ss; ++i)
				for (int p = 0; p < pp; ++p)
					rev3[p, i] = rev2[p, i];
			return rev2;
		}
		/// <summary>
		/// Scratch results shared between Make, Gauss and the wrappers; each Make call overwrites
		/// them.
		/// </summary>
		MItem det, detrev; int rank;

		/// <summary>
		/// Turns the LU factors left in a by rmatrixlu into the inverse, in place. It inverts U,
		/// then forms inv(U)*inv(L) column by column from the right, then undoes the row pivots as
		/// column swaps. It returns false when U has a zero diagonal; n == 0 returns true at once.
		/// </summary>
		public bool rmatrixluinverse(ref MMatrix a,
			ref int[] pivots,
			int n)
		{
			bool result = new bool();
			MItem[] work = new MItem[0];
			int i = 0;
			int j = 0;
			int k = 0;
			MItem v = (MItem)0;

			result = true;
			if (n == 0)
				return result;

			work = new MItem[n - 1 + 1];
			if (!rmatrixtrinverse(ref a, n, true, false))
			{
				result = false;
				return result;
			}
			// work holds column j of the unit-lower L before it is zeroed, so subtracting a times
			// work builds inv(U)*inv(L) one column at a time.
			for (j = n - 1; j >= 0; j--)
			{
				for (i = j + 1; i <= n - 1; i++)
				{
					work[i] = a[i, j];
					a[i, j] = (MItem)0;
				}
				if (j < n - 1)
				{
					for (i = 0; i <= n - 1; i++)
					{
						v = (MItem)0;
						for (k = j + 1; k <= n - 1; k++)
							v = v + a[i, k] * work[k];
						a[i, j] = a[i, j] - v;
					}
				}
			}
			// Pivots are undone in reverse order as column swaps. The loop starts at n-2 because
			// the last pivot of a square factorization can only point to itself.
			for (j = n - 2; j >= 0; j--)
			{
				k = pivots[j];
				if (k != j)
				{
					for (i = 0; i <= n - 1; i++) work[i] = a[i, j];
					for (i = 0; i <= n - 1; i++) a[i, j] = a[i, k];
					for (i = 0; i <= n - 1; i++) a[i, k] = work[i];
				}
			}
			return result;
		}

		/// <summary>
		/// Inverts a triangular matrix in place. isupper chooses which triangle is used.
		/// isunittriangular treats the diagonal as ones and leaves it untouched. It returns false
		/// when a non-unit diagonal entry equals zero.
		/// </summary>
		public bool rmatrixtrinverse(ref MMatrix a,
			int n,
			bool isupper,
			bool isunittriangular)
		{
			bool result = new bool();
			MItem[] v = new MItem[0];
			int i = 0;
			int j = 0;
			int k = 0;
			bool nounit = new bool();
			MItem ajj = (MItem)0;
			MItem vm = (MItem)0;

			result = true;
			v = new MItem[n - 1 + 1];
			nounit = !isunittriangular;
			if (isupper)
			{
				for (j = 0; j <= n - 1; j++)
				{
					if (nounit)
					{
						// Example: for [[2,4],[0,5]], a00 becomes 1/2; for j = 1, a11 becomes 1/5
						// and a01 = -(1/5)*(1/2*4) = -2/5, which is the inverse's corner entry.
						if (a[j, j] == (MItem)0)
						{
							result = false;
							return result;
						}
						a[j, j] = (MItem)1 / a[j, j];
						ajj = (MItem)0 - a[j, j];
					}
					else
					{
						ajj = (MItem)(-1);
					}

					// Compute elements 1:j-1 of j-th column.
					if (j > 0)
					{
						// v keeps the original column j, because a[i,j] is overwritten while later
						// rows still need it.
						for (i = 0; i <= j - 1; i++)
							v[i] = a[i, j];
						for (i = 0; i <= j - 1; i++)
						{
							if (i < j - 1)
							{
								vm = (MItem)0;
								for (k = i + 1; k <= j - 1; k++)
									vm = vm + a[i, k] * v[k];
							}
							else
							{
								vm = (MItem)0;
							}
							if (nounit)
							{
								a[i, j] = vm + a[i, i] * v[i];
							}
							else
							{
								a[i, j] = vm + v[i];
							}
						}
						for (i = 0; i <= j - 1; i++)
							a[i, j] = ajj * a[i, j];
					}
				}
			}
			else
			{
				// The lower case mirrors the upper one, going from the last column leftwards and
				// filling entries below the diagonal.
				for (j = n - 1; j >= 0; j--)
				{
					if (nounit)
					{
						if (a[j, j] == (MItem)0)
						{
							result = false;
							return result;
						}
						a[j, j] = (MItem)1 / a[j, j];
						ajj = (MItem)0 - a[j, j];
					}
					else
					{
						ajj = (MItem)(-1);
					}
					if (j < n - 1)
					{
						for (i = j + 1; i <= n - 1; i++)
							v[i] = a[i, j];
						for (i = j + 1; i <= n - 1; i++)
						{
							if (i > j + 1)
							{
								vm = (MItem)0;
								for (k = j + 1; k <= i - 1; k++)
									vm = vm + a[i, k] * v[k];
							}
							else
							{
								vm = (MItem)0;
							}
							if (nounit)
							{
								a[i, j] = vm + a[i, i] * v[i];
							}
							else
							{
								a[i, j] = vm + v[i];
							}
						}

						// Scale column.
						for (i = j + 1; i <= n - 1; i++)
							a[i, j] = ajj * a[i, j];
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Non-square matrices throw ImpossibleMatrixForTrace, and a singular triangular factor
		/// throws NotInvertible.
		/// </summary>
		public MMatrix GetInverse()
		{
			if (Rows != Cols)
				throw new SSException(ioman.Error.ImpossibleMatrixForTrace);
			MMatrix a = new MMatrix(this);
			int n = this.Rows;
			int[] pivots = new int[0];
			this.rmatrixlu(ref a, n, n, ref pivots);
			if (!this.rmatrixluinverse(ref a, ref pivots, n))
				throw new SSException(ioman.Error.NotInvertible);
			return a;
		}

		/// <summary>
		/// LU factorization with row pivoting into a. L is stored strictly below the diagonal (its
		/// unit diagonal is implied) and U on and above it. pivots[j] is the row swapped with row
		/// j. Wide matrices are handled one panel of lunb columns at a time.
		/// </summary>
		public void rmatrixlu(ref MMatrix a,
			int m,
			int n,
			ref int[] pivots)
		{
			MMatrix v = new MMatrix(false, false, 0, 0);
			MItem[] work = new MItem[0];
			int[] tmp2 = new int[0];
			int minmn = 0;
			int blockstart = 0;
			int blockend = 0;
			int colsblock = 0;
			int i = 0;
			int j = 0;
			int jb = 0;
			int jp = 0;
			MItem s = (MItem)0;
			int k1 = 0;
			int k2 = 0;
			jb = lunb;

			if (n <= 1 | System.Math.Min(m, n) <= jb | jb == 1)
			{
				rmatrixlu2(ref  a, m, n, ref pivots);
			}
			else
			{
				// Blocked algorithm.
				// Clean up on block size.
				v = new MMatrix(false, false, m - 1 + 1, jb - 1 + 1);
				work = new MItem[n - 1 + 1];
				pivots = new int[System.Math.Min(m, n) - 1 + 1];
				minmn = System.Math.Min(m, n);
				blockstart = 0;
				blockend = System.Math.Min(minmn, jb) - 1;
				while (blockstart < minmn)
				{
					// The panel is rows blockstart..m-1 and columns blockstart..blockend, copied
					// into v and factorized by rmatrixlu2.
					colsblock = blockend - blockstart + 1;

					// LU factorization of submatrix
					for (i = blockstart; i <= m - 1; i++)
					{
						k2 = blockstart;
						for (j = 0; j <= colsblock - 1; j++)
							v[i - blockstart, j] = a[i, j + k2];
					}
					rmatrixlu2(ref v, m - blockstart, colsblock, ref tmp2);
					for (i = blockstart; i <= m - 1; i++)
					{
						k2 = 0 - blockstart;
						for (j = blockstart; j <= blockend; j++)
							a[i, j] = v[i - blockstart, j + k2];
					}

					// Update pivots.
					for (i = 0; i <= colsblock - 1; i++)
					{
						// Panel pivots are local to v and are offset to whole-matrix rows; a local
						// pivot 3 in the panel starting at 8 becomes row 11.
						jp = tmp2[i];
						pivots[blockstart + i] = blockstart + jp;

						// Row permutation.
						if (tmp2[i] != i)
						{
							// Inside the panel, v was already swapped; columns to the left and
							// right of it get the same row swap here.
							if (blockstart != 0)
							{
								for (j = 0; j <= blockstart - 1; j++)
									work[j] = a[blockstart + i, j];
								for (j = 0; j <= blockstart - 1; j++)
									a[blockstart + i, j] = a[blockstart + jp, j];
								for (j = 0; j <= blockstart - 1; j++)
									a[blockstart + jp, j] = work[j];

							}
							if (blockend < n - 1)
							{
								for (j = blockend + 1; j <= n - 1; j++)
									work[j] = a[blockstart + i, j];
								for (j = blockend + 1; j <= n - 1; j++)
									a[blockstart + i, j] = a[blockstart + jp, j];
								for (j = blockend + 1; j <= n - 1; j++)
									a[blockstart + jp, j] = work[j];

							}
						}
					}

					// Update matrix
					if (blockend < n - 1)
					{
						// Forward substitution with the unit-lower panel block turns the rows of
						// the block to the right of the panel into U.
						for (i = blockstart + 1; i <= blockend; i++)
						{
							for (j = blockstart; j <= i - 1; j++)
							{
								s = a[i, j];
								for (k1 = blockend + 1; k1 <= n - 1; k1++)
									a[i, k1] = a[i, k1] - s * a[j, k1];
							}
						}
					}
					if (blockend < n - 1)
					{
						// Trailing update: rows below the block lose L21*U12 in the columns right
						// of the panel.
						for (i = blockend + 1; i <= m - 1; i++)
						{
							for (j = blockstart; j <= blockend; j++)
							{
								s = a[i, j];
								for (k1 = blockend + 1; k1 <= n - 1; k1++)
									a[i, k1] = a[i, k1] - s * a[j, k1];
							}
						}
					}
					// update blocks
					blockstart = blockend + 1;
					blockend = System.Math.Min(minmn, blockstart + jb) - 1;
				}
			}
		}

		/// <summary>
		/// Unblocked LU with row pivoting. pivots is reallocated to min(m,n) entries, and a zero
		/// dimension returns with it empty.
		/// </summary>
		private void rmatrixlu2(ref MMatrix a,
			int m,
			int n,
			ref int[] pivots)
		{
			int j = 0;
			int i = 0;
			int jp = 0;
			MItem[] t1 = new MItem[0];
			MItem s = (MItem)0;
			int k1 = 0;
			pivots = new int[System.Math.Min(m - 1, n - 1) + 1];
			t1 = new MItem[System.Math.Max(m - 1, n - 1) + 1];
			if (m == 0 | n == 0)
			{
				return;
			}
			for (j = 0; j <= System.Math.Min(m - 1, n - 1); j++)
			{

				// find pivot in column j and  test for singularity.
				jp = j;
				for (i = j + 1; i <= m - 1; i++)
				{
					// Magnitude pivoting works only when both entries are numeric; otherwise a
					// zero pivot is swapped for the first nonzero entry below it.
					if ((a[i, j].IsNumber() &&
						a[jp, j].IsNumber() &&
						System.Math.Abs(a[i, j].ToNumber()) > Math.Abs(a[jp, j].ToNumber())) ||
						(a[jp, j] == (MItem)0 && a[i, j] != (MItem)0))
					{
						jp = i;
					}
				}
				// When the chosen pivot still equals zero, every entry below it does too, so that
				// column is neither swapped nor scaled.
				pivots[j] = jp;
				if (a[jp, j] != (MItem)0)
				{

					// swap rows j and jp
					if (jp != j)
					{
						for (k1 = 0; k1 <= n - 1; k1++) t1[k1] = a[j, k1];
						for (k1 = 0; k1 <= n - 1; k1++) a[j, k1] = a[jp, k1];
						for (k1 = 0; k1 <= n - 1; k1++) a[jp, k1] = t1[k1];
					}

					// Compute elements J+1:M of J-th column.
					if (j < m)
					{
						jp = j + 1;
						// Entries below the pivot become the L multipliers; for column [1,3,2],
						// row 1 is swapped up and the multipliers are 1/3 and 2/3.
						s = (MItem)1 / a[j, j];
						for (k1 = jp; k1 <= m - 1; k1++) a[k1, j] = s * a[k1, j];
					}
				}
				if (j < System.Math.Min(m, n) - 1)
				{

					// Update trailing submatrix.
					jp = j + 1;
					// Rank-one update of the submatrix below and to the right of the pivot.
					for (i = j + 1; i <= m - 1; i++)
					{
						s = a[i, j];
						for (k1 = jp; k1 <= n - 1; k1++) a[i, k1] = a[i, k1] - s * a[j, k1];
					}
				}
			}
		}
		/// <summary>
		/// Shapes must match, otherwise CantComputeMatrices is thrown. The result is flagged
		/// negative only when both operands are, since -A + -B = -(A+B); mixed flags become a
		/// subtraction. The index starts at Items.Length - 3 to skip the dimension slots.
		/// </summary>
		public static MItem operator +(MMatrix c1, MMatrix c2)
		{
			if (c1.Rows == c2.Rows && c1.Cols == c2.Cols)
			{
				MMatrix result = new MMatrix(c1.Negative && c2.Negative, false, c1.Rows, c1.Cols);
				if (c1.Negative == c2.Negative)
					for (int i = c1.Items.Length - 3; i >= 0; --i)
						result[i] = c1[i] + c2[i];
				else if (c2.Negative)
					for (int i = c1.Items.Length - 3; i >= 0; --i)
						result[i] = c1[i] - c2[i];
				else if (c1.Negative)
					for (int i = c1.Items.Length - 3; i >= 0; --i)
						result[i] = c2[i] - c1[i];
				return result;
			}
			else
				throw new SSException(ioman.Error.CantComputeMatrices);
		}
		/// <summary>
		/// Adds the scalar to every element, with the same sign cases as the matrix sum.
		/// </summary>
		public static MItem operator +(MItem c1, MMatrix c2)
		{
			MMatrix result = new MMatrix(c1.Negative && c2.Negative, false, c2.Rows, c2.Cols);
			if (c1.Negative == c2.Negative)
				for (int i = c2.Items.Length - 3; i >= 0; --i)
					result[i] = c1.GetItemWithOptions(true, false) + c2[i];
			else if (c2.Negative)
				for (int i = c2.Items.Length - 3; i >= 0; --i)
					result[i] = c1 - c2[i];
			else if (c1.Negative)
				for (int i = c2.Items.Length - 3; i >= 0; --i)
					result[i] = c2[i] - c1.GetItemWithOptions(true, false);
			return result;
		}
		public static MItem operator +(MMatrix c1, MItem c2)
		{
			MMatrix result = new MMatrix(c1.Negative && c2.Negative, false, c1.Rows, c1.Cols);
			if (c1.Negative == c2.Negative)
				for (int i = c1.Items.Length - 3; i >= 0; --i)
					result[i] = c1[i] + c2.GetItemWithOptions(true, false);
			else if (c2.Negative)
				for (int i = c1.Items.Length - 3; i >= 0; --i)
					result[i] = c1[i] - c2.GetItemWithOptions(true, false);
			else if (c1.Negative)
				for (int i = c1.Items.Length - 3; i >= 0; --i)
					result[i] = c2 - c1[i];
			return result;
		}
		/// <summary>
		/// Inverse flags are resolved with GetInverse before multiplying.
		/// </summary>
		public static MItem operator *(MMatrix c11, MMatrix c22)
		{
			MMatrix realc1, realc2;
			if (c11.Inverse)
				realc1 = c11.GetInverse();
			else
				realc1 = c11;
			if (c22.Inverse)
				realc2 = c22.GetInverse();
			else
				realc2 = c22;
			// Two column vectors of equal length give their dot product as a scalar, negated when
			// exactly one is flagged negative.
			if (realc2.Cols == 1 && realc1.Cols == 1 && realc2.Rows == realc1.Rows)
			{
				MItem result = (MItem)0;
				for (int i = 0; i < c11.Rows; i++)
					result += realc1[i, 0] * realc2[i, 0];
				if (realc1.Negative != realc2.Negative)
					result = -result;
				return result;
			}
			else if (realc1.Cols == realc2.Rows)
			{
				// Ordinary product: a 2x3 times a 3x2 gives a 2x2 with entry (i,n) = sum over m of
				// A[i,m]*B[m,n]. The result is flagged negative when the operand flags differ.
				MMatrix result = new MMatrix(!(realc1.Negative == realc2.Negative), false, realc1.Rows, realc2.Cols);
				for (int n = 0; n < result.Cols; ++n)
					for (int i = 0; i < result.Rows; ++i)
					{
						result[i, n] = (MItem)0;
						for (int m = 0; m < realc1.Cols; ++m)
							result[i, n] = result[i, n] + realc1[i, m] * realc2[m, n];
					}
				return result;
			}
			else
				throw new SSException(ioman.Error.CantMultiplyMatrices);
		}
		public static MItem operator *(MItem c1, MMatrix c22)
		{
			MMatrix realc2;
			if (c22.Inverse)
				realc2 = c22.GetInverse();
			else
				realc2 = c22;
			MMatrix result = new MMatrix(false, false, realc2.Rows, realc2.Cols);
			for (int i = 0; i < result.Cols; ++i)
				for (int j = 0; j < result.Rows; ++j)
				{
					result[j, i] = c1 * realc2[j, i];
					// The matrix's negative flag is pushed into each element's flag, and the
					// result itself is created non-negative.
					result[j, i].Negative = (realc2.Negative) ? !(result[j, i].Negative) : result[j, i].Negative;
				}
			return result;
		}
		public static MItem operator *(MMatrix c11, MItem c2)
		{
			MMatrix realc1;
			if (c11.Inverse)
				realc1 = c11.GetInverse();
			else
				realc1 = c11;
			MMatrix result = new MMatrix(false, false, realc1.Rows, realc1.Cols);
			for (int i = 0; i < result.Cols; ++i)
				for (int j = 0; j < result.Rows; ++j)
				{
					result[j, i] = realc1[j, i] * c2;
					result[j, i].Negative = (realc1.Negative) ? !(result[j, i].Negative) : result[j, i].Negative;
				}
			return result;
		}
		public static MItem operator ^(MMatrix c1, MItem c2)
		{
			// The exponent must be an integer number; 2.5 fails the % 1 test and throws
			// BadOperand.
			if (!c2.IsNumber() || c2.ToNumber() % 1 != 0)
				throw new SSException(ioman.Error.BadOperand);
			double dc2 = c2.ToNumber();
			MMatrix realc1; int i, j;
			// Power 0 gives an identity of the same shape.
			if (dc2 == 0)
			{
				realc1 = new MMatrix(false, false, c1.Rows, c1.Cols);
				for (i = 0; i < c1.Cols; i++)
					for (j = 0; j < c1.Rows; j++)
						if (i == j) realc1[i + j * c1.Cols] = (MItem)1; else realc1[i + j * c1.Cols] = (MItem)0;
				return realc1;
			}
			// A matrix marked as inverse starts from its inverse, and a negative power of it from
			// the matrix itself; the flags are left to the odd-power rule below.
			else if ((dc2 < 0) != c1.Inverse)
				realc1 = new MMatrix(c1.GetInverse().items, false, false);
			else
				realc1 = new MMatrix(c1.items, false, false);
			MItem result = new MMatrix(realc1.items, false, false);
			// |dc2| - 1 multiplications, so a power of 3 runs k = 1 and 2 and gives A*A*A.
			for (int k = 1; k < Math.Abs(dc2); ++k) result *= (MItem)realc1;
			// (-A)^k = -(A^k) only for odd k, so even powers stay non-negative.
			if (dc2 % 2 != 0)
				result.Negative = c1.Negative;
			return result;
		}
	}
}
