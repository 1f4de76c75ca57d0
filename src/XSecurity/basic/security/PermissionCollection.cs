using System;
using System.Collections;
using com.obrefen.basic.security;
using System.Text;

namespace com.obrefen.basic.security	
{
	/// <summary>
	/// Abstract class for representing a collection of Permission objects.
	/// </summary>
	public abstract class PermissionCollection : IEnumerable
	{
	  /// <summary>
	  /// Once set, this is never cleared. Subclasses check it in add.
	  /// </summary>
	  private bool readOnly = false;

    /// <summary>
    /// Adds a permission to the PermissionCollection.
    /// </summary>
    /// <param name="permission">
    /// The Permission object to add.
    /// </param>
    public abstract void add(Permission permission);

    /// <summary>
    /// Checks if the PermissionCollection "implies" the permissions expressed in "Permission".
    /// </summary>
    /// <param name="permission">the permission to check against.</param>
    /// <returns>
    /// true if "permission" is implied by the permissions in the PermissionCollection, false if not.
    /// </returns>
    public abstract bool implies(Permission permission);

    /// <summary>
    /// Returns an enumeration of all the Permission objects in the collection.
    /// </summary>
    public abstract IEnumerator GetEnumerator();

    /// <summary>
    /// Marks the PermissionCollection as readonly. If a PermissionCollection 
    /// is readonly then it is no longer possible to add Permissions to the 
    /// PermissionCollection by calling add.
    /// </summary>
    public void setReadOnly() 
    {
	    readOnly = true;
    }

    /// <summary>
    /// Returns true if this PermissionCollection is read-only, false if it is not.
    /// </summary>
    public bool isReadOnly() 
    {
      return readOnly;
    }

    /// <summary>
    /// Returns a string describing this PermissionCollection. 
    /// This convention is to specify the class name(base.ToString()),
    /// the enumeration start '(' and the indivisual permission type and name ' '.
    /// </summary>
    public override string ToString()
    {
      // The layout is the type name and " (", one line per element prefixed by a space, then ")".
      // An empty collection gives "Name (\n)\n".
      StringBuilder sb = new StringBuilder(base.ToString() + " (\n");
      IEnumerator enumerator = GetEnumerator();

      while (enumerator.MoveNext())
      {
        sb.Append(" ");
        // Each element is written through its ToString().
        sb.Append(enumerator.Current);
        sb.Append("\n");
      }

      sb.Append(")\n");
      return sb.ToString(); 
    }

	}


  /// <summary>
  /// A BasicPermissionCollection stores a collection
  /// of BasicPermission permissions.  BasicPermission objects
  /// must be stored in a manner that allows them to be inserted in any
  /// order, but enumerated in the order in which they were
  /// inserted. 
  /// </summary>
  class BasicPermissionCollection : PermissionCollection
  {
    /**
     * Key is name, value is permission. All permission objects in 
     * this BasicPermissionCollection must be of the same type.
     */
    private IDictionary perms;

    /// <summary>
    /// This is set to <code>true</code> if this 
    /// BasicPermissionCollection contains a BasicPermission with '*'
    /// as its name.
    /// </summary>
    private bool all_allowed;

    /// <summary>
    /// Class of the permission.
    /// </summary>
   	private Type permClass;

    /// <summary>
    /// Create an empty BasicPermissionCollection object.
    /// </summary>
    public BasicPermissionCollection() 
    {
      // 11 is only the initial capacity. The table grows as names are added.
      perms = new Hashtable(11);
      all_allowed = false;
    }

    /// <summary>
    /// Adds a permission to the BasicPermissions. The key for
    /// the hash is the name in the provided permission.
    /// </summary>
    /// <param name="permission">
    /// The Permission object to add.
    /// </param>
    /// <exception cref="System.SecurityException">
    /// - if this BasicPermissionCollection object has been marked readonly
    /// </exception>
    public override void add(Permission permission) 
    {
      if (!(permission is BasicPermission))
        throw new ArgumentException("invalid permission: " + permission, "permission");

      // The type check runs first, so a wrong type is reported as ArgumentException even on a
      // read-only collection.
      if (isReadOnly())
        throw new XSecurityException("attempt to add a Permission to a readonly PermissionCollection", permission.GetType(), permission.getActions());

      BasicPermission bp = (BasicPermission)permission;

      // Add permission to map, replacing a permission with the same name.

      if (perms.Count == 0)
        permClass = bp.GetType();
      else if (bp.GetType() != permClass)
        throw new ArgumentException("invalid permission: " + permission);
      
      // Removing first lets a permission replace an earlier one with the same name, since Add
      // would throw on a duplicate key.
      if (perms.Contains(bp.getName()))
        perms.Remove(bp.getName());

      perms.Add(bp.getName(), permission);

      // Only an exact "*" name sets this. Nothing removes entries, so it never turns back off.
      if (!all_allowed)
        if (bp.getName().Equals("*"))
          all_allowed = true;
    }

    /// <summary>
    /// Checks if the PermissionCollection "implies" the permissions expressed in "Permission".
    /// </summary>
    /// <param name="permission">
    /// the permission to check against.
    /// </param>
    /// <returns>
    /// true if "permission" is implied by the permissions in the PermissionCollection, false if not.
    /// </returns>
    public override bool implies(Permission permission) 
    {
      if (!(permission is BasicPermission))
        return false;

      BasicPermission bp = (BasicPermission)permission;

      // permClass stays null until the first add, so an empty collection implies nothing.
      if (permClass == null || bp.GetType() != permClass)
        return false;

      // A stored "*" implies every permission of the class, and the lookups below are skipped.
      if (all_allowed)
        return true;

      String name = bp.getName(); //"x.y.z.foo";
      Permission x;

      // strategy:
      // Check for full match first. Then work our way up the
      // name looking for matches on a.b.*

      // check for full match
      x = (Permission)perms[name];

      // An exact-name hit ends the search. Wildcard entries are not consulted after it.
      if (x != null) 
      {
        return x.implies(permission);
      }

      // look for wildcard matches

      for (int last = name.Length-1 ; (last = name.LastIndexOf(".", last)) != -1 ; last--) 
      {
        name = name.Substring(0, last+1) + "*";
        x = (Permission)perms[name];

        if (x != null) 
        {
          return x.implies(permission);
        }
      }
  
      return false;
    }

    /// <summary>
    /// Returns an enumeration of all the Permission objects in the collection.
    /// </summary>
    public override IEnumerator GetEnumerator() 
    {
      return perms.Values.GetEnumerator();
    }
  }
}
