// Stand-in for Java.Interop's JniType: a Java class found by its JNI name. The stand-in's "class path" is the
// program's folder: its assemblies that use Mono.Android are searched once for classes marked
// [JniTypeSignature] (the Java classes, e.g. stubs/Honeywell) and [Register] (the managed peers of bindings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Runtime;

namespace Java.Interop
{
	public sealed class JniType
	{
		const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

		static readonly object gate = new object();
		static Dictionary<string, Type> classes;
		static Dictionary<string, List<Type>> peers;
		static readonly Dictionary<Type, Dictionary<string, MethodBase>> methods = new Dictionary<Type, Dictionary<string, MethodBase>>();

		public JniType(string classname)
		{
			LoadClasses();
			if (!classes.TryGetValue(classname, out Type type))
				throw new TypeLoadException("Java class not found: " + classname);
			JavaClass = type;
			// The reference is a handle to the .NET type found, not a JNI reference to a Java
			// class.
			PeerReference = new JniObjectReference(JNIEnv.NewHandle(type));
		}

		public JniObjectReference PeerReference { get; }

		internal Type JavaClass { get; }

		// encodedMember is "name.(args)return" for a method or "(args)V" for a constructor.
		internal static MethodBase GetMethod(Type javaClass, string encodedMember)
		{
			lock (gate)
			{
				if (!methods.TryGetValue(javaClass, out Dictionary<string, MethodBase> members))
				{
					members = new Dictionary<string, MethodBase>();
					foreach (ConstructorInfo constructor in javaClass.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
						members[GetSignature(constructor, typeof(void))] = constructor;
					foreach (MethodInfo method in javaClass.GetMethods(Members))
						members.TryAdd(method.Name + "." + GetSignature(method, method.ReturnType), method);
					methods[javaClass] = members;
				}
				if (!members.TryGetValue(encodedMember, out MethodBase found))
					throw new MissingMethodException(javaClass.Name, encodedMember);
				return found;
			}
		}

		// encodedMember is "name.type"; fields are found by name.
		internal static FieldInfo GetField(Type javaClass, string encodedMember)
		{
			string name = encodedMember.Substring(0, encodedMember.IndexOf('.'));
			// Only the name before the first dot is used, so the field's type is not checked,
			// unlike JNI's GetFieldID.
			return javaClass.GetField(name, Members) ?? throw new MissingFieldException(javaClass.Name, name);
		}

		internal static object Invoke(MethodBase method, object target, JniArgumentValues args)
		{
			ParameterInfo[] parameters = method.GetParameters();
			object[] values = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
				values[i] = args.ToObject(i, parameters[i].ParameterType);
			if (method is ConstructorInfo constructor)
				return constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, values, null);
			return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, values, null);
		}

		// The managed peer type for a Java object: the binding's class registered under its Java class, else the type asked for.
		internal static Type GetPeerType(object javaObject, Type type)
		{
			LoadClasses();
			string name = javaObject.GetType().GetCustomAttribute<JniTypeSignatureAttribute>()?.SimpleReference;
			if (name != null && peers.TryGetValue(name, out List<Type> candidates))
				return candidates.FirstOrDefault(t => type.IsAssignableFrom(t) && !t.IsAbstract) ?? type;
			return type;
		}

		static string GetSignature(MethodBase method, Type returnType)
		{
			return "(" + string.Concat(method.GetParameters().Select(p => GetSignature(p.ParameterType))) + ")" + GetSignature(returnType);
		}

		static string GetSignature(Type type)
		{
			if (type == typeof(void))
				return "V";
			if (type == typeof(bool))
				return "Z";
			if (type == typeof(sbyte) || type == typeof(byte))
				return "B";
			if (type == typeof(char))
				return "C";
			if (type == typeof(int))
				return "I";
			if (type == typeof(string))
				return "Ljava/lang/String;";
			if (type.IsArray)
				return "[" + GetSignature(type.GetElementType());
			// Other types, such as long, float and double (J, F, D in JNI), fall to an object
			// signature here.
			string name = type.GetCustomAttribute<JniTypeSignatureAttribute>()?.SimpleReference ?? type.GetCustomAttribute<RegisterAttribute>()?.Name ?? "java/lang/Object";
			return "L" + name + ";";
		}

		static void LoadClasses()
		{
			lock (gate)
			{
				if (classes != null)
					return;
				classes = new Dictionary<string, Type>();
				peers = new Dictionary<string, List<Type>>();
				foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
				{
					Assembly assembly;
					try
					{
						assembly = Assembly.LoadFrom(file);
					}
					catch (BadImageFormatException)
					{
						continue;
					}
					if (!assembly.GetReferencedAssemblies().Any(a => a.Name == "Mono.Android"))
						continue;
					Type[] types;
					try
					{
						types = assembly.GetTypes();
					}
					catch (ReflectionTypeLoadException e)
					{
						types = e.Types.Where(t => t != null).ToArray();
					}
					foreach (Type type in types)
					{
						string java = type.GetCustomAttribute<JniTypeSignatureAttribute>()?.SimpleReference;
						if (java != null)
							classes[java] = type;
						string peer = type.GetCustomAttribute<RegisterAttribute>()?.Name;
						if (peer != null)
						{
							if (!peers.ContainsKey(peer))
								peers[peer] = new List<Type>();
							peers[peer].Add(type);
						}
					}
				}
			}
		}
	}
}
