using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// The screens the user has open, in the order they were opened, with the values each needs to be opened again.
	/// It is kept in a file so that the app comes back to the same screens when it starts again (see ElmetroActivity.LoadNextActivity).
	/// </summary>
	public class ActivityState
	{
		static readonly object locker = new object();
		static List<ActivityState> states;

		public ActivityState()
		{
			State = new Dictionary<string, string>();
		}

		public string ActivityType { get; set; }

		public Dictionary<string, string> State { get; set; }

		static string StatesFile
		{
			get { return Path.Combine(Config.CodeBase, "activity_states"); }
		}

		public static List<ActivityState> States
		{
			get
			{
				lock (locker)
				{
					if (states == null)
						Load();
					return states;
				}
			}
		}

		public static ActivityState GetState(string activityType)
		{
			lock (locker)
				return States.LastOrDefault(x => x.ActivityType == activityType);
		}

		public static void AddState(ActivityState state)
		{
			lock (locker)
			{
				States.Add(state);
				Save();
			}
		}

		public static void AddFirstState(ActivityState state)
		{
			lock (locker)
			{
				States.Insert(0, state);
				Save();
			}
		}

		public static void RemoveState(ActivityState state)
		{
			lock (locker)
			{
				States.Remove(state);
				Save();
			}
		}

		// removes the screens opened after the last one of the given type
		public static void RemoveStatesUntilGetType(string activityType)
		{
			lock (locker)
			{
				int index = States.FindLastIndex(x => x.ActivityType == activityType);
				if (index < 0)
					return;
				States.RemoveRange(index + 1, States.Count - index - 1);
				Save();
			}
		}

		public static void RemoveAll()
		{
			lock (locker)
			{
				States.Clear();
				Save();
			}
		}

		public static void Save()
		{
			lock (locker)
			{
				if (states == null)
					return;
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(StatesFile));
					File.WriteAllText(StatesFile, JsonSerializer.Serialize(states));
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
				}
			}
		}

		public static void Load()
		{
			lock (locker)
			{
				states = new List<ActivityState>();
				try
				{
					if (File.Exists(StatesFile))
						states = JsonSerializer.Deserialize<List<ActivityState>>(File.ReadAllText(StatesFile)) ?? new List<ActivityState>();
				}
				catch (Exception ex)
				{
					Logger.CreateLog(ex);
				}
			}
		}
	}
}
