using System;
using System.Collections;
using com.obrefen.comm;
using com.obrefen.basic.security;

namespace com.obrefen.asvc.permission
{
  public class ASPermission : BasicPermission, XSerializable
  {

    /// <summary>
    /// Declared before the static permission fields because static initializers run in textual
    /// order; placed after them, Admin's constructor would find this dictionary still null.
    /// </summary>
    private static readonly IDictionary instanceByName = new Hashtable();

    /// <summary>Include all permissions labeled 'Admin.'</summary>
    public static readonly ASPermission Admin = 
                      createRole("Admin");

    /// <summary>
    /// default collection: empty because anonymous users cannot
    /// carry permissions (they're always, always, always read from
    /// a credential).
    /// </summary>
    public static readonly PermissionCollection Defaults;

    /// <summary>
    /// Runs after all static field initializers, so Admin already exists when Defaults is built
    /// from it.
    /// </summary>
    static ASPermission()
    {
      Defaults = Admin.newPermissionCollection();
      Defaults.setReadOnly();
    }

    /// <summary>
    /// specified constructor
    /// </summary>
    /// <param name="name">
    /// permission name.  Non-completely-qualified permissions will
    /// simply fail to verify themselves.
    /// </param>
    ASPermission(string name) 
      : base(name)
    {
      // Names must be unique: Hashtable.Add throws ArgumentException on a duplicate key.
      instanceByName.Add(name, this);
    }

    /// <summary>
    /// factory method for roles.
    /// </summary>
    /// <param name="name">stem for a role</param>
    private static ASPermission createRole(string name)
    {
      // A role name always ends in ".*", so "Admin" becomes "Admin.*".
      return new ASPermission(name + ".*");
    }
    
    /// <summary>
    /// role-based factory
    /// </summary>
    /// <param name="name">permission name</param>
    private ASPermission add(string name)
    {
      string str = getName();

      if (str.EndsWith(".*"))
      {
        // Drops only the "*" and keeps the dot, so "Admin.*" plus "x" gives "Admin.x".
        str = str.Substring(0, str.Length-1);
      }
      else if (!str.EndsWith("."))
      {
        str = str + ".";
      }

      return new ASPermission(str + name);
    }

    /// <summary>
    /// serializer
    /// </summary>
    /// <param name="context">the serialization context</param>
    public void serialize(XSerializationContext context)
    {
      context.write(getName());
    }

    /// <summary>
    /// deserializer
    /// </summary>
    /// <param name="context">the serialization context</param>
    public static ASPermission getInstance(XSerializationContext context)
    {
      String str = (string)context.read();
      // Returns null for a name that no instance was created under in this process.
      return (ASPermission)instanceByName[str];
    }
  }
}
