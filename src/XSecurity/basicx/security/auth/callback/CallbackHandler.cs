namespace com.obrefen.basicx.security.auth.callback
{
	/// <summary>
	/// Supplies the information that the given callbacks ask for.
	/// </summary>
	public interface CallbackHandler
	{
		/// <summary>
		/// fill in each callback
		/// </summary>
		/// <param name="callbacks">the callbacks to handle</param>
		void handle(Callback[] callbacks);
	}
}
