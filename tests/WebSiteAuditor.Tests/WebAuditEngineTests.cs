/*
 * Runs the WebAuditEngine against a TestSite and checks the pages, errors, states and progress it
 * reports. CreateEngine wires the engine's events into shared fields. Every state description goes
 * into states, and the Stopped state sets stopped. Each completed or aborted page is stored by its
 * redirected URL, and a report of held.html still under way records the processed and total
 * counts. The tests wait on these signals; where progress must arrive during a run, CollectUntil
 * polls CollectProgressData. Dispose shuts the site and deletes this instance's storage folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace WebSiteAuditor.Tests
{
    public class WebAuditEngineTests : IDisposable
    {
        /// <summary>
        /// Upper bound for each wait; the 300 polls of 100 ms in CollectUntil add up to the same.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The first CreateEngine call creates the site and later calls reuse it, so isHolding
        /// takes effect only the first time.
        /// </summary>
        private TestSite site = null;
        /// <summary>
        /// A fresh folder for each test instance, so sessions stored by other tests are never seen.
        /// Dispose removes it.
        /// </summary>
        private string storagePath = Path.Combine(Path.GetTempPath(), "WebSiteAuditorTests", Guid.NewGuid().ToString("N"));
        private List<string> states = new List<string>();
        private ManualResetEventSlim stopped = new ManualResetEventSlim(false);
        /// <summary>
        /// Keyed by RedirectedUrl. Add throws on a second final report for the same URL, so a page
        /// reported twice fails the test.
        /// </summary>
        private Dictionary<string, IWebAuditProgressData> pages = new Dictionary<string, IWebAuditProgressData>();
        private Dictionary<string, string> bodies = new Dictionary<string, string>();
        private ManualResetEventSlim heldUnderWay = new ManualResetEventSlim(false);
        private ManualResetEventSlim heldDone = new ManualResetEventSlim(false);
        /// <summary>
        /// Counts copied from the progress collection that showed held.html under way.
        /// </summary>
        private int processedWhileHeld = 0;
        private int totalWhileHeld = 0;

        #region Helpers

        private WebAuditEngine CreateEngine(bool isHolding)
        {
            if (site == null)
            {
                site = new TestSite(isHolding);
            }
            WebAuditEngine engine = new WebAuditEngine();
            engine.CommonAppDataPath = storagePath;
            engine.InputData = new WebAuditInputDataForParsing(site.Url);
            engine.EngineStateChanged += delegate (IWebAuditEngineState state)
            {
                lock (states)
                {
                    states.Add(state.Description());
                }
                if (state.Stopped)
                {
                    stopped.Set();
                }
            };
            engine.ReceivedProgressData += delegate (WebAuditProgressDataCollection collection)
            {
                lock (pages)
                {
                    foreach (IWebAuditProgressData data in collection)
                    {
                        // Only final reports are stored. A report of work in progress matters only
                        // for held.html.
                        if (data.State.Completed || data.State.Aborted)
                        {
                            pages.Add(data.RedirectedUrl, data);
                            bodies[data.RedirectedUrl] = data.PageBody;
                            if (data.RedirectedUrl.EndsWith("held.html"))
                            {
                                heldDone.Set();
                            }
                        }
                        else if (data.OriginalUrl.EndsWith("held.html") && (data.State.Requesting || data.State.Downloading || data.State.Parsing))
                        {
                            processedWhileHeld = collection.ProcessedUrls;
                            totalWhileHeld = collection.TotalUrls;
                            heldUnderWay.Set();
                        }
                    }
                }
            };
            return engine;
        }

        private void AuditToEnd()
        {
            using (WebAuditEngine engine = CreateEngine(false))
            {
                // Start(0) begins a run, whereas the continuation test passes a stored session id.
                engine.Start(0);
                Assert.True(stopped.Wait(timeout));
            }
        }

        private void CollectUntil(WebAuditEngine engine, ManualResetEventSlim signal)
        {
            // Polls up to 300 times at 100 ms each, asking the engine every time to push its
            // progress through ReceivedProgressData. The test fails once the limit is reached.
            for (int i = 0; !signal.Wait(100); i++)
            {
                Assert.True(i < 300);
                engine.CollectProgressData();
            }
        }

        public void Dispose()
        {
            // Disposing the site also releases any request that is still held.
            site.Dispose();
            Directory.Delete(storagePath, true);
        }

        #endregion

        [Fact]
        public void AuditReportsEveryPageWithTitleMetaTagsAndSortedLinks()
        {
            AuditToEnd();

            IWebAuditProgressData home = pages[site.Url];
            AuditParsedInformation info = (AuditParsedInformation)home.Audit;
            Assert.True(home.State.Completed);
            Assert.Equal("Home", home.Title);
            Assert.Contains("<title>Home</title>", bodies[site.Url]);
            // The three meta tag values arrive in the order description, keywords, title.
            Assert.Equal(new string[] { "Home page", "home", "Home" }, new string[] { info.MetaTags[0].Value, info.MetaTags[1].Value, info.MetaTags[2].Value });
            Assert.Equal(site.Url + "favicon.ico", info.Favicon.FullUrl);
            Assert.Equal(site.Url + "app.js", Assert.Single(info.JSs).FullUrl);
            Assert.Equal(site.Url + "style.css", Assert.Single(info.CSSs).FullUrl);
            Assert.True(Assert.Single(info.Images).IsRelative);
            Assert.Equal("http://offsite.test/page", Assert.Single(info.OffsiteLinks).FullUrl);
            // Nine links on the home page: icon, stylesheet, script, RSS link, image and four
            // anchors, one of them offsite.
            Assert.Equal(9, info.AllLinks.Count);
            Assert.True(info.IsSaveCookie);
            // These values come from the headers TestSite adds to the home page. TestSite never
            // sets Date, so the test checks only that some value arrived.
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), info.LastModifed);
            Assert.Equal(new DateTime(2026, 12, 31, 10, 0, 0), info.Expires);
            Assert.NotEqual(DateTime.MinValue, info.Date);

            Assert.Equal("About page", ((AuditParsedInformation)pages[site.Url + "about.html"].Audit).MetaTags[0].Value);
            Assert.True(((AuditParsedInformation)pages[site.Url + "rss.xml"].Audit).IsRSS);
            Assert.True(((AuditParsedInformation)pages[site.Url + "sitemap.xml"].Audit).IsSiteMap);
            Assert.True(pages[site.Url + "logo.png"].State.Completed);
            Assert.DoesNotContain("http://offsite.test/page", pages.Keys);
            // Twelve reports: the home page, its eight onsite links, the two new links on
            // about.html (held.html and the closed port) and after.html from held.html. The
            // offsite anchor is never fetched.
            Assert.Equal(12, pages.Count);
        }

        [Fact]
        public void BrokenLinksComeBackAbortedWithStatusCodeAndReferrer()
        {
            AuditToEnd();

            IWebAuditProgressData missing = pages[site.Url + "missing.html"];
            Assert.True(missing.State.Aborted);
            // missing.html got a real 404, while the closed port gave no response at all and is
            // reported as -1.
            Assert.Equal(404, missing.Audit.ErrorStatusCode);
            Assert.Equal(site.Url, missing.ReferrerUrl);
            Assert.True(pages[site.ClosedPortUrl].State.Aborted);
            Assert.Equal(-1, pages[site.ClosedPortUrl].Audit.ErrorStatusCode);
        }

        [Fact]
        public void StatesRunFromStartingToStoppedAndMisuseThrows()
        {
            using (WebAuditEngine engine = CreateEngine(false))
            {
                // Making a second engine while this one is undisposed must throw. The last line of
                // the test checks that a new one can be made and disposed once this one is gone.
                Assert.Throws<Exception>(delegate { new WebAuditEngine(); });
                engine.InputData = null;
                // Start refuses an engine that has no input data.
                Assert.Throws<Exception>(delegate { engine.Start(0); });
                engine.InputData = new WebAuditInputDataForParsing(site.Url);
                engine.Start(0);
                Assert.True(stopped.Wait(timeout));
            }
            // A run with no pause or stop passes through exactly these three states.
            Assert.Equal(new string[] { "Starting", "Started", "Stopped" }, states.ToArray());
            new WebAuditEngine().Dispose();
        }

        [Fact]
        public void ProgressShowsHeldPageUnderWayAndUnprocessed()
        {
            using (WebAuditEngine engine = CreateEngine(true))
            {
                engine.Start(0);
                // The held page is now requested and blocked at the site, so progress must show it
                // under way.
                Assert.True(site.HeldRequested.Wait(timeout));
                CollectUntil(engine, heldUnderWay);
                // held.html counts toward the total but is not processed yet.
                Assert.True(processedWhileHeld < totalWhileHeld);

                site.Release.Set();
                CollectUntil(engine, stopped);
                Assert.True(heldDone.IsSet);
                Assert.Equal("Stopped", states[states.Count - 1]);
            }
        }

        [Fact]
        public void StopWhilePausedAndHoldingEndsAborted()
        {
            using (WebAuditEngine engine = CreateEngine(true))
            {
                engine.Start(0);
                Assert.True(site.HeldRequested.Wait(timeout));
                // Pause and stop while the held request is in flight. The engine must still reach
                // Stopped and be marked as aborted.
                engine.Pause();
                engine.Stop();
                Assert.True(stopped.Wait(timeout));
                Assert.True(engine.State.Stopped && engine.State.WasAborted);
            }
            // The last three state changes, all reached although the held request never finished.
            Assert.Equal(new string[] { "Paused", "Stopping", "Aborted" }, states.GetRange(states.Count - 3, 3).ToArray());
            // The held page was cut off, so it gets no final report.
            Assert.DoesNotContain(site.Url + "held.html", pages.Keys);
        }

        [Fact]
        public void PauseHoldsBackNewRequestsUntilResume()
        {
            using (WebAuditEngine engine = CreateEngine(true))
            {
                engine.Start(0);
                Assert.True(site.HeldRequested.Wait(timeout));
                engine.Pause();
                // Releasing while paused lets the held page finish, but after.html, which is found
                // on it, must not be requested before Resume.
                site.Release.Set();
                CollectUntil(engine, heldDone);
                Assert.DoesNotContain("/after.html", site.Requested);

                engine.Resume();
                CollectUntil(engine, stopped);
                Assert.True(pages[site.Url + "after.html"].State.Completed);
            }
        }

        [Fact]
        public void StoppedSessionContinuesWithOnlyThePagesNotYetReported()
        {
            int sessionId;
            using (WebAuditEngine engine = CreateEngine(true))
            {
                engine.Start(0);
                sessionId = engine.CurrentSessionID;
                Assert.True(site.HeldRequested.Wait(timeout));
                // Stopped while held.html is blocked, so the first run cannot report it.
                engine.Stop();
                Assert.True(stopped.Wait(timeout));
            }
            // Keeps what the first run reported and resets the shared fields, so the second run's
            // reports stand alone. Setting Release lets held.html be answered at once.
            List<string> reported = new List<string>(pages.Keys);
            pages.Clear();
            stopped.Reset();
            site.Release.Set();

            // CreateEngine reuses the same site, so the URLs match those in the stored session.
            using (WebAuditEngine engine = CreateEngine(true))
            {
                // The id after the stored one must be rejected.
                Assert.Throws<ArgumentException>(delegate { engine.Start(sessionId + 1); });
                engine.Start(sessionId);
                Assert.True(stopped.Wait(timeout));
                Assert.False(engine.State.WasAborted);
            }
            Assert.Contains(site.Url + "held.html", pages.Keys);
            Assert.Contains(site.Url + "after.html", pages.Keys);
            foreach (string url in reported)
            {
                Assert.DoesNotContain(url, pages.Keys);
            }
            // Since no page is reported by both runs, the two runs together must cover all twelve
            // pages of a full audit.
            Assert.Equal(12, reported.Count + pages.Count);
        }
    }
}
