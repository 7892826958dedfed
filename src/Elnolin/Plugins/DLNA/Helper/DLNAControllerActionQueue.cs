/*
 * Keeps a bounded history of controller actions for one DLNA player and derives the player's
 * health from it. Enqueue adds actions under a lock and remembers the latest action that is not an
 * update; ActionEnded stamps the time taken and traces slow actions. IsDead is true after a fresh
 * Exit action, or when the newest executed actions form an unbroken run of eight failures. The
 * display name used in traces is fetched lazily through the supplied delegate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using MediaController.PlayTo;
using Ellemex.Framework.SmmBasics.Helper;
using Ellemex.Library.Helper;
using Olymp.Sdk.Helper;



namespace Elnolin.Plugins.DLNA.Helper
{
	class DLNAControllerActionQueue
	{
		#region private fields.............................................................
		
		/// <summary>
		/// IsDead compares ConsecutiveErrorCount against this threshold; that count looks at no
		/// more than 16 actions, so the threshold must stay at 16 or below to be reachable.
		/// </summary>
		private const int numberOfConsecutiveErrorsToConsiderThisPlayerDead = 8;

		/// <summary>
		/// Enqueue and ConsecutiveErrorCount both touch it only inside the guardQueue lock.
		/// </summary>
		LimitedQueue<IDLNAControllerAction> queue = new LimitedQueue<IDLNAControllerAction>(50);

		private System.Func<string> getDisplayNameFunc;

		private object guardQueue = new object();

		private string displayName = "";

		/// <summary>
		/// A Stopped update placeholder, so IsExited has a non-null action to read before any real
		/// action arrives.
		/// </summary>
		private IDLNAControllerAction lastNonUpdateAction = new DLNAControllerAction(DLNAControllerActionType.Update, Olymp.Features.Playback.MediaPlayerState.Stopped);

		/// <summary>
		/// The queue's own lifetime; ConsecutiveErrorCount subtracts each action's Age from it to
		/// tell when the action was created.
		/// </summary>
		private Stopwatch myAge = Stopwatch.StartNew();

		#endregion private fields





		#region public entries...........................................................

		public DLNAControllerActionQueue(System.Func<string> getDisplayNameFunc)
		{
			this.getDisplayNameFunc = getDisplayNameFunc;
		}



		public IDLNAControllerAction Enqueue(IDLNAControllerAction action)
		{
			if (action == null)
				throw new ArgumentNullException("action");

			lock (guardQueue)
			{
				queue.Enqueue(action);

				// Only non-update actions replace lastNonUpdateAction, so an Exit stays visible to
				// IsExited however many update actions follow it.
				if (!action.Type.IsUpdateAction())
				{
					lastNonUpdateAction = action;
				}
			}
			return action;
		}



		/// <summary>
		/// Decides whether the player has exited or there are too many consecutive errors.
		/// </summary>
		public bool IsDead
		{
			get
			{
				return IsExited
					|| ConsecutiveErrorCount >= numberOfConsecutiveErrorsToConsiderThisPlayerDead;
			}
		}



		public bool IsExited
		{
			get
			{
				// An Exit counts only while it is less than 60 seconds old.
				return lastNonUpdateAction.Type == DLNAControllerActionType.Exit
									&& IsFreshAction(lastNonUpdateAction)
					;
			}
		}



		public void ActionEnded(IDLNAControllerAction action)
		{
			if (action == null)
				throw new ArgumentNullException("action");

			// Must run first, because AssertTimeNeeded reads the TimeNeeded that Ended sets.
			action.Ended();

			if (!action.Type.IsUpdateAction())
			{
				Trace.TraceInformation(DebugString("ActionEnded", action));
				// Non-update actions are always traced and flagged as slow past 10 s; update
				// actions are traced only when they take longer than 5 s.
				AssertTimeNeeded(action, TimeSpan.FromSeconds(10));
			}
			else
				AssertTimeNeeded(action, TimeSpan.FromSeconds(5));
		}

		private void AssertTimeNeeded(IDLNAControllerAction action, TimeSpan maxAllowed)
		{
			if (action.TimeNeeded > maxAllowed)
				Trace.TraceInformation(DebugString("Too much time needed!", action));
		}



		public override string ToString()
		{
			// The name is fetched once and cached; a blank result is fetched again on the next
			// call.
			if (getDisplayNameFunc != null && string.IsNullOrWhiteSpace(displayName))
				displayName = getDisplayNameFunc();

			return "DLNA-CAQ " + Ellemex.Framework.SmmBasics.Helper.DebugHelper.DebugString(displayName);
		}

		#endregion





		#region pivate entries...................................................................

		private int ConsecutiveErrorCount
		{
			get
			{
				IEnumerable<IDLNAControllerAction> lastMHControllerCommands;

				// Copies the newest 16 actions under the lock, so the scan below runs without
				// holding it.
				lock (guardQueue)
					lastMHControllerCommands = queue.Reverse().Take(16).ToList();

				int count = 0;

				foreach (IDLNAControllerAction eachAction in lastMHControllerCommands)
				{
					if (eachAction.TimeNeeded == TimeSpan.Zero)
						// not executed yet
						continue;

					// Counts the unbroken run of failures from the newest executed action back.
					// Example: if the three newest executed actions failed, are under 60 s old and
					// were created more than 20 s after the queue, and the fourth succeeded, the
					// result is 3.
					bool stopCounting = eachAction.Exception == null			// if no Exception ...
										|| eachAction.Type == DLNAControllerActionType.GetPosition 	// or this type of exception is harmless
										|| !IsFreshAction(eachAction)           // or this error is not even fresh
										|| myAge.Elapsed - eachAction.Age <= TimeSpan.FromSeconds(20); // or it did not happen more than 20s after this playercontrol was formed 

					if (stopCounting)
						break;

					count++;
				}

				return count;
			}
		}



		private string DebugString(string s, IDLNAControllerAction action)
		{
			DateTime now = DateTime.Now;
			// Appends the wall-clock time with tenths of a second; for example, 450 ms gives the
			// digit 4.
			return ToString() + " " + s + " " + now.ToString("T") + "." + (now.Millisecond / 100).DebugString() + " " + action.DebugString();
		}



		private static bool IsFreshAction(IDLNAControllerAction action)
		{
			// Fresh means created less than 60 seconds ago.
			return action.Age < TimeSpan.FromSeconds(60);
		}

		#endregion pivate entries
	}
}
