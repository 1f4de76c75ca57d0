namespace com.obrefen.comm
{
	/// <summary>
	/// Subclasses of this class use the serialization module
	/// and implement the idea of a properly changing version.
	/// </summary>
	public abstract class XCommand : XSerializable
	{
		readonly int ver;
		protected abstract int version();
		
		/// <summary> Sets the version </summary>
		protected XCommand() {
			// version() runs before the subclass constructor body, so it must not rely on fields
			// that body sets.
			ver = version();
		}
		
		/// <summary>Serialize includes the version number</summary>
		public virtual void serialize( XSerializationContext context ) {
			context.write( ver );
		}

		/// <summary>Constructs from a context, reading in the versions (ignored here: the command keeps its own)</summary>
		/// <param name="context"> the stream to read from</param>
		protected XCommand( XSerializationContext context ) {
			// This read consumes the version entry from the stream.
			int version = (int)context.read();
			ver = this.version();
		}
	}
}
