/*
 * Holds the record for one crawled URL: its keys and URLs, the referrer it was found on, its
 * title, sizes, a state object and audit results created with it. The page text stays in the file
 * named by PageBodyFileName and is read lazily through PageBody. Dispose drops only the cached
 * text and leaves the file in place.
 */
using System;
using System.IO;
using System.Text;

namespace WebSiteAuditor
{
    #region WebAuditProgressData
    public class WebAuditProgressData : IWebAuditProgressData, IDisposable
    {
        private string pageBody = null;

        public string BodyCharacterSet;
        public string PageBodyFileName;

        public string UrlUniqueKey { get; set; }
        public string ReferrerUrlUniqueKey { get; set; }
        public string ReferrerUrl { get; set; }
        public string OriginalUrl { get; set; }
        public string RedirectedUrl { get; set; }
        public string Title { get; set; }
        public long Size { get; set; }
        public long DownloadedSize { get; set; }
        public ProgressDataState State { get; } = new ProgressDataState();
        /// <summary>
        /// The instance is always an AuditParsedInformation, which the example's cast relies on.
        /// </summary>
        public AuditInformation Audit { get; } = new AuditParsedInformation();

        /// <summary>
        /// Reads the saved page in its character set; empty when no page was saved.
        /// </summary>
        public string PageBody
        {
            get
            {
                // The text is read once and cached, so changing the file name or character set has
                // no effect until Dispose clears it.
                if ((pageBody == null) && !string.IsNullOrEmpty(PageBodyFileName))
                {
                    // An empty character set falls back to UTF-8, and GetEncoding throws on an
                    // unknown name.
                    Encoding encoding = string.IsNullOrEmpty(BodyCharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(BodyCharacterSet);
                    pageBody = File.ReadAllText(PageBodyFileName, encoding);
                }
                return pageBody ?? string.Empty;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // The next PageBody read after this loads the file again.
            pageBody = null;
        }

        #endregion
    }
    #endregion
}
