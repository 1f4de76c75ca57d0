using System;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using log4net;

namespace com.obrefen.comm
{
	/// <summary>
	/// The XSerializationContext builds a serialized wire format.
	/// </summary>
	public class XSerializationContext
	{
		/// <summary>
		/// Carries an exception as message and stack trace. read() throws any instance it decodes,
		/// at any depth, since nested values also go through read().
		/// </summary>
		private class RemoteException : XSerializationException, XSerializable {

			private readonly string stackTrace;

			public RemoteException(Exception e) : base("RemoteException: " + e.Message){
                stackTrace = e.StackTrace;
			}

			public string getRemoteStackTrace()
			{
			    return stackTrace;
			}

			public void serialize(XSerializationContext context)
			{
			    context.write(this.Message);
			    context.write(stackTrace);
			}

			/// <summary>
			/// Reads in the order serialize writes. The message is passed on as read, with no
			/// prefix added.
			/// </summary>
			public RemoteException(XSerializationContext context) : base((string)context.read())
			{
			    stackTrace = (string)context.read();
			}
		}

		public abstract class Serializer
		{
			private static readonly IDictionary serializerByTypeFullName;
			private static readonly IDictionary serializerByTypeTag;
			internal readonly Type type;
			internal readonly string typeTag;

			protected abstract void serialize(object o, XSerializationContext context);
			protected abstract Object deserialize(XSerializationContext context);

			/// <summary>
			/// Built-ins are keyed by their plain tags. A wrapped tag such as "I+" misses
			/// serializerByTypeTag and is found through its type.
			/// </summary>
			static Serializer()
			{
				serializerByTypeFullName = new Hashtable();
				serializerByTypeTag = new Hashtable();

				add(NullSerializer.getInstance());
				add(ObjectSerializer.getInstance());
				add(StringSerializer.getInstance());
				add(new DictionarySerializer(typeof(Hashtable)));
                add(new PrimitiveSerializer(typeof(char)));
                add(new PrimitiveSerializer(typeof(int)));
                add(new PrimitiveSerializer(typeof(bool)));
			}

			protected Serializer(Type type)
			{
				this.type = type;
				this.typeTag = TypeConverter.toTag(type);
			}

			protected Serializer(String typeTag)
			{
				this.type = TypeConverter.toType(typeTag);
				this.typeTag = typeTag;
			}

			/// <summary>
			/// Hashtable.Add throws on a duplicate key, so a second serializer for the same type or
			/// tag fails. A null type, as in NullSerializer, is keyed by tag only.
			/// </summary>
			internal static void add(Serializer serializer)
			{
				if (serializer.type != null)
				{
					string key = serializer.type.FullName;
					serializerByTypeFullName.Add(key, serializer);
				}
				if (serializer.typeTag != null)
				{
					serializerByTypeTag.Add(serializer.typeTag, serializer);
				}
			}

            /// <summary>
            /// A missing constructor gives null here, not an exception.
            /// </summary>
            protected static ConstructorInfo getConstructor(Type type, params Type[] parameterTypes)
			{
				try
				{
					return type.GetConstructor(parameterTypes);
				}
				catch (Exception e)
				{
					throw new XSerializationException(
						"Couldn't find constructor \"" + type.FullName + 
						"("+parameterTypes.ToString()+")\"", e);
				}
			}


			/// <summary>
			/// The tag map is tried first. Failing that, the tag is resolved to a type; a
			/// serializer created on that path is cached under the type and its plain tag.
			/// </summary>
			public static Serializer get(String typeTag)
			{
				Serializer serializer = (Serializer) serializerByTypeTag[typeTag];

				if (serializer == null)
				{
					Type type = TypeConverter.toType(typeTag);
					serializer = get(type);
				}

				return serializer;
			}


			internal void write(object o, XSerializationContext context)
			{ // (Within package)
				serialize(o, context);
			}

            /**
	         * Reads the object back from the stream.
	         */
			internal object read(XSerializationContext context)
			{ // (within package)
				return deserialize(context);
			}

			public static Serializer get( Object o)
			{
				if (o != null)
					return get(o.GetType());
				else
					return NullSerializer.getInstance();
			}

