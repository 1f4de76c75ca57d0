using System.Collections;
using com.obrefen.comm;
using com.obrefen.basic.security;

namespace com.obrefen.security.common
{
	/// <summary>
	/// implements a security context.
	/// </summary>
	public class SecurityContextImpl : SecurityContext, XSerializable
	{
		readonly IDictionary attributesByKey;
		readonly PermissionCollection permissions;

		/// <summary>
		/// retrieve the value of an attribute
		/// </summary>
		/// <param name="key">the text name of the attribute</param>
		/// <returns>the value of the attribute</returns>
		public object getAttribute(string key)
		{
			// Returns null for a missing key, the same as for a key stored with a null value.
			return attributesByKey[key];
		}

		/// <summary>
		/// see whether there is a permission
		/// </summary>
		/// <param name="permission">the Permission
		/// object to check for</param>
		/// <returns>whether there is a permission</returns>
		public bool hasPermission(Permission permission)
		{
			// Null permissions grant nothing.
			return 
				(permissions != null) && 
				(permissions.implies(permission));
		}

		/// <summary>
		/// param constructor that deserializes from a serialization context
		/// </summary>
		/// <param name="context">serialization context</param>
		public SecurityContextImpl(XSerializationContext context)
		{
			// Read in the order serialize writes; the attributes must have been written as a
			// Hashtable for this cast.
			attributesByKey = (Hashtable) context.read();
			permissions = permissionArrayToCollection(
				(Permission[]) context.read());
		}
		/// <summary>
		/// constructs an instance from a PermissionCollection
		/// </summary>
		/// <param name="permissions">the permission collection</param>
		public SecurityContextImpl(PermissionCollection permissions)
		{
			attributesByKey = new Hashtable();
			this.permissions = permissions;
		}
		/// <summary>
		/// sets an attribute 
		/// </summary>
		/// <param name="attrName">the name of the attribute</param>
		/// <param name="attrValue">the value of the attribute</param>
		public void setAttribute(string attrName, object attrValue)
		{
			// Remove followed by Add replaces an existing value; Remove does nothing for a missing
			// key.
			attributesByKey.Remove(attrName);
			attributesByKey.Add(attrName, attrValue);
		}
		/// <summary>
		/// serialize
		/// </summary>
		/// <param name="context">serialization context</param>
		public void serialize(XSerializationContext context)
		{
			context.write(attributesByKey);
			// Needs non-null permissions, because foreach over a null collection throws.
			context.write(permissionCollectionToArray(permissions));
		}

		private static Permission[] permissionCollectionToArray(
			PermissionCollection collection)
		{
			ArrayList array = new ArrayList();

			foreach (Permission p in collection)
			{
				array.Add(p);
			}

			return (Permission[]) array.ToArray(typeof(Permission));
		}

		private static PermissionCollection 
			permissionArrayToCollection(Permission[] array)
		{
			// Always rebuilt as Permissions, whatever collection type was serialized; a null array
			// throws in the foreach.
			Permissions p = new Permissions();

			foreach (Permission a in array)
			{
				p.add(a);
			}

			return p;
		}
	}
}
