using System;

namespace ioman
{
    /// <summary>
    /// Error codes of the library. The code also raises numbered codes that have no name here.
    /// </summary>
    public enum Error
    {
        UndefinedValue = 1,
        Redefine = 2,
        FatalError = 3,
        ErrorNum6_UnknownError = 6,
        ErrorNum11_Divergence = 11,
        ErrorNum57_DivisionByZero = 57,
        DenominatorZero = 59,
        BadOperand = 60,
        CantComputeMatrices = 80,
        CantMultiplyMatrices = 81,
        CanNotVMultiply = 82,
        ImpossibleMatrixForTrace = 83,
        NotInvertible = 84,
        BadMinor = 85,
        MatrixHasntMinors = 86
    }
    /// <summary>
    /// The exception that the library raises, carrying its error code.
    /// </summary>
    public class SSException : Exception
    {
        private readonly Error error;
        public SSException(Error error)
            : base("Error " + (int)error + (Enum.IsDefined(typeof(Error), error) ? ": " + error : ""))
        {
            this.error = error;
        }
        public Error Error
        {
            get
            {
                return this.error;
            }
        }
    }
}
