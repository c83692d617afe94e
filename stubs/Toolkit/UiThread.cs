// Stand-in for the host's GUI toolkit: the idle queue of the UI thread. Any thread may queue an
// action; the host's main loop (and tests) run what is due with InvokePendingActions.
using System;
using System.Collections.Generic;

namespace ZenbeLio.Agg.UI
{
	public static class UiThread
	{
		private class PendingAction
		{
			public long Order;
			public DateTime Due;
			public Action Action;
		}

		private static readonly List<PendingAction> pending = new List<PendingAction>();
		private static long nextOrder;

		public static void RunOnIdle(Action action)
		{
			RunOnIdle(action, 0);
		}

		public static void RunOnIdle(Action action, double delayInSeconds)
		{
			lock (pending)
			{
				pending.Add(new PendingAction
				{
					Order = nextOrder++,
					Due = DateTime.UtcNow.AddSeconds(delayInSeconds),
					Action = action,
				});
			}
		}

		/// <summary>
		/// Runs, in the order queued, the actions that are due and were queued before this call.
		/// Returns how many ran.
		/// </summary>
		public static int InvokePendingActions()
		{
			long lastOrder;
			lock (pending)
			{
				lastOrder = nextOrder;
			}

			int count = 0;
			while (true)
			{
				Action action = null;
				lock (pending)
				{
					DateTime now = DateTime.UtcNow;
					int index = pending.FindIndex(item => item.Order < lastOrder && item.Due <= now);
					if (index >= 0)
					{
						action = pending[index].Action;
						pending.RemoveAt(index);
					}
				}
				if (action == null)
				{
					return count;
				}
				action();
				count++;
			}
		}
	}
}
