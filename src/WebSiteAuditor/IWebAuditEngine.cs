using Engine.MultiThreading;
using Engine.MultiThreading.WebScraper;

namespace WebSiteAuditor
{
    public enum MetaTagName
    {
        Description,
        Keywords,
        Title
    }

    public interface IWebAuditEngineState
    {
        /// <summary>
        /// Engine Starting
        /// </summary>
        bool Starting { get; }

        /// <summary>
        /// Engine Started
        /// </summary>
        bool Started { get; }

        /// <summary>
        /// Engine Stopping
        /// </summary>
        bool Stopping { get; }

        /// <summary>
        /// Engine Stopped
        /// </summary>
        bool Stopped { get; }

        /// <summary>
        /// Engine paused.
        /// </summary>
        bool Paused { get; }

        /// <summary>
        /// The Engine was aborted while doing work.
        /// </summary>
        bool WasAborted { get; }

        bool IsNoState();

        string Description();
    }

    public interface IWebAuditProgressData
    {
        string UrlUniqueKey { get; }

        string ReferrerUrlUniqueKey { get; }

        string ReferrerUrl { get; }


        /// <summary>
        /// The originally requested URL.
        /// </summary>
        string OriginalUrl { get; }

        /// <summary>
        /// If Url redirect resulted in a new URL, this is the new URL, otherwise it is the same as OriginalUrl..
        /// </summary>
        string RedirectedUrl { get; }

        /// <summary>
        /// HTML Page Title
        /// </summary>
        string Title { get; }

        /// <summary>
        /// HTML Page Body 
        /// </summary>
        string PageBody { get; }

        /// <summary>
        /// Request file size.
        /// </summary>
        long Size { get; }

        /// <summary>
        /// Current number of bytes downloaded in a request. Value will be between 0 and Size
        /// </summary>
        long DownloadedSize { get; }

        /// <summary>
        /// Request state.
        /// </summary>
        ProgressDataState State { get; }

        /// <summary>
        /// Audit ruling information.
        /// </summary>
        AuditInformation Audit { get; }
    }

    public delegate void StateChangedHandler(IWebAuditEngineState engineState);
}
