/*
 * Runs a single-site audit on top of a scraper engine. Start configures a crawl and launches it;
 * Stop, Pause and Resume pass through to the scraper, and CollectProgressData asks for a status
 * snapshot asynchronously. Snapshots reach ScraperProgress, which turns in-flight items, new bad
 * URLs and new parsed URLs into progress records, sorts each page's links by kind and raises
 * ReceivedProgressData. A shared state object tracks the starting, started, paused, stopping and
 * stopped flags, and each change goes to listeners as a copy through EngineStateChanged. Only one
 * instance may exist at a time, so Dispose must run before another is constructed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Engine.MultiThreading;
using Engine.MultiThreading.Common;
using Engine.MultiThreading.Web;
using Engine.MultiThreading.Web.HTTP;
using Engine.MultiThreading.WebScraper;
using Engine.MultiThreading.WebScraper.Override;

using WebSiteAuditor.Scraper;

namespace WebSiteAuditor
{
	public class WebAuditEngine : IDisposable
	{
#region Private Consts

		/// <summary>
		/// Set by the constructor and cleared by Dispose. Being static, it guards against a second
		/// instance across the whole process.
		/// </summary>
		private static bool isInstanced = false;

// -- Types --------
		private static string faviconName = "favicon.ico"; //*.ico
		/// <summary>
		/// Matched case-insensitively as substrings of XML page URLs, so any such URL containing
		/// "feed" anywhere counts as a feed.
		/// </summary>
		private static string[] rssNames = { "rss", "feed" };
		private static string siteMapName = "sitemap.xml";
		/// <summary>
		/// Substrings tested against each link's text as written, so a link containing ".axd" is
		/// classed as a script just like one containing ".js".
		/// </summary>
		private static string[] jsNames = { ".js", ".axd" };

		/// <summary>
		/// Matched anywhere in the link text, so ".css" appearing in a query string also classes
		/// the link as a stylesheet.
		/// </summary>
		private static string cssName = ".css"; //*.css
		private static string[] imageNames = { ".jpg", ".jpeg", ".gif", ".png" };

// -----------------

#endregion

#region Fields

// -- Engine -------
		private WebScraperEngine webScraperEngine = null;
		private ScraperEventReceiver scraperEventReceiver = null;

		/// <summary>
		/// Serializes CallbackAsyncCollectStatusInfo so overlapping async callbacks cannot hand
		/// snapshots to the receiver at the same time.
		/// </summary>
		private object callbackAsyncCollectStatusInfoLocker = new object();
		
		/// <summary>
		/// Mutable flags shared by the control methods and ScraperProgress. Listeners never receive
		/// this object, only copies made in FireChangedStateEvent.
		/// </summary>
		private WebAuditEngineState state = new WebAuditEngineState();

		public int CurrentSessionID { get; set; }
		public IWebAuditEngineState State
		{
			get { return state; } 
		}

		public string DatabasePath;
// -----------------

		public WebAuditInputData InputData = null;
		/// <summary>
		/// Takes the first run of three digits in an error message as a status code. For example,
		/// "The remote server returned an error: (404) Not Found." yields 404.
		/// </summary>
		private Regex errorStatusCodeDetector = new Regex(@"[\d]{3}", RegexOptions.Compiled);

#endregion

#region Properties

		public string CommonAppDataPath
		{
			get { return commonAppDataPath; }
			// Also writes the path to a static scraper setting, so it applies to every scraper
			// engine and not just this instance.
			set
			{
				commonAppDataPath = value;
				WebScraperEngine.CommonAppDataPath = CommonAppDataPath;
			} 
		}
        private string commonAppDataPath = String.Empty;

#endregion

#region Events

		public event WebAuditProgressDataHandler ReceivedProgressData = null;
		public event StateChangedHandler EngineStateChanged = null;

#endregion

#region Constructor

		/// <summary>
		/// Runs once, before first use. It names the application, starts logging under that name
		/// and selects the auditor behaviour globally, so all of this is in place before any
		/// scraper engine is built.
		/// </summary>
		static WebAuditEngine()
		{
			WebScraperEngine.ApplicationName = "SiteAuditor";

			WebScraperEngine.DomainName = AppDomain.CurrentDomain.FriendlyName;

			MTLog.AppName = WebScraperEngine.ApplicationName;
			MTLog.Init();

			EngineGlobal.Behaviour = EngineBehaviour.WebSiteAuditor();
		}

#endregion

#region Constructor

		/// <summary>
		/// Throws if another instance is still live; setting the flag here is what makes the next
		/// construction fail.
		/// </summary>
		public WebAuditEngine()
		{
			if (isInstanced)
			{
				throw new Exception("WebAuditEngine is singleton object.\nBefore new object creation should be called 'Dispose' method of exists object.");
			}

			isInstanced = true;
		}

#endregion

#region Public Methods

		/// <summary>
		/// Returns with no effect while a crawl is active, meaning the engine and receiver exist
		/// and the state is neither unset nor stopped. Otherwise it cancels and disposes any
		/// previous scraper, builds a new one whose progress is wired to ScraperProgress, and
		/// configures it. With a positive storedSessionID it resumes that saved session; otherwise
		/// it creates a new session, whose ID becomes CurrentSessionID.
		/// </summary>
		public void Start(int storedSessionID)
		{
			if ((webScraperEngine != null) && (scraperEventReceiver != null) && !state.IsNoState() && !state.Stopped)
			{
				return;
			}

			// Reset here so a resumed session leaves the ID at 0; only the new-session branch
			// below assigns it.
			CurrentSessionID = 0;

			if (InputData == null)
			{
				throw new Exception("Should be set 'InputData' before.");
			}

			if (webScraperEngine != null)
			{
				webScraperEngine.CancelActiveSession();
				webScraperEngine.Dispose();
			}

			webScraperEngine = new WebScraperEngine(false);
			scraperEventReceiver = new ScraperEventReceiver(webScraperEngine);
			scraperEventReceiver.OnProgress += new WebScraperDispatcherStatusInfoHandler(ScraperProgress);

			webScraperEngine.DispatcherStatusReceiver = new WebScraperDispatcherStatusReceiver(scraperEventReceiver);

			// A fresh storage database name is generated on every start.
			WebScraperEngine.StorageDatabaseName = WebScraperEngine.GenerateStorageDatabaseName(WebScraperEngine.ApplicationName);

			webScraperEngine.Init();

			if (storedSessionID > 0)
			{
				webScraperEngine.LoadSession(storedSessionID);
				webScraperEngine.Settings["IsContinueSavedSession"] = true;
			} 
			else
			{
				webScraperEngine.Settings["SessionGuid"] = Guid.NewGuid().ToString();
				webScraperEngine.Settings["SessionGroup"] = WebScraperEngine.ApplicationName;
				webScraperEngine.Settings["SessionTitle"] = "Session " + DateTime.Now;
				webScraperEngine.Settings["SessionId"] = webScraperEngine.CreateNewSession(webScraperEngine.Settings["SessionGroup"].ToString(),
						webScraperEngine.Settings["SessionTitle"].ToString());
				webScraperEngine.Settings["IsContinueSavedSession"] = false;

				// CreateNewSession's result is stored as an object, so it is parsed back through
				// its string form.
				CurrentSessionID = int.Parse(webScraperEngine.Settings["SessionId"].ToString());
			}
			
// -----
		WebScraperEngine.UrlFilter uFilter = new WebScraperEngine.UrlFilter();
		WebScraperEngine.EmailFilter eFilter = new WebScraperEngine.EmailFilter();
		WebScraperEngine.FaxPhoneFilter pFilter = new WebScraperEngine.FaxPhoneFilter();

		// The start URL is read by casting InputData to WebAuditInputDataForParsing. What follows
		// sets up an unlimited crawl: no depth or page limit, no search-engine or URL-list
		// seeding, and extraction of URLs and meta tags only.
		webScraperEngine.Settings["StartUrl"] = (InputData as WebAuditInputDataForParsing).StartUrl;

		webScraperEngine.Settings["UrlDepth"] = Consts.UrlDepth.NoConstrint;
		webScraperEngine.Settings["UrlDepthType"] = Consts.UrlDepthType.Both;

		webScraperEngine.Settings["IsFixedNumberOfPages"] = false;
		webScraperEngine.Settings["FixedNumberOfPages"] = 0;

		webScraperEngine.Settings["IsUseSearchEngines"] = false;
		webScraperEngine.Settings["KeywordsForSearchEngines"] = string.Empty;

		webScraperEngine.Settings["IsUseUrlList"] = false;
		webScraperEngine.Settings["UrlListFile"] = string.Empty;

		uFilter.Init();
		webScraperEngine.Settings["UrlFilter"] = uFilter;

		eFilter.Init();
		webScraperEngine.Settings["EmailFilter"] = eFilter;

		pFilter.Init();
		webScraperEngine.Settings["FaxPhoneFilter"] = pFilter;

		webScraperEngine.Settings["IsFirstPageAuthentification"] = false;
		webScraperEngine.Settings["UserName"] = string.Empty;
		webScraperEngine.Settings["UserPassword"] = string.Empty;

		webScraperEngine.Settings["IsSearchEmail"] = false;
		webScraperEngine.Settings["IsSearchUrl"] = true;
		webScraperEngine.Settings["IsSearchDomain"] = false;
		webScraperEngine.Settings["IsSearchMetaTag"] = true;
		webScraperEngine.Settings["IsSearchPhone"] = false;
		webScraperEngine.Settings["IsSearchFax"] = false;

		webScraperEngine.Settings["IsSearchCustomData"] = false;
		webScraperEngine.Settings["SearchCustomDataCollection"] = new SearchCustomDataCollection();

		webScraperEngine.Settings["ResultFileName"] = string.Empty;
		webScraperEngine.Settings["IsEnabledWriteToResultFile"] = false;

		webScraperEngine.Settings["IsIncludeUrlsInResults"] = false;
        webScraperEngine.Settings["IsIncludeDomainsInResults"] = false;
        webScraperEngine.Settings["IsIncludeTitlesInResults"] = false;

        webScraperEngine.Settings["DataTree"] = WebScraperEngine.BuildParsedTextTree(false, eFilter, true, false, true, false, false, false, string.Empty);

		try
		{
			// Removes any bracketed part of the configured user agent, so "Agent/1.0 [x]" becomes
			// "Agent/1.0". If reading or replacing fails, a fixed browser string is used instead.
			webScraperEngine.Settings["UserAgent"] = new Regex(@"\[.*\]").Replace(Engine.MultiThreading.WebScraper.Properties.Settings.Default.UserAgent, "").Trim();
		}
		catch
		{
			webScraperEngine.Settings["UserAgent"] = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.1; Trident/4.0; .NET CLR 1.1.4322; .NET CLR 2.0.50727; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729; .NET4.0C)";
		}

		// Proxy, connection speed, buffer size and thread counts all come from the scraper's saved
		// settings.
		webScraperEngine.Settings["IsUseProxy"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.UseProxy;
		webScraperEngine.Settings["ProxyServer"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.ProxyServer;
		webScraperEngine.Settings["ProxyPort"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.ProxyPort;
		webScraperEngine.Settings["ProxyUser"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.ProxyUser;
		webScraperEngine.Settings["ProxyPassword"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.ProxyPassword;
		webScraperEngine.Settings["ConnectionSpeed"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.ConnectionSpeed;
		webScraperEngine.Settings["CustomDownloaderBufferSize"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.CustomDownloaderBufferSize;

		webScraperEngine.Settings["CustomThreadsRequester"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.CustomThreadsRequester;
			webScraperEngine.Settings["CustomThreadsDownloader"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.CustomThreadsDownloader;
			webScraperEngine.Settings["CustomThreadsParser"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.CustomThreadsParser;

		webScraperEngine.Settings["IsSessionWithoutContinuation"] = false;
		webScraperEngine.Settings["ResultCSVEncoding"] = Engine.MultiThreading.WebScraper.Properties.Settings.Default.ResultCSVEncoding;

		// Called once every setting above has been assigned, and before the scraper is started.
		webScraperEngine.InitSessionData();
// -----

			state.Starting = true;
			state.Started = false;
			state.Paused = false;
			state.Stopping = false;
			state.Stopped = false;
			state.WasAborted = false;
			
			FireChangedStateEvent();

			// While this flag is set, CollectProgressData skips polling.
			scraperEventReceiver.IsStarting = true;
			webScraperEngine.Start();
		}

		/// <summary>
		/// Acts only while the crawl is neither done nor already aborting. It marks the state
		/// Stopping and WasAborted; Stopped is set later by ScraperProgress, once the receiver
		/// reports done.
		/// </summary>
		public void Stop()
		{
			if ((webScraperEngine != null) && (scraperEventReceiver != null) && 
					(!scraperEventReceiver.IsDone) && (!scraperEventReceiver.IsAborting))
			{
				state.Starting = false;
				state.Started = false;
				state.Paused = false;
				state.Stopping = true;
				state.WasAborted = true;

				FireChangedStateEvent();

				webScraperEngine.Stop();
			}
		}

		/// <summary>
		/// Sets Paused and notifies listeners before forwarding to the scraper; it checks only that
		/// a scraper exists.
		/// </summary>
		public void Pause()
		{
			if (webScraperEngine != null)
			{
				state.Paused = true;

				FireChangedStateEvent();

				webScraperEngine.Pause();
			}
		}

		/// <summary>
		/// Clears Paused and notifies listeners before forwarding; as with Pause, the only check is
		/// that a scraper exists.
		/// </summary>
		public void Resume()
		{
			if (webScraperEngine != null)
			{
				state.Paused = false;

				FireChangedStateEvent();

				webScraperEngine.Resume();
			}
		}

		/// <summary>
		/// Polls for a status snapshot, doing nothing before a scraper exists or while the receiver
		/// is still starting. The snapshot is delivered to CallbackAsyncCollectStatusInfo.
		/// </summary>
		public void CollectProgressData()
		{
			if (webScraperEngine != null)
			{
				if (scraperEventReceiver.IsStarting)
				{
					return;
				}

				webScraperEngine.AsyncCollectStatusInfo(null, CallbackAsyncCollectStatusInfo);
			}
		}

		private void CallbackAsyncCollectStatusInfo(IAsyncResult ar)
		{
			lock(callbackAsyncCollectStatusInfoLocker)
			{
				if (ar != null)
				{
					try
					{
						// The snapshot arrives in AsyncState. Any failure is logged here instead
						// of being thrown on the callback's thread.
						scraperEventReceiver.ShowProgressInfo((WebScraperDispatcherStatusInfo)ar.AsyncState);
					}
					catch (Exception ex)
					{
						MTLog.Exception(ex);
					}
				}
			}
		}

		/// <summary>
		/// Builds one progress collection per snapshot in three passes: in-flight items, new bad
		/// URLs marked Error, and new URLs marked Parsed with their audit details. Each pass and
		/// each item has its own try block, so a failing entry is logged and skipped without losing
		/// the rest. After listeners receive the collection, the Started and Stopped transitions
		/// fire as the receiver reports them.
		/// </summary>
		private void ScraperProgress(WebScraperDispatcherStatusInfo statusInfo)
		{
			try
			{
				using (WebAuditProgressDataCollection progressDataCollection = new WebAuditProgressDataCollection())
				{
					try
					{
						// For example, 120 total tasks with 30 still queued gives 90 processed.
						progressDataCollection.ProcessedUrls = statusInfo.TotalTasksCount - statusInfo.CurrentTasksCount;
						progressDataCollection.TotalUrls = statusInfo.TotalTasksCount;

						foreach (KeyValuePair<string, WebScraperTaskStatusInfo> processingItem in statusInfo.ProcessingItems)
						{
							progressDataCollection.Add(CreateWebAuditProgressData(
									processingItem.Value.StateDescription,
									processingItem.Value.TaskUniqueName, processingItem.Value.ParentTaskUniqueName,
									processingItem.Value.ReferrerUrl, processingItem.Value.Url, processingItem.Value.RedirectedUrl,
									processingItem.Value.Title,
									processingItem.Value.DownloadedSize, processingItem.Value.UrlSize,
									processingItem.Value.BodyCharacterSet, processingItem.Value.BodyFileName, processingItem.Value.ErrorMessage));
						}
					}
					catch (Exception ex)
					{
						MTLog.Exception(ex);
					}

					try
					{
						try
						{
							foreach (KeyValuePair<string, BadUrlInfo> badItem in statusInfo.NewBadURLs)
							{
								try
								{
									WebAuditProgressData progressData = CreateWebAuditProgressData(
											"Error",
											badItem.Value.TaskUniqueName, badItem.Value.ParentTaskUniqueName,
											badItem.Value.ReferrerUrl, badItem.Value.OriginalUrl, badItem.Key,
											string.Empty, badItem.Value.DownloadedSize, badItem.Value.UrlSize,
											string.Empty, string.Empty, badItem.Value.ErrorMessage);

									// Bad URLs get their response time here; parsed pages set
									// theirs further down.
									progressData.Audit.ResponseTime = badItem.Value.ResponseTime;

									progressDataCollection.Add(progressData);
								}
								catch (Exception ex)
								{
									MTLog.Exception(ex);
								}
							}
						}
						finally
						{
							// Placed in finally so the bad-URL list is emptied even when the loop
							// throws.
							statusInfo.NewBadURLs.Clear();
						}

						// Keyed by UniqueNumber. When several new URLs share one, only the first
						// is reported and the others are skipped.
						Dictionary<string, string> addedUniqueNumbers = new Dictionary<string, string>();

						foreach (KeyValuePair<string, NewUrlInfo> item in statusInfo.NewUrls)
						{
							try
							{
								WebAuditProgressData progressData = CreateWebAuditProgressData(
										"Parsed",
										item.Value.TaskUniqueName, item.Value.ParentTaskUniqueName,
										item.Value.ReferrerUrl, item.Value.OriginalUrl, item.Key, item.Value.Title,
										item.Value.DownloadedSize, item.Value.UrlSize,
										item.Value.BodyCharacterSet, item.Value.PageBodyFileName, string.Empty);

								if (!addedUniqueNumbers.ContainsKey(item.Value.UniqueNumber))
								{
									addedUniqueNumbers.Add(item.Value.UniqueNumber, item.Key);
								} 
								else
								{
									continue;
								}

								// If Audit is not an AuditParsedInformation, info is null; the
								// first access then throws, and the catch below logs the item and
								// drops it.
								AuditParsedInformation info = progressData.Audit as AuditParsedInformation;

								// Feed names are checked before the sitemap name, so an XML URL
								// containing both is marked only as RSS.
								if (item.Value.IsXml)
								{
									if (IsContainsNameInLink(item.Value.RedirectedUrl, rssNames))
									{
										info.IsRSS = true;
									}
									else if (item.Value.RedirectedUrl.IndexOf(siteMapName, StringComparison.OrdinalIgnoreCase) != -1)
									{
										info.IsSiteMap = true;
									}
								}
								
								// Parsed data is grouped by kind. Each entry's Value holds the
								// UniqueNumber of the page it came from, which is how entries are
								// matched to this URL.
								if (statusInfo.ParsedData.ContainsKey("MetaTag"))
								{
									Dictionary<string, HashAndValue> list = statusInfo.ParsedData["MetaTag"];

									foreach (KeyValuePair<string, HashAndValue> metaTagItem in list)
									{
										if (metaTagItem.Value.Value == item.Value.UniqueNumber)
										{
											try
											{
												// The key packs description, keywords and title
												// separated by "|~", as in "d|~k|~t". Fewer than
												// three parts throws, which is logged. A later
												// matching entry overwrites the MetaTags set by an
												// earlier one.
												string[] groups = metaTagItem.Key.Split(new string[] { "|~" }, StringSplitOptions.None);

												info.MetaTags = new MetaTag[] {
													new MetaTag(MetaTagName.Description, groups[0]),
													new MetaTag(MetaTagName.Keywords, groups[1]),
													new MetaTag(MetaTagName.Title, groups[2])};
											}
											catch (Exception ex)
											{
												MTLog.Exception(ex);
											}
										}
									}
								}
								
								if (statusInfo.ParsedData.ContainsKey("Link"))
								{
									Dictionary<string, HashAndValue> list = statusInfo.ParsedData["Link"];

									foreach (KeyValuePair<string, HashAndValue> linkItem in list)
									{
										if (item.Value.UniqueNumber == linkItem.Value.Value)
										{
											string fullUrl = string.Empty;
											string originalLink = string.Empty;
											bool isRelative = false;

											// The composite key splits into the absolute URL, the
											// link text as written and a relative flag.
											HyperLinkInfo.SplitCompositeLink(linkItem.Key, ref fullUrl, ref originalLink, ref isRelative);

											// Offsite status is judged against this page's own URL
											// (item.Key), not against the start URL.
											ChildLink link = new ChildLink(fullUrl, originalLink, HTTPUtils.IsOffsite(item.Key, fullUrl, false), isRelative);

											info.AllLinks.Add(link);

											if (link.IsOffsite)
											{
												// Offsite links get a separate ChildLink, so the
												// LinkType set below changes only the AllLinks
												// entry, not this copy.
												info.OffsiteLinks.Add(new ChildLink(fullUrl, originalLink, true, isRelative));
											}

											// The first matching test wins, in this order: favicon
											// (only the first one found), then script, stylesheet
											// and image. For example, "a.css?x.js" is classed as
											// JS. A link matching none keeps the HTML type and
											// appears only in AllLinks, plus OffsiteLinks when it
											// is offsite.
											if ((info.Favicon == null) && (originalLink.IndexOf(faviconName, StringComparison.OrdinalIgnoreCase) != -1))
											{
												link.LinkType = ChildlLinkType.Favicon;
												info.Favicon = link;
											} 
											else if (IsContainsNameInLink(originalLink, jsNames))
											{
												link.LinkType = ChildlLinkType.JS;
												info.JSs.Add(link);
											}
											else if (originalLink.IndexOf(cssName, StringComparison.OrdinalIgnoreCase) != -1)
											{
												link.LinkType = ChildlLinkType.CSS;
												info.CSSs.Add(link);
											}
											else if (IsContainsNameInLink(originalLink, imageNames))
											{
												link.LinkType = ChildlLinkType.Image;
												info.Images.Add(link);
											}
										}
									}
								}
								
								info.IsSaveCookie = item.Value.IsSaveCookie;
								info.ResponseTime = item.Value.ResponseTime;
								// The raw header strings are converted to dates by
								// EngineUtils.ParseDateTime.
								info.LastModifed = EngineUtils.ParseDateTime(item.Value.LastModified);
								info.Date = EngineUtils.ParseDateTime(item.Value.Date);
								info.Expires = EngineUtils.ParseDateTime(item.Value.Expires);
								
								progressDataCollection.Add(progressData);
							}
							catch (Exception ex)
							{
								MTLog.Exception(ex);
							}
						}
					}
					catch (Exception ex)
					{
						MTLog.Exception(ex);
					}

					// Fires once, on the first snapshot after the receiver reports it has started.
					if (scraperEventReceiver.IsStarted && !state.Started)
					{
						state.Starting = false;
						state.Started = true;
						
						FireChangedStateEvent();
					}

					// Handlers run synchronously inside the using block, and the collection is
					// disposed as soon as they return.
					if (ReceivedProgressData != null)
					{
						ReceivedProgressData(progressDataCollection);
					}
						
					// This is the only place that sets Stopped. It runs once the receiver reports
					// done, whether the crawl finished on its own or was stopped.
					if (scraperEventReceiver.IsDone && !state.Stopped)
					{
						state.Started = false;
						state.Paused = false;
						state.Stopping = false;
						state.Stopped = true;
						
						FireChangedStateEvent();
					}
				}
			}
			catch (Exception ex)
			{
				MTLog.Exception(ex);
			}
		}

		/// <summary>
		/// Case-insensitive substring test that returns true as soon as any name occurs in the
		/// link. It returns false when names is empty.
		/// </summary>
		private bool IsContainsNameInLink(string link, string[] names)
		{
			foreach (string name in names)
			{
				if (link.IndexOf(name, StringComparison.OrdinalIgnoreCase) != -1)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Copies the fields into a new record and sets its stage flags from the state text.
		/// ErrorStatusCode is set only for a non-empty error: to the first three-digit run, or to
		/// -1 when there is none. For example, "timeout" gives -1.
		/// </summary>
		private WebAuditProgressData CreateWebAuditProgressData(
				string stateDescription,
				string taskUniqueName, string parentTaskUniqueName,
				string referrerUrl, string originalUrl, string redirectedUrl,
				string title,
				long downloadedSize, long size,
				string bodyCharacterSet, string pageBodyFileName, string error)
		{
			WebAuditProgressData progressData = new WebAuditProgressData();
			SetProgressDataState(progressData, stateDescription);

			progressData.UrlUniqueKey = taskUniqueName;
			progressData.ReferrerUrl = referrerUrl;
			progressData.ReferrerUrlUniqueKey = parentTaskUniqueName;
			progressData.OriginalUrl = originalUrl;
			progressData.RedirectedUrl = redirectedUrl;
			progressData.Title = title;
			progressData.DownloadedSize = downloadedSize;
			progressData.Size = size;
			progressData.BodyCharacterSet = bodyCharacterSet;
			progressData.PageBodyFileName = pageBodyFileName;
			
			progressData.Audit.Error = error;
			
			if (!string.IsNullOrEmpty(error))
			{
				Match match = errorStatusCodeDetector.Match(error);
				
				if (match.Success)
				{
					progressData.Audit.ErrorStatusCode = int.Parse(match.Value);
				} 
				else
				{
					progressData.Audit.ErrorStatusCode = -1;
				}
			}

			return progressData;
		}

		/// <summary>
		/// Maps the scraper's state text to a single flag. "Download" and "Downloaded" both mean
		/// Downloading, and "Done" and "Parsed" both mean Completed. "IsAlreadyExists" or any
		/// unknown text leaves every flag false.
		/// </summary>
		private void SetProgressDataState(WebAuditProgressData data, string stateDescription)
		{
			switch (stateDescription)
			{
				case "Request":
					data.State.Requesting = true;
					break;
				case "Done":
					data.State.Completed = true;
					break;
				case "Download":
					data.State.Downloading = true;
					break;
				case "Downloaded":
					data.State.Downloading = true;
					break;
				case "Error":
					data.State.Aborted = true;
					break;
				case "IsAlreadyExists":
					break;
				case "Parse":
					data.State.Parsing = true;
					break;
				case "Parsed":
					data.State.Completed = true;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Copies the six flags into a new object, so handlers get a snapshot that later state
		/// changes do not alter.
		/// </summary>
		private void FireChangedStateEvent()
		{
			WebAuditEngineState cloneState = new WebAuditEngineState();
			cloneState.Starting = State.Starting;
			cloneState.Started = State.Started;
			cloneState.Paused = State.Paused;
			cloneState.Stopping = State.Stopping;
			cloneState.Stopped = State.Stopped;
			cloneState.WasAborted = State.WasAborted;

			if (EngineStateChanged != null)
			{
				EngineStateChanged(cloneState);
			}
		}

#endregion

#region IDisposable Members

		/// <summary>
		/// Asks the scraper to stop and logs any failure. It then always clears the single-instance
		/// flag, so a new engine can be constructed afterwards.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (webScraperEngine != null)
				{
					webScraperEngine.Stop();
				}
			}
			catch (Exception ex)
			{
				MTLog.Exception(ex);
			}

			isInstanced = false;
		}

#endregion
	}
}
