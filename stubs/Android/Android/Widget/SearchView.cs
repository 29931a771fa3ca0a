// Stand-in for Android.Widget.SearchView (Mono.Android): a search field; the device types a query into it.
using System;
using Android.Content;
using Android.Util;

namespace Android.Widget
{
	public class SearchView : LinearLayout
	{
		string query = "";

		public SearchView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public string Query
		{
			get { return query; }
		}

		public bool Iconified { get; set; }

		public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;

		public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;

		public void SetQuery(string text, bool submit)
		{
			query = text ?? "";
			// QueryTextChange fires even when the text is unchanged, and submit fires even for an
			// empty query. Android skips both cases.
			var change = QueryTextChange;
			if (change != null)
				change(this, new QueryTextChangeEventArgs(query));
			var handler = QueryTextSubmit;
			if (submit && handler != null)
				handler(this, new QueryTextSubmitEventArgs(query));
		}

		public void SetQueryHint(string hint)
		{
			QueryHint = hint;
		}

		internal string QueryHint;

		public void SetIconifiedByDefault(bool iconified)
		{
		}

		public class QueryTextChangeEventArgs : EventArgs
		{
			public QueryTextChangeEventArgs(string newText)
			{
				NewText = newText;
			}

			public string NewText { get; private set; }
		}

		public class QueryTextSubmitEventArgs : EventArgs
		{
			public QueryTextSubmitEventArgs(string query)
			{
				Query = query;
			}

			public string Query { get; private set; }
		}
	}
}