			/* You will not find many of the primitive type references in a modern Java (remoting) service.
			 * In Java, these primitives are not really objects that you can name anyway.  However, we
			 * CAN type serialize/deserialize OBJECTS that were encoded using primnitive types.  That is,
			 * we deal with the FROM #2 side of the object create from a call to get with a toType. See
			 * XSerializationContext().add()...
			 * 
			 * Where is FROM#1?  We do "Name translation" from what a java object looks like and a C# object
			 * looks like, so its really two-ways.  However, under the covers the toType is
			 * stuffed into the Java serializer...
			 */
			public static Serializer get(Type type)
			{
				// Chosen once per type, then cached: arrays first, then abstract types (interfaces
				// included), then classes. A class must implement XSerializable, or an
				// ArgumentException is thrown. Other value types not registered above are
				// unsupported.
				string key = type.FullName;
				
				Serializer serializer = (Serializer) serializerByTypeFullName[key];

				if (serializer == null)
				{
					Serializer s;
					if (!type.IsArray)
					{
						if (type.IsAbstract)
						{
							s = new AbstractTypeSerializer(type);
						}
                        else if (type.IsClass)
						{
							s = new XSerializableSerializer(type);
						}
						else
						{
							s = null;
						}
					}
					else
					{
						s = new ArraySerializer(type);
					}


					// -- End of Java creation equivalence --
					serializer = s;
					if (serializer == null)
					{
					    throw new XSerializationException("Unsupported type: \""+key+"\"");
					}
					add(serializer);
				}

				return serializer;
			}

		}

        /// <summary>
        /// Writes nothing after the tag and reads back null, so a bare object arrives as null.
        /// </summary>
        private class ObjectSerializer : Serializer
        {

          private static readonly ObjectSerializer INSTANCE = new ObjectSerializer();

          public static ObjectSerializer getInstance()
          {
            return INSTANCE;
          }


          private ObjectSerializer() : base(typeof(System.Object)) {
          }

          protected override object deserialize(XSerializationContext context)
          {
            return null;
          }

          protected override void serialize(Object serializable, XSerializationContext context)
          {
          }
        }

        /// <summary>
        /// This serializer ignores the actual value passed into write, since it cannot 
        /// serialize an abstract type.  It instead throws an exception.
        /// </summary>
        private class AbstractTypeSerializer : Serializer
        {
          public AbstractTypeSerializer(Type interfaze) : base(interfaze)
          {
          }

          /// <summary>
          /// These methods are final, because we don't want the implementations to be changed, ever.
          /// </summary>
          /// <param name="context"></param>
          /// <returns></returns>
          protected  sealed override object deserialize(XSerializationContext context)
          {
            throw new XSerializationException("Attempt to deserialize abstract type \""+type.FullName+"\"");
          }

          protected sealed override void serialize(Object o, XSerializationContext context)
          {
            throw new XSerializationException("Attempt to serialize abstract type \""+type.FullName+"\"");
          }
        }

		private class NullSerializer : Serializer
		{
			private static readonly NullSerializer INSTANCE = new NullSerializer();

			public static NullSerializer getInstance()
			{ 
				return INSTANCE;
			}


			private NullSerializer() : base((Type)null){}


			protected override object deserialize(XSerializationContext context)
			{
				return null;
			}

			protected override void serialize(Object serializable, XSerializationContext context)
			{
			}
		}

        /// <summary>
        /// Writes strings as they are, replacing the empty string with a marker value.
        /// </summary>
		private class StringSerializer : Serializer
		{
			private static readonly StringSerializer INSTANCE = new StringSerializer();
			private static readonly String EMPTY_STRING = "EMPTY STRING Sem&OnFe&Jgr$P)?MdRaw48osieLrqwU9r34guK6uj,ka";

			public static StringSerializer getInstance()
			{ 
				return INSTANCE;
			}

			private StringSerializer() : base(typeof(string)){}


			protected override object deserialize(XSerializationContext context)
			{
				// Each string takes exactly one entry after its tag.
				context.strEnumerator.MoveNext();
				string s = context.strEnumerator.Current;
			    if (s.Equals(EMPTY_STRING)) {
				    s = "";
			    }
			    return s;
			}

			protected override void serialize(Object stringValue, XSerializationContext context)
			{
			    // The empty string travels as EMPTY_STRING. A real string equal to the marker also
			    // comes back as "".
			    if (stringValue.Equals("")) 
			    {
				    stringValue = EMPTY_STRING;
			    }
			    context.strCol.Add((string)stringValue);
			}
		}

		/// <summary>
		/// The serializer instance is expected to be created with a Type that extends Dictionary. The "rules"
		/// are that the Dictionary type has a constructor taking an int for the initial size of the collection
		/// to be created.
		/// </summary>
		private class DictionarySerializer : Serializer {

			private static readonly Serializer intSerializer = new PrimitiveSerializer(typeof(int));
			private readonly ConstructorInfo ctor;
		
			public DictionarySerializer(Type dictImpl) : base(dictImpl)
			{
				ctor = getConstructor(dictImpl, typeof(Int32));
			}

