using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;

namespace com.obrefen.comm
{
	/// <summary>
	/// Summary description for TypeConverter.
	/// </summary>
	public abstract class TypeConverter
	{
		private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// A two-way mapping between a Java class name and a .Net type name.
		/// </summary>
		private static readonly ICollection builtInTypes; // Read-only collection of built in Types
		private static readonly IDictionary tagToType;
		/// <summary>
		/// Keyed by Type.FullName, with "+" appended for a wrapped tag, so a type keeps its plain
		/// and wrapped tags side by side: "System.Int32" -&gt; "I", "System.Int32+" -&gt; "I+".
		/// </summary>
		private static readonly IDictionary typeFullNameToTag;
		
		// cache because it is expensive!
		private static Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
		
		/// <summary>
		/// For packages that have three levels instead of just two, map the special packages
		/// (and key into this map using strings that include the trailing "."). The map keys
		/// are package prefixes, the map data is the assembly name.
		/// e.g. "java.util." -> "com.obrefen.basic."
		/// </summary>
		private static readonly StringDictionary specialPackagesToNamespaces = initSpecialPackagesToNamespaces();

		/// <summary>
		/// TypeResolver pipeline
		/// 
		/// Client user's can add implementations of the TypeResolver delegate to look up
		/// .NET Types that don't have an associated Java type (like XRemoteCommandChannel).
		/// 
		/// XSerialization will first do its own case specific type lookups, then will
		/// call each of these in order until a match is found (from 'add order' - 'not tail').
		/// This means that the earliest TypeResolver added to this invocation list will 
		/// be the first to be called.  The earliest added is the first field in the
		/// linked list. 
		/// 
		/// </summary>
		private static List<TypeResolver> typeResolvers = new List<TypeResolver>();

		// A mapping between a Java "null" type and the .Net equivalent.
        private const string NULL_TAG = ".";

		/// <summary>
		/// Logging is set up first, then the built-in tags. builtInTypes is taken last, so it holds
		/// only what is registered here.
		/// </summary>
		static TypeConverter()
		{
			// let assembly know about your log4net config file
			Uri location = new Uri(Assembly.GetExecutingAssembly().CodeBase);
			string exeLocation = Path.Combine(Path.GetDirectoryName(location.LocalPath), "log4net.cfg");
			 
			XmlConfigurator.ConfigureAndWatch(new FileInfo(exeLocation)); 

			log.Warn("TypeConverter logging");

			builtInTypes = new ArrayList();
			tagToType = new Hashtable();
			typeFullNameToTag = new Hashtable();

			/* Primitives - maps between Java and .Net type and being...
			 *
			 * Note: C# doesn't allow you to declare and find a type literal
			 * in the same static initializer.  The compiler complains about
			 * invalid forward reference. So... the primitives are mapped
			 * below.  These objects are statically created to read
			 * the SAME in both Java and .Net.  I.E. the data is not converted
			 * in both directions.
			 */
			addPrimitive(typeof(int), "I");
			addPrimitive(typeof(bool), "Z");
            addPrimitive(typeof(char), "C");

			// Other builtin types...
			add(typeof (object), "java.lang.Object;");
			add(typeof (string), "java.lang.String;");
			add(typeof (Hashtable), "java.util.HashMap;");
			// These are the wrapped forms of the tags above. add stores them under FullName + "+",
			// so they do not replace the plain tags.
			add(typeof (object), "java.lang.Object+");
			add(typeof (string), "java.lang.String+");
			add(typeof (Hashtable), "java.util.HashMap+");

			// Save collection of built-in types so we can exclude them when
			// printing out the type list (user defined only).  
			builtInTypes = ArrayList.ReadOnly(new ArrayList(tagToType.Values));
		}

		protected TypeConverter()
		{
		}

		/// <summary>
		/// Static method to add obj to the type translation dictionaries
		/// </summary>
		/// <param name="nonPrimitiveType"></param>
		/// <param name="tag"></param>
		private static void add(Type nonPrimitiveType, string tag)
		{
			// a wrapped tag (ending in "+") is kept apart from the plain one
			typeFullNameToTag[nonPrimitiveType.FullName + (tag.EndsWith("+") ? "+" : "")] = tag;
			tagToType[tag] = nonPrimitiveType;
		}


		private static void addPrimitive(Type primitiveType, string tag)
		{
			// Still give us the common API (CLS) for handling primitives. In the DotNet environment, we 
			// treat the primitives as a non-primitive (a special case actually defined in the Framework) 
			// so that we get the common API.  The FullNames are then diff for each context, so we add 
			// different Tags to the dictionary.
			add(primitiveType, tag);
			string primTag = tag + "+";
			add(primitiveType, primTag);
		}

		private static StringDictionary initSpecialPackagesToNamespaces()
		{
			StringDictionary stringMap = new StringDictionary();
			stringMap.Add("java.", "com.obrefen.basic.");
			stringMap.Add("javax.", "com.obrefen.basicx.");
			return stringMap;
		}

		/// <summary>
		/// "." is null, and each leading "[" is one array level. Any other tag is a Java name
		/// followed by ";" (plain) or "+" (wrapped). Each new tag is cached. E.g. "[[I" -&gt;
		/// int[][].
		/// </summary>
		public static Type toType(string typeTag)
		{
			Type type;
			if (typeTag.Equals(NULL_TAG))
			{
				type = null; // Java "null" means .Net "null"
			}
			else if ((type = (Type)tagToType[typeTag]) == null)
			{
				if (typeTag.StartsWith("["))
				{
					Type elementType = toType(typeTag.Substring(1));
					Array array = Array.CreateInstance(elementType,0);
					type = array.GetType();
				}
				else
				{
					// if the current type is non-primitve we strip the trailing ; character, if its primitve
					// we strip the + character
					string javaScalarTypeName = typeTag.Substring(0, typeTag.Length - 1);
					type = lookupEquivalentType(javaScalarTypeName );

				}

				add(type, typeTag);
			}
			
			return type;
		}

