/*
 * Declares an internal callback type that takes a WebScraperDispatcherStatusInfo and returns
 * nothing.
 */
using Engine.MultiThreading.WebScraper.Override;

namespace WebSiteAuditor.Scraper
{
    internal delegate void WebScraperDispatcherStatusInfoHandler(WebScraperDispatcherStatusInfo statusInfo);
}
