/*
 * Runs a command-line audit of one site: it builds a WebAuditEngine for the start URL, attaches
 * console handlers to the engine's state and progress events, and starts it. With a stored session
 * id the engine is started with that id; otherwise it is started with 0 and the new session id is
 * printed. The main thread then polls every half second with CollectProgressData until the state
 * reports Stopped, and disposes the engine at the end.
 */
using System;
using System.Threading;
using WebSiteAuditor;

namespace AuditSite
{
    /// <summary>
    /// Audits a site from a start URL and prints each state, each finished page and each broken URL.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: AuditSite <start url> [stored session id]");
                return 1;
            }

            WebAuditEngine engine = new WebAuditEngine();
            engine.InputData = new WebAuditInputDataForParsing(args[0]);
            engine.EngineStateChanged += OnStateChanged;
            engine.ReceivedProgressData += OnProgressData;
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling the event keeps Ctrl+C from killing the process, so the loop below
                // can watch the engine reach Stopped and then dispose it.
                e.Cancel = true;
                engine.Stop();
            };

            if (args.Length > 1)
            {
                // int.Parse throws on a non-numeric second argument, so the program ends before
                // any polling starts.
                engine.Start(int.Parse(args[1]));
            }
            else
            {
                engine.Start(0);
                Console.WriteLine("Session: " + engine.CurrentSessionID);
            }
            while (!engine.State.Stopped)
            {
                Thread.Sleep(500);
                engine.CollectProgressData();
            }
            engine.Dispose();
            return 0;
        }

        private static void OnStateChanged(IWebAuditEngineState state)
        {
            Console.WriteLine("State: " + state.Description());
        }

        private static void OnProgressData(WebAuditProgressDataCollection progressDataCollection)
        {
            foreach (IWebAuditProgressData data in progressDataCollection)
            {
                // Aborted is tested before Completed, so an entry with both flags set is printed
                // as broken. The line shows its error status code and the referring page.
                if (data.State.Aborted)
                {
                    Console.WriteLine("Broken: " + data.OriginalUrl + " (" + data.Audit.ErrorStatusCode + ") linked from " + data.ReferrerUrl);
                }
                else if (data.State.Completed)
                {
                    // The cast depends on completed entries carrying AuditParsedInformation and
                    // throws otherwise.
                    AuditParsedInformation info = (AuditParsedInformation)data.Audit;
                    Console.WriteLine("Page: " + data.RedirectedUrl + " \"" + data.Title + "\"");
                    // A null MetaTags list prints no tag lines and leaves the counts below
                    // unaffected.
                    if (info.MetaTags != null)
                    {
                        foreach (MetaTag tag in info.MetaTags)
                        {
                            Console.WriteLine("  " + tag.Name + ": " + tag.Value);
                        }
                    }
                    Console.WriteLine("  links " + info.AllLinks.Count + ", off-site " + info.OffsiteLinks.Count + ", JS " + info.JSs.Count +
                        ", CSS " + info.CSSs.Count + ", images " + info.Images.Count);
                    Console.WriteLine("  favicon " + (info.Favicon == null ? "none" : info.Favicon.FullUrl) + ", RSS " + info.IsRSS +
                        ", sitemap " + info.IsSiteMap + ", cookie " + info.IsSaveCookie);
                }
            }
        }
    }
}
