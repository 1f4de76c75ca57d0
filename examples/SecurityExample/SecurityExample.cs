// Example of XSecurity: a security context for the user running this process and one from
// credentials, with the user's name and whether it may back up and restore.
//   mono SecurityExample.exe "PROVIDER" [NAME [PASSWORD]]
// PROVIDER: "LocalAuthorization[:0]" or "HOST[:PORT] com.obrefen.security.serializers.Serializers"
using System;
using com.obrefen.basicx.security.auth.login;
using com.obrefen.procmgr.permission;
using com.obrefen.security.client;
using com.obrefen.security.common;

namespace com.obrefen.security.example
{
    public class SecurityExample
    {
        public static int Main(string[] args)
        {
            SecurityContextFactory.setProvider(args.Length > 0 ? args[0] : "LocalAuthorization[:0]");
            Show("current user", SecurityContextFactory.create());
            if (args.Length > 1)
            {
                char[] password = (args.Length > 2 ? args[2] : "").ToCharArray();
                try
                {
                    Show("credentials", SecurityContextFactory.create(new NonInteractiveCallbackHandler(args[1], password)));
                }
                catch (LoginException e)
                {
                    Console.WriteLine("credentials: {0} refused ({1})", args[1], e.GetType().Name);
                    return 1;
                }
            }
            return 0;
        }

        private static void Show(string label, SecurityContext context)
        {
            Console.WriteLine("{0}: {1} BackupAndRestore={2}", label, context.getAttribute("name"),
                context.hasPermission(ProcMgrPermission.BackupAndRestore));
        }
    }
}
