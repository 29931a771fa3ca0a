// Stand-in for Android.Runtime.JniHandleOwnership: whether a call takes over a JNI reference (and deletes it) or not.
namespace Android.Runtime
{
	public enum JniHandleOwnership
	{
		DoNotTransfer = 0,
		TransferLocalRef = 1
	}
}
