// Stand-in for the security service behind XRemoteCommandChannel: a console program on the
// project's own CommunicationsChannelImpl listener and XSerializationContext encoding, listening on
// loopback.
//   mono SecurityService.exe PORT [NAME=ROLE ...]      (ROLE: Admin or Operator)
// GetSecurityContextFromOSGroupNames: roles from the OS group names (the two names that
// LocalAuthorization maps).  GetSecurityContextFromCredentials: the role that the NAME=ROLE table
// gives the name (the password, scrambled by RandomEncoder, is not checked); an unknown name is
// answered with an exception, which the client turns into a LoginException.
using System;
using System.Collections;
using System.Collections.Specialized;
using com.obrefen.basic.security;
using com.obrefen.basicx.security.auth.callback;
using com.obrefen.basicx.security.auth.login;
using com.obrefen.comm;
using com.obrefen.procmgr.permission;
using com.obrefen.security.common;
using com.obrefen.security.serializers;

namespace com.obrefen.security.service
{
    public class SecurityService : CommunicationsChannelCallback
    {
        private static readonly IDictionary groupNameToRole = new Hashtable
        {
            { "Obrefen CalveLor Process Manager Administrators", ProcMgrPermission.Admin },
            { "Obrefen CalveLor Process Manager Operators", ProcMgrPermission.Operator },
        };

        private readonly IDictionary roleByName = new Hashtable();

        public static void Main(string[] args)
        {
            Serializers.initialize();
            var service = new SecurityService();
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split('=');
                service.roleByName[pair[0]] = typeof(ProcMgrPermission).GetField(pair[1]).GetValue(null);
            }
            int port = int.Parse(args[0]);
            CommunicationsChannelImpl.getInstance().startListener(port, service);
            Console.WriteLine("Listening on 127.0.0.1:{0}", port);
        }

        public StringCollection receive(StringCollection parameters, DateTime timeStamp)
        {
            try
            {
                object request = XSerializationContext.readObject(parameters);
                Callback[] who;
                var permissions = new Permissions();
                if (request is GetSecurityContextFromOSGroupNames)
                {
                    var command = (GetSecurityContextFromOSGroupNames)request;
                    who = command.getWho();
                    foreach (string groupName in command.getGroupNames())
                    {
                        if (groupNameToRole.Contains(groupName))
                        {
                            permissions.add((Permission)groupNameToRole[groupName]);
                        }
                    }
                }
                else
                {
                    who = ((GetSecurityContextFromCredentials)request).getCredentials();
                    string name = NameOf(who);
                    if (!roleByName.Contains(name))
                    {
                        return XSerializationContext.writeAsException(new LoginException("Unknown user " + name));
                    }
                    permissions.add((Permission)roleByName[name]);
                }
                return XSerializationContext.writeObject(IdentifiedContext(who, permissions));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return XSerializationContext.writeAsException(e);
            }
        }

        private static string NameOf(Callback[] who)
        {
            foreach (Callback cb in who)
            {
                if (cb is NameCallback)
                    return ((NameCallback)cb).getName();
            }
            return null;
        }

        /// <summary>A context with the name/domain/displayname/userid attributes, as LocalAuthorization sets them</summary>
        private static SecurityContextImpl IdentifiedContext(Callback[] who, PermissionCollection permissions)
        {
            var context = new SecurityContextImpl(permissions);
            string name = NameOf(who) ?? "";
            string domain = "";
            foreach (Callback cb in who)
            {
                if (cb is TextInputCallback)
                    domain = ((TextInputCallback)cb).getText() ?? "";
            }
            string displayname = domain.Length > 0 ? domain + @"\" + name : name;
            context.setAttribute("name", name);
            context.setAttribute("domain", domain);
            context.setAttribute("displayname", displayname);
            context.setAttribute("userid", displayname);
            return context;
        }
    }
}
