/*
 * Answers credential callbacks from values fixed at construction instead of asking a user. Each
 * name, password and text-input callback in the array is filled with the stored name, password or
 * domain. Callbacks of any other type are left untouched.
 */
using com.obrefen.basicx.security.auth.callback;
namespace com.obrefen.security.client
{
    public class NonInteractiveCallbackHandler : CallbackHandler
    {
        private string name;
        private string domain;
        private char[] password;

        public NonInteractiveCallbackHandler(string name, string domain, char[] password)
        {
            this.name = name;
            this.domain = domain;
            this.password = password;
        }

        /// <summary>
        /// Leaves the domain null, so any text-input callback is set to null.
        /// </summary>
        public NonInteractiveCallbackHandler(string name, char[] password)
        : this(name, null, password)
        {
        }

        public void handle(Callback[] callbacks)
        {
            for (int i = 0; i < callbacks.Length; i++)
            {
                Callback cb = callbacks[i];

                if (cb is NameCallback)
                {
                    ((NameCallback)cb).setName(name);
                }
                else if (cb is PasswordCallback)
                {
                    ((PasswordCallback)cb).setPassword(password);
                }
                else if (cb is TextInputCallback)
                {
                    ((TextInputCallback)cb).setText(domain);
                }
            }
        }
    }
}
