using com.obrefen.basic.security;

namespace com.obrefen.security.common
{
	/// <summary>
	/// What is known of an authenticated user: attributes and permissions.
	/// </summary>
	public interface SecurityContext
	{
		/// <summary>
		/// retrieve the value of an attribute
		/// </summary>
		object getAttribute(string key);

		/// <summary>
		/// see whether there is a permission
		/// </summary>
		bool hasPermission(Permission permission);
	}
}
