/*
 * Runs the client's background work (feed, bundle and full updates, media downloads, server
 * synchronisation and cache preservation) one job at a time on a single below-normal-priority
 * background thread. The Schedule methods build a Job and hand it to ScheduleJob, which adds it to
 * jobQ through Dispatch under a Monitor lock on jobQ and may queue Peon on the thread pool to set
 * the newJobInTheQueue event. WorkerThread waits on that event, takes jobs through getJob and runs
 * the matching Do method. UpdateLock allows only one update at a time, and DownloadsHT tracks each
 * download URI through "queued", "downloading" and "Canceled". InitRunQ must run before anything
 * is scheduled, and DeInitRunQ stops the worker.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace SyvoRia
{
  public static class MC_RunQ
  {
    // --- local queue object
    public struct Job
    {
      public int idx;
      public string title;
      public string FeedId;
      /// <summary>
      /// Key into DownloadsHT and the value DequeueDownload compares against queued Download jobs;
      /// when a download is being cancelled, an empty string matches every download.
      /// </summary>
      public string URI;
      public string Bundle;
      public string cookie;
      public string mediaType;
      public string FeedTitle;
      public string pubDate;
      public string RssTitleHash;
      /// <summary>
      /// Selects both the Do method that WorkerThread runs for the job and the way Dispatch treats
      /// it: CancelDownload and CancelUpdate are only passed to Dispatch as requests and are never
      /// queued.
      /// </summary>
      public TASK jtype;
      public MC_Config mcConfig;
      public System.Windows.Forms.ListView listView;
      public System.Windows.Forms.ListViewItem item;
      /// <summary>
      /// The meaning depends on the task: DownloadMedia for Update, DownloadPodcast for UpdateFeed,
      /// deletePreviousFeeds for Download and LoadFeedSummaries for LoadBundles.
      /// </summary>
      public bool doit;
      /// <summary>
      /// Passed to the MC_UpdateManager constructor and, negated, to EndUpdate when the update
      /// finishes; retries of Update and UpdateFeed jobs keep it.
      /// </summary>
      public bool autoUpdate;
    };

    /// <summary>
    /// WorkerThread has no case for LoadFeeds, LoadAds, CancelDownload or CancelUpdate, so a job of
    /// one of those types that reaches the queue is removed from it and nothing else happens.
    /// </summary>
    public enum TASK
    {
      NoJob,
      Update,
      UpdateBundle,
      UpdateFeed,
      LoadBundles,
      LoadFeeds,
      LoadAds,
      Download,
      GetLatestPodcast,
      CancelDownload,
      CancelUpdate,
      ActionsToServer,
      PreserveCache
    };

    /// <summary>
    /// Callback bound to Peon that ScheduleJob queues on the thread pool; it is assigned in
    /// InitRunQ after the worker thread has been started.
    /// </summary>
    private static WaitCallback workItem;
    /// <summary>
    /// Delay passed to SetStatusOff after a failure; it is five times SuccessStatusOffDelay.
    /// </summary>
    private const int FailedStatusOffDelay = 5000;
    private const int SuccessStatusOffDelay = 1000;
    /// <summary>
    /// Zero means no update is queued or running. The update Schedule methods set it to 1, and it
    /// is cleared either in the finally block of the running Do method or by SetUpdateCanceled when
    /// no update is the current job.
    /// </summary>
    private static int UpdateLock = 0;
    /// <summary>
    /// Set to 1 by SetRetryUpdate, only while UpdateLock is held. Each update Do method resets it
    /// when it starts and reschedules itself in its finally block if the flag was set during the
    /// run.
    /// </summary>
    private static int retryUpdate = 0;

    private static Random r = new Random();
    private static MC_Config mcConfig;
    private static MC_WebUtils mcWebUtils;
    /// <summary>
    /// Non-generic queue of boxed Job structs that also serves as the Monitor lock object. It stays
    /// null until InitRunQ runs, and until then Dispatch returns every job unchanged.
    /// </summary>
    private static Queue jobQ = null;
    /// <summary>
    /// ThreadCount counts Peon wake-ups queued but not yet drained. With a maximum of 1, a second
    /// job scheduled right after the first queues no second Peon, because the event stays set until
    /// the worker finds the queue empty.
    /// </summary>
    private static int MaxThreadCount = 1;
    private static int ThreadCount = 0;

    // --- Worker thread information
    private static Thread workThread = null;
    /// <summary>
    /// Set only by DeInitRunQ; WorkerThread checks it both before and after waiting so that the Set
    /// in DeInitRunQ ends the loop.
    /// </summary>
    private static bool exitRunQThread = false;
    /// <summary>
    /// Manual-reset event, so it stays signalled while jobs remain and WaitOne returns once per
    /// job. Only the NoJob case in WorkerThread resets it, and only when the queue is empty.
    /// </summary>
    private static ManualResetEvent newJobInTheQueue = null;
    /// <summary>
    /// Copy of the job Dispatch last handed to the worker; it becomes the NoJob value when getJob
    /// finds the queue empty. DeInitRunQ reads it to choose between Abort and Join, and
    /// SetUpdateCanceled reads it to tell whether an update is running.
    /// </summary>
    private static MC_RunQ.Job currentJob;
       
    // --- Download Hashtable
    private static Hashtable DownloadsHT = new Hashtable();

    // Check if another update is in progress or is queued up
    public static bool IsUpdateRunning
    {
      // True from the moment an update is scheduled until its Do method or SetUpdateCanceled sets
      // the lock back to 0, so it covers queued updates as well as running ones.
      get { return !Object.Equals(UpdateLock, 0); }
    }

    /// <summary>
    /// Must be called once before any job is scheduled, because Dispatch ignores jobs while jobQ is
    /// null and ScheduleJob needs workItem to wake the worker.
    /// </summary>
    public static void InitRunQ(MC_Config _mcConfig)
    {
      currentJob.jtype = TASK.NoJob;
	    // Created unsignalled, so the new worker blocks in WaitOne until the first Peon runs.
	    newJobInTheQueue = new ManualResetEvent(false);
      jobQ = new Queue();
	    workThread = new Thread(new ThreadStart(WorkerThread));
      workThread.Priority = ThreadPriority.BelowNormal;
	    // A background thread does not keep the process alive once the foreground threads end.
	    workThread.IsBackground = true;
      workThread.Start();

      workItem = new WaitCallback(Peon);
      mcConfig = _mcConfig;
      UpdateLock = 0;
      mcWebUtils = new MC_WebUtils( mcConfig );
    }

    /// <summary>
    /// Order matters: the exit flag is set before the event is signalled, so a worker waking from
    /// WaitOne sees the flag and leaves the loop instead of taking another job.
    /// </summary>
    public static void DeInitRunQ()
    {
      try
      {
        exitRunQThread = true;
        // An empty URI marks every tracked download as Canceled and removes every queued Download
        // job.
        SetDownloadCanceled("");
        SetUpdateCanceled();

        if (newJobInTheQueue != null)
        {
          newJobInTheQueue.Set();
        }

        // Any current job other than PreserveCache is interrupted with Thread.Abort, and
        // WorkerThread swallows the resulting ThreadAbortException. Cache preservation is instead
        // given up to 5000 ms through Join to finish.
        if (workThread != null && currentJob.jtype != TASK.PreserveCache)
        {
          workThread.Abort();
        }

        // Use a different logic if preserving cache
        else if (workThread != null)
        {
          MC_Logger.logit("Waiting for preserve cache to finish...");
          try { workThread.Join(5000); } catch (Exception ) { }
          MC_Logger.logit("Done...");
        }
      }
      catch (Exception ex)
      {
        MC_Logger.logException(ex.ToString(), "Error uninitializing runQ thread");
      }
    }

    /// <summary>
    /// Called only from Dispatch while jobQ is locked. It rebuilds the queue without the Download
    /// jobs whose URI matches job.URI, or without every Download job when job.URI is empty, and
    /// keeps all other jobs in order. The returned copy is CancelDownload if at least one job was
    /// removed and NoJob otherwise. Example: for [Download A, Update, Download B], cancelling "B"
    /// leaves [Download A, Update] and returns CancelDownload, while cancelling "" leaves [Update]
    /// and drops both URIs from DownloadsHT.
    /// </summary>
    private static Job DequeueDownload(Job job)
    {
      Queue newQ = new Queue();

      // construct a Q of everything except the cancelled download jobs
      job.jtype = TASK.NoJob;
      foreach (Job j in jobQ)
      {
        if (j.jtype == TASK.Download)
        {
          if (job.URI.CompareTo(j.URI) == 0 || job.URI.Length == 0)
          {
            job.jtype = TASK.CancelDownload;
            if(DownloadsHT.ContainsKey(j.URI))
            {
              // Removing the entry lets the same URI be scheduled again later, since
              // ScheduleDownLoad uses Hashtable.Add, which rejects keys already present.
              DownloadsHT.Remove(j.URI);
            }
          }
          else
          {
            newQ.Enqueue(j);
          }
        }
        else
        {
          newQ.Enqueue(j);
        }
      }

      // migrate the Q
      int cnt = jobQ.Count;
      // The queue is emptied and refilled only after enumeration ends, because changing a Queue
      // while a foreach runs over it makes the enumerator throw.
      for (int idx = 0; idx < cnt; idx++) { try { jobQ.Dequeue(); } catch { } };
      foreach (Job j in newQ) { jobQ.Enqueue(j); }
      return job;
    }

    /// <summary>
    /// Like DequeueDownload, this runs under the jobQ lock from Dispatch. It keeps every job except
    /// Update, UpdateBundle and UpdateFeed, preserving their order, and it does not touch a job the
    /// worker has already taken.
    /// </summary>
    private static void DequeueUpdates()
    {
      Queue newQ = new Queue();

      // construct a Q of everything except update jobs
      foreach (Job j in jobQ)
      {
        if (j.jtype != TASK.Update && j.jtype != TASK.UpdateBundle && j.jtype != TASK.UpdateFeed)
        {
          newQ.Enqueue(j);
        }
      }

      // migrate the Q
      int cnt = jobQ.Count;
      for (int idx = 0; idx < cnt; idx++) { try { jobQ.Dequeue(); } catch { } };
      foreach (Job j in newQ) { jobQ.Enqueue(j); }
    }

    /// <summary>
    /// Every access to jobQ goes through here under Monitor on jobQ. With add set, the job is
    /// queued. Otherwise the job's type picks the action: CancelDownload returns DequeueDownload's
    /// result; CancelUpdate prunes update jobs and returns currentJob so the caller can see what is
    /// running; any other request takes the head of the queue, or, when the queue is empty, returns
    /// the request itself. Both of these last cases record the result as currentJob.
    /// </summary>
    private static Job Dispatch(Job job, bool add)
    {
      if (jobQ == null)
      {
        return job;
      }

      Job retJob = job;

      // lock Q (synchronize access)
      Monitor.Enter(jobQ);

      // add or use Q?
      try
      {
        if (add)
        {
          jobQ.Enqueue(retJob);
        }
        else
        {
          if (job.jtype == TASK.CancelDownload)
          {
            // prune the Q
            retJob = DequeueDownload(job);
          }
          else if (job.jtype == TASK.CancelUpdate)
          {
            // prune the Q
            DequeueUpdates();
            // Returns the job the worker is on, not the request, so SetUpdateCanceled can tell a
            // running update from one that was only queued and has just been removed.
            retJob = currentJob;
          }
          else if (jobQ.Count > 0)
          {
            // grab the first item in Q and remove from Q
            retJob = (Job)jobQ.Peek();
            currentJob = retJob;
            jobQ.Dequeue();
          }
          else
          {
            currentJob = retJob;
          }
        }
      }
      finally
      {
        // always unlock job Q
        Monitor.Exit(jobQ);
      }
      // return job
      return retJob;
    }

    /// <summary>
    /// Asks Dispatch for the next job; a NoJob result means the queue was empty, and currentJob is
    /// set to NoJob as well.
    /// </summary>
    private static Job getJob()
    {
      Job noJob = new Job();
      noJob.jtype = TASK.NoJob;
      return Dispatch(noJob, false);
    }

    /// <summary>
    /// The job is queued first and the worker is woken second, so the worker always finds it on
    /// waking. ThreadCount stops a second Peon from being queued while one is already pending.
    /// </summary>
    private static void ScheduleJob(Job job)
    {
      // put job in Q and schedule worker thread to execute it
      Dispatch(job, true);
      if (ThreadCount < MaxThreadCount)
      {
        ThreadCount++;
        ThreadPool.QueueUserWorkItem(workItem, null);
      }
    }

    public static void ScheduleUpdate(MC_Config _mcConfig, bool DownloadMedia)
    {
      ScheduleUpdate(_mcConfig, DownloadMedia, false);
    }

    /// <summary>
    /// A request that arrives while UpdateLock is set is dropped, not queued; SetRetryUpdate is the
    /// way to get another run afterwards. This overload uses the passed configuration, whereas the
    /// other Schedule methods use the one stored by InitRunQ.
    /// </summary>
    public static void ScheduleUpdate(MC_Config _mcConfig, bool DownloadMedia, bool autoUpdate)
    {
      if (IsUpdateRunning)
      {
        return;
      }
      // Taken before the job is queued, so IsUpdateRunning reports true from here until the
      // update's finally block or SetUpdateCanceled clears it.
      Interlocked.Exchange(ref UpdateLock, 1);

      Job job = new Job();
      job.jtype = TASK.Update;
      job.mcConfig = _mcConfig;
      job.doit = DownloadMedia;
      job.autoUpdate = autoUpdate;
      ScheduleJob(job);
      MC_UITools.Status.SetStatusQueued();
      MC_UITools.Status.SetStatusOn();
    }

    public static void ScheduleUpdateBundle( string bundleId)
    {
      ScheduleUpdateBundle(bundleId, false);
    }

    public static void ScheduleUpdateBundle(string bundleId, bool autoUpdate)
    {
      if (IsUpdateRunning)
      {
        return;
      }
      Interlocked.Exchange(ref UpdateLock, 1);

      Job job = new Job();
      job.jtype = TASK.UpdateBundle;
      job.mcConfig = mcConfig;
      job.Bundle = bundleId;
      job.autoUpdate = autoUpdate;
      ScheduleJob(job);
      MC_UITools.Status.SetStatusQueued();
      MC_UITools.Status.SetStatusOn();
    }

    /// <summary>
    /// Queues an UpdateBundle job for the reserved Podcasts bundle with autoUpdate set, under the
    /// same single-update lock as the other update requests.
    /// </summary>
    public static void ScheduleUpdatePodcasts()
    {
      if (IsUpdateRunning)
      {
        return;
      }
      Interlocked.Exchange(ref UpdateLock, 1);

      Job job = new Job();
      job.jtype = TASK.UpdateBundle;
      job.mcConfig = mcConfig;
      job.Bundle = DataCache.Instance.Bundles.GetReservedBundle(BundleCollection.ReservedBundle.Podcasts).BundleId;
      job.autoUpdate = true;
      ScheduleJob(job);
      MC_UITools.Status.SetStatusQueued();
      MC_UITools.Status.SetStatusOn();
    }

    /// <summary>
    /// Not gated by UpdateLock and shows no status; DoGetLatestPodcast may queue a Download job of
    /// its own later.
    /// </summary>
    public static void ScheduleGetLatestPodcast(string feedId)
    {
      Job job = new Job();
      job.jtype = TASK.GetLatestPodcast;
      job.mcConfig = mcConfig;
      job.FeedId = feedId;
      ScheduleJob(job);
    }

    public static void ScheduleUpdateFeed(string bundleId, string feedId, bool DownloadPodcast)
    {
      ScheduleUpdateFeed(bundleId, feedId, DownloadPodcast, false);
    }

    public static void ScheduleUpdateFeed(string bundleId, string feedId, bool DownloadPodcast, bool autoUpdate)
    {
      if (IsUpdateRunning)
      {
        return;
      }
      Interlocked.Exchange(ref UpdateLock, 1);

      Job job = new Job();
      job.jtype = TASK.UpdateFeed;
      job.mcConfig = mcConfig;
      job.FeedId = feedId;
      job.Bundle = bundleId;
      job.autoUpdate = autoUpdate;
      job.doit = DownloadPodcast;
      ScheduleJob(job);
      MC_UITools.Status.SetStatusQueued();
      MC_UITools.Status.SetStatusOn();
    }

    /// <summary>
    /// Runs the bundle load on the caller's thread right away instead of queueing it, with doit
    /// false passed through as LoadFeedSummaries.
    /// </summary>
    public static void ScheduleLoadBundles()
    {
      Job job = new Job();
      job.jtype = TASK.LoadBundles;
      job.mcConfig = mcConfig;
      job.doit = false;
      DoLoadBundles(job);
    }

    public static void ScheduleDownLoad(string URI, string bundleId, string FeedId, bool deletePreviousFeeds)
    {
      try
      {
        // Hashtable.Add throws when the URI is already tracked (queued, downloading, or marked
        // Canceled but not yet removed). The empty catch then skips scheduling, so a URI is never
        // queued twice.
        DownloadsHT.Add(URI, "queued");
        Job job = new Job();
        job.FeedId = FeedId;
        job.jtype = TASK.Download;
        job.URI = URI;
        job.doit = deletePreviousFeeds;
        job.Bundle = bundleId;
        ScheduleJob(job);
        MC_UITools.Status.SetStatusQueued();
        MC_UITools.Status.SetStatusOn();
      }
      catch  { }
    }

    public static void ScheduleActionsToServer()
    {
      Job job = new Job();
      job.jtype = TASK.ActionsToServer;
      job.mcConfig = mcConfig;
      ScheduleJob(job);
      MC_UITools.Status.SetStatusQueued();
      MC_UITools.Status.SetStatusOn();
    }

    public static void SchedulePreserveCache()
    {
      Job job = new Job();
      job.jtype = TASK.PreserveCache;
      ScheduleJob(job);
    }

    /// <summary>
    /// An empty URI asks whether any download is tracked at all, and that includes entries still
    /// marked queued or Canceled.
    /// </summary>
    public static bool isURIDownloading( string URI )
    {
      if( URI.Length == 0)
      {
        return DownloadsHT.Count > 0;
      }

      if (DownloadsHT.ContainsKey(URI))
      {
        return true;
      }
      return false;
    }

    public static bool isURIQueued(string URI)
    {
      // The state text is compared case-insensitively here, while isDownloadCanceled compares
      // "Canceled" with exact case.
      return DownloadsHT.ContainsKey(URI) && string.Compare(DownloadsHT[URI].ToString(), "queued", true) == 0;
    }

    public static bool isDownloadCanceled( string URI )
    {
      if( DownloadsHT.ContainsKey(URI))
      {
        string value = (string) DownloadsHT[URI];
        if( value.CompareTo("Canceled") == 0)
        {
          return true;
        }
        return false;
      }
      return false;
    }

    /// <summary>
    /// Records a retry request only while an update holds UpdateLock. The finished update sees the
    /// flag and schedules itself again; with no update running, the call does nothing.
    /// </summary>
    public static void SetRetryUpdate()
    {
      if (!IsUpdateRunning)
      {
        return;
      }

      Interlocked.Exchange(ref retryUpdate, 1);
    }

    /// <summary>
    /// Removes any queued update jobs, then looks at the job returned by Dispatch, which is the
    /// worker's current job, to decide whether an update is still running.
    /// </summary>
    public static void SetUpdateCanceled()
    {
      MC_DownloadManager.Instance.Abort();

      Job job = new Job();
      job.jtype = TASK.CancelUpdate;
      job = Dispatch(job, false);
      
      if(job.jtype == TASK.Update || job.jtype == TASK.UpdateBundle || job.jtype == TASK.UpdateFeed )
      {
        // The update is still running. Set the cancel update flag to stop it at the earliest convenience
        MC_WebUtils.SetCancelUpdate();
      }
      else
      {
        // Not running - just clear the lock
        Interlocked.Exchange(ref UpdateLock, 0);
      }

    }

    /// <summary>
    /// Marks tracked downloads as Canceled, reports matching pushed articles back to the server and
    /// drops them from PushDownloadQueue, then removes any queued Download jobs. An empty URI
    /// applies all of this to every download.
    /// </summary>
    public static void SetDownloadCanceled( string URI )
    {
      MC_DownloadManager.Instance.Abort();

      // If URI blank, cancel all downloads
      if ( URI == "" )
      {
        // The keys are copied before any value changes, because assigning through the indexer
        // while enumerating Keys would invalidate the enumerator.
        List<string> canceled = new List<string>();
        foreach (string key in DownloadsHT.Keys)
        {
          canceled.Add(key);
        }

        foreach (string uri in canceled)
        {
          DownloadsHT[uri] = "Canceled";
        }
      }
      else
      {// If the download is queued, mark it so when its dequeued we know to ignore it.
        if (DownloadsHT.ContainsKey(URI))
        {
          DownloadsHT[URI] = "Canceled";
        }
      }

      // Cancel downloads that are still in the willSyncToServer queue
      if (MC_Cache.ConfigObj.PushDownloadQueue.Count > 0)
      {
        // Matching articles are collected and removed after the loop, since removing them from the
        // list being iterated would break the foreach. A blank URI clears the whole queue instead.
        List<Article> cancelledArticles = new List<Article>();
        foreach (Article article in MC_Cache.ConfigObj.PushDownloadQueue)
        {
          if (URI.Length == 0 || string.Compare(article.MediaLink, URI, true) == 0)
          {
            MC_ServerActionQueue.Instance.AddActionItemProcessResult(article.GUID, MC_ServerActionQueue.TYPE_ADD_NOWPLAYINGITEM, true, "User cancelled the download", "");
            MC_ServerActionQueue.Instance.AddRemoveNowPlayingItem(article.GUID, article.Hash);
            
            if (URI.Length > 0)
            {
              cancelledArticles.Add(article);
            }
          }
        }
        // Clear the Downloadqueue
        if (URI.Length == 0)
        {
          MC_Cache.ConfigObj.PushDownloadQueue.Clear();
        }
        else
        {
          foreach (Article cancelledArticle in cancelledArticles)
          {
            MC_Cache.ConfigObj.PushDownloadQueue.Remove(cancelledArticle);
          }
        }
      }

      // Try to dequeue job
      Job job = new Job();
      job.jtype = TASK.CancelDownload;
      job.URI = URI;
      // A queued Download job is removed together with its DownloadsHT entry. A download that is
      // already running keeps its Canceled entry until the finally block of DoDownload removes it.
      job = Dispatch(job, false);

      // If no queued download job was removed, mark the DownloadsHT in case the download is already running
      if (job.jtype == TASK.NoJob )
      {
        if (DownloadsHT.ContainsKey(URI))
        {
          DownloadsHT[URI] = "Canceled";
        }
      }
    }

    /// <summary>
    /// Runs until exitRunQThread is set or an exception other than a thread abort escapes a job.
    /// Such an exception is logged with the job's type and ends the loop, so the thread exits.
    /// </summary>
    private static void WorkerThread()
    {
      Job job = new Job();
      job.jtype = TASK.NoJob;
       
      try
      {
	      while (!exitRunQThread)
        {
          // Check for queued up downloads from sendtophone
          if (jobQ.Count == 0 && MC_Cache.ConfigObj.PushDownloadQueue.Count != 0)
          {
            // Only when the job queue is empty is the head of PushDownloadQueue scheduled, with a
            // blank bundle and deletePreviousFeeds set. Because ScheduleDownLoad refuses URIs
            // already in DownloadsHT, repeated passes do not queue the same article twice, and the
            // finally block of DoDownload removes the article from the push queue.
            Article resendArticle = MC_Cache.ConfigObj.PushDownloadQueue[0];
            ScheduleDownLoad(resendArticle.MediaLink, "", resendArticle.OwnerFeedId, true);
          }

          // wait for a job
          newJobInTheQueue.WaitOne();

          // check for exit
          if (exitRunQThread)
          {
            break;
          }

          // get the next job
          job = getJob();
          // Each job runs to completion on this thread before the next getJob call, so all queued
          // work is serialized.
          switch (job.jtype)
          {
            case TASK.Download:
              DoDownload(job);
              break;

            case TASK.LoadBundles:
              DoLoadBundles(job);
              break;

            case TASK.Update:
              DoUpdate(job);
              break;

            case TASK.UpdateBundle:
              DoUpdateBundle(job);
              break;

            case TASK.UpdateFeed:
              DoUpdateFeed(job);
              break;

            case TASK.GetLatestPodcast:
              DoGetLatestPodcast(job);
              break;

            case TASK.ActionsToServer:
              DoActionsToServer(false);
              break;

            case TASK.PreserveCache:
              DoPreserveCache();
              break;

            case TASK.NoJob:
              // Under the queue's lock, as ScheduleJob queues: a job queued since getJob keeps the event set
              Monitor.Enter(jobQ);
              // Releasing the count lets the next ScheduleJob queue a fresh Peon to set the event
              // again after the Reset below.
              if (ThreadCount > 0)
              {
                ThreadCount--;
              }

              // Reset this and wait for the next job.
              if (jobQ.Count == 0)
              {
                newJobInTheQueue.Reset();
              }
              Monitor.Exit(jobQ);
              break;
          } // switch
        }

        // Exiting thread loop
      }
      catch (System.Threading.ThreadAbortException ) { }
      catch (System.Exception ex)
      {
        MC_Logger.logException(ex.ToString(), "Error doing job: " + job.jtype.ToString());
      }
      MC_Logger.logit("Exiting worker thread...");
    }

    /// <summary>
    /// Runs on a thread-pool thread and does nothing but signal the worker; the job itself already
    /// sits in jobQ.
    /// </summary>
    private static void Peon(object state)
    {
      // wake up the worker thread
      newJobInTheQueue.Set();
    }

    /// <summary>
    /// Runs on the worker thread, so the download it schedules is queued behind the current job and
    /// runs on a later pass of the loop.
    /// </summary>
    public static void DoGetLatestPodcast(Job job)
    {
      try
      {
        // Load the podcast channel
        Channel channel = DataCache.Instance.LoadChannel(job.FeedId);

        if (channel == null || channel.Articles.Count == 0)
        {
          return;
        }

        // Find the latest article with a podcast
        Article latestPodcast = null;
        // Takes the first article, in the channel's own order, that has a podcast.
        foreach (Article article in channel.Articles)
        {
          if (article.HasPodcast)
          {
            latestPodcast = article;
            break;
          }
        }

        if (latestPodcast == null)
        {
          return;
        }

        // The local path is built from the media link under the configured podcast directory,
        // which is how an earlier download of the same link is found.
        string podcastPath = DataTools.MakeStoreFilePathWithBase(latestPodcast.MediaLink, MC_Cache.ConfigObj.PodDir);
        // Check if this podacsts already on disk, if so don't download
        if (!File.Exists(podcastPath))
        {
          // Download the media into the podcasts dir
          ScheduleDownLoad(latestPodcast.MediaLink, "", job.FeedId, true);
        }
      }
      catch (Exception ex)
      {
        MC_Logger.logException( ex.ToString(), "Error with getting latest podcast");
      }
    }

    /// <summary>
    /// Downloads one media item, or reuses a file already at the article's media path, and adds the
    /// article to the Now Playing channel. The finally block always removes the URI from
    /// DownloadsHT and reports the outcome to the server queue. Pushed articles from
    /// PushDownloadQueue get a process result, and other successful downloads get an insert action.
    /// </summary>
    public static void DoDownload(Job job)
    {
      Channel AChannel = null;
      Article article = null;
      Article resendArticle = null;
      bool downloaded = false;
      bool cancelled = false;
      bool creditExceeded = false;

      try
      {
        // See if this is a resend article
        resendArticle = MC_Cache.ConfigObj.PushDownloadQueue.GetArticleByMediaLink(job.URI);

        MC_UITools.RefreshMenu();

        // Paired with Stop in the finally block, so it is stopped on every exit path.
        SystemIdleHandler.Instance.Start();

        MC_UITools.Status.ClearStatusTimer();
        MC_UITools.Status.SetStatusOn();
        MC_AutoUpdater.Instance.DiskCleanup();
        MC_UITools.Status.SetStatusItemDownload(job.URI);

        long byteCount = 0;

        // Clears the ETag and last-modified values that earlier requests left on the shared
        // mcWebUtils before this fetch.
        mcWebUtils.HttpETag = "";
        mcWebUtils.HttpLastModifiedDate = "";
        mcWebUtils.UseFetchBigWebItem = true;

        // Overwrites the "queued" state, so isURIQueued returns false from here while
        // isURIDownloading stays true.
        DownloadsHT[job.URI] = "downloading";

        // First find the article
        AChannel = DataCache.Instance.LoadChannel(job.FeedId);
        if (AChannel != null)
        {
          MC_UITools.RefreshChannelView(AChannel.Title);

          // find the article
          article = AChannel.Articles.GetArticleByMediaLink(job.URI);
        }

        // If we didn't find it, so it may be a resend item
        if (article == null)
        {
          // Falls back to the pushed article when the feed's channel is missing or does not
          // contain this media link.
          article = resendArticle;
        }
        else if( resendArticle != null )
        {
          // If we found the article, set the server ID field (resend article mediaServerId was set on creation)
          article.MediaServerId = resendArticle.MediaServerId;
        }

        // Log Activity
        Statistics.Instance.ActivityDownloadMedia(job.Bundle, job.FeedId, article.Hash);

        string filepath = "";

        // If File already exists, use it
        if(System.IO.File.Exists(article.MediaPath))
        {
          filepath = article.MediaPath;
        }
        else
        {
          // Download the File
          filepath = mcWebUtils.FetchWebItemWithByteCount(job.URI, ref byteCount);
        }

        // Get NowPlaying Channel
        NowPlayingChannel npc = DataCache.Instance.LoadNowPlayingChannel();
        // With no feed channel the Now Playing channel stands in, so the refresh calls below still
        // have a channel title.
        if (AChannel == null)
        {
          AChannel = npc;
        }

        // If we have a channel
        if (AChannel != null)
        {
          bool updateNowPlayingChannelToDisk = false;

          if (article != null && filepath.Length > 0)
          {
            // Try to correct article hash if it is not found
            if( article.Hash == null || article.Hash.Length == 0 )
            {
              // Iterate over all the subscriptiosn and find the cooresponding RSS Url
              foreach( Subscription subscription in DataCache.Instance.Subscriptions )
              {
                if( string.Compare( subscription.FeedId, article.OwnerFeedId ) == 0 )
                {
                  // Found it - compute the Hash
                  article.Hash = DataTools.GetArticleHash(subscription.RssUrl, article.Title);
                  break;
                }
              }
            }

            // The article is added only if the Now Playing channel has no article with the same
            // media link, so a repeated download does not add it twice.
            if (npc.Articles.GetArticleByMediaLink(article.MediaLink) == null)
            {
              // First see if anything in the description so we can load the article description if it is there
              if (article.Description == null || article.Description.Length == 0)
              {
                article.Description = ChannelDescriptions.LoadArticleDescription(article.OwnerFeedId, article.ArticleId);
              }

              // Now add the article to the Now Playing Channel
              npc.AddArticle(article, false);
              updateNowPlayingChannelToDisk = true;
              MC_UITools.RefreshChannelView(npc.FeedId);
              MC_UITools.RefreshBundleView(npc.FeedId);
            }
          }

          // Save any NowPlayingChannel changes
          if (updateNowPlayingChannelToDisk)
          {
            npc.Save();
          }

          // Run disk cleanup
          if (filepath.Length != 0)
          {
            MC_AutoUpdater.Instance.DiskCleanup();
          }

          MC_UITools.RefreshDescriptionView(article.NewHash);
          MC_UITools.RefreshChannelView(AChannel.Title);
          MC_UITools.RefreshBundleView(npc.Title);
        }

        downloaded = true;
        MC_UITools.Status.SetStatusDone("Success");
        MC_UITools.Status.SetStatusOff(SuccessStatusOffDelay);
      }
      catch(CancelDownloadException)
      {
        cancelled = true;
        MC_UITools.Status.SetStatusOff();
      }
      catch (DownloadException de)
      {
        DataCache.Instance.ErrorsLog.AddError(ClientErrorType.DownloadError, "Error downloading media from URI: " + job.URI + ". Exception Type: " + de.Type.ToString(), de.ToString());

        // creditExceeded is set for every failure type except NoDataConnection and Interrupted.
        // The finally block uses that flag as the result for a pushed article and, when it is set,
        // also queues its removal from Now Playing.
        switch (de.Type)
        {
          case DownloadException.ExceptionType.NoDataConnection:
            MC_UITools.Status.SetStatusDownloadFailed("No data connection available...");
            break;
          case DownloadException.ExceptionType.NoConnection:
            creditExceeded = true;
            MC_UITools.Status.SetStatusDownloadFailed("Couldn't connect to server...");
            break;
          case DownloadException.ExceptionType.Interrupted:
            MC_UITools.Status.SetStatusDownloadFailed("Download interrupted...");
            break;
          case DownloadException.ExceptionType.IOError:
            creditExceeded = true;
            MC_UITools.Status.SetStatusDownloadFailed("Not enough storage space on device...");
            break;
          case DownloadException.ExceptionType.InsufficientStorageSpace:
            creditExceeded = true;
            MC_UITools.Status.SetStatusDownloadFailed("Not enough storage space on device...");
            break;

          case DownloadException.ExceptionType.NotFound:
            creditExceeded = true;
            MC_UITools.Status.SetStatusDownloadFailed(de.Message);
            break;

          default:
            creditExceeded = true;
            MC_UITools.Status.SetStatusDownloadFailed("Unknown error during download...");
            break;
        }

        // All download failures share the longer status delay.
        MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);
      }
      catch (Exception ex)
      {
        // Exceptions that are not DownloadException leave creditExceeded false, so for a pushed
        // article the result reported to the server is false and no removal is queued.
        DataCache.Instance.ErrorsLog.AddError(ClientErrorType.DownloadError, "Error downloading media from URI: " + job.URI + ". Exception Type: " + ex.GetType().ToString(), ex.ToString());
        MC_UITools.Status.SetStatusDownloadFailed("Error downloading media");
        MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);
      }
      finally
      {
        // If we failed to download we need to reset mediaServerId so the server doesn't get confused
        if (!downloaded)
        {
          if (article != null)
          {
            article.MediaServerId = "";
          }
        }
 
        SystemIdleHandler.Instance.Stop();

        // Always removed, whatever the outcome, so the same URI can be scheduled again.
        DownloadsHT.Remove(job.URI);
        if (AChannel != null)
        {
          MC_UITools.RefreshChannelView(AChannel.Title);
        }

        MC_UITools.RefreshMenu();

        if (resendArticle != null)
        {
          MC_Cache.ConfigObj.PushDownloadQueue.Remove(resendArticle);
          // Later checks win: cancelled overrides failed, which overrides the default. Example: a
          // cancel gives "Download cancelled by the user" with result true, and a NoDataConnection
          // failure gives "Failed to download media item" with result false and no removal.
          string message = "Downloaded media item";
          if (!downloaded)
          {
            message = "Failed to download media item";
          }
          if (cancelled)
          {
            message = "Download cancelled by the user";
          }
          MC_ServerActionQueue.Instance.AddActionItemProcessResult(resendArticle.GUID, MC_ServerActionQueue.TYPE_ADD_NOWPLAYINGITEM, downloaded || cancelled ? true : creditExceeded, message, "");

          // If we failed to get through to server, mark item as "failed" so we know media not on phone
          if (cancelled || creditExceeded)
          {
            MC_ServerActionQueue.Instance.AddRemoveNowPlayingItem( resendArticle.GUID, resendArticle.Hash);
          }
        }
        else if( downloaded )
        {
          MC_ServerActionQueue.Instance.AddInsertNowPlayingItem( article );
        }

        // Queued server actions are flushed right away, silently, except after a user cancel.
        if (!cancelled && MC_ServerActionQueue.Instance.ActionItemsCount > 0)
        {
          DoActionsToServer();
        }
      }
    }

    public static void DoLoadBundles(Job job)
    {
      LoadBundles(job, job.doit);
    }

    /// <summary>
    /// Loads the feed summary cache and the bundle collection, loads summaries for each
    /// non-reserved bundle and records their feed ids. It then fills the reserved bundles from the
    /// cache with Now Playing feeds and subscribed feeds, and installs the collection in DataCache.
    /// Any exception is logged, and SetBundles and RemoveInvalidItems are then skipped.
    /// </summary>
    public static void LoadBundles(Job job, bool LoadFeedSummaries)
    {
      // Load the bundles from disk - do the summary load in background
      try
      {
        Program.SetStartProgressValue(20, 0, 40);

        MC_Counter counter = new MC_Counter("Load Bundles");
        FeedSummaryCache.Instance.Load();

        BundleCollection bundles = new BundleCollection();
        bundles.Load();
        counter.CheckPoint("Load Bundles");

        Program.SetStartProgressValue(20, 20, 40);

        // Spreads the range from 20 to 100 over the bundles. Example: with 4 bundles the increment
        // is 20, so the second value passed is 40, 60, 80 and then 100. With no bundles the loop
        // never runs, so the increment is never used.
        double increment = 80.0 / bundles.Count;
        int idx = 0;

        // Create a hashtable of the subscribed feeds
        Hashtable subscribedfeeds = new Hashtable();

        foreach (Bundle bundle in bundles)
        {
          // Load bundle summary for every bundle that is not reserved
          if (bundle.Title != null && !BundleCollection.IsReservedBundle(bundle.Title))
          {
            bundle.LoadBundleSummary();

            // Add feeds in this bundle to the subscribed feeds table
            foreach (FeedSummary fSummary in bundle.BundleItems)
            {
              // The hashtable keeps each feed id once, even when the same feed sits in several
              // bundles.
              if (!subscribedfeeds.Contains(fSummary.FeedId))
              {
                subscribedfeeds.Add(fSummary.FeedId, true);
              }
            }
          }

          idx++;
          Program.SetStartProgressValue(20, 20 + (int)(idx * increment), 40);
        }

        // Now add the now playing and subscribed feeds to the reserved bundles
        foreach (FeedSummary fs in FeedSummaryCache.Instance.Values)
        {
          // Every cached summary that is Now Playing or belongs to a non-reserved bundle is
          // inserted, so the reserved bundles are built from the cache and not from disk.
          if (Channel.IsNowPlaying(fs.FeedId) || subscribedfeeds.Contains(fs.FeedId))
          {
            bundles.InsertToReservedBundle(fs);
          }
        }

        // Set the bundle collection in our cache
        DataCache.Instance.SetBundles(bundles);
        counter.CheckPoint("Load bundle summaries");
        counter.Stop();
        counter.LogTimer();

        DataCache.Instance.Policies.RemoveInvalidItems();
      }
      catch (Exception ex)
      {
        MC_Logger.logException(ex.ToString(), "Couldn't load bundles to cache");
      }
    }

    /// <summary>
    /// Full update. It flushes pending server actions, fetches subscriptions, flushes again if the
    /// fetch queued more actions, then updates every feed. Status and the error log describe the
    /// result, and the finally block releases UpdateLock.
    /// </summary>
    public static void DoUpdate(Job job)
    {
      MC_UITools.RefreshMenu();

      MC_UpdateManager updatemgr = null;
      try
      {
        MC_Logger.logit("DoUpdate all");

        // Reset at the start, so only retry requests arriving during this run trigger another run.
        Interlocked.Exchange(ref retryUpdate, 0);
        MC_UITools.Status.ClearStatusTimer();
        MC_UITools.Status.SetStatusItemFetched("Dratarel Subscriptions");

        // Log Activity
        Statistics.Instance.ActivityUpdateSubscription();

        updatemgr = new MC_UpdateManager(job.autoUpdate);

        // Pending local actions go to the server before the subscription list is fetched.
        DoActionsToServer();

        MC_UITools.Status.ClearStatusTimer();
        MC_UITools.Status.SetStatusItemFetched("Dratarel Subscriptions");

        // Update,send stats and set action queue to empty
        updatemgr.FetchSubscriptionsFromServer();
        if (MC_ServerActionQueue.Instance.ActionItemsCount > 0)
        {
          DoActionsToServer();
        }
        updatemgr.UpdateAll();

        MC_UITools.Status.SetStatusClearCounts();
        MC_UITools.Status.SetStatusItemFetched("Update Internal");

        // Check for errors and display to user
        if (updatemgr.UpdateErrors.Count != 0)
        {
          // Comparing the error count with the number of updated feeds separates a total failure
          // from a partial one. Example: 3 errors over 10 feeds show "Succeeded (3 not updated)",
          // while 10 errors over 10 feeds show an update failure.
          if( updatemgr.UpdateErrors.Count != updatemgr.UpdateFeedCount )
          {
            string message = string.Format( "Succeeded ({0} not updated)", updatemgr.UpdateErrors.Count );          
            MC_UITools.Status.SetStatusDone(message, "Check Menu->SyvoFen->Log...");
          }
          else
          {
            MC_UITools.Status.SetStatusUpdateFailed("Check Menu->SyvoFen->Log...");
          }
          MC_Logger.logit("DoUpdate: Succeeded with some errors");
          MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);  
        }
        else
        {
          MC_Logger.logit("DoUpdate: Succeeded");
          MC_UITools.Status.SetStatusDone("");
          MC_UITools.Status.SetStatusOff(SuccessStatusOffDelay);
        }
      }
      catch (CancelUpdateException)
      {
        // User canceled the update - just stop here
        MC_UITools.Status.SetStatusOff();
      }
      catch (UpdateException ue)
      {
        string str = "";

        switch (ue.Type)
        {
          case UpdateException.ExceptionType.NoSubscriptionList:
            str = "Couldn't download subscription list";
            break;
          case UpdateException.ExceptionType.InvalidSubscriptionList:
            str = "Invalid subscription list format";
            break;

          case UpdateException.ExceptionType.NoConnection:
            str = "No data connection available";
            break;
          case UpdateException.ExceptionType.InsufficientStorageSpace:
            str = "Not enough storage space on device...";
            break;
          default:
            str = ue.Message;
            break;
        }

        MC_UITools.Status.SetStatusUpdateFailed(str);
        MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);
        DataCache.Instance.ErrorsLog.AddError(ClientErrorType.UpdateError, str, ue.Type.ToString());
      }
      catch( Exception ex )
      {
        MC_UITools.Status.SetStatusUpdateFailed(ex.ToString());
        MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);
        DataCache.Instance.ErrorsLog.AddError(ClientErrorType.UpdateError, "DoUpdate unknown exception: " + ex.GetType().ToString(), ex.ToString());
      }
      finally
      {
        if (updatemgr != null)
        {
          updatemgr.EndUpdate(!job.autoUpdate);
        }

        // The lock must be released before the retry below, because ScheduleUpdate returns without
        // queueing anything while UpdateLock is set.
        Interlocked.Exchange(ref UpdateLock, 0);

        // If update comes in while while retrying update, reschedule the update
        if (retryUpdate > 0)
        {
          // The retry is only queued here; it runs on this same worker after the method returns,
          // by which time ResetCancelUpdate below has already cleared the cancel flag.
          ScheduleUpdate(mcConfig, job.doit, job.autoUpdate);
        }

        // Clears the flag set by SetUpdateCanceled, so it cannot cancel the next update.
        MC_WebUtils.ResetCancelUpdate();
        MC_UITools.RefreshMenu();
        ReadItemsManager.Instance.UpdateTotalUnreadCount();
        DataCache.Instance.Policies.SetLastUpdate("0");
        MC_UITools.RefreshChannelView("");
        MC_UITools.RefreshBundleView("");
      }

    }

    /// <summary>
    /// Same sequence as DoUpdate, but only the bundle whose id matches job.Bundle is updated, and
    /// each of its feeds has its last-update time reset.
    /// </summary>
    public static void DoUpdateBundle(Job job)
    {
      MC_UITools.RefreshMenu();
      MC_UITools.Status.SetStatusOn();
      MC_UpdateManager updatemgr = null;

      try
      {
        MC_Logger.logit("DoUpdateBundle");
        Interlocked.Exchange(ref retryUpdate, 0);
        MC_UITools.Status.ClearStatusTimer();
        MC_UITools.Status.SetStatusItemFetched("Dratarel Subscriptions");

        // Log Activity
        Statistics.Instance.ActivityUpdateBundle(job.Bundle);

        updatemgr = new MC_UpdateManager(job.autoUpdate);

        DoActionsToServer();

        // Update,send stats and set action queue to empty
        updatemgr.FetchSubscriptionsFromServer();
        if (MC_ServerActionQueue.Instance.ActionItemsCount > 0)
        {
          DoActionsToServer();
        }

        MC_UITools.Status.ClearStatusTimer();
        // Stays 0 when no bundle matches the id. In that case nothing is updated, and the
        // partial-success message is shown only if errors were recorded.
        int feedCount = 0;

        // Iterate to find a bundle by ID
        foreach(Bundle bundle in DataCache.Instance.Bundles)
        {
          // Only the first bundle with this id is updated.
          if( string.Compare( bundle.BundleId, job.Bundle ) == 0 )
          {
            // Update this bundle
            updatemgr.UpdateBundle(bundle);
            foreach (FeedSummary fSummary in bundle.BundleItems)
            {
              // Reset Stale time
              DataCache.Instance.Policies.SetLastUpdate(fSummary.FeedId);
            }
            feedCount = bundle.BundleItems.Count;
            break;
          }
        }


        // Check for errors and display to user
        if (updatemgr.UpdateErrors.Count != 0)
        {
          // Example: a bundle of 5 feeds with 5 errors shows an update failure, while 2 errors
          // show "Succeeded (2 not updated)".
          if (updatemgr.UpdateErrors.Count != feedCount)
          {
            string message = string.Format("Succeeded ({0} not updated)", updatemgr.UpdateErrors.Count);
            MC_UITools.Status.SetStatusDone(message, "Check Menu->SyvoFen->Log...");
          }
          else
          {
            MC_UITools.Status.SetStatusUpdateFailed("Check Menu->SyvoFen->Log...");
          }
          MC_Logger.logit("DoUpdateBundle: Succeeded with errors");
          MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);
        }
        else
        {
          MC_UITools.Status.SetStatusDone("");
          MC_UITools.Status.SetStatusOff(SuccessStatusOffDelay);
          MC_Logger.logit("DoUpdateBundle: Succeeded");
        }
      }
      catch (CancelUpdateException)
      {
        // User canceled the update - just stop here
        MC_UITools.Status.SetStatusOff();
      }
      catch (UpdateException ue)
      {
        string str = "";

        switch (ue.Type)
        {
          case UpdateException.ExceptionType.NoSubscriptionList:
            str = "Couldn't download subscription list";
            break;
          case UpdateException.ExceptionType.InvalidSubscriptionList:
            str = "Invalid subscription list format";
            break;

          case UpdateException.ExceptionType.NoConnection:
            str = "No data connection available";
            break;
          case UpdateException.ExceptionType.InsufficientStorageSpace:
            str = "Not enough storage space on device...";
            break;
          default:
            str = ue.Message;
            break;
        }

        MC_UITools.Status.SetStatusUpdateFailed(str);
        MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);
        DataCache.Instance.ErrorsLog.AddError(ClientErrorType.UpdateError, str, ue.Type.ToString());
      }
      catch( Exception ex )
      {
        MC_UITools.Status.SetStatusUpdateFailed(ex.GetType().ToString());
        MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);
        DataCache.Instance.ErrorsLog.AddError(ClientErrorType.UpdateError, "DoUpdateBundle unknown exception: " + ex.GetType().ToString(), ex.ToString());
      }
      finally
      {
        if (updatemgr != null)
        {
          updatemgr.EndUpdate(!job.autoUpdate);
        }

        Interlocked.Exchange(ref UpdateLock, 0);

        // If update comes in while while retrying update, reschedule the update
        if (retryUpdate > 0)
        {
          // This retry goes through the overload without autoUpdate, so the rescheduled job has
          // autoUpdate false.
          ScheduleUpdateBundle(job.Bundle);
        }

        MC_WebUtils.ResetCancelUpdate();
        MC_UITools.RefreshMenu();
        ReadItemsManager.Instance.UpdateTotalUnreadCount();
        MC_UITools.RefreshBundleView(job.Bundle);
        MC_UITools.RefreshChannelView("");
      }
    }

    /// <summary>
    /// Updates one feed if it is still in the reserved All bundle after subscriptions have been
    /// fetched. Otherwise the feed's policy is removed and the status reports that it is no longer
    /// subscribed. The finally block releases UpdateLock whether or not the feed was found.
    /// </summary>
    public static void DoUpdateFeed(Job job)
    {
      MC_UITools.RefreshMenu();
      MC_UpdateManager updatemgr = null;
      string feedTitle = "";

      try
      {
        MC_Logger.logit("DoUpdateFeed: " + job.FeedId);

        Interlocked.Exchange(ref retryUpdate, 0);
        MC_UITools.Status.ClearStatusTimer();
        MC_UITools.Status.SetStatusItemFetched("Dratarel Subscriptions");

        // Log Activity
        Statistics.Instance.ActivityUpdateFeed(job.Bundle, job.FeedId);

        updatemgr = new MC_UpdateManager(job.autoUpdate);

        DoActionsToServer();

        // Update,send stats and set action queue to empty
        updatemgr.FetchSubscriptionsFromServer();
        if (MC_ServerActionQueue.Instance.ActionItemsCount > 0)
        {
          DoActionsToServer();
        }

        Bundle allBundle = DataCache.Instance.Bundles.GetReservedBundle(BundleCollection.ReservedBundle.All);
        bool found = false;
        // The lookup runs after FetchSubscriptionsFromServer, so it sees the subscription list as
        // the server has just returned it.
        foreach (FeedSummary fs in allBundle.BundleItems)
        {
          if (string.Compare(fs.FeedId, job.FeedId) == 0)
          {
            feedTitle = fs.Title;
            found = true;
            break;
          }
        }

        if(found)
        {
          updatemgr.UpdateSingleFeed(job.FeedId);

          if (updatemgr.UpdateErrors.Count != 0)
          {
            MC_Logger.logit("DoUpdateFeed: Feed update error");
            MC_UITools.Status.SetStatusUpdateFailed("Check Menu->SyvoFen->Log...");
            MC_UITools.Status.SetStatusOff(FailedStatusOffDelay );
          }
          else
          {
            MC_Logger.logit("DoUpdateFeed: Succeeded");
            MC_UITools.Status.SetStatusDone("");
            MC_UITools.Status.SetStatusOff(SuccessStatusOffDelay);
          }
        }
        else
        {
          // Just evicted from cache - set to stale and no update
          DataCache.Instance.Policies.RemovePolicyById(job.FeedId);
          MC_UITools.Status.SetStatusClearCounts();
          MC_UITools.Status.SetStatusText("Update Canceled", "Feed no longer subscribed: " + job.FeedId);
          MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);

          MC_Logger.logit("DoUpdateFeed: Feed no longer subscribed: " + job.FeedId);
        }
      }
      catch (UpdateException ue)
      {
        string str = "";

        switch (ue.Type)
        {
          case UpdateException.ExceptionType.NoSubscriptionList:
            str = "Couldn't download subscription list";
            break;
          case UpdateException.ExceptionType.InvalidSubscriptionList:
            str = "Invalid subscription list format";
            break;

          case UpdateException.ExceptionType.NoConnection:
            str = "No data connection available";
            break;
          case UpdateException.ExceptionType.InsufficientStorageSpace:
            str = "Not enough storage space on device...";
            break;
          default:
            str = ue.Message;
            break;
        }

        MC_UITools.Status.SetStatusUpdateFailed(str);
        MC_UITools.Status.SetStatusOff(FailedStatusOffDelay);
        DataCache.Instance.ErrorsLog.AddError(ClientErrorType.UpdateError, str, ue.Type.ToString());
      }
      catch (CancelUpdateException)
      {
        // User canceled the update - just stop here
        MC_UITools.Status.SetStatusOff();
      }
      catch( Exception ex )
      {
        MC_UITools.Status.SetStatusUpdateFailed(ex.GetType().ToString());
        MC_UITools.Status.SetStatusOff(FailedStatusOffDelay );
        DataCache.Instance.ErrorsLog.AddError(ClientErrorType.UpdateError, "DoUpdateBundle unknown exception: " + ex.GetType().ToString(), ex.ToString());
      }
      finally
      {
        if (updatemgr != null)
        {
          updatemgr.EndUpdate(!job.autoUpdate);
        }

        Interlocked.Exchange(ref UpdateLock, 0);

        // If update comes in while while retrying update, reschedule the update
        if (retryUpdate > 0)
        {
          // Unlike the bundle retry, this one keeps the original download flag and autoUpdate
          // value.
          ScheduleUpdateFeed(job.Bundle, job.FeedId, job.doit, job.autoUpdate);
        }

        MC_WebUtils.ResetCancelUpdate();
        MC_UITools.RefreshMenu();
        ReadItemsManager.Instance.UpdateTotalUnreadCount();
        // Set staletime on this feed to now
        DataCache.Instance.Policies.SetLastUpdate(job.FeedId);
        MC_UITools.RefreshBundleView("");
        MC_UITools.RefreshChannelView(feedTitle);
      }
    }

    /// <summary>
    /// Moves subscription changes into the server action queue: each distinct feed id whose value
    /// equals its RSS URL (compared case-insensitively) gets one subscribe-by-URL action, and every
    /// subscription flagged SendToServer gets a subscribe or unsubscribe action. The collection is
    /// saved once, and only if a flag was cleared.
    /// </summary>
    private static void DoSubscriptionsToServer()
    {
      try
      {
        SubscriptionCollection subs = DataCache.Instance.Subscriptions;
        bool saveSubsToDisk = false;

        // An empty collection is only logged; the loops below then do nothing.
        if( subs.Count == 0 )
        {
          MC_Logger.logit("DoSubscriptionsToServer: could not find any subscriptions");
        }

        // Add a SubscribeURL request for any one RSS URL (don't process multiple subscribed with the same RSS Url)
        Hashtable hash = new Hashtable();
        foreach( Subscription sub in subs )
        {
          if( string.Compare( sub.FeedId, sub.RssUrl, true ) == 0 &&  !hash.Contains( sub.FeedId ) )
          {
            hash.Add( sub.FeedId, sub );
          }
        }

        foreach (Subscription urlSubscription in hash.Values)
        {
          MC_ServerActionQueue.Instance.AddSubscribeURL(urlSubscription.BundleId,urlSubscription.RssUrl );
        }

        foreach (Subscription subscription in subs)
        {
          if (subscription.SendToServer)
          {
            if (subscription.SubscribedTo)
            {
              MC_ServerActionQueue.Instance.AddSubscribe(subscription.BundleId, subscription.FeedId);
            }
            else
            {
              MC_ServerActionQueue.Instance.AddUnsubscribe(subscription.FeedId);
            }

            saveSubsToDisk = true;
            // The flag is cleared once the action is queued, so later calls do not queue the same
            // change again.
            subscription.SendToServer = false;
          }
        }
        if (saveSubsToDisk)
        {
          subs.Save();
        }
      }
      catch (Exception ex)
      {
        MC_Logger.logException(ex.ToString(),"DoSubscriptionsToServer: error adding subsriptions to actionQueue");
      }
    }

    private static void DoActionsToServer()
    {
      DoActionsToServer(true);
    }

    /// <summary>
    /// Sends queued server actions and statistics. Subscription changes are queued first; then, if
    /// any actions exist, tokens are fetched for pending S2F articles and written into the queue,
    /// and the actions go out as one XML command whose response is processed. Status text is shown
    /// only when silent is false. The finally block always saves the action queue to disk.
    /// </summary>
    private static void DoActionsToServer( bool silent )
    {
      string xmlstr = "";
      string xmlResponse = "";

      try
      {
        DoSubscriptionsToServer();

        if (MC_ServerActionQueue.Instance.ActionItemsCount > 0)
        {
          if (!silent)
          {
            MC_UITools.Status.SetStatusText("Initialize","Synchronizing SyvoFen Client...");
          }

          // For any article requests, send URIs to server for mapping and update local article accordingly
          int s2fCount = MC_ServerActionQueue.Instance.S2FArticlesCount;
          int lastActionIndex = -1;

          if (s2fCount != 0)
          {
            List<string> articleIds = mcWebUtils.GetTokensFromServer(s2fCount);

            List<int> actionIds = MC_ServerActionQueue.Instance.InsertS2FTokens(articleIds);

            if (actionIds.Count > 0)
            {
              // Keeps the first id InsertS2FTokens returns, so the response can be searched below
              // for that action's success attribute.
              lastActionIndex = actionIds[0];
            }
          }
          if (!silent)
          {
            MC_UITools.Status.SetStatusText("Sending data", "Synchronizing SyvoFen Client...");
          }
          // Get XML command from the queue
          xmlstr = MC_ServerActionQueue.Instance.GetServerActionsXmlCommand();

          // Send the command to the server
          xmlResponse = mcWebUtils.SendActionRequestToServer(xmlstr);

          // Process the server reponse
          XmlDocument responseDoc = null;
          // An empty response is neither parsed nor processed, and the non-silent status branch
          // below is skipped.
          if( xmlResponse.Length != 0 )
          {
            responseDoc = new XmlDocument();
            responseDoc.LoadXml(xmlResponse);
            ProcessServerResponse(responseDoc);
          }

          if (!silent && responseDoc != null)
          {
            MC_UITools.Status.SetStatusText("Done", "Synchronizing SyvoFen Client...");
            // If we needed to send the article check the return code
            if (lastActionIndex >= 0)
            {
              XmlNode apNode = responseDoc.SelectSingleNode("//action[@id='" + lastActionIndex.ToString() + "']");
              // Only an explicit success value of "0" counts as a failure; a missing node or
              // missing attribute is treated as success.
              if (apNode != null && apNode.Attributes["success"] != null && apNode.Attributes["success"].Value == "0")
              {
                // Send item failed
                string displayError = "Unknown error";
                if (apNode.Attributes["message"] != null)
                {
                  displayError = apNode.Attributes["message"].Value;
                }
                MC_UITools.Status.SetStatusText("Error sending article", displayError);
              }
              else
              {
                MC_UITools.Status.SetStatusOff(SuccessStatusOffDelay);
              }
            }
            else
            {
              MC_UITools.Status.SetStatusOff(SuccessStatusOffDelay);
            }
          }
        }

        // Clear the queue on success
        MC_ServerActionQueue.Instance.ClearAllItems();

        //--- send stats ---
        string stats = Statistics.Instance.GetStatisticsXMLText();

        // Statistics are cleared only after a send that did not throw; a failure here is logged by
        // the catches below, after the action queue has already been cleared.
        if (stats.Length != 0)
        {
          mcWebUtils.SendActionRequestToServer(stats);

          Statistics.Instance.Clear();
        }
      }
      catch (WebException web)
      {
        if (!silent)
        {
          MC_UITools.Status.SetStatusText("Error synchroninizing", "Contact support@mediaclient.example");
        }
        MC_Logger.logException(web.ToString(), "DoActionToServer: Error saving actions to server.");
      }
      catch (Exception ex)
      {
        if (!silent)
        {
          MC_UITools.Status.SetStatusText("Error synchroninizing", "Contact support@mediaclient.example");
        }
        MC_Logger.logException(ex.ToString(), "DoActionToServer: Error saving actions to server: " + xmlstr);
        if (!string.IsNullOrEmpty(xmlResponse))
        {
          MC_Logger.logit("DoActionToServer: Error saving actions to server. XML Response: " + xmlResponse);
        }
      }
      finally
      {
        MC_ServerActionQueue.Instance.SaveToDisk();
      }
    }

    /// <summary>
    /// Applies the server's results: each successful add-now-playing action gives its server item
    /// id to the Now Playing article with the same enclosure URL, and the first failed
    /// send-to-twitter message is shown once. The Now Playing channel is loaded only if needed and
    /// closed with EndUpdate in the finally block.
    /// </summary>
    private static void ProcessServerResponse(XmlDocument responseDoc)
    {
      NowPlayingChannel npc = null;
      bool updatingChannel = false;
      try
      {
        XmlNodeList acts = responseDoc.SelectNodes("//action");
        string twitterMessage = "";

        // Now validate server response and process accordingly
        foreach (XmlNode actionNode in acts)
        {
          // Each action node is expected to carry id, success and type attributes. A missing one
          // throws, and the catch below logs it and stops processing the remaining actions.
          string actionID = actionNode.Attributes["id"].InnerXml;
          string successCode = actionNode.Attributes["success"].InnerXml;

          // First check the successcode of the action
          if (string.Compare(actionNode.Attributes["type"].InnerXml, MC_ServerActionQueue.TYPE_ADD_NOWPLAYINGITEM) == 0)
          {
            // This action is relating to an article downloaded by the Sync command
            if (successCode != null && !successCode.Equals("0"))
            {
              // The Now Playing channel is loaded and BeginUpdate is called once, at the first
              // successful action, so several updates share one EndUpdate.
              if (npc == null)
              {
                npc = DataCache.Instance.LoadNowPlayingChannel();
                npc.BeginUpdate();
              }

              // Get Enclosure url
              XmlNode localAction = MC_ServerActionQueue.Instance.GetServerActionsXmlNode(actionID);
              if (localAction != null)
              {
                XmlNode enclosureNode = localAction.SelectSingleNode("enclosure");
                if (enclosureNode != null)
                {
                  string enclosureUrl = enclosureNode.Attributes["url"].InnerXml;

                  Article article = npc.Articles.GetArticleByMediaLink(enclosureUrl);
                  if (article != null)
                  {
                    string mediaServerId = actionNode.Attributes["item_id"].InnerXml;
                    article.MediaServerId = mediaServerId;
                    updatingChannel = true;
                  }
                }
              }
            }
          }
          else if (string.Compare(actionNode.Attributes["type"].InnerXml,MC_ServerActionQueue.TYPE_SEND_TO_TWITTER) == 0)
          {
            if (actionNode.Attributes["success"] != null && actionNode.Attributes["success"].Value == "0")
            {
              // Only the first failure's text is kept; later failures change nothing once a
              // message has been set.
              if (actionNode.Attributes["message"] != null && string.IsNullOrEmpty(twitterMessage))
              {
                twitterMessage = actionNode.Attributes["message"].Value;
              }
              else if (string.IsNullOrEmpty(twitterMessage))
              {
                twitterMessage = "Failed to send twitter message.";
              }
            }
          }
        }

        if (!string.IsNullOrEmpty(twitterMessage))
        {
          MC_UITools.ShowServerMessage(twitterMessage, "");
        }
      }
      catch (Exception ex)
      {
        MC_Logger.logException(ex.ToString(), "Failed to process server response");
      }
      finally
      {
        // Save now playing channel to disk if something changed
        if (npc != null)
        {
          npc.EndUpdate(updatingChannel);
        }
      }
    }

    /// <summary>
    /// Exceptions are swallowed so the worker loop continues. DeInitRunQ waits for this job with a
    /// 5000 ms Join instead of aborting the thread.
    /// </summary>
    private static void DoPreserveCache()
    {
      try
      {
        MC_Cache.PreserveCache();
      }
      catch (Exception )
      {

      }
    }
  }
}
