namespace com.obrefen.basicx.security.auth.callback
{
	/// <summary>
	/// Marker for the objects a CallbackHandler fills in (the .NET side of
	/// javax.security.auth.callback.Callback).
	/// </summary>
	public interface Callback
	{
	}
}