		public static string toTag(Type type)
		{
			return toTag(type, false);
		}


		public static string toWrappedTag(Type type)
		{
			return toTag(type, true);
		}

		/// <summary>
		/// Given a .NET type, return the equivalent "Java type" as a string so that
		/// a Java deserializer can instantiate the object.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		private static string toTag(Type type, bool wrap)
		{
			string typeName;
			if (type == null)
			{
				typeName = NULL_TAG;  // C# "null" means Java "null"
			}
			else if ((typeName = (string)typeFullNameToTag[type.FullName + (wrap ? "+" : "")]) == null)
			{
				if (type.IsArray)
				{
					typeName = "[" + toTag(type.GetElementType(), wrap);
				}
				else
				{
					string namespaceName = type.Namespace;			
					typeName = type.FullName;

					if (namespaceName != null && namespaceName.Length > 0)
					{
						// Index just past the namespace in typeName, kept in step as the prefix is
						// swapped. E.g. "com.obrefen.basic.util.Foo" gives 23, then 10 in
						// "java.util.Foo".
						int idx = namespaceName.Length + 1;
						foreach (DictionaryEntry entry in specialPackagesToNamespaces)
						{
							string namespacePrefix = (string)entry.Value;
							if (typeName.StartsWith(namespacePrefix))
							{
								string packagePrefix = (string)entry.Key;
								idx -= typeName.Length;
								typeName = typeName.Replace(namespacePrefix, packagePrefix);
								idx += typeName.Length;
								break;
							}
						}

						// FullName can hold a "." after the namespace, e.g. in generic arguments.
						// When it does, the name is rebuilt as the namespace part plus type.Name.
						if (typeName.IndexOf(Type.Delimiter, idx) > 0)
						{
							typeName = typeName.Substring(0, idx) + 
										type.Name.Replace('+', '$');
						}
					}

					typeName = typeName.Replace('+', '$'); // a nested type's Java name
					typeName += (wrap ? "+" : ";");
				}

				add(type, typeName);
			}
			return typeName;
		}

		/// <summary>
		/// This reverses the renaming in toTag, e.g. "java.util.Foo$Bar" -&gt;
		/// "com.obrefen.basic.util.Foo+Bar". "java." never matches a "javax." name, so at most one
		/// prefix applies.
		/// </summary>
		private static Type lookupEquivalentType(string javaScalarTypeName)
		{
			string dotNetTypeName = javaScalarTypeName.Replace('$', '+');

			// Some Java types are in a different namespace in .Net…
			foreach (DictionaryEntry entry in specialPackagesToNamespaces) {
				string packagePrefix = (string)entry.Key;
				if (dotNetTypeName.StartsWith(packagePrefix)) {
					string namespacePrefix = (string)entry.Value;
					dotNetTypeName = dotNetTypeName.Replace(packagePrefix, namespacePrefix);
					break;
				}
			}
			
			return lookupType(dotNetTypeName);
		}
	
		/// <summary>
		/// Resolvers run in the order added. Adding the same delegate again is ignored.
		/// </summary>
		public static void AddTypeResolver(TypeResolver tr)
		{
			if (!typeResolvers.Contains(tr))
			{
				typeResolvers.Add(tr);				
			}
		}

		/// <summary>
		/// Order: Type.GetType, then each TypeResolver, then the assemblies cached at class load.
		/// This never returns null; an unresolved name throws XSerializationException.
		/// </summary>
		private static Type lookupType(string dotNetTypeName)
		{
			log.DebugFormat("Looking for {0}", dotNetTypeName);
		 
			// A name without an assembly finds types only in the calling assembly and mscorlib.
			Type type = Type.GetType(dotNetTypeName);

			if (type == null)
			{
				// try to find it in assembly
				foreach (TypeResolver tr in typeResolvers) 
				{
					type = tr(dotNetTypeName);
					if (type != null) 
					{
						return type;
					}
				}
					
				Exception unexpectedException = null;

				try
				{
					// Assemblies loaded after this class was initialised are not in this list; a
					// TypeResolver is needed to reach them.
					foreach (Assembly assembly in assemblies)
					{
						try
						{
							// Its result is unused. An exception here or in GetType skips just
							// that assembly.
							assembly.GetExportedTypes();
							type = assembly.GetType(dotNetTypeName);
							
							if (type!=null) 
							{
								log.InfoFormat("Found {0} in {1}", dotNetTypeName, assembly.FullName);
							  break;
							}
						} 
						catch (Exception)
						{
							// do nothing.
						}
					}
				}
				catch (Exception e)
				{
					unexpectedException = e;
				}
		
				if (type == null)
				{
					log.ErrorFormat("Unable to find any class for type {0}", dotNetTypeName);
					throw new XSerializationException(
							string.Format("Unable to resolve type name \"{0}\"", dotNetTypeName), unexpectedException);
				}
			} else { 
				log.DebugFormat("Found Type.GetType({0})", dotNetTypeName);
			}

			return type;
		}

		private static Type flatten(Type type)
		{
			while (type.IsArray)
			{
				type = type.GetElementType();
			}

			return type;
		}

		private static int GetArrayRank(Type type)
		{
			int count = 0;
			while (type.IsArray)
			{
				type = type.GetElementType();
				count++;
			}

			return count;
		}
	}
}
