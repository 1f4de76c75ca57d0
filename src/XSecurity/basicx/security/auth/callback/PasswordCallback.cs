using System;

namespace com.obrefen.basicx.security.auth.callback
{
	/// <summary>
	/// A Callback for a password.
	/// </summary>
	public class PasswordCallback : Callback
	{
		/// <summary>
		/// the prompt for the user
		/// </summary>
		private string prompt;

		/// <summary>
		/// whether the password is shown while typed
		/// </summary>
		private bool echoOn;

		/// <summary>
		/// the password
		/// </summary>
		private char[] inputPassword;

		/// <summary>
		/// param constructor
		/// </summary>
		/// <param name="prompt">the prompt</param>
		/// <param name="echoOn">whether the password is shown while typed</param>
		///<exception cref="ArgumentException">if prompt is null
		///or empty string</exception>
		public PasswordCallback(string prompt, bool echoOn)
		{
			// Null and "" are both rejected with the same ArgumentException.
			if (prompt == null || prompt.Length == 0) 
			{
				throw new ArgumentException("Empty string", "prompt");
			}
			this.prompt = prompt;
			this.echoOn = echoOn;
		}

		/// <summary>
		/// return the prompt used
		/// </summary>
		/// <returns>prompt</returns>
		public string getPrompt()
		{
			return prompt;
		}

		/// <summary>
		/// return whether the password is shown while typed
		/// </summary>
		/// <returns>echoOn</returns>
		public bool isEchoOn()
		{
			return echoOn;
		}

		/// <summary>
		/// sets the password the user input
		/// </summary>
		/// <param name="password">input password</param>
		public void setPassword(char[] password)
		{
			// Stores a copy, so later changes to the caller's array do not alter the stored
			// password. Null stays null.
			inputPassword = (password == null) ? null : (char[])password.Clone();
		}

		/// <summary>
		/// gets the password
		/// </summary>
		/// <returns>inputPassword</returns>
		public char[] getPassword()
		{
			// Hands out a copy, so callers cannot modify the stored array through the result.
			return (inputPassword == null) ? null : (char[])inputPassword.Clone();
		}
	}
}