			protected override object deserialize(XSerializationContext context) 
			{
				// The count has no tag of its own. E.g. {"k": 5} is written as
				// "java.util.HashMap;", "1", "java.lang.String;", "k", "I", "5".
				int sz = (int)intSerializer.read(context);
                
                IDictionary dict;
				
                try 
				{
					Object[] ctorArgs =  {sz};
					dict = (IDictionary)ctor.Invoke(ctorArgs);
				} 
				catch (Exception e) 
				{
					throw new XSerializationException(
						"Unexpected exception from constructor \"" + type.FullName + 
						"(" + typeof(int).FullName + ")\"",
						e);
				} 
				
			    for (int i =0; i<sz; i++) 
				{
			        object key = context.read();
			        object value = context.read();
					// Hashtable.Add throws if two keys read back are equal.
					dict.Add(key, value);
			    }
			    return dict;
			}


			protected override void serialize(object o, XSerializationContext context)
			{
			    IDictionary dict = (IDictionary)o;
			    intSerializer.write(dict.Count, context);
				foreach (DictionaryEntry entry in dict)
				{
					context.write(entry.Key);
					context.write(entry.Value);
				}
			}
		}

        /// <summary>
        /// The PrimitiveSerializer will take a Primitive Java type and transform to and from a portable string
        /// representation. This allows a user to actually marshal OBJECTS that were defined in Java using primitive
        /// types. (I know hard to believe, but we can!)
        /// </summary>
		private class PrimitiveSerializer : Serializer
		{
            private static readonly Type[] parseParams = {typeof(String)};
			private readonly MethodInfo parse;
			
			public PrimitiveSerializer(Type primitiveType) : base(primitiveType)
			{
				// Only types with a public Parse(string) can be read back; for other types, parse
				// is null.
				parse = primitiveType.GetMethod("Parse",parseParams);	
			}

			public PrimitiveSerializer(String typeTag) : base(typeTag)
			{
				parse = type.GetMethod("Parse",parseParams);
			}

			protected override object deserialize(XSerializationContext context)
			{
				context.strEnumerator.MoveNext();
				Object[] parseArgs = new Object[] {context.strEnumerator.Current};
				return parse.Invoke(null,parseArgs);
			}

			protected override void serialize(object primitive, XSerializationContext context)
			{
				context.strCol.Add(primitive.ToString());
			}
		}

        /// <summary>
        /// The XSerializableSerializer expect types that implement getInstance or have a constructor to
        /// create tyhe object, and a serialize method.
        /// 
        /// This is the collar tie between Java and .Net types.
        /// </summary>
		private class XSerializableSerializer : Serializer
		{
			private static readonly Type[] CONTEXT_TYPE_PARAM = {typeof(XSerializationContext)};
			private readonly MethodBase creator;

			public XSerializableSerializer(Type type) : base(type)
			{
				if (!typeof(XSerializable).IsAssignableFrom(type))
				{
                    throw new ArgumentException("\"" + type.FullName + "\" is not a serializable type.");
                }
		    
				// A getInstance(XSerializationContext) method is preferred over a constructor with
				// that parameter.
				creator = type.GetMethod("getInstance", CONTEXT_TYPE_PARAM);
				if (creator == null) {
					creator = type.GetConstructor(CONTEXT_TYPE_PARAM);
				}
				if (creator == null)
				{
					throw new XSerializationException(
						type.FullName + " does not have valid constructor or \"static " +
						type.FullName + " getInstance(" + typeof(XSerializationContext).FullName + ")\" method");
				}
			}


			protected override object deserialize(XSerializationContext context)
			{
				Object result;
				Object[] args = {context};
				try 
				{
					result = ((creator as ConstructorInfo) != null) ? 
                                  ((ConstructorInfo)creator).Invoke(args) : 
                                  creator.Invoke(null, args);
				}
				catch (TargetInvocationException e)
				{
					throw new XSerializationException("Exception during call to \"" + creator.Name + "\"", e);
				}

				return result;
			}

            /// <summary>
            /// Serialize to generic serialized form, e.g. marshal the .Net object to java compatible form.
            /// </summary>
            /// <param name="serializable"></param>
            /// <param name="context"></param>
			protected override void serialize(object serializable, XSerializationContext context)
			{
				((XSerializable)serializable).serialize(context);
			}
		}

		private class ArraySerializer : Serializer
		{
			private static readonly Serializer intSerializer = new PrimitiveSerializer(typeof(int));
		    private readonly Type elementType;

			/// <summary>
			/// Constructing this also gets the element serializer, so an unsupported element type
			/// fails here rather than on first use.
			/// </summary>
			public ArraySerializer(Type type) : base(type)
			{
				this.elementType = type.GetElementType();
				get(elementType); // Forces older to arrive, if it is not already present
			}


