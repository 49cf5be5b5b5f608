using System;
using TalviMex.ComponentModel;
using TalviMex;
namespace TalviMex.Math.Symbolic {
	/// <summary>Type of expression element.</summary>
	public enum MItemType {
		/// <summary>Undfined element.</summary>
		Undefined,
		/// <summary>Operand element.</summary>
		Operand,
		/// <summary>Operator element.</summary>
		Operator,
		/// <summary>Function element.</summary>
		Function,
		/// <summary>Bracket element.</summary>
		Bracket
	}

	/// <summary>Origin type of expression element.</summary>
	public enum MItemOrigin {
		/// <summary>Underfined element.</summary>
		Undefined,
		/// <summary>Builtin element.</summary>
		BuiltIn,
		/// <summary>User-defined element.</summary>
		UserDefined,
	}
}
