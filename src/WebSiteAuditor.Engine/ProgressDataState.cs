/*
 * Plain data records that the audit engine fills from scraper progress: processing-stage flags for
 * an item, a discovered link with its offsite and relative flags, and parsed page details. The
 * page details add sitemap, feed, cookie and meta tag information to the audit record, along with
 * link lists grouped by kind.
 */
namespace WebSiteAuditor
{
	public class ProgressDataState
	{
		public bool Requesting = false;
		public bool Downloading = false;
		public bool Parsing = false;
		public bool Completed = false;
		public bool Aborted = false;
	}

	public class ChildLink
	{
		public string FullUrl = null;
		public string OriginalLink = null;
		
		/// <summary>
		/// Defaults to HTML. The engine changes it only when the link text matches a favicon,
		/// script, stylesheet or image name.
		/// </summary>
		public ChildlLinkType LinkType = ChildlLinkType.HTML;

		public bool IsOffsite = false;
		public bool IsRelative = false;
		
		public ChildLink(string fullUrl, string originalLink, bool isOffsite, bool isRelative)
		{
			FullUrl = fullUrl;
			OriginalLink = originalLink;
			IsOffsite = isOffsite;
			IsRelative = isRelative;
		}
	}

	public class AuditParsedInformation : AuditInformation
	{
		public bool IsSiteMap = false;
		public bool IsRSS = false;
		public bool IsSaveCookie = false;

		public MetaTag[] MetaTags = null;

		public ChildLink Favicon = null;
		/// <summary>
		/// The lists start empty rather than null, so the engine can add links to them without
		/// creating them first.
		/// </summary>
		public System.Collections.Generic.List<ChildLink> JSs = new System.Collections.Generic.List<ChildLink>();
		public System.Collections.Generic.List<ChildLink> CSSs = new System.Collections.Generic.List<ChildLink>();
		public System.Collections.Generic.List<ChildLink> Images = new System.Collections.Generic.List<ChildLink>();

		public System.Collections.Generic.List<ChildLink> OffsiteLinks = new System.Collections.Generic.List<ChildLink>();
		public System.Collections.Generic.List<ChildLink> AllLinks = new System.Collections.Generic.List<ChildLink>();
	}
}
