/*
 * Holds the built-in function names as string constants, spelled exactly as typed in a formula.
 * Conversion.ToPostfix treats any name followed by an opening bracket as a call. The tests show
 * these spellings in use, such as tg(π/4), sh(x) and mat(1,2,3,4,2,2).
 */
namespace ioman
{
    /// <summary>
    /// Function names, spelled as a user types them in a formula.
    /// </summary>
    public static class Function
    {
        #region Trigonometric
        /// <summary>
        /// The tests show that these read and give angles in the unit set by
        /// LangSelection.corner_ISO: sin(30) is 1/2 only under CornerType.DEG.
        /// </summary>
        public const string Sin = "sin";
        public const string Cos = "cos";
        public const string Tg = "tg";
        public const string Ctg = "ctg";
        public const string Sec = "sec";
        public const string Cosec = "cosec";
        public const string Arcsin = "arcsin";
        public const string Arccos = "arccos";
        public const string Arctg = "arctg";
        public const string Arcctg = "arcctg";
        public const string Arcsec = "arcsec";
        public const string Arccosec = "arccosec";
        #endregion
        #region Hyperbolic
        public const string Sh = "sh";
        public const string Ch = "ch";
        public const string Th = "th";
        public const string Cth = "cth";
        public const string Sech = "sech";
        public const string CosecH = "cosech";
        public const string Arsh = "arsh";
        public const string Arch = "arch";
        public const string Arth = "arth";
        public const string Arcth = "arcth";
        #endregion
        #region Powers, logarithms and numbers
        /// <summary>
        /// Per the tests, ln(e) is 1, lg(100) is 2 and log(x,x) is 1, so log takes two arguments.
        /// </summary>
        public const string Exp = "exp";
        public const string Ln = "ln";
        public const string Lg = "lg";
        public const string Log = "log";
        public const string Sqrt = "sqrt";
        /// <summary>
        /// nthroot(x,3) is the cube root of x, differentiated in the tests as 1/{3*x^{2/3}}.
        /// </summary>
        public const string Nthroot = "nthroot";
        public const string Abs = "abs";
        public const string Mod = "mod";
        public const string Round = "round";
        public const string Trunc = "trunc";
        /// <summary>
        /// numden(2/3) gives mat(2,3,2,1), a matrix of the numerator and the denominator.
        /// </summary>
        public const string Numden = "numden";
        #endregion
        #region Matrices
        /// <summary>
        /// A matrix literal lists its entries row by row and ends with the row count and the column
        /// count, so mat(1,2,3,4,2,2) has rows 1 2 and 3 4.
        /// </summary>
        public const string Mat = "mat";
        /// <summary>
        /// matrix(2,3) gives a 2 by 3 matrix of zeros.
        /// </summary>
        public const string Matrix = "matrix";
        public const string Identity = "identity";
        public const string Diag = "diag";
        public const string Stack = "stack";
        public const string Augment = "augment";
        public const string Submatrix = "submatrix";
        /// <summary>
        /// el counts rows and columns from one: el(mat(1,2,3,4,2,2),2,1) is 3.
        /// </summary>
        public const string El = "el";
        public const string Row = "row";
        public const string Col = "col";
        public const string Rows = "rows";
        public const string Cols = "cols";
        public const string Length = "length";
        public const string Det = "det";
        public const string Rank = "rank";
        public const string Tr = "tr";
        public const string Transpose = "transpose";
        public const string Invert = "invert";
        public const string Minor = "minor";
        public const string Vminor = "vminor";
        public const string Alg = "alg";
        #endregion
        #region Other
        /// <summary>
        /// The tests show ± and % simplifying to a sys call that lists both outcomes.
        /// </summary>
        public const string Sys = "sys";
        /// <summary>
        /// The tests show a derivative that cannot be worked out being kept as diff(f(x),x).
        /// </summary>
        public const string Diff = "diff";
        /// <summary>
        /// if(2&lt;1,a,b) gives b because the comparison simplifies to 0.
        /// </summary>
        public const string If = "if";
        #endregion
    }
}
