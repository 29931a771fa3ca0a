// Stand-in for Java.Interop's JniPeerMembers: a binding class's way into the members of its Java class.
using System;

namespace Java.Interop
{
	public partial class JniPeerMembers
	{
		JniType jniPeerType;

		public JniPeerMembers(string jniPeerTypeName, Type managedPeerType)
		{
			JniPeerTypeName = jniPeerTypeName;
			ManagedPeerType = managedPeerType;
			InstanceMethods = new JniInstanceMethods(this);
			StaticMethods = new JniStaticMethods(this);
			InstanceFields = new JniInstanceFields();
			StaticFields = new JniStaticFields(this);
		}

		public string JniPeerTypeName { get; }

		public Type ManagedPeerType { get; }

		// Found when first used, so that peers of classes the stand-in has no Java class for still load.
		public JniType JniPeerType
		{
			get { return jniPeerType ??= new JniType(JniPeerTypeName); }
		}

		public JniInstanceMethods InstanceMethods { get; }

		public JniStaticMethods StaticMethods { get; }

		public JniInstanceFields InstanceFields { get; }

		public JniStaticFields StaticFields { get; }
	}
}
