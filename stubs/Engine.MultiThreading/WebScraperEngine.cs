// Stand-in for the Engine.MultiThreading scraper library: a small working crawler over HTTP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Engine.MultiThreading.Common;
using Engine.MultiThreading.Web;
using Engine.MultiThreading.Web.HTTP;
using Engine.MultiThreading.WebScraper.Override;
using HtmlAgilityPack;

namespace Engine.MultiThreading.WebScraper
{
    #region Settings types
    public static class Consts
    {
        public enum UrlDepth
        {
            NoConstrint
        }

        public enum UrlDepthType
        {
            Both
        }
    }

    public class SearchCustomDataCollection : List<string>
    {
    }
    #endregion

    #region WebScraperEngine
    public class WebScraperEngine : IDisposable
    {
        public static string ApplicationName = string.Empty;
        public static string DomainName = string.Empty;
        public static string CommonAppDataPath = Path.GetTempPath();
        public static string StorageDatabaseName = string.Empty;

        public Dictionary<string, object> Settings = new Dictionary<string, object>();
        public WebScraperDispatcherStatusReceiver DispatcherStatusReceiver = null;

        private HttpClient httpClient = new HttpClient(new HttpClientHandler() { UseCookies = false });
        private CancellationTokenSource cancel = new CancellationTokenSource();
        private ManualResetEventSlim resumed = new ManualResetEventSlim(true);
        private object locker = new object();
        private object deliverLocker = new object();

        private WebScraperDispatcherStatusInfo statusInfo = new WebScraperDispatcherStatusInfo();
        private Dictionary<string, WebScraperTaskStatusInfo> processing = new Dictionary<string, WebScraperTaskStatusInfo>();
        private Queue<NewUrlInfo> waiting = new Queue<NewUrlInfo>();
        private HashSet<string> taken = new HashSet<string>();
        private string[] storedSession = null;
        private int totalTasks = 0;
        private int finishedTasks = 0;
        private Regex absoluteLink = new Regex("^https?:", RegexOptions.IgnoreCase);

        public class Filter
        {
            public void Init()
            {
            }
        }

        public class UrlFilter : Filter
        {
        }

        public class EmailFilter : Filter
        {
        }

        public class FaxPhoneFilter : Filter
        {
        }

        public WebScraperEngine(bool isConsole)
        {
        }

        private static string StoragePath
        {
            get { return Path.Combine(CommonAppDataPath, StorageDatabaseName); }
        }

        #region Session
        public static string GenerateStorageDatabaseName(string applicationName)
        {
            return applicationName + "Sessions";
        }

        /// <summary>
        /// Names the data the crawler collects under ParsedData: "Link" and "MetaTag".
        /// </summary>
        public static List<string> BuildParsedTextTree(bool isSearchEmail, EmailFilter emailFilter, bool isSearchUrl, bool isSearchDomain,
            bool isSearchMetaTag, bool isSearchPhone, bool isSearchFax, bool isSearchCustomData, string customData)
        {
            List<string> tree = new List<string>();
            if (isSearchUrl)
            {
                tree.Add("Link");
            }
            if (isSearchMetaTag)
            {
                tree.Add("MetaTag");
            }
            return tree;
        }

        public void Init()
        {
            Directory.CreateDirectory(StoragePath);
        }

        private static string SessionFileName(int sessionId)
        {
            return Path.Combine(StoragePath, sessionId + ".session");
        }

        public int CreateNewSession(string group, string title)
        {
            int sessionId = 1;
            while (File.Exists(SessionFileName(sessionId)))
            {
                sessionId++;
            }
            File.WriteAllText(SessionFileName(sessionId), "Session\t" + group + "\t" + title + "\n");
            return sessionId;
        }

        public void LoadSession(int sessionId)
        {
            if (!File.Exists(SessionFileName(sessionId)))
            {
                throw new ArgumentException("Session " + sessionId + " is not stored in " + StoragePath + ".");
            }
            Settings["SessionId"] = sessionId;
            storedSession = File.ReadAllLines(SessionFileName(sessionId));
        }

        /// <summary>
        /// Queues the start URL, or for a continued session the URLs that were still waiting, skipping the finished ones.
        /// </summary>
        public void InitSessionData()
        {
            if (!(bool)Settings["IsContinueSavedSession"])
            {
                NewUrlInfo start = new NewUrlInfo();
                start.Url = new Uri(Settings["StartUrl"].ToString()).GetLeftPart(UriPartial.Query);
                Queue(start);
                return;
            }
            foreach (string line in storedSession)
            {
                string[] parts = line.Split('\t');
                if (parts[0] == "Done")
                {
                    taken.Add(parts[1]);
                }
                else if (parts[0] == "Wait")
                {
                    NewUrlInfo task = new NewUrlInfo();
                    task.Url = parts[1];
                    task.ReferrerUrl = parts[2];
                    task.ParentTaskUniqueName = parts[3];
                    Queue(task);
                }
            }
        }

