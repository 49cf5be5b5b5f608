namespace SyLib
{
	/// <summary>
	/// Describes an origin of MItem type
	/// </summary>
	public enum MItemOrigin
	{
		/// <summary>
		/// Origin not set, as in matrices built by MMatrix.
		/// </summary>
		Undefined = 0,
		BuiltIn = 1,
		UserDefined = 2
	}
	/// <summary>
	/// Describes a brackets option of MItem type
	/// </summary>
	public enum MItemBrackets
	{
		None = 0,
		Invisible = 1,
		Visible = 2
	}
	public enum MItemType
	{
		Undefined = 0,
		Operand = 1,
		Operator = 2,
		/// <summary>
		/// MMatrix items carry this type, with the matrix function as their text.
		/// </summary>
		Function = 3,
		Bracket = 4
	}
}
