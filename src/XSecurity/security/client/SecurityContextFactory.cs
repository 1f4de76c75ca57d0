/*
 * Builds a SecurityContext for a user, either through a remote command channel or locally from the
 * user's OS group names. setProvider must run first: it parses the provider string and either
 * turns on local authorization or loads and initializes a named type and opens the channel. It
 * keeps all of this in static fields that the create methods read. create() takes the identity and
 * groups of the account running the process; create(CallbackHandler) has the handler fill name,
 * domain and password callbacks. Group names are filtered to an allowed character set, and
 * serialization failures are rethrown as LoginException.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using com.obrefen.basic.security;
using com.obrefen.basicx.security.auth.callback;
using com.obrefen.basicx.security.auth.login;
using com.obrefen.comm;
using com.obrefen.remote;
using com.obrefen.security.common;
using com.obrefen.security.win;
namespace com.obrefen.security.client
{
    public abstract class SecurityContextFactory
    {
        /// <summary>
        /// Static state shared by every caller in the process; each setProvider call overwrites it.
        /// </summary>
        private static XRemoteCommandChannel channel;
        private static string[] serviceArgs;
        private static bool useLocalAuthzn;

        /// <summary>
        /// Matches only ASCII letters, digits, underscore, hyphen and space over the whole string;
        /// filterUnencodable drops group names with any other character.
        /// </summary>
        private static Regex encodable = new Regex(@"^[A-Za-z0-9_\- ]*$");
        private static readonly NTSystem nts = new NTSystem();
        /// <summary>
        /// The string is whitespace-separated: an address token, a type name, then any number of
        /// service arguments. For example, "[host1]:9000 Some.Type a b" gives host "host1", port
        /// "9000", type "Some.Type" and service args {"a","b"}.
        /// </summary>
        public static void setProvider(string provider)
        {
            char[] whitespace = { ' ', '\t', '\n', '\r' };
            char[] brackets = { '[', ']' };

            // Split keeps empty entries, so two adjacent whitespace characters make an empty token
            // that shifts every later position by one.
            string[] results = provider.Split(whitespace);

            // Brackets are split out and empty parts removed, so "[host1]:9000" gives {"host1",
            // ":9000"}.
            string[] addr = results[0].Split(brackets, StringSplitOptions.RemoveEmptyEntries);
            string host = addr[0];
            // Drops the first character of the second part (the colon in the example), leaving the
            // port digits.
            string port = addr[1].Substring(1);

            // The second part is read above this check, so the local form also needs something
            // after its bracketed name.
            if (addr[0].Equals("LocalAuthorization"))
            {
                // Returns before any type is loaded or channel made, so in local mode channel and
                // serviceArgs keep whatever values they already had.
                useLocalAuthzn = true;
                return;
            }

            string init = results[1];
            // Needs at least two tokens; every token from the third on becomes a service argument.
            serviceArgs = new string[results.Length - 2];
            for (int i = 0; i < serviceArgs.Length; i++)
            {
                serviceArgs[i] = results[i + 2];
            }

            try
            {
                Type c = Type.GetType(init);

                if (c == null)
                {
                    throw new ApplicationException("Couldn't find class \"" + init + "\"");
                }

                // Looks for a public parameterless method named "initialize"; it is invoked with a
                // null target, so it only succeeds if it is static.
                System.Reflection.MethodInfo m = c.GetMethod("initialize", Type.EmptyTypes);
                if (m == null)
                {
                    throw new ApplicationException("Couldn't find method \"" + init + "initialize()\"");
                }

                m.Invoke(null, null);
            }
            catch (Exception e)
            {
                // Every failure while loading or invoking, including the two exceptions thrown
                // above, is rewrapped here with the original as the inner exception.
                throw new ApplicationException("Problem loading \"" + init + "\"", e);
            }

            // The channel is opened only after initialization succeeds; int.Parse throws on a
            // non-numeric port.
            channel = new XRemoteCommandChannel(host, int.Parse(port));
        }

        /// <summary>
        /// The handler receives name, domain and password in this order; the local path picks each
        /// callback by its type, not its position.
        /// </summary>
        static Callback[] createCredentialCallbacks()
        {
            Callback[] callbacks =
                    {
                new NameCallback("name"),
                new TextInputCallback("domain"),
                new PasswordCallback("password", false)
            };

            return callbacks;
        }

        // If user is non-interactive, create security context
        // directly from NT of user who is running this process
        public static SecurityContext create()
        {
            // Identity and groups come from the process's own account; this path collects no
            // password.
            StringCollection groups = nts.getGroupNames();

            StringCollection filteredGroups = filterUnencodable(groups);
            var groupNames = new String[filteredGroups.Count];
            // The array is sized to the filtered count, not the original one, as CopyTo requires.
            filteredGroups.CopyTo(groupNames, 0);

            var ncb = new NameCallback("name");
            ncb.setName(nts.getName());
            var tcb = new TextInputCallback("domain");
            tcb.setText(nts.getDomain());

            Callback[] who =
            {
                ncb,
                tcb
            };

            SecurityContext svc;
            try
            {
                if (useLocalAuthzn)
                {
                    svc = LocalAuthorization.getSecurityContextFromOSGroupNames(who, groupNames);
                }
                else
                {
                    // Sends null service arguments, unlike the credential path, which sends those
                    // parsed by setProvider.
                    svc = GetSecurityContextFromOSGroupNames.invoke(channel, who, groupNames, null);
                }
            }
            catch (XSerializationException e)
            {
                // Only XSerializationException is converted, with its inner exception kept as the
                // cause; other exceptions pass through unchanged.
                throw new LoginException("", e.InnerException);
            }
            return svc;
        }

        /// <summary>
        /// Create a security context.  The given callback handler is used
        /// to collect the username and password that identify the user.
        /// </summary>
        public static SecurityContext create(CallbackHandler callbackHandler)
        {
            Callback[] credentials = createCredentialCallbacks();

            // The handler must fill the callbacks before this call, because the same array is
            // passed on as is.
            callbackHandler.handle(credentials);
            try
            {
                if (useLocalAuthzn)
                {
                    return LocalAuthorization.getSecurityContextFromCredentials(credentials);
                }
                else
                {
                    return GetSecurityContextFromCredentials.invoke(channel, credentials, serviceArgs);
                }
            }
            catch (XSerializationException e)
            {
                throw new LoginException("", e.InnerException);
            }
        }

        /// <summary>
        /// Returns null for null input; otherwise returns a new collection holding only the
        /// matching names, in their original order.
        /// </summary>
        private static StringCollection filterUnencodable(StringCollection strings)
        {
            StringCollection newCollection;
            if (strings == null)
            {
                newCollection = null;
            }
            else
            {
                newCollection = new StringCollection();
                foreach (String s in strings)
                {
                    if (encodable.IsMatch(s))
                    {
                        newCollection.Add(s);
                    }
                }
            }
            return newCollection;
        }

        private static class LocalAuthorization
        {
            private static readonly IDictionary groupNameToRole;

            static LocalAuthorization()
            {
                groupNameToRole = new Hashtable();

                // The permission type is found by name at run time, and its static Admin and
                // Operator fields are read by reflection.
                var pmPerm = lookupType("com.obrefen.procmgr.permission.ProcMgrPermission");

                var pmAdmin = pmPerm.GetField("Admin").GetValue(null);
                var pmOper = pmPerm.GetField("Operator").GetValue(null);

                // Only these two group names map to a role; any other group adds nothing.
                groupNameToRole["Obrefen CalveLor Process Manager Administrators"] = pmAdmin;
                groupNameToRole["Obrefen CalveLor Process Manager Operators"] = pmOper;
            }

            public static SecurityContext getSecurityContextFromCredentials(Callback[] credentials)
            {
                var who = new NameCallback("name");
                var domain = new TextInputCallback("domain");
                var password = new PasswordCallback("password", false);

                // A missing callback kind falls back to the empty one created above; when several
                // of one kind are present, the last one wins.
                foreach (var cb in credentials)
                {
                    if (cb is NameCallback)
                        who = (NameCallback)cb;
                    
                    else if (cb is TextInputCallback)
                        domain = (TextInputCallback)cb;
                    
                    else if (cb is PasswordCallback)
                        password = (PasswordCallback)cb;
                }

                // Logs the shared NTSystem on with the supplied credentials; group names are read
                // next, and it is logged off only after the context is built.
                nts.logon(who.getName(), domain.getText(), password.getPassword());

                var groupNames = filterUnencodable(nts.getGroupNames());
                // Passes on only the name and domain, so the password doesn't reach the context.
                var result = getSecurityContextFromOSGroupNames
                    (new Callback[] { who, domain }, groupNames);

                nts.logoff();
                return result;
            }

            public static SecurityContext getSecurityContextFromOSGroupNames(Callback[] who, string[] groupNames)
            {
                // Copies into a StringCollection so that the private overload can be reused.
                var col = new StringCollection();
                foreach (var name in groupNames)
                    col.Add(name);
                return getSecurityContextFromOSGroupNames(who, col);
            }

            /// <summary>
            /// Create a security context based on (presumably) a previously
            /// authenticated user, and their user name.
            /// </summary>
            /// <remarks>
            /// No security is performed on passed parameters--the caller must ensure (for now) that
            /// the caller can properly substitute for this user.

            /// Once this method returns, you have a presumably authenticated user, but absolutely no security
            /// in how you created that user.
            /// </remarks>
            private static SecurityContext getSecurityContextFromOSGroupNames(Callback[] who, StringCollection groupNames)
            {
                PermissionCollection perms = null;
                // Unmapped names are skipped because the Hashtable indexer yields null. The
                // collection comes from the first matched permission, so with no match perms stays
                // null and the context is built with null.
                foreach(string name in groupNames) {
                    Permission p = (Permission)groupNameToRole[name];
                    if(p != null) {
                        if (perms == null) { perms = p.newPermissionCollection(); }
                        perms.add(p);
                    }
                }

                var context = new SecurityContextImpl(perms);
                setIdentityAttributes(who, context);
                return context;
            }

            private static void setIdentityAttributes(Callback[] who, SecurityContextImpl securityContext)
            {
                string name = "";
                string domain = "";
                foreach (var cb in who)
                {
                    if (cb is NameCallback)
                        name = ((NameCallback)cb).getName();
                    
                    else if (cb is TextInputCallback)
                        domain = ((TextInputCallback)cb).getText();
                }

                // Null values are not stored, but the display name below is still computed from
                // them.
                if (name != null)
                    securityContext.setAttribute("name", name);

                if (domain != null)
                    securityContext.setAttribute("domain", domain);

                var displayname = !string.IsNullOrEmpty(domain) ? domain + @"\" + name : name;

                securityContext.setAttribute("displayname", displayname);

                // userid carries the same value as displayname.
                securityContext.setAttribute("userid", displayname);
            }

            private static Type lookupType(string dotNetTypeName)
            {
                // A namespace-qualified name with no assembly part is searched only in the calling
                // assembly and the core library; Type.GetType returns null if the type isn't found
                // there.
                return Type.GetType(dotNetTypeName);
            }
        }
    }
}
