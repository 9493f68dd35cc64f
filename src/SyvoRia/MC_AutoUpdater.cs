/*
 * Schedules automatic feed updates by computing each policy's next due time, keeping the earliest
 * as the current job, and arming both a launcher notification and a watchdog timer for it. A
 * background thread blocks on a named auto-reset event; each time the event is signaled it queues
 * an update for the current job's feed. Init must run before ScheduleNextUpdate, because
 * scheduling uses the event handle and the watchdog timer that Init creates. The per-feed due
 * times are kept in a table that GetNextUpdateTime reads. DiskCleanup and DeleteFiles trim
 * downloaded media by age while keeping each feed's configured count of recent files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.WindowsMobile.Status;
using Microsoft.WindowsMobile.PocketOutlook;

namespace SyvoRia
{
	/// <summary>
	/// AutoUpdater schedules the automatic feed updates.
	///
	/// The update times of all policies are evaluated and the earliest one is scheduled,
	/// both as a notification that starts the launcher with "-autoupdate" and as a watchdog timer.
	/// A background thread waits on a named event and performs the update of the scheduled feed.
	///
	/// Auto updates are skipped when they are disabled or while the phone is roaming
	/// (if updating while roaming is disabled).
	///
	/// DiskCleanup() deletes the oldest downloaded media when the memory quota is exceeded
	/// or the free space on the store is low.
	/// </summary>
	internal class MC_AutoUpdater
	{
		/// <summary>
		/// Set by DeInit and read by the monitor thread's loop, which exits once it sees the flag
		/// after its wait returns.
		/// </summary>
		private bool exitAutoUpdateMonitorThread = false;
		private Thread autoUpdateMonitorThread = null;

		/// <summary>
		/// The single pending job; an UpdateTime of DateTime.MinValue means no update is scheduled.
		/// </summary>
		struct AutoUpdateJob
		{
			#region Members
			public string FeedId;
			public DateTime UpdateTime;
			#endregion Members
		};
		/// <summary>
		/// Named event shared through the platform's event namespace; CreateEvent with this name
		/// opens the same event if it already exists.
		/// </summary>
		private static readonly string autoUpdateEventName = "{FAF15326-8578-4097-8BB4-85E4CA5AB664}";
		private System.IntPtr autoUpdateEvent = IntPtr.Zero;
		/// <summary>
		/// Maps feed id to its next computed update time; it is rebuilt on every ScheduleNextUpdate
		/// call and read by GetNextUpdateTime.
		/// </summary>
		private Hashtable nextUpdateTimeHT = new Hashtable();
		private AutoUpdateJob currentAutoUpdateJob = new AutoUpdateJob();
		/// <summary>
		/// One-shot timer that calls ScheduleNextUpdate again if the scheduled wakeup never
		/// arrives.
		/// </summary>
		private System.Threading.Timer watchdogTimer;

		#region Properties
		/// <summary>
		/// Lazily creates the single instance on first access; the static monitor thread procedure
		/// reaches all of its state through this instance.
		/// </summary>
		public static MC_AutoUpdater Instance
		{
			get
			{
				if(null == instance)
					instance = new MC_AutoUpdater();
				return instance;
			}
		}
		#endregion Properties

		#region API's
		//
		// Initialize the AutoUpdate structure
		//
		public void Init(bool forceUpdateNow)
		{
			// The watchdog timer must exist before ScheduleNextUpdate runs, because scheduling
			// calls Change on it; any failure here is logged and leaves the updater partly set up.
			try
			{
				// Remove all notifications of the launcher
				WinApi.DratarelRemoveAllNotifications(Path.GetFileName(MC_Cache.ConfigObj.LauncherPath));

				// Disable any previously scheduled auto update notification
				MC_WinAPIHelper.DisableNotification(MC_Cache.ConfigObj.AutoUpdateHNofify);

				// Reset the time
				currentAutoUpdateJob.UpdateTime = DateTime.MinValue;

				// Create an auto-reset event
				autoUpdateEvent = WinApi.CreateEvent(IntPtr.Zero, false, false, autoUpdateEventName);

				// Create a thread to wait on the autoUpdateEvent
				autoUpdateMonitorThread = new Thread(new ThreadStart(AutoUpdateMonitorThreadProc));
				// Background thread, so it does not keep the process alive on exit.
				autoUpdateMonitorThread.Priority = ThreadPriority.BelowNormal;
				autoUpdateMonitorThread.IsBackground = true;
				autoUpdateMonitorThread.Start();

				// Created disarmed; only ScheduleNextUpdate arms it.
				watchdogTimer = new Timer(new TimerCallback(OnWatchdogCallback), null, Timeout.Infinite, Timeout.Infinite);

				// Schedule next auto update
				ScheduleNextUpdate(forceUpdateNow);
			}
			catch(Exception exc)
			{
				MC_Logger.logException(exc.ToString(), "MC_AutoUpdater.Init(): Error");
			}
		}

		//
		// DeInit() - Be sure to free any unmanaged resources here.
		// 
		public void DeInit()
		{
			// Sets the exit flag before signaling, so the woken thread ends without an update
			// pass; the thread is then aborted and the handle closed.
			try
			{
				exitAutoUpdateMonitorThread = true;
				WinApi.SetEvent(autoUpdateEvent);
				if(autoUpdateMonitorThread != null)
					autoUpdateMonitorThread.Abort();

				WinApi.CloseHandle(autoUpdateEvent);
				autoUpdateEvent = IntPtr.Zero;
		
				// When updates are disabled, or suppressed while roaming, no relaunch notification
				// is left behind.
				if((MC_Cache.ConfigObj.AutoUpdateOnRoamingDisabled && MC_Cache.ConfigObj.PhoneRoaming) ||
					MC_Cache.ConfigObj.AutoUpdateDisabled)
				{
					return;
				}
				{
					// Determine if an update is scheduled
					if(currentAutoUpdateJob.UpdateTime != DateTime.MinValue)
					{
						// Hands the pending job to the system notification so the launcher is
						// started with "-autoupdate" after this process ends.
						string fileName = MC_Cache.ConfigObj.LauncherPath;
						TimeSpan ts = currentAutoUpdateJob.UpdateTime.Subtract(DateTime.Now);
						int iDelay = (int)ts.TotalSeconds;
						// A job that is overdue or due soon gets the 60 second floor; for example,
						// a job due in 20 seconds or 5 minutes ago is scheduled 60 seconds from
						// now.
						if(iDelay < 60) iDelay = 60; // Set a little later...
						int hNotify = MC_WinAPIHelper.ScheduleRunApplication(fileName, "-autoupdate", iDelay);
						MC_Cache.ConfigObj.AutoUpdateHNofify = hNotify;
					}
				}

			}
			catch (Exception exc)
			{
				MC_Logger.logException(exc.ToString(), "Error in MC_AutoUpdater.DeInit()");
			}
		}

		public void ScheduleNextUpdate()
		{
			ScheduleNextUpdate(false);
		}

		//
		// ScheduleNextUpdate() - determine the feed timings and set the event
		//
		public void ScheduleNextUpdate(bool forceNow)
		{
			// The due-time table is rebuilt from scratch on each call, and earlier launcher
			// notifications are removed before a new one is registered.
			nextUpdateTimeHT.Clear();

			string fileName = MC_Cache.ConfigObj.LauncherPath;
			WinApi.DratarelRemoveAllNotifications(Path.GetFileName(fileName));

			// Clears any pending signal and disarms the watchdog, so nothing fires while updates
			// are off.
			if(MC_Cache.ConfigObj.AutoUpdateDisabled ||
				(MC_Cache.ConfigObj.AutoUpdateOnRoamingDisabled &&
				MC_Cache.ConfigObj.PhoneRoaming))
			{
				WinApi.ResetEvent(autoUpdateEvent);
				watchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);
				MC_UITools.Status.SetLastUpdated(false);
				return;
			}

			// Determine the time of the first feed
			PolicyCollection policies = DataCache.Instance.Policies;
			// Policy "0" is the all-feeds group policy, used both to skip duplicate feeds and to
			// force an overdue update of all feeds.
			Policy allPolicy = policies.GetPolicyById("0");
			DateTime firstUpdateTime = DateTime.MaxValue;
			foreach(Policy policy in policies)
			{
				string feedId = policy.FeedId;
				int frequency = policy.UpdateFrequency;
				// A frequency of 0 or int.MaxValue marks a feed with no automatic updates.
				if(frequency == int.MaxValue || frequency == 0)
					continue; // No updates

				// Apply the configured auto update offset to the policy's base time
				DateTime dlPolicyTime = policy.UpdateBaseTime.AddSeconds(-MC_Cache.ConfigObj.AutoUpdateOffset);

				// A feed may be assigned to the Auto-Update group, and also to a channel with the same update.
				// In that case, skip adding the feed to the list of schedulable feeds.
				if(allPolicy != null && string.Compare(feedId, allPolicy.FeedId) != 0 && frequency == allPolicy.UpdateFrequency)
				{
					// Only the hour and minute are compared; a feed with the group's frequency and
					// the same time of day is left to the group update and gets no entry of its
					// own.
					if(dlPolicyTime.Minute == allPolicy.UpdateBaseTime.Minute &&
						dlPolicyTime.Hour == allPolicy.UpdateBaseTime.Hour)
						continue; // Skip since it's in the Auto-Update group an policy with the same schedule
				}

				// Get the nearest update time
				DateTime dlLastUpdate = policy.LastUpdateTime;
				// Due times that are already past are kept as they are, which makes this feed fire
				// at once if it is the earliest.
				DateTime dlNearestTime = GetNearestFeedUpdateTime(dlLastUpdate, dlPolicyTime, frequency);
				if(nextUpdateTimeHT.Contains(feedId))
					nextUpdateTimeHT[feedId] = dlNearestTime;
				else
					nextUpdateTimeHT.Add(feedId, dlNearestTime);

				// A strict comparison means that on equal times the feed found first keeps the
				// job.
				if(dlNearestTime.CompareTo(firstUpdateTime) < 0)
				{
					firstUpdateTime = dlNearestTime;
					currentAutoUpdateJob.FeedId = feedId;
					currentAutoUpdateJob.UpdateTime = firstUpdateTime;

					// Once the group policy is the earliest so far and already overdue, the scan
					// stops, so the all-feeds update runs now and later feeds get no table entry.
					if(allPolicy != null && string.Compare(feedId, allPolicy.FeedId) == 0 && firstUpdateTime.CompareTo(DateTime.Now) < 0)
					{
						MC_Logger.logit("Forcing auto update all: " + firstUpdateTime.ToString() + " [Now: " + DateTime.Now.ToString() + "]");
						break; // Force AutoUpdateAll now
					}
				}
			}

			// firstUpdateTime stays at MaxValue only when every policy was skipped.
			if(firstUpdateTime.CompareTo(DateTime.MaxValue) != 0)
			{
				// Schedule a wakeup event
				TimeSpan ts = firstUpdateTime.Subtract(DateTime.Now);
				MC_Logger.logit("Scheduling next update() in " + ts.TotalSeconds.ToString() +
					" seconds... [FeedId: " + currentAutoUpdateJob.FeedId  + "]");
				// Past-due or forced jobs signal the event right away instead of using a
				// notification.
				if(ts.TotalSeconds < 0 || forceNow)
				{
					if(forceNow)
					{
						MC_Logger.logit("Forcing autoUpdate() now... [FeedId: "  + currentAutoUpdateJob.FeedId + "]");
						// A forced job is due now, so the wakeup does not take it as too early
						currentAutoUpdateJob.UpdateTime = DateTime.Now;
					}
					WinApi.SetEvent(autoUpdateEvent);
				}
				else
				{
					// Fires 120 seconds after the due time; for example, a job due in 600 s arms
					// the watchdog at 720,000 ms.
					int watchdogMS = (int)ts.TotalMilliseconds + 120000; // 120s grace time for watchdog
					watchdogTimer.Change(watchdogMS, Timeout.Infinite);

					MC_Cache.ConfigObj.AutoUpdateHNofify = MC_WinAPIHelper.ScheduleRunApplication(
						MC_Cache.ConfigObj.LauncherPath, "-autoupdate",
						(int)ts.TotalSeconds);
				}

				MC_UITools.Status.SetLastUpdated(false);
			}
			else
			{
				// No active update
				currentAutoUpdateJob.UpdateTime = DateTime.MinValue;
			}
	
		}



		//
		// DiskCleanup() - Is called by auto update, launcher, etc to ensure
		// enough free space
		//
		public void DiskCleanup()
		{
			// Any failure, including a missing group policy, is caught and logged, so cleanup
			// never throws to its caller.
			try
			{
				long bytesUsed = 0;
				try
				{
					bytesUsed = MC_StorageManager.GetFolderSize(MC_Cache.ConfigObj.PodDir);
				}
				catch (Exception en)
				{
					MC_Logger.logException(en.ToString(), "Error accessing media files on device");
					// Without the media folder size there is nothing to compare against the quota,
					// so cleanup stops.
					return;
				}

				// Check memory quota
				Policy allPolicy = DataCache.Instance.Policies.GetPolicyById("0");
				double allocated_bytes;
				long store_size = 0;
				long store_freespace = 0;
				MC_StorageManager.GetStorageCardSize(MC_Cache.ConfigObj.StoreDir, ref store_freespace, ref store_size);

				// allPolicy.MemoryQuota - percentage of the store size
				int nQuota = allPolicy.MemoryQuota;
				// MemoryQuota is a percent of the store size; with quota 20 and a 2,000,000,000
				// byte store, the allowance is 400,000,000 bytes.
				allocated_bytes = nQuota * 0.01 * store_size;

				// Cleanup runs if media exceeds the quota or free space drops below 100,000,000
				// bytes.
				if(bytesUsed > (long)allocated_bytes ||
					store_freespace < 100*1000*1000) //min 100MB required
				{
					DeleteFiles();
				}
			}
			catch (Exception ex)
			{
				// Log error
				MC_Logger.logException(ex.ToString(), "Couldn't perform disk cleanup");
			}
		}


		//
		// DeleteFiles() - deletes recorded files, OLDEST FIRST based on policies'
		// KeepRecentPodcastsCount.
		//
		public void DeleteFiles()
		{
			NowPlayingChannel playLastChan = DataCache.Instance.LoadNowPlayingChannel();

			{ // First group media by OwnerFeed
				// Groups media by owning feed, adding each article only once per group, so the
				// keep count applies per feed.
				Hashtable htMediaByOwnerFeed = new Hashtable();
				foreach(Article media in playLastChan.Articles)
				{
					string ownerFeedId = media.OwnerFeedId;
					List<Article> medias = null;
					if(htMediaByOwnerFeed.Contains(ownerFeedId))
					{
						medias = (List<Article>)htMediaByOwnerFeed[ownerFeedId];
					}
					else
					{
						medias = new List<Article>();
						htMediaByOwnerFeed.Add(ownerFeedId, medias);
					}

					if(medias.Contains(media))
						continue;

					medias.Add(media);
				}

				// Then go through the feed subgroups trimming as appropriate
				bool bUpdateList = false;
				// BeginUpdate and EndUpdate bracket all removals, and the finally block closes the
				// bracket even if a feed's loop throws.
				playLastChan.BeginUpdate();
				try
				{
					foreach(string feedId in htMediaByOwnerFeed.Keys)
					{
						Policy policy = DataCache.Instance.Policies.GetPolicyById(feedId);
						List<Article> medias = (List<Article>)htMediaByOwnerFeed[feedId];
						// The sort reorders the list in place, newest first, so index 0 is the
						// most recent file.
						List<Article> sortedMedias = SortByArrivalDate(medias);

						// Keep a certain number of podcasts for each policy/feed
						int minPlayCount = policy.KeepRecentPodcastsCount;
						string mediaPath = "";
						if(sortedMedias.Count > minPlayCount)
						{
							List <Article> sorted = SortByArrivalDate(sortedMedias);
							int count = 0;
							// Only files that still exist count toward the keep limit; with a keep
							// count of 3 and five existing files, the three newest are kept and
							// the two oldest are deleted.
							for(int i=0; i<sorted.Count; i++)
							{
								try
								{
									Article oldestMedia = sorted[i];
									mediaPath = oldestMedia.MediaPath;
									if(File.Exists(mediaPath))
									{
										count++;
										if(count <= minPlayCount)
											continue;

										// remove
										if(playLastChan != null)
										{
											// The playlist entry and its statistics are removed
											// only when an article with this media path is found
											// in the channel.
											Article oldestPlayedMedia = playLastChan.Articles.GetArticleByMediaPath(mediaPath);
											if(oldestPlayedMedia != null)
											{
												bUpdateList = true;
												playLastChan.RemoveArticle(oldestPlayedMedia);

												// remove from statistics
												Statistics.Instance.ActivityDeleteMedia("0", oldestPlayedMedia.OwnerFeedId, oldestPlayedMedia.Hash);
											}
										}
										MC_StorageManager.SafeDelete(mediaPath);
									}
								}
								catch
								{
									// A path whose removal throws is queued in ToBeDeletedList
									// once, with duplicates skipped.
									if(!MC_Cache.ConfigObj.ToBeDeletedList.Contains(mediaPath))
										MC_Cache.ConfigObj.ToBeDeletedList.Add(mediaPath);
								}
							} // Foreach MediaPath
						} // Count > minPlayCount
					} // Foreach feedId
				}
				finally
				{
					playLastChan.EndUpdate(bUpdateList);

					if(bUpdateList)
						MC_UITools.RefreshChannelView(playLastChan.Title);

				}
			} // Foreach HT feedId
		}

		// Compare creationTimes of podcasts
		private List<Article> SortByArrivalDate(List<Article> items)
		{
			try
			{
				// sorted refers to the caller's list itself, so the caller sees the reordering.
				List<Article> sorted = items;
				sorted.Sort(delegate(Article article1, Article article2) 
				{
					DateTime creationTime1 = MC_StorageManager.SafeGetCreationTime(article1.MediaPath);
					DateTime creationTime2 = MC_StorageManager.SafeGetCreationTime(article2.MediaPath);
					// Negating the comparison orders newest creation time first.
					return -1 * creationTime1.CompareTo(creationTime2);
				});
			}
			catch
			{
				// If the comparison throws, the list is returned in whatever order Sort left it.
				return items;
			}
			
			return items;
		}


		//
		// GetNearestFeedUpdateTime()
		//
		private DateTime GetNearestFeedUpdateTime(DateTime dlLastUpdate, DateTime dlUpdateTime, int dlFrequency)
		{
			// Check case of when the feed needs update NOW... Ignore scheduled base update time.
			if(dlLastUpdate.AddSeconds(dlFrequency) < DateTime.Now)
				return dlLastUpdate.AddSeconds(dlFrequency);

			// The base case if there was no last update time... resync
			// to the scheduled one from policy
			DateTime dlBase = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
				dlUpdateTime.Hour, dlUpdateTime.Minute, dlUpdateTime.Second, 0);
			// Moves the base to yesterday if today's slot is still ahead, so dlBase is always at
			// or before now.
			if(dlBase >= DateTime.Now)
				dlBase = dlBase.AddDays(-1); // just set to yesterday

			// Find using the scheduled update offset...
			if(dlLastUpdate < dlBase)
				return dlBase;

			// Somewhere in between...
			TimeSpan ts = DateTime.Now.Subtract(dlBase);
			// Moves to the first slot strictly after now; with base 08:30, now 10:10 and a
			// frequency of 3600 s: 6000/3600 = 1, (1+1)*3600 = 7200, so the result is 10:30.
			int sec = ((((int)ts.TotalSeconds)/dlFrequency)+1)*dlFrequency;
			return dlBase.AddSeconds(sec);
		}

		//
		// AutoUpdateMonitorThreadProc() - Waits on the autoUpdateEvent and performs
		// an auto update each time it is signaled, until the thread is told to exit
		// or the event handle becomes invalid.
		//
		private static void AutoUpdateMonitorThreadProc()
		{
			try
			{
				// The loop runs until the exit flag is set or the handle is cleared; a
				// ThreadAbortException from DeInit ends it quietly.
				while (!instance.exitAutoUpdateMonitorThread)
				{
					if(instance.autoUpdateEvent == IntPtr.Zero)
					{
						MC_Logger.logit("Invalid autoUpdateEvent handle... Disabling autoUpdateMonitor thread");
						break;
					}
					// The event is auto-reset, so each SetEvent wakes this wait once and then the
					// event clears itself.
					WinApi.WaitForSingleObject(instance.autoUpdateEvent, uint.MaxValue); // INFINITE
					if(instance.exitAutoUpdateMonitorThread)
						break;
					instance.OnAutoUpdate();
				}
			}
			catch(ThreadAbortException)
			{
			}
			catch(Exception exc)
			{
				MC_Logger.logException(exc.ToString(), "Unknown exception in AutoUpdateMonitorThreadProc");
			}

			MC_Logger.logit("Exiting AutoUpdateMonitorThreadProc");
		}

		//
		// OnWatchdogCallback()
		//
		private void OnWatchdogCallback(object state)
		{
			// Reached only when the scheduled wakeup has not disarmed the timer within the grace
			// time; a fresh schedule replaces the lost notification.
			MC_Logger.logit("AutoUpdate Watchdog trigger");
			Instance.ScheduleNextUpdate();		
		}

		//
		// OnAutoUpdate() - This is the actual worker function that is called every time
		// the autoUpdateEvent is signaled at a scheduled time.
		//
		private void OnAutoUpdate()
		{
			// Disarms the watchdog first, so it cannot also reschedule while this update is
			// handled.
			watchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);

			if((MC_Cache.ConfigObj.AutoUpdateOnRoamingDisabled && MC_Cache.ConfigObj.PhoneRoaming) ||
				MC_Cache.ConfigObj.AutoUpdateDisabled)
			{
				// Ignore the auto update while roaming
				if(MC_Cache.ConfigObj.AutoUpdateOnRoamingDisabled && MC_Cache.ConfigObj.PhoneRoaming)
					MC_Logger.logit("Ignoring Auto Update while roaming...");

				return;
			}

			MC_Logger.logit("OnAutoUpdate...");
			foreach(Policy policy in DataCache.Instance.Policies)
			{
				string feedId = policy.FeedId;
				if(feedId == currentAutoUpdateJob.FeedId)
				{
					// Detect overdue
					TimeSpan ts = DateTime.Now.Subtract(currentAutoUpdateJob.UpdateTime);
					// A wakeup that arrives before UpdateTime does not update; it waits 15 seconds
					// and schedules again.
					if(ts.TotalSeconds < 0 ) // Ignore event too early
					{ // Immediate reschedule error!
						MC_Logger.logit("Warning: Updating feed before scheduled time: " + currentAutoUpdateJob.UpdateTime.ToString() +
							". FeedId: "  + currentAutoUpdateJob.FeedId);

						Thread.Sleep(15000); // wait for 15 seconds
						Instance.ScheduleNextUpdate();
						break;
					}

					// Only update one feed at a time
					nextUpdateTimeHT.Remove(feedId);

					// Perform the update
					if(feedId.CompareTo("0") == 0)
					{
						MC_Logger.logit("Schedule update All...");
						// Feed "0" queues an update of all feeds; any other id queues just that
						// feed.
						MC_RunQ.ScheduleUpdate(MC_Cache.ConfigObj, false, true);

					}
					else
					{
						MC_Logger.logit("Schedule update feed: " + feedId + "...");
						MC_RunQ.ScheduleUpdateFeed("0", feedId, false, true);
					}
					break;
				}
			}
		}

		//
		// GetNextUpdateTime() - Returns the earliest next update time
		//
		public DateTime GetNextUpdateTime(string feedId)
		{
			try
			{
				if(MC_Cache.ConfigObj.AutoUpdateDisabled ||
					(MC_Cache.ConfigObj.AutoUpdateOnRoamingDisabled &&
					MC_Cache.ConfigObj.PhoneRoaming))
				{
					return DateTime.MinValue;
				}

				// A null or empty id is treated as "0", which asks for the earliest time across
				// all feeds.
				if(feedId == null | feedId == "")
					feedId = "0"; 

				if(feedId == "0")
				{
					DateTime dtMin = DateTime.MaxValue;
					foreach(DateTime dt in nextUpdateTimeHT.Values)
					{
						if(dt < dtMin)
							dtMin = dt;
					}
					if(dtMin != DateTime.MaxValue)
						return dtMin;
				}
				else
				{
					if(nextUpdateTimeHT.Contains(feedId))
						return (DateTime)nextUpdateTimeHT[feedId];
				}
			}
			catch(Exception)
			{
				// do nothing...
			}
			// DateTime.MinValue is returned when updates are off, nothing is scheduled for the
			// feed, or reading the table throws.
			return DateTime.MinValue;
		}
		#endregion API's

		private static MC_AutoUpdater instance = null;

		public MC_AutoUpdater()
		{ }

		// Messages are not filtered
		public bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m)
		{
			// Returning false leaves every message unfiltered.
			return false;
		}

		public bool PostFilterMessage(ref Microsoft.WindowsCE.Forms.Message m)
		{
			return false;
		}
	}
}
