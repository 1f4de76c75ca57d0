using System;
using com.obrefen.comm;
namespace com.obrefen.basic.security 
{
	/// <summary>
	/// The BasicPermission class allows for simple one level hierarchical
	/// naming.
	/// </summary>
	public abstract class BasicPermission : Permission 
	{
	  bool wildcard;
    string path;

	  public BasicPermission(String name) : base (name)
	  {
	    if (name==null)
	      throw new ArgumentNullException("name","name can't be null");

	    int len = name.Length;

	    if (len == 0) {
		    throw new ArgumentException("name can't be empty","name");
	    }

	    char last = name[len - 1];

      // A trailing '*' counts as a wildcard only when it is the whole name or follows a dot. "a.*"
      // and "*" are wildcards, but "a*" is a plain name.
      if (last == '*' && (len == 1 || name[len-2] == '.')) 
      {
		    wildcard = true;
		    // The path keeps the trailing dot, so "a.b.*" stores "a.b.". A bare "*" stores "",
		    // which every path starts with.
		    path = (len == 1) ? "" : name.Substring(0, len - 1);
	    } else {
		    path = name;
      }
	  }

	  /// <summary>
	  /// Checks if this object's Permission "implies" the passed in permission.
	  /// </summary>
	  /// <param name="p">the permission to check against.</param>
	  /// <returns>
	  /// true if the passed permission is implied by this permission
	  /// </returns>
	  public override bool implies(Permission p)
	  {
      // Only the identical runtime type can be implied. An instance of a different subclass never
      // is.
      if (p==null || p.GetType() != GetType())
        return false;

      BasicPermission that = (BasicPermission)p;
      if (wildcard) 
      {
        if (that.wildcard) 
        {
          // both are wildcarded,
          // return true if this' path is a prefix to that.path (this -- that)
          return (that.path.StartsWith(path));
        } 
        else 
          {
            // only this is wildcarded
            // return true if this' path is a prefix to that.path and this is longer (this > that)
            return (that.path.Length > path.Length && that.path.StartsWith(path));
        }
      } 
      else if (that.wildcard) 
      {
        // only that is wildcarded, so return false
        return false;
      } 
      else 
      {
        // neither are wildcarded
        return (path.Equals(that.path));
      }
	  }

	  ///<summary>Returns the actions as a String. This is abstract
	  /// so subclasses can defined their own actions.</summary>
	  ///<returns>an empty String. Should always be overriden.</returns>
	  public override string getActions() 
	  {
	    return "";
	  }

	  ///<summary>Returns a new PermissionCollection based on the subclassed
	  ///type of this Permission.
	  ///</summary>
	  ///<returns>a new, empty BasicPermissionCollection.</returns>
	  public override PermissionCollection newPermissionCollection() 
	  {
	    return new BasicPermissionCollection();
	  }

	  /// <summary>
	  /// Checks two BasicPermission objects for equality.
	  /// Does not use the getActions method for making this determination, just the name.
	  /// </summary>
	  /// <param name="obj">the object we are comparing with this permission.</param>
	  /// <returns>true if the objects are equal, otherwise false.</returns>
	  public override bool Equals(Object obj)
	  {
      if (object.ReferenceEquals(obj, this))
		  {
			  return true;
		  }

      if (obj == null || obj.GetType() != GetType())
		  {
			  return false;
		  }

      BasicPermission that = (BasicPermission)obj;

      // Equality and hash use the full name only, so "a.*" and "a.b" are unequal even though the
      // first implies the second.
      return this.getName().Equals(that.getName());
	  }

	  /// <summary>
	  /// Returns the hash code value for this object.
	  /// </summary>
	  public override int GetHashCode()
	  {
		  return getName().GetHashCode();
	  }
    }
}
