/*
 * Decides whether the current Windows user counts as an administrator, in two ways. One checks the
 * process identity against the built-in Administrators role; the other asks whether the current
 * user belongs to the local machine's Administrators or Backup Operators group. Both return false
 * when any exception is thrown.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Obrefen.CalveLor.JMFService.Identity
{
	public class IdentityUtil
	{
		public static Boolean IsUserAdministrator()
		{
			Boolean isAdmin = false;
			// Exceptions are swallowed, so a failed check reports false instead of throwing.
			try
			{
				WindowsIdentity winIdCurrent = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(winIdCurrent);
				isAdmin = (principal.IsInRole(WindowsBuiltInRole.Administrator));
			}
			catch (UnauthorizedAccessException)
			{
			}
			catch (Exception)
			{
			}
			return isAdmin;
		}

		public static Boolean IsUserAdministrator_deprecated()
		{
			Boolean isAdmin = false;
			using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
			{
				try
				{
					UserPrincipal user = UserPrincipal.Current;
					// The built-in groups by their well-known SIDs: their names are localized
					GroupPrincipal administrators = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, "S-1-5-32-544");
					GroupPrincipal backupOperators = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, "S-1-5-32-551");
					// A group that is not found is treated as non-membership, so a null lookup
					// never throws here.
					if ((administrators != null && user.IsMemberOf(administrators)) || (backupOperators != null && user.IsMemberOf(backupOperators)))
					{
						isAdmin = true;
					}
				}
				catch (Exception)
				{
				}
			}
			//No luck return isAdmin as it was initialized
			return isAdmin;
		}

	}
}
