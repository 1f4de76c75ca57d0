/*
 * Defines a fixed set of named permissions grouped under five roles and keeps one shared instance
 * per name. The static constructor creates each role with a trailing ".*" and derives each member
 * permission from its role's name. Every instance is registered in a name-to-instance table as it
 * is constructed. Serialization writes only the name, and getInstance looks that name up to return
 * the shared instance. Defaults is a read-only collection holding only the AuthenticatedUser role.
 */
using System.Collections;
using com.obrefen.basic.security;
using com.obrefen.comm;
namespace com.obrefen.jmf.permission {
	/// <summary>
	/// Instances can only be made through the private constructor, which only the static
	/// constructor reaches, so the static fields below are every value this type has.
	/// </summary>
	public class JMFPermission : BasicPermission, XSerializable
    {
		/// <summary>
		/// Filled by the constructor, so it must exist before the first instance is made; that is
		/// why the static constructor assigns it first.
		/// </summary>
		private static readonly IDictionary instanceByName;
		static JMFPermission() {
			instanceByName = new Hashtable();
			// Role names end in ".*"; this one is "Admin.*".
			Admin = createRole("Admin");
			// Member names come from the role name minus its "*": "Admin.*" plus "create-queue"
			// gives "Admin.create-queue".
			CreateQueue = Admin.add("create-queue");
			DeleteQueue = Admin.add("delete-queue");
			CreateDevice = Admin.add("create-device");
			DeleteDevice = Admin.add("delete-device");
			DiscoverDevice = Admin.add("discover-device");
			ClearCounters = Admin.add("clear-counters");
			CreateReport = Admin.add("create-report");
			CreateSnapshot = Admin.add("create-snapshot");
			RemoveServiceAttributes = Admin.add("remove-service-attributes");
			SetServiceAttributes = Admin.add("set-service-attributes");
			// Each role's members must follow its createRole call, because add builds their names
			// from that role's own name.
			Operator1 = createRole("Operator1");
			RemoveQueueAttributes = Operator1.add("remove-queue-attributes");
			SetQueueAttributes = Operator1.add("set-queue-attributes");
			DeleteJob = Operator1.add("delete-job");
			PurgeJobs = Operator1.add("purge-jobs");
			SetDeviceAttributes = Operator1.add("set-device-attributes");
			RemoveDeviceAttributes = Operator1.add("remove-device-attributes");
			DeleteDocument = Operator1.add("delete-document");
			ShutdownSystem = Operator1.add("shutdown-system");
			Operator2 = createRole("Operator2");
			DisableQueue = Operator2.add("disable-queue");
			EnableQueue = Operator2.add("enable-queue");
			CancelJob = Operator2.add("cancel-job");
			HoldNewJobs = Operator2.add("hold-new-jobs");
			ReleaseHeldNewJobs = Operator2.add("release-held-new-jobs");
			RemoveJobAttributes = Operator2.add("remove-job-attributes");
			ReprocessJob = Operator2.add("reprocess-job");
			SetJobAttributes = Operator2.add("set-job-attributes");
			AddDocument = Operator2.add("add-document");
			CancelDocument = Operator2.add("cancel-document");
			SetDocumentAttributes = Operator2.add("set-document-attributes");
			RemoveDocumentAttributes = Operator2.add("remove-document-attributes");
			ReorderDocuments = Operator2.add("reorder-documents");
			CheckJob = Operator2.add("check-job");
			CopyJob = Operator2.add("copy-job");
			Operator3 = createRole("Operator3");
			PauseQueue = Operator3.add("pause-queue");
			ResumeQueue = Operator3.add("resume-queue");
			HoldJob = Operator3.add("hold-job");
			ReleaseJob = Operator3.add("release-job");
			MoveJob = Operator3.add("move-job");
			PrintJob = Operator3.add("print-job");
			DisableDevice = Operator3.add("disable-device");
			EnableDevice = Operator3.add("enable-device");
			CopyDataToDocument = Operator3.add("copy-data-to-document");
			CopyDataFromDocument = Operator3.add("copy-data-from-document");
			SaveJob = Operator3.add("save-job");
			EndJobProcessing = Operator3.add("end-job-processing");
			Restart = Operator3.add("restart");
			ViewDocument = Operator3.add("view-document");
			BrowseFiles = Operator3.add("browse-files");
			// Its eight members are read-only queries; Defaults below grants this role alone.
			AuthenticatedUser = createRole("AuthenticatedUser");
			ListJobs = AuthenticatedUser.add("list-jobs");
			GetDeviceAttributes = AuthenticatedUser.add("get-device-attributes");
			GetQueueAttributes = AuthenticatedUser.add("get-queue-attributes");
			ListQueues = AuthenticatedUser.add("list-queues");
			GetJobAttributes = AuthenticatedUser.add("get-job-attributes");
			ListDevices = AuthenticatedUser.add("list-devices");
			GetDocumentAttributes = AuthenticatedUser.add("get-document-attributes");
			GetServiceAttributes = AuthenticatedUser.add("get-service-attributes");
			// The collection type comes from Admin's newPermissionCollection, so Defaults is the
			// same kind of collection any JMFPermission would get.
			Defaults = Admin.newPermissionCollection();
			Defaults.add(AuthenticatedUser);
			// Made read-only only after its single entry has been added.
			Defaults.setReadOnly();
		}

