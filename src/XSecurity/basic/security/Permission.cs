using System;
using log4net;
using System.Reflection;
using System.Collections.Generic;

using com.obrefen.comm;

namespace com.obrefen.basic.security 
{
	/// <summary>
	/// Abstract parent class of all permissions.
	/// </summary>
  public abstract class Permission 
	{
    private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <remarks>
    /// Maps string names to known Permission types.
    /// See also AddType and resolvePermissionTypes.
    /// </remarks>
    private static readonly Dictionary<string, Type> knownTypes 
                       = new Dictionary<string, Type>();
    
    /// <summary>
    /// Registers the resolver and the placeholder type before any Permission subclass is
    /// constructed.
    /// </summary>
    static Permission()
    {
      log.InfoFormat("Initializing PermissionPlaceHolder");

      // Makes TypeConverter resolve names through resolvePermissionTypes.
      TypeConverter.AddTypeResolver(new TypeResolver(resolvePermissionTypes));

      AddType("PermissionPlaceHolder", typeof(PermissionPlaceHolder));
    }

    /// <summary>
    /// Registers a permission type under a name, unless the name is already known.
    /// </summary>
    /// <param name="name">
    /// The name the permission type is resolved by.
    /// </param>
    /// <param name="t">
    /// The permission type.
    /// </param>
    public static void AddType(string name, Type t)
    {
      // The first registration for a name wins; a later call with another type for the same name
      // is ignored without error.
      if(!knownTypes.ContainsKey(name))
      {
        log.InfoFormat("Adding type {0}", name);
        knownTypes.Add(name, t);
      }
    }

    /// <param name="typeName">
    /// A "pseudotype" name (normally a fully qualified class name) of a 
    /// permission being resolved.
    /// </param>
    /// <returns>
    /// The type for a named permission, otherwise null.
    /// </returns>
    private static Type resolvePermissionTypes(string typeName)
    {
      //
      // is it a type that's local to this assembly?
      //
      Type type = Type.GetType(typeName);
      // A name without an assembly qualifier is found here only in the calling assembly or
      // mscorlib; anything else falls through to knownTypes.
      if (type!=null)
      {
        log.InfoFormat("Type.GetType(\"{0}\") found {1}.",
                        typeName,
                        type.FullName);
        return type;
      }

      //
      // is it a type that we already know about?
      //
      if (knownTypes.ContainsKey(typeName))
      {
        Type t = knownTypes[typeName];
        log.InfoFormat("TypeName {0} resolved to {1}", typeName, t.FullName);
        return t;
      }

      //
      // See bug id #66220673
      //
      // If we get something that may have been a permission as a type
      // we won't punt: we will just report it and substitute it with
      // a lightweight plaeholder.  This allows scripts to continue to 
      // import capabilities that are unknown.
      //
      if (typeName.ToLower().IndexOf("permission") >= 0)
      {
        Type t = knownTypes["PermissionPlaceHolder"];
        log.ErrorFormat("Unknown permission type {0} mapped to {1}",
                        typeName,
                        t.FullName);
        return t;
      }

      //
      // not a permission: punt
      //
      log.InfoFormat("Unable to resolve {0} as a permission.  Punt.", typeName);
      // Null reports that this resolver cannot map the name.
      return null;
    }

	  /// <summary>
	  /// Constructs a permission item with the specified name.
	  /// </summary>
	  /// <param name="name">name of the permission item</param>
	  public Permission(String name)
	  {
      this.name = name;
      
      // Each construction records its concrete type under its full name, so resolvePermissionTypes
      // can later find types from other assemblies.
      AddType(this.GetType().FullName, this.GetType());
	  }

	  string name;

    /// <summary>
    /// Returns a string describing the specified permission target name.
    /// This method takes a <code>String</code> and returns a string 
    /// representation of the specific target name (i.e. <b>*.foo.com</b>, 
	  /// <b>*</b>,...);
    /// </summary>
    public String getName()
    {
      return name;
    }

	  /// <summary>
	  /// Checks two Permission objects for equality. Do not use the equals 
	  /// method for making access control decisions; use the implies method
	  /// </summary>
	  /// <param name="obj">
	  /// the object we are comparing with this permission.
	  /// </param>
	  /// <returns>
	  /// true if the objects are equal
	  /// </returns>
	  public abstract override bool Equals(Object obj);

    /// <summary>
    /// Checks if this object's Permission "implies" the passed in permission.
    /// </summary>
    /// <param name="p">the permission to check against.</param>
    /// <returns>true if the passed permission is implied by this permission</returns>
    public abstract bool implies(Permission p);

	  /// <summary>
	  /// Returns the hash code value for this object.
	  /// </summary>
	  public abstract override int GetHashCode();

	  /// <summary>
	  /// Returns the actions as a String. 
	  /// This is abstract so subclasses can define their own actions(read/write).
	  /// </summary>
	  public abstract string getActions();

	  /// <summary>
	  /// Creates a new PermissionCollection which correctly stores 
	  /// individual permissions of this permission's class.
	  /// </summary>
	  public virtual PermissionCollection newPermissionCollection() 
	  {
	    // Callers get null unless a subclass overrides this.
	    return null;
	  }

	  /// <summary>
	  /// Returns a string describing this Permission. The convention is to
	  /// specify the class name, the permission name, and the actions in
	  /// the following format: '(classname targetname actions)'.
	  /// </summary>
	  public override String ToString() 
	  {
	    String actions = getActions();
	    // Null or empty actions drop the last field: "(Type name)" rather than "(Type name
	    // actions)".
	    return (actions==null || actions.Length==0)
					? ("(" + GetType().FullName + " " + name + ")") 
					: ("(" + GetType().FullName + " " + 
								name + " " + actions + ")");
	  }
  }
}