			protected override object deserialize(XSerializationContext context)
			{
				int sz = (int)intSerializer.read(context);
				// Each element is read with its own tag and must fit elementType, or SetValue
				// throws. E.g. int[]{1, 2} is "[I", "2", "I", "1", "I", "2".
				Array arr = Array.CreateInstance(elementType, sz);
				
				for (int i =0; i<sz; i++) {
					object arrayElement = context.read();
					// always set with an Object so .Net can figure it out
					arr.SetValue(arrayElement, i);
				}
				return arr;
			}


			protected override void serialize(object array, XSerializationContext context)
			{
				Array arry = (Array)array;
				int sz = arry.Length;
				// A string works as well as an int here, since the primitive serializer only calls
				// ToString.
				intSerializer.write(sz.ToString(), context);
				for (int i =0; i<sz; i++)
				{
					context.write(arry.GetValue(i));
				}
			}
		}

		/// <summary>
		/// One flat list: each value is its tag followed by the entries its serializer writes, read
		/// back in the same order.
		/// </summary>
		protected readonly StringCollection strCol;
		protected StringEnumerator strEnumerator;
		protected ArrayList encode;

		// Nested class has to define the default constructor.  The others are private/be accessed
		// by the methods.
		private XSerializationContext(StringCollection strCol, ArrayList encode)
		{
			this.strCol = strCol;
			this.encode = encode;
		}

		private XSerializationContext(StringCollection strCol)
		{
			this.strCol = strCol;
		}
		
	    public XSerializationContext() : this(new StringCollection())
	    {
	    }

		public static object readObject(StringCollection sc)
		{
			return new XSerializationContext(sc).read();
		}

		public static StringCollection writeObject(object o)
		{
			StringCollection sc = new StringCollection();
			XSerializationContext serializer = new XSerializationContext(sc);
			serializer.write(o);
			return sc;
		}

		public static StringCollection writeObject(object o, ArrayList encode)
		{
			StringCollection sc = new StringCollection();
			XSerializationContext serializer = new XSerializationContext(sc, encode);
			serializer.write(o);
			return sc;
		}

		public static StringCollection writeAsException(Exception e)
		{
			return writeObject(new RemoteException(e));
		}

	    public object read()
	    {
		    // The enumerator is made on the first read. A context over a null collection reads
		    // null.
		    if (strEnumerator == null)
		    {
				//NPE Check
			    if (strCol == null)
			    {
					return null;
			    }
			    strEnumerator = strCol.GetEnumerator();
		    }

			// Reading past the last entry makes Current throw.
			strEnumerator.MoveNext();
			// Read the top type tag
		    string typeTag = strEnumerator.Current;
			
		    Serializer serializer = Serializer.get(typeTag); // Get the serializer for this type tag
		    object result = serializer.read(this); // The serializer will instantiate and return the object
		    if (result is RemoteException)
		    {
		    	throw (RemoteException)result;
		    }
		    return result;
	    }

	    /// <summary>
	    /// This method is effectively an object adapter for .Net Objects types to marshallable object types.
	    /// </summary>
	    /// <param name="value"></param>
	    /// <param name="type"></param>
	    /// <param name="encoded"></param>
	    private void write( object value, Type type, bool encoded )
	    {
	        // When a context that has started reading is written to, all of strCol is discarded
	        // first, unread entries included.
	        if  (strEnumerator != null)
	        {
	            strCol.Clear(); 				
				strEnumerator = null;
			}

			Serializer serializer = (type == null) ? Serializer.get(value) : Serializer.get(type);
	
	        // When a type is given, the tag is its wrapped form, e.g. writeWrapped(5, typeof(int))
	        // gives "I+", "5".
	        string typeName = (type == null ? serializer.typeTag : TypeConverter.toWrappedTag(type)); 

			strCol.Add(typeName); // I.E. put the "type" onto the Java ArrayList
	        // Records the index of the value's first entry, just after its tag. Only writeEncoded
	        // records, and only when an encode list was given.
	        int length = strCol.Count;
	        serializer.write(value, this);
	        if (encoded && encode != null)
	        {
	        	encode.Add(length);
	        }
	    }


	    public void write( object value )
	    {
	        write(value,null,false);
	    }

		public void writeEncoded(object value)
		{
		    write(value,null,true);
		}

	    public void writeWrapped(object value, Type type)
	    {
	        write(value,type,false);
	    }


	    public void writeException(Exception e)
	    {
		    write(new RemoteException(e));
	    }


	    /// <summary>
	    /// Must be added before its type or tag is first looked up. A serializer already cached
	    /// then, or one registered twice, makes Add throw.
	    /// </summary>
	    public static void addSerializer(Serializer serializer)
	    {
	    	if (serializer != null)
	    		Serializer.add(serializer);
	    }
	}
}
