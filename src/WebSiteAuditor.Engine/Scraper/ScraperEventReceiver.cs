/*
 * Bridges the scraper dispatcher's status callbacks to event subscribers and tracks the run
 * through four flags: starting, started, aborting and done. IsStarting set to true clears the
 * other three flags. OnBeforeStart marks the run as started. The finish and abort callbacks both
 * go through AfterAbortAndFinish, which closes the owner engine's session and marks the run done.
 * Every progress report goes through ShowProgressInfo, which raises OnProgress and then empties
 * the report's per-batch lists. The ISynchronizeInvoke members let the dispatcher run delegates
 * directly on its own thread.
 */
using System;
using System.ComponentModel;
using Engine.MultiThreading.Common;
using Engine.MultiThreading;
using Engine.MultiThreading.WebScraper;
using Engine.MultiThreading.WebScraper.Override;

namespace WebSiteAuditor.Scraper
{
    #region ScraperEventReceiver

    /// <summary>
    /// Besides the constructor, the OwnerEngine setter can replace the engine. A value that is not
    /// a WebScraperEngine leaves the field null.
    /// </summary>
    internal class ScraperEventReceiver : IDispatcherStatusReceiverGUI, ISynchronizeInvoke
    {
        public event WebScraperDispatcherStatusInfoHandler OnProgress;

        private WebScraperEngine ownerEngine = null;

        private bool isStarting = false;
        private bool isStarted = false;
        private bool isAborting = false;
        /// <summary>
        /// This starts as true, so a receiver that has never run reports itself as done.
        /// </summary>
        private bool isDone = true;

        public ScraperEventReceiver(WebScraperEngine ownerEngine)
        {
            this.ownerEngine = ownerEngine;
        }

        #region IDispatcherStatusReceiverGUI members
        public object OwnerEngine
        {
            set
            {
                ownerEngine = value as WebScraperEngine;
            }
        }

        public bool IsStarting
        {
            get
            {
                return isStarting;
            }
            set
            {
                isStarting = value;
                // Starting a new run clears any leftover started, aborting or done state from the
                // previous run.
                if (value)
                {
                    isStarted = false;
                    isAborting = false;
                    isDone = false;
                }
            }
        }
        public bool IsStarted
        {
            get
            {
                return isStarted;
            }
        }

        public bool IsAborting
        {
            get
            {
                return isAborting;
            }
            set
            {
                isAborting = value;
                // This does not touch isDone. Because isAborting is now true, a later finish or
                // abort callback returns early and skips closing the session.
                if (value)
                {
                    isStarting = false;
                    isStarted = false;
                }
            }
        }
        public bool IsDone
        {
            get
            {
                return isDone;
            }
        }
        public void OnBeforeStart(StatusInfoEventArgs e)
        {
            isStarting = false;
            isStarted = true;
            
            ShowProgressInfo(e.Info);
        }
        public void OnAfterFinish(StatusInfoEventArgs e)
        {
            try
            {
                AfterAbortAndFinish(e.Info as WebScraperDispatcherStatusInfo, false);
            }
            catch (Exception ex) { MTLog.Exception(ex); }
        }
        public void OnAfterAbort(StatusInfoEventArgs e)
        {
            try
            {
                AfterAbortAndFinish(e.Info as WebScraperDispatcherStatusInfo, true);
            }
            catch (Exception ex) { MTLog.Exception(ex); }
        }

        /// <summary>
        /// This runs for both finish and abort. The isAborted flag only decides how CloseSession is
        /// called and what gets logged.
        /// </summary>
        void AfterAbortAndFinish(WebScraperDispatcherStatusInfo info, bool isAborted)
        {
            MTLog.Message("AfterAbortAndFinish. isAborted = " + isAborted);
            
            // This guard makes the shutdown run once. A callback that arrives while a shutdown is
            // in progress, or after IsAborting was set true, only logs and returns.
            if (isAborting)
            {
                MTLog.Message("Aborting...");
                return;
            }

            isAborting = true;

            MTLog.Message("AfterAbortAndFinish. Stop...");

            ownerEngine.CloseSession(isAborted);
            // The engine reference is dropped after its session closes. A later run needs an
            // engine supplied again through OwnerEngine.
            ownerEngine = null;
            MTLog.Message("AfterAbortAndFinish. Stopped.");

            GC.Collect();

            isAborting = false;
            isStarting = false;
            isStarted = false;
            isDone = true;

            ShowProgressInfo(info);
        }

        #endregion
        #region ISynchronizeInvoke Members

        /// <summary>
        /// Returning false tells callers to run delegates directly, and Invoke then runs them on
        /// the calling thread.
        /// </summary>
        public bool InvokeRequired
        {
            get { return false; }
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            return null;
        }

        public object EndInvoke(IAsyncResult result)
        {
            return null;
        }

        public object Invoke(Delegate method, object[] args)
        {
            return method.DynamicInvoke(args);
        }

        #endregion
        public void ShowProgressInfo(DispatcherStatusInfo info)
        {
            try
            {
                // A status object of any other type throws here. The exception is logged and no
                // progress event is raised.
                WebScraperDispatcherStatusInfo updateInfo = (WebScraperDispatcherStatusInfo)info;

                if (OnProgress != null)
                {
                    OnProgress(updateInfo);
                }

                // The lists are emptied after every handler has returned, so subscribers must copy
                // parsed data or new URLs they want to keep.
                updateInfo.ParsedData.Clear();
                updateInfo.NewUrls.Clear();
            }
            catch (Exception ex) { MTLog.Exception(ex); }

        }
    }
    #endregion
}
