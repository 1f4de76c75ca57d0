using System;
using System.Collections;
using com.obrefen.basicx.security.auth.callback;
using com.obrefen.comm;

namespace com.obrefen.security.serializers
{
	/// <summary>
	/// Summary description for Serializers.
	/// </summary>
	public abstract class Serializers
	{
		/// <summary>
		/// Runs once, the first time the class is touched, and registers every serializer below
		/// with XSerializationContext.
		/// </summary>
		static Serializers()
		{
			XSerializationContext.addSerializer(new NameCallbackSerializer());
			XSerializationContext.addSerializer(new TextInputCallbackSerializer());
			XSerializationContext.addSerializer(new PasswordCallbackSerializer());
			XSerializationContext.addSerializer(new PermissionsSerializer());
			XSerializationContext.addSerializer(mta.permission.MTAPermission.getSerializer());
		}

		/// <summary>
		/// Empty on purpose: calling it forces the static constructor to run before any callbacks
		/// or permissions are sent.
		/// </summary>
		public static void initialize()
		{
		}

		/// <summary>
		/// Serializer for NameCallback
		/// </summary>
		private class NameCallbackSerializer : XSerializationContext.Serializer
		{
			/// <summary>
			/// constructor for NameCallbackSerializer class
			/// </summary>
			public NameCallbackSerializer()
				: base (typeof(NameCallback))
			{}

			/// <summary>
			/// deserializes NameCallback
			/// <see cref="XSerializationContext.Serializer.serialize"/>
			/// </summary>
			protected override object deserialize(XSerializationContext context)
			{
				// Read order matches serialize: default name, entered name, prompt.
				string defaultName = (string)context.read();
				string inputName = (string)context.read();
				string prompt = (string)context.read();

				NameCallback data;
				// A null default picks the one-argument constructor, so a callback without a
				// default comes back without one.
				if (defaultName == null)
				{
					data = new NameCallback(prompt);
				} 
				else
				{
					data = new NameCallback(prompt, defaultName);
				}
        
				data.setName(inputName);
				return data;
			}
			/// <summary>
			/// serializes NameCallback
			/// </summary>
			/// <param name="o">NameCallback to serialize</param>
			/// <param name="context">XSerializationContext</param>

			protected override void serialize(object o, XSerializationContext context)
			{
				NameCallback data = (NameCallback) o;
				context.write(data.getDefaultName());
				context.write(data.getName());
				context.write(data.getPrompt());
			}
		}

		/// <summary>
		/// Serializer for PasswordCallback
		/// </summary>
		private class PasswordCallbackSerializer : XSerializationContext.Serializer
		{
			/// <summary>
			/// constructor for PasswordCallbackSerializer class
			/// </summary>
      public PasswordCallbackSerializer()
        : base (typeof(PasswordCallback))
			{}

			/// <summary>
			/// deserializes PasswordCallback
			/// <see cref="XSerializationContext.Serializer.serialize"/>
			/// </summary>
			protected override object deserialize(XSerializationContext context)
			{
        // Held as object because the value read may be a string or already a char array; both end
        // up as the char array setPassword takes.
        object passwordAsString = context.read();

        string prompt = (string)context.read();
				bool echoOn = (bool)context.read();
        
				PasswordCallback data = new PasswordCallback(prompt, echoOn);
        if (passwordAsString is string)
          passwordAsString = ((string)passwordAsString).ToCharArray();
        data.setPassword((char[])passwordAsString);

				return data;
			}

			/// <summary>
			/// serializes PasswordCallback
			/// </summary>
			/// <param name="o">PasswordCallback to serialize</param>
			/// <param name="context">XSerializationContext</param>

			protected override void serialize(object o, XSerializationContext context)
			{
        PasswordCallback data = (PasswordCallback) o;
        // The password is written first and through writeEncoded, unlike prompt and echo flag;
        // deserialize reads it first for the same reason.
        String passwd = new string(data.getPassword());
        context.writeEncoded(passwd);

        context.write(data.getPrompt());
        context.write(data.isEchoOn());
				
			}
		}

		/// <summary>
		/// serializer for TextInputCallback
		/// </summary>
		private class TextInputCallbackSerializer : XSerializationContext.Serializer
		{
			/// <summary>
			/// constructor for TextInputCallbackSerializer class
			/// </summary>
			public TextInputCallbackSerializer()
				: base (typeof(TextInputCallback))
			{}

			/// <summary>
			/// deserializes TextInputCallback
			/// <see cref="XSerializationContext.Serializer.serialize"/>
			/// </summary>
			protected override object deserialize(XSerializationContext context)
			{
				// Order here is default text, prompt, text, which differs from NameCallback; each
				// serialize and deserialize pair must stay in step.
				string defaultText = (string)context.read();
				string prompt = (string)context.read();
				string inputText = (string)context.read();
				TextInputCallback data;
				if (defaultText == null)
				{
					data = new TextInputCallback(prompt);
				}
				else
				{
					data = new TextInputCallback(prompt, defaultText);
				}
      
				data.setText(inputText);

				return data;
			}
			/// <summary>
			/// serializes TextInputCallback
			/// </summary>
			/// <param name="o">TextInputCallback to serialize</param>
			/// <param name="context">XSerializationContext</param>
			protected override void serialize(object o, XSerializationContext context)
			{
				TextInputCallback data = (TextInputCallback) o;
				context.write(data.getDefaultText());
				context.write(data.getPrompt());
				context.write(data.getText());
			}
		}

		/// <summary>
		/// serializer for Permissions
		/// </summary>
		private class PermissionsSerializer : XSerializationContext.Serializer
		{
			readonly basic.security.Permission[] EMPTY_PERMISSION_ARRAY = new basic.security.Permission[0];

			/// <summary>
			/// constructor for PermissionsSerializer class
			/// </summary>
			public PermissionsSerializer()
				: base (typeof(basic.security.Permissions))
			{}

			/// <summary>
			/// deserializes Permissions
			/// <see cref="XSerializationContext.Serializer.serialize"/>
			/// </summary>
			protected override object deserialize(XSerializationContext context)
			{
				// serialize always writes a Permission array, empty when there are no permissions,
				// so this loop gets an array.
				basic.security.Permission[] array = (basic.security.Permission[]) context.read();

				basic.security.Permissions p = new basic.security.Permissions();
				foreach(basic.security.Permission a in array)
				{
					p.add(a);
				}

				return p;
			}
			/// <summary>
			/// serializes Permissions
			/// </summary>
			/// <param name="o">Permissions to serialize</param>
			/// <param name="context">XSerializationContext</param>
			protected override void serialize(object o, XSerializationContext context)
			{
				ArrayList list = new ArrayList();
        
				foreach(object p in (basic.security.Permissions)o)
				{
					list.Add(p);
				}

				// Passing the element type gives a Permission array rather than an object array,
				// matching the cast in deserialize; a non-Permission element makes ToArray throw
				// InvalidCastException.
				context.write(list.ToArray(typeof(basic.security.Permission)));
			}
		}

    }
}