		public static readonly JMFPermission Admin;
		public static readonly JMFPermission CreateQueue;
		public static readonly JMFPermission DeleteQueue;
		public static readonly JMFPermission CreateDevice;
		public static readonly JMFPermission DeleteDevice;
		public static readonly JMFPermission DiscoverDevice;
		public static readonly JMFPermission ClearCounters;
		public static readonly JMFPermission CreateReport;
		public static readonly JMFPermission CreateSnapshot;
		public static readonly JMFPermission RemoveServiceAttributes;
		public static readonly JMFPermission SetServiceAttributes;
		public static readonly JMFPermission Operator1;
		public static readonly JMFPermission RemoveQueueAttributes;
		public static readonly JMFPermission SetQueueAttributes;
		public static readonly JMFPermission DeleteJob;
		public static readonly JMFPermission PurgeJobs;
		public static readonly JMFPermission SetDeviceAttributes;
		public static readonly JMFPermission RemoveDeviceAttributes;
		public static readonly JMFPermission DeleteDocument;
		public static readonly JMFPermission ShutdownSystem;
		public static readonly JMFPermission Operator2;
		public static readonly JMFPermission DisableQueue;
		public static readonly JMFPermission EnableQueue;
		public static readonly JMFPermission CancelJob;
		public static readonly JMFPermission HoldNewJobs;
		public static readonly JMFPermission ReleaseHeldNewJobs;
		public static readonly JMFPermission RemoveJobAttributes;
		public static readonly JMFPermission ReprocessJob;
		public static readonly JMFPermission SetJobAttributes;
		public static readonly JMFPermission AddDocument;
		public static readonly JMFPermission CancelDocument;
		public static readonly JMFPermission SetDocumentAttributes;
		public static readonly JMFPermission RemoveDocumentAttributes;
		public static readonly JMFPermission ReorderDocuments;
		public static readonly JMFPermission CheckJob;
		public static readonly JMFPermission CopyJob;
		public static readonly JMFPermission Operator3;
		public static readonly JMFPermission PauseQueue;
		public static readonly JMFPermission ResumeQueue;
		public static readonly JMFPermission HoldJob;
		public static readonly JMFPermission ReleaseJob;
		public static readonly JMFPermission MoveJob;
		public static readonly JMFPermission PrintJob;
		public static readonly JMFPermission DisableDevice;
		public static readonly JMFPermission EnableDevice;
		public static readonly JMFPermission CopyDataToDocument;
		public static readonly JMFPermission CopyDataFromDocument;
		public static readonly JMFPermission SaveJob;
		public static readonly JMFPermission EndJobProcessing;
		public static readonly JMFPermission Restart;
		public static readonly JMFPermission ViewDocument;
		public static readonly JMFPermission BrowseFiles;
		public static readonly JMFPermission AuthenticatedUser;
		public static readonly JMFPermission ListJobs;
		public static readonly JMFPermission GetDeviceAttributes;
		public static readonly JMFPermission GetQueueAttributes;
		public static readonly JMFPermission ListQueues;
		public static readonly JMFPermission GetJobAttributes;
		public static readonly JMFPermission ListDevices;
		public static readonly JMFPermission GetDocumentAttributes;
		public static readonly JMFPermission GetServiceAttributes;
		public static readonly PermissionCollection Defaults;

        private JMFPermission(string name) : base(name)
        {
            // Hashtable.Add throws ArgumentException on a name already present, so every name
            // built in the static constructor must be unique.
            instanceByName.Add(name, this);
        }

		private static JMFPermission createRole(string name)
        {
			// "Operator2" becomes "Operator2.*".
			return new JMFPermission(name+".*");
		}

		/// <summary>
		/// Builds a child name from this permission's name and registers the result as a new
		/// instance.
		/// </summary>
		private JMFPermission add(string name)
        {
			string root = getName();
			// For a role name the "*" is dropped but the dot is kept, so "Operator3.*" becomes
			// "Operator3.".
			if (root.EndsWith(".*"))
            {
				root = root.Substring(0, root.Length - 1);
			}
			else if (!root.EndsWith("."))
            {
				// A name without a trailing dot gets one, so "a.b" plus "c" would give "a.b.c".
				root = root+".";
			}
			return new JMFPermission(root+name);
		}

		public void serialize(XSerializationContext context)
        {
			// Only the name is written; getInstance reads back exactly this one value.
			context.write(getName());
		}

		/// <summary>
		/// Counterpart of serialize; for an unknown name the Hashtable indexer yields null, so this
		/// returns null instead of throwing.
		/// </summary>
		public static JMFPermission getInstance(XSerializationContext context)
        {
			string name = (string)context.read();
			// Returning the shared instance preserves reference equality for
			// deserialized permissions.
			return (JMFPermission)instanceByName[name];
		}
    }
}
