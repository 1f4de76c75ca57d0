using System;

namespace com.obrefen.basicx.security.auth.callback
{
	/// <summary>
	/// A Callback for name.
	/// </summary>
	public class NameCallback : Callback
	{
		/// <summary>
		/// the prompt for the user
		/// </summary>
		private string prompt;

		/// <summary>
		/// the default name
		/// </summary>
		private string defaultName;

		/// <summary>
		/// the name
		/// </summary>
		private string inputName;  

		/// <summary>
		/// param constructor
		/// </summary>
		/// <param name="prompt">the prompt</param>
		///<exception cref="ArgumentException">if prompt is null
		///or empty string</exception>
		public NameCallback(string prompt)
		{
			// Rejects null and "", but accepts a whitespace-only prompt.
			if (prompt == null || prompt.Length == 0) 
			{
				throw new ArgumentException("Empty string", "prompt");
			}
			this.prompt = prompt; 
		}

		/// <summary>
		/// param constructor
		/// </summary>
		/// <param name="prompt">the prompt</param>
		/// <param name="defaultName">the default name</param>
		///<exception cref="ArgumentException">if prompt is null or empty string 
		///or defaultName is null or empty string</exception>
		public NameCallback(string prompt, string defaultName) : this(prompt)
		{
			// Repeats the check this(prompt) has already made; only the defaultName check adds a
			// rule.
			if (prompt == null || prompt.Length == 0) 
			{
				throw new ArgumentException("Empty string", "prompt");
			}
			// The default must be non-empty, though setName accepts any value.
			if (defaultName == null || defaultName.Length == 0) 
			{
				throw new ArgumentException("Empty string", "defaultName");
			}
			this.prompt = prompt;
			this.defaultName = defaultName;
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
		/// return the defaultName
		/// </summary>
		/// <returns>defaultName</returns>
		public string getDefaultName()
		{
			return defaultName;
		}
		/// <summary>
		/// sets the name the user input
		/// </summary>
		/// <param name="name">input name</param>
		public void setName(string name)
		{
			// No validation: null or empty input is stored as given.
			inputName = name;
		}
		/// <summary>
		/// gets the name
		/// </summary>
		/// <returns>inputName</returns>
		public string getName()
		{
			// Null until setName has been called.
			return inputName;
		}
	}
}
