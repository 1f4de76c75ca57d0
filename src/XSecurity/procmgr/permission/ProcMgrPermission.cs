using System;
using System.Collections;
using com.obrefen.comm;
using com.obrefen.basic.security;

namespace com.obrefen.procmgr.permission
{
  /// <summary>
  /// Summary description for ProcMgrPermission.
  /// </summary>
  public class ProcMgrPermission : BasicPermission, XSerializable
  {

    /// <summary>
    /// Declared before the static fields below, because initializers run in textual order and each
    /// constructor adds to this dictionary.
    /// </summary>
    private static readonly IDictionary instanceByName = new Hashtable();

    /// <summary>Include all permissions labeled 'Admin.'</summary>
    public static readonly ProcMgrPermission Admin = 
                      createRole("Admin");

    /// <summary>This one is important: it gives backup-and-restore ability.</summary>
    public static readonly ProcMgrPermission BackupAndRestore
                      = Admin.add("backup-and-restore");

    /// <summary>
    /// Ability to do everything the builder can do.  Default permissions
    /// for the builder include LaunchBuilder.
    /// </summary>
    public static readonly ProcMgrPermission LaunchBuilder 
                      = Admin.add("launch-builder");

    /// <summary>
    /// Allows the user to administer users.  This is an Admin function,
    /// while AdministerRms and AdministerMis are Operator functions.
    /// </summary>
    public static readonly ProcMgrPermission AdministerUsers   
                      = Admin.add("administer-users");

    /// <summary>Include all permissions labeled 'Operator'</summary>
    public static readonly  ProcMgrPermission Operator     
                      = createRole("Operator");

    /// <summary>Ability to get a connection to the job manager</summary>
    public static readonly  ProcMgrPermission LaunchJobManager
                      = Operator.add("launch-job-manager");

    /// <summary>Ability to get a connection to the end-user submission server</summary>
    public static readonly  ProcMgrPermission LaunchSubmissionClient 
                      = Operator.add("launch-submission-client");

    /// <summary>
    /// Ability to get a connection to the bizarre, obscure, and largely unused
    /// administrative server.
    /// </summary>
    public static readonly  ProcMgrPermission LaunchAdminTool 
                      = Operator.add("launch-admin-tool");
    
    /// <summary>
    /// Ability to get a connection to the MakeManifestServer.
    /// </summary>
    public static readonly  ProcMgrPermission LaunchManifestTool 
                      = Operator.add("launch-manifest-tool");

    /// <summary>
    /// Ability to change RMS user attributes.
    /// </summary>
    public static readonly  ProcMgrPermission AdministerRms 
                      = Operator.add("administer-rms");

    /// <summary>
    /// Ability to change MIS user attributes.
    /// </summary>
    public static readonly  ProcMgrPermission AdministerMis 
                      = Operator.add("administer-mis");

    /// <summary>
    /// default collection: empty because anonymous users cannot
    /// carry permissions (they're always, always, always read from
    /// a credential).
    /// </summary>
    public static readonly PermissionCollection Defaults;

    /// <summary>
    /// Runs after every static field initializer, so Admin and all the derived permissions already
    /// exist.
    /// </summary>
    static ProcMgrPermission()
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
    ProcMgrPermission(string name) 
      : base(name)
    {
      // A duplicate name throws here during type initialization, so it surfaces as a
      // TypeInitializationException.
      instanceByName.Add(name, this);
    }

    /// <summary>
    /// factory method for roles.
    /// </summary>
    /// <param name="name">stem for a role</param>
    private static ProcMgrPermission createRole(string name)
    {
      // A role name always ends in ".*", so "Operator" becomes "Operator.*".
      return new ProcMgrPermission(name + ".*");
    }
    
    /// <summary>
    /// role-based factory
    /// </summary>
    /// <param name="name">permission name</param>
    private ProcMgrPermission add(string name)
    {
      string str = getName();

      if (str.EndsWith(".*"))
      {
        // "Operator.*" plus "administer-rms" gives "Operator.administer-rms".
        str = str.Substring(0, str.Length-1);
      }
      else if (!str.EndsWith("."))
      {
        str = str + ".";
      }

      return new ProcMgrPermission(str + name);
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
    public static ProcMgrPermission getInstance(XSerializationContext context)
    {
      String str = (string)context.read();
      // Returns null for an unknown name, because a Hashtable lookup miss yields null and casting
      // null succeeds.
      return (ProcMgrPermission)instanceByName[str];
    }
  }
}
