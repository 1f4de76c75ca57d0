using System;

namespace com.obrefen.basicx.security.auth.callback
{
	/// <summary>
	/// Summary description for TextInputCallback.
	/// </summary>
	public class TextInputCallback : Callback
	{
		/// <summary>
		/// the prompt for the input.
		/// </summary>
		private string prompt;

		/// <summary>
		/// the default text to display.
		/// </summary>
		private string defaultText;

		/// <summary>
		/// the input text.
		/// </summary>
		private string inputText;

		/// <summary>
		/// param constructor
		/// </summary>
		/// <param name="prompt">the prompt</param>
		///<exception cref="ArgumentException">if prompt is null or empty string</exception> 
		public TextInputCallback(string prompt)
		{
			// Rejects null and "", but accepts a whitespace-only prompt.
			if (prompt == null || prompt.Length == 0) 
			{
				throw new ArgumentException("empty string", "prompt");
			}
			this.prompt = prompt;
		}

		/// <summary>
		/// param constructor
		/// </summary>
		/// <param name="prompt">the prompt</param>
		/// <param name="defaultText">the default text to display</param>
		///<exception cref="ArgumentException">if prompt is null,
		///empty string or defaultText null or empty string</exception> 
		public TextInputCallback(string prompt, string defaultText)
			: this(prompt)
		{
			// this(prompt) has already validated prompt, so only the defaultText check adds a
			// rule.
			if (prompt == null || prompt.Length == 0) 
			{
				throw new ArgumentException("Empty string", "prompt");
			}
			
			// The default text must be non-empty, though setText accepts any value.
			if (defaultText == null || defaultText.Length == 0)
			{
				throw new ArgumentException("Empty string", "defaultText");
			}
			this.prompt = prompt;
			this.defaultText = defaultText;
		}

		/// <summary>
		/// return the prompt
		/// </summary>
		/// <returns>prompt</returns>
		public string getPrompt()
		{
			return prompt;
		}
		/// <summary>
		/// return the default text
		/// </summary>
		/// <returns>default text</returns>
		public string getDefaultText()
		{
			return defaultText;
		}
		/// <summary>
		/// sets the text the user input
		/// </summary>
		/// <param name="text">input text</param>
		public void setText(string text)
		{
			// No validation: null or empty input is kept as given.
			inputText = text;
		}

		///<summary>
		/// Retrieves the text the user input
		///</summary>
		///<returns>inputText</returns>
		public string getText()
		{
			// Null until setText has been called.
			return inputText;
		}
	}
}
