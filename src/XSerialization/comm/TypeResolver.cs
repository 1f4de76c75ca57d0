using System;

namespace com.obrefen.comm
{
	/// <summary>
	/// Resolves a type from its name.
	/// </summary>
	public delegate Type TypeResolver( String name );
}
