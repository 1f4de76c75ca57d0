using System;
using System.Collections.Generic;
using System.Reflection;
using com.obrefen.comm;
using log4net;

namespace com.obrefen.basic.security
{
  /// <summary>
  /// super-lightweight placeholder for a Permission.
  /// </summary>
  /// <remarks>
  /// it's the only permission type that can be instantiated using
  /// a class name; it's used to carry permissions from one Java environment
  /// to mainly inert class which can respond to a method named "constructor".
  /// It isn't of much use on the .NET side of things.
  /// </remarks>
  class PermissionPlaceHolder
    : Permission, XSerializable
  {
    /// <summary>
    /// The logger is named after the declaring type.
    /// </summary>
    private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    // getInstance() is there to keep the type handling machinery
    // of XSerialization happy.
    //
    // the string name argument is continually reused, so instances
    // are kept by name.

    static readonly Dictionary<string, PermissionPlaceHolder> instanceByName =
                          new Dictionary<string, PermissionPlaceHolder>();

    static PermissionPlaceHolder()
    {
      log.InfoFormat("Initializing {0}",
                      MethodBase.GetCurrentMethod().DeclaringType.Name);
    }

    private PermissionPlaceHolder(string name)
      : base(name)
    {
      // Registering here keeps one instance per name. A second construction with the same name
      // would throw from Dictionary.Add, so only getInstance creates instances.
      instanceByName.Add(name,this);
    }

    /// <summary>
    /// A placeholder implies nothing, not even another placeholder with the same name.
    /// </summary>
    public override bool implies(Permission p)
    {
      return false;
    }

    public override string getActions()
    {
      return "";
    }

    public override bool Equals(object obj)
    {
      if (object.ReferenceEquals(obj, this))
      {
        return true;
      }

      if (obj == null || obj.GetType() != GetType())
      {
        return false;
      }

      PermissionPlaceHolder p = (PermissionPlaceHolder)obj;

      return getName().Equals(p.getName());

    }

    public override int GetHashCode()
    {
      // The hash follows Equals, which compares only the name.
      return getName().GetHashCode();
    }

    public void serialize(XSerializationContext context)
    {
      context.write(getName());
    }

    public static PermissionPlaceHolder getInstance(XSerializationContext context)
    {
      string str = (string)context.read();

      // Repeated reads of one name yield the same object.
      if (instanceByName.ContainsKey(str))
        return instanceByName[str];

      PermissionPlaceHolder instance = new PermissionPlaceHolder(str);

      return instance;
    }
  }
}
