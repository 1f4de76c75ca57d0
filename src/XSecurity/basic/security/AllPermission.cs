using System;
using System.Collections;
using com.obrefen.basic.security;

namespace com.obrefen.basic.security
{
/// <summary>  
/// The AllPermission class represents the permission to perform all actions.
/// </summary>
/// <remarks>
/// Instances of the AllPermission class are constructed for 
/// implementation .NET permission negotiation 
/// implementation.<p>
/// 
/// </remarks>
  public sealed class AllPermission : Permission
  {
    /// <summary>
    /// singleton implementation 
    /// </summary>
    public static readonly AllPermission INSTANCE = new AllPermission();

    /// <summary>
    /// Creates a new AllPermission object.
    /// </summary>
    public AllPermission()
  : base("<all permissions>")
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">ignored because this permission represents all</param>
    /// <param name="actions">ignored because this permission represents all</param>
    public AllPermission(string name, string actions) : this()
    {}


    /// <summary>
    /// Always returns true, because this permission represents all permissions.
    /// </summary>
    /// <param name="p">ignored because this permission represents all</param>
    public override bool implies(Permission p)
    {
      // Returns true for any argument, including null, since p is never read.
      return true;
    }

    /// <summary>
    /// Checks two AllPermission objects for equality. Always returns
    /// true.
    /// </summary>
    /// <param name="obj">the object to test for equality with this object.</param>
    public override bool Equals(Object obj)
    {
      // Every AllPermission equals every other, so GetHashCode must give all of them the same
      // value.
      return obj is AllPermission;
    }

    /// <summary>
    /// Returns a hashcode value for this object.
    /// </summary>
    public override int GetHashCode()
    {
      // Constant so that it agrees with Equals, which treats all instances as equal.
      return 1;
    }

    /// <summary>
    /// Returns the canonical string representation of the actions,
    /// which is "<code>&lt;all actions&gt;</code>" for an AllPermission.
    /// </summary>
    public override string getActions()
    {
      return "<all actions>";
    }

    /// <summary>
    /// Returns a new PermissionCollection object for storing AllPermission objects.
    /// </summary>
    public override PermissionCollection newPermissionCollection()
    {
      return new AllPermissionCollection();
    }
  }


  /// <summary>  
  /// AllPermissionCollection stores a set of AllPermission permissions.
  /// </summary>
  /// <remarks>
  /// AllPermission objects
  /// must be stored in a heterogeneous fashion.
  /// </remarks>
  sealed class AllPermissionCollection : PermissionCollection
  {
    /// <summary>
    /// Set by the first add and never cleared, so the collection holds at most one logical entry.
    /// </summary>
    bool all_allowed;

    /// <summary>
    /// Create an empty AllPermissionCollection object.
    /// </summary>
    public AllPermissionCollection() 
    {
     all_allowed = false;
    }

    /// <summary>
    /// Adds a permission to the AllPermissions.
    /// </summary>
    /// <param name="permission">
    /// The Permission object to add.
    /// </param>
    /// <exception cref="SecurityException">
    /// - if this AllPermissionCollection object has been marked readonly.
    /// </exception>
    public override void add(Permission permission) 
    {
      // The type check runs first, so a wrong type throws ArgumentException even when the
      // collection is read-only.
      if (!(permission is AllPermission))
        throw new ArgumentException("invalid permission: " + permission+"", "permission");

      if (isReadOnly())
        throw new System.Security.SecurityException("attempt to add a Permission to "+
       " a readonly PermissionCollection");
     
      all_allowed = true;
    }

    /// <summary>
    /// Checks to see if this object's PermissionCollection allows
    /// all permissions, ie, AllPermission.
    /// </summary>
    /// <param name="permission">
    /// the Permission object to check for.
    /// </param>
    /// <returns>
    /// true if this object's permission collection allows all permissions.
    /// Always return false if the collection is empty.
    /// </returns>
    public override bool implies(Permission permission) 
    {
      // Ignores the argument: once an AllPermission has been added, every permission is implied;
      // before that, none is.
      return all_allowed;
    }
   
    /// <summary>
    /// Returns an enumeration of all the <code>AllPermission</code> objects in the container.
    /// </summary>
    /// <returns>
    /// an enumeration of all the AllPermission objects.
    /// </returns>
    public override IEnumerator GetEnumerator()
    {
      if(all_allowed == false)
      {
        // Safe to share because an empty enumerator's MoveNext always returns false and its cursor
        // is never read.
        return AllPermissionEnumerator.EMPTY_INSTANCE;
      }
      else 
      {
        // A new instance per call, because a non-empty enumerator carries its own cursor.
        return new AllPermissionEnumerator(true);
      }
    }
  }

  internal class AllPermissionEnumerator : IEnumerator
  {
    public static readonly AllPermissionEnumerator EMPTY_INSTANCE = new AllPermissionEnumerator(false);
    public static readonly AllPermissionEnumerator NON_EMPTY_INSTANCE = new AllPermissionEnumerator(true);
    private bool empty;
    /// <summary>
    /// -1 is before the only element; MoveNext moves to 0, and further calls move past it.
    /// </summary>
    private int cursor = -1;

    public AllPermissionEnumerator(bool all_allowed)
    {
      this.empty = !all_allowed; 
    }

    public object Current
    {
      get
      {
        object current;

        // Throws before the first MoveNext, after the end, and always when empty.
        if (!empty && (cursor == 0))
        {
          current = AllPermission.INSTANCE;
        }
        else
        {
          throw new InvalidOperationException();
        }

        return current;
      }
    }

    public bool MoveNext()
    {
      bool hasNext;

      if (empty)
      {
        hasNext = false;
      }
      else
      {
        // True only on the first call after construction or Reset; later calls keep advancing
        // cursor and return false.
        hasNext = (++cursor == 0);
      }

      return hasNext;
    }

    public void Reset()
    {
      cursor = -1;
    }
  }
}