        /// <summary>
        /// Saves the start URL, the URLs finished and those still waiting into the session's file.
        /// </summary>
        public void CloseSession(bool isAborted)
        {
            string fileName = SessionFileName((int)Settings["SessionId"]);
            StringBuilder text = new StringBuilder(File.ReadAllLines(fileName)[0] + "\nStartUrl\t" + Settings["StartUrl"] + "\n");
            lock (locker)
            {
                HashSet<string> finished = new HashSet<string>(taken);
                foreach (NewUrlInfo task in waiting)
                {
                    finished.Remove(task.Url);
                    text.Append("Wait\t" + task.Url + "\t" + task.ReferrerUrl + "\t" + task.ParentTaskUniqueName + "\n");
                }
                foreach (string url in finished)
                {
                    text.Append("Done\t" + url + "\n");
                }
            }
            File.WriteAllText(fileName, text.ToString());
        }
        #endregion

        #region Run
        public void Start()
        {
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Settings["UserAgent"].ToString());
            Task.Run(Crawl);
        }

        public void Stop()
        {
            cancel.Cancel();
        }

        public void CancelActiveSession()
        {
            Stop();
        }

        public void Pause()
        {
            resumed.Reset();
        }

        public void Resume()
        {
            resumed.Set();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Hands what is new since the last call to callback, as the AsyncState of its IAsyncResult.
        /// </summary>
        public IAsyncResult AsyncCollectStatusInfo(object state, AsyncCallback callback)
        {
            lock (deliverLocker)
            {
                Task result = new Task(delegate { }, TakeStatusInfo());
                result.RunSynchronously();
                callback(result);
                return result;
            }
        }

        private void Deliver(Action<DispatcherStatusInfo> method)
        {
            lock (deliverLocker)
            {
                method(TakeStatusInfo());
            }
        }

        private WebScraperDispatcherStatusInfo TakeStatusInfo()
        {
            lock (locker)
            {
                WebScraperDispatcherStatusInfo info = statusInfo;
                statusInfo = new WebScraperDispatcherStatusInfo();
                info.ProcessingItems = new Dictionary<string, WebScraperTaskStatusInfo>(processing);
                info.TotalTasksCount = totalTasks;
                info.CurrentTasksCount = totalTasks - finishedTasks;
                return info;
            }
        }

        private void Queue(NewUrlInfo task)
        {
            if (taken.Add(task.Url))
            {
                task.TaskUniqueName = Guid.NewGuid().ToString("N");
                totalTasks++;
                waiting.Enqueue(task);
            }
        }

        private async Task Crawl()
        {
            Deliver(DispatcherStatusReceiver.OnBeforeStart);

            int threads = (int)Settings["CustomThreadsRequester"];
            List<Task> running = new List<Task>();
            while (true)
            {
                WaitHandle.WaitAny(new WaitHandle[] { resumed.WaitHandle, cancel.Token.WaitHandle });

                NewUrlInfo task = null;
                lock (locker)
                {
                    if (resumed.IsSet && (running.Count < threads) && (waiting.Count > 0) && !cancel.IsCancellationRequested)
                    {
                        task = waiting.Dequeue();
                        processing.Add(task.TaskUniqueName, task);
                    }
                }

                if (task != null)
                {
                    running.Add(Process(task));
                }
                else if (running.Count > 0)
                {
                    running.Remove(await Task.WhenAny(running));
                }
                else if (resumed.IsSet || cancel.IsCancellationRequested)
                {
                    break;
                }
            }

            httpClient.Dispose();
            Deliver(cancel.IsCancellationRequested ? DispatcherStatusReceiver.OnAfterAbort : DispatcherStatusReceiver.OnAfterFinish);
        }
        #endregion

        #region Request
        private async Task Process(NewUrlInfo task)
        {
            List<string> dataTree = Settings["DataTree"] as List<string>;
            Dictionary<string, string> links = new Dictionary<string, string>();
            string metaTag = null;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                using (HttpResponseMessage response = await httpClient.GetAsync(task.Url, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    task.ResponseTime = watch.Elapsed;
                    task.RedirectedUrl = response.RequestMessage.RequestUri.AbsoluteUri;
                    if (!response.IsSuccessStatusCode)
                    {
                        task.ErrorMessage = "The remote server returned an error: (" + (int)response.StatusCode + ") " + response.ReasonPhrase + ".";
                    }
                    else
                    {
                        task.StateDescription = "Download";
                        byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                        task.StateDescription = "Parse";

                        task.DownloadedSize = body.Length;
                        task.UrlSize = response.Content.Headers.ContentLength ?? body.Length;
                        task.IsSaveCookie = response.Headers.Contains("Set-Cookie");
                        task.LastModified = Header(response, "Last-Modified");
                        task.Date = Header(response, "Date");
                        task.Expires = Header(response, "Expires");

                        string mediaType = string.Empty;
                        if (response.Content.Headers.ContentType != null)
                        {
                            mediaType = response.Content.Headers.ContentType.MediaType ?? string.Empty;
                            task.BodyCharacterSet = response.Content.Headers.ContentType.CharSet ?? string.Empty;
                        }
                        task.IsXml = mediaType.Contains("xml");

                        if (mediaType == "text/html")
                        {
                            task.BodyFileName = Path.Combine(StoragePath, task.TaskUniqueName + ".html");
                            File.WriteAllBytes(task.BodyFileName, body);

                            Encoding encoding = string.IsNullOrEmpty(task.BodyCharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(task.BodyCharacterSet);
                            HtmlDocument document = new HtmlDocument();
                            document.LoadHtml(encoding.GetString(body));
                            metaTag = Parse(task, document, links);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                HttpRequestException httpError = ex as HttpRequestException;
                task.ErrorMessage = "The request failed: " + (httpError != null ? httpError.HttpRequestError.ToString() : ex.GetType().Name);
            }

            lock (locker)
            {
                processing.Remove(task.TaskUniqueName);
                if (cancel.IsCancellationRequested && (task.ErrorMessage.Length > 0))
                {
                    waiting.Enqueue(task);
                    return;
                }

                finishedTasks++;
                if (task.ErrorMessage.Length > 0)
                {
                    statusInfo.NewBadURLs[task.Url] = task;
                    return;
                }
                if ((task.RedirectedUrl != task.Url) && !taken.Add(task.RedirectedUrl))
                {
                    return;
                }

                statusInfo.NewUrls[task.RedirectedUrl] = task;
                if ((metaTag != null) && dataTree.Contains("MetaTag"))
                {
                    AddParsedData("MetaTag", metaTag + "|~" + task.UniqueNumber, task.UniqueNumber);
                }
                foreach (KeyValuePair<string, string> link in links)
                {
                    if (dataTree.Contains("Link"))
                    {
                        AddParsedData("Link", link.Key, task.UniqueNumber);
                    }
                    if (!HTTPUtils.IsOffsite(task.RedirectedUrl, link.Value, false))
                    {
                        NewUrlInfo child = new NewUrlInfo();
                        child.Url = link.Value;
                        child.ReferrerUrl = task.RedirectedUrl;
                        child.ParentTaskUniqueName = task.TaskUniqueName;
                        Queue(child);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the title and links of a page into task and links; returns "description|~keywords|~title".
        /// </summary>
        private string Parse(NewUrlInfo task, HtmlDocument document, Dictionary<string, string> links)
        {
            string description = string.Empty;
            string keywords = string.Empty;
            Uri pageUri = new Uri(task.RedirectedUrl);

            foreach (HtmlNode node in document.DocumentNode.Descendants())
            {
                string attribute = null;
                if ((node.Name == "a") || (node.Name == "link"))
                {
                    attribute = "href";
                }
                else if ((node.Name == "script") || (node.Name == "img"))
                {
                    attribute = "src";
                }
                else if (node.Name == "title")
                {
                    task.Title = HtmlEntity.DeEntitize(node.InnerText).Trim();
                }
                else if (node.Name == "meta")
                {
                    string name = node.GetAttributeValue("name", string.Empty).ToLowerInvariant();
                    string content = HtmlEntity.DeEntitize(node.GetAttributeValue("content", string.Empty));
                    if (name == "description")
                    {
                        description = content;
                    }
                    else if (name == "keywords")
                    {
                        keywords = content;
                    }
                }

                string originalLink = attribute == null ? string.Empty : HtmlEntity.DeEntitize(node.GetAttributeValue(attribute, string.Empty)).Trim();
                Uri uri;
                if ((originalLink.Length > 0) && Uri.TryCreate(pageUri, originalLink, out uri) &&
                    ((uri.Scheme == Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps)))
                {
                    string fullUrl = uri.GetLeftPart(UriPartial.Query);
                    links[HyperLinkInfo.MakeCompositeLink(fullUrl, originalLink, !absoluteLink.IsMatch(originalLink), task.UniqueNumber)] = fullUrl;
                }
            }

            return description + "|~" + keywords + "|~" + task.Title;
        }

        private void AddParsedData(string name, string key, string uniqueNumber)
        {
            if (!statusInfo.ParsedData.ContainsKey(name))
            {
                statusInfo.ParsedData[name] = new Dictionary<string, HashAndValue>();
            }
            statusInfo.ParsedData[name][key] = new HashAndValue(uniqueNumber);
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            if (response.Headers.TryGetValues(name, out values) || response.Content.Headers.TryGetValues(name, out values))
            {
                return string.Join(", ", values);
            }
            return string.Empty;
        }
        #endregion
    }
    #endregion
}
