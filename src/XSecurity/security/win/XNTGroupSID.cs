using com.obrefen.comm;

namespace com.obrefen.security.win 
{
/// <summary>
/// A serializable Windows NT Group SID
/// </summary>
  public class XNTGroupSID : XSerializable
  {
    /// <summary>
    /// sid string
    /// </summary>
    readonly string sid;

    /// <value>
    /// Acceses the sid string
    /// </value>
    public string Sid { get { return sid; } }

    /// <summary>
    /// constructor 
    /// </summary>
    public XNTGroupSID(string sid)
    {
      // No validation: any string, including null, is stored and later written as given.
      this.sid = sid;
    }

    /// <summary>  
    /// serializes the sid string
    /// </summary>
    /// <param name="context">
    /// the serialization context
    /// </param>
    public void serialize(XSerializationContext context)
    {
      context.write(sid);
    }

    /// <summary>
    /// constructor with XSerializationContext
    /// </summary>
    public XNTGroupSID(XSerializationContext context)
    {
      // Reads the single value that serialize writes.
      sid = (string) context.read();
    }

  }
}
