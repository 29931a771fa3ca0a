using System;

namespace DrameTia
{
	// a key and value pair whose value can be changed in place
	public class KeyValuePairWritable<TKey, TValue>
	{
		public TKey Key { get; set; }
		public TValue Value { get; set; }

		public KeyValuePairWritable(TKey key, TValue value)
		{
			Key = key;
			Value = value;
		}
	}
}
