namespace com.obrefen.comm
{
	/// <summary>
	/// A serializable instance can stream itself; as well as have a constructor that
	/// takes a read stream.
	/// </summary>
	public interface XSerializable
	{
		/// <summary> 
		/// Implementations must ensure that all mentioned objects are written to this stream. </summary>
		void serialize( XSerializationContext context );

		// A constructor taking an XSerializationContext
		// must be present in all implementations.
	}

}
