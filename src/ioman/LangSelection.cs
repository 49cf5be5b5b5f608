using System.Globalization;

namespace ioman
{
    /// <summary>
    /// The unit of angles in the trigonometric functions.
    /// </summary>
    public enum CornerType
    {
        /// <summary>
        /// Radians: half a turn is π.
        /// </summary>
        RAD = 0,
        /// <summary>
        /// Degrees: half a turn is 180.
        /// </summary>
        DEG = 1
    }
    /// <summary>
    /// The settings of formula text: separators and the angle unit.
    /// </summary>
    public static class LangSelection
    {
        /// <summary>
        /// The decimal separator. It is the current culture's, which Convert.ToDouble reads.
        /// </summary>
        public static char sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
        /// <summary>
        /// The separator of function arguments; a semicolon where the comma separates decimals.
        /// </summary>
        public static char fun = sep == ',' ? ';' : ',';
        /// <summary>
        /// The angle unit of sin, cos and the others.
        /// </summary>
        public static CornerType corner_ISO = CornerType.RAD;
    }
}
