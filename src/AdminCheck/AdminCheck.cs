/*
 * Exits with code 0 when IdentityUtil.IsUserAdministrator returns true and -1 otherwise, so the
 * result is read only from the process exit code.
 */
using Obrefen.CalveLor.JMFService.Identity;
namespace Obrefen.CalveLor.JMFService.AdminCheck
{
    public class AdminCheck
    {
        static void Main(string[] args)
        {
            if (!IdentityUtil.IsUserAdministrator())
            {
                System.Environment.Exit(-1);
            }
            else
            {
                System.Environment.Exit(0);
            }
        }
    }
}
