// Stand-in for the Engine.MultiThreading scraper library: the crawler's status data, its receiver and settings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Engine.MultiThreading.Common;

namespace Engine.MultiThreading.WebScraper.Override
{
    #region Status data
    /// <summary>
    /// A URL taken by the crawler; StateDescription is "Request", "Download" or "Parse" while it is under way.
    /// </summary>
    public class WebScraperTaskStatusInfo
    {
        public string StateDescription = "Request";
        public string TaskUniqueName = string.Empty;
        public string ParentTaskUniqueName = string.Empty;
        public string ReferrerUrl = string.Empty;
        public string Url = string.Empty;
        public string RedirectedUrl = string.Empty;
        public string Title = string.Empty;
        public long DownloadedSize = 0;
        public long UrlSize = 0;
        public string BodyCharacterSet = string.Empty;
        public string BodyFileName = string.Empty;
        public string ErrorMessage = string.Empty;
    }

    public class BadUrlInfo : WebScraperTaskStatusInfo
    {
        public TimeSpan ResponseTime;

        public string OriginalUrl
        {
            get { return Url; }
        }
    }

    public class NewUrlInfo : BadUrlInfo
    {
        public bool IsXml = false;
        public bool IsSaveCookie = false;
        public string LastModified = string.Empty;
        public string Date = string.Empty;
        public string Expires = string.Empty;

        public string PageBodyFileName
        {
            get { return BodyFileName; }
        }

        public string UniqueNumber
        {
            get { return TaskUniqueName; }
        }
    }

    public class WebScraperDispatcherStatusInfo : DispatcherStatusInfo
    {
        public int TotalTasksCount = 0;
        public int CurrentTasksCount = 0;
        public Dictionary<string, WebScraperTaskStatusInfo> ProcessingItems = new Dictionary<string, WebScraperTaskStatusInfo>();
        public Dictionary<string, NewUrlInfo> NewUrls = new Dictionary<string, NewUrlInfo>();
        public Dictionary<string, BadUrlInfo> NewBadURLs = new Dictionary<string, BadUrlInfo>();
        public Dictionary<string, Dictionary<string, HashAndValue>> ParsedData = new Dictionary<string, Dictionary<string, HashAndValue>>();
    }
    #endregion

    #region WebScraperDispatcherStatusReceiver
    /// <summary>
    /// Hands the crawler's start, finish and abort to a receiver, through the receiver's ISynchronizeInvoke.
    /// </summary>
    public class WebScraperDispatcherStatusReceiver
    {
        private IDispatcherStatusReceiverGUI receiver;

        public WebScraperDispatcherStatusReceiver(IDispatcherStatusReceiverGUI receiver)
        {
            this.receiver = receiver;
        }

        public void OnBeforeStart(DispatcherStatusInfo info)
        {
            Invoke(receiver.OnBeforeStart, info);
        }

        public void OnAfterFinish(DispatcherStatusInfo info)
        {
            Invoke(receiver.OnAfterFinish, info);
        }

        public void OnAfterAbort(DispatcherStatusInfo info)
        {
            Invoke(receiver.OnAfterAbort, info);
        }

        private void Invoke(Action<StatusInfoEventArgs> method, DispatcherStatusInfo info)
        {
            ((ISynchronizeInvoke)receiver).Invoke(method, new object[] { new StatusInfoEventArgs(info) });
        }
    }
    #endregion
}

namespace Engine.MultiThreading.WebScraper.Properties
{
    #region Settings
    public class Settings
    {
        public static Settings Default = new Settings();

        public string UserAgent = "Mozilla/5.0 (compatible; SiteAuditor) [Engine.MultiThreading]";
        public bool UseProxy = false;
        public string ProxyServer = string.Empty;
        public int ProxyPort = 0;
        public string ProxyUser = string.Empty;
        public string ProxyPassword = string.Empty;
        public int ConnectionSpeed = 0;
        public int CustomDownloaderBufferSize = 8192;
        public int CustomThreadsRequester = 4;
        public int CustomThreadsDownloader = 4;
        public int CustomThreadsParser = 4;
        public string ResultCSVEncoding = "utf-8";
    }
    #endregion
}
