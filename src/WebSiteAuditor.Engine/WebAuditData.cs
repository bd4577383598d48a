/*
 * Holds the settings that start a site audit and the progress records it collects. Parsing input
 * carries a start URL, a crawl depth and a concurrency limit from the base class. Requesting input
 * carries only a list of ChildLink start URLs. The collection stores progress records, carries
 * processed and total URL counters, and disposes every record it holds when it is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Engine.MultiThreading.Common;
using Engine.MultiThreading.Web;

namespace WebSiteAuditor
{
    #region WebAuditData
    public abstract class WebAuditInputData
    {
        /// <summary>
        /// Max concurrent requests to maintain
        /// </summary>
        public int ConcurrentRequestsAmount;
    }

    public class WebAuditInputDataForParsing : WebAuditInputData
    {
        /// <summary>
        /// Url adddress to parse from
        /// </summary>
        public string StartUrl;
        /// <summary>
        /// Url parsing depth 
        /// </summary>
        public int Depth;

        public WebAuditInputDataForParsing(string startUrl)
        {
            StartUrl = startUrl;
        }
    }
    /// <summary>
    /// This class does not derive from WebAuditInputData, so it has no ConcurrentRequestsAmount.
    /// </summary>
    public class WebAuditInputDataForRequesting
    {
        /// <summary>
        /// Url adddresses to request progress data from
        /// </summary>
        public ChildLink[] StartUrls;
    }
    #endregion

    #region WebAuditProgressDataCollection
    public class WebAuditProgressDataCollection : IEnumerable, 
        IDisposable
    {
        private List<IWebAuditProgressData> progressDataCollection = new List<IWebAuditProgressData>();

        /// <summary>
        /// Add does not change these counters. Whatever fills the collection has to update them.
        /// </summary>
        public int ProcessedUrls = 0;
        public int TotalUrls = 0;

        public IEnumerator GetEnumerator()
        {
            return progressDataCollection.GetEnumerator();
        }
        public void Add(IWebAuditProgressData data)
        {
            progressDataCollection.Add(data);
        }
        #region IDisposable Members

        public void Dispose()
        {
            // The foreach casts each element to WebAuditProgressData, so an element of any other
            // IWebAuditProgressData type throws here before the list is cleared.
            foreach (WebAuditProgressData data in progressDataCollection)
            {
                data.Dispose();
            }
            progressDataCollection.Clear();
        }

        #endregion
    }
    #endregion
}
