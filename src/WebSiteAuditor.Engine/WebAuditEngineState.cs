/*
 * WebAuditEngineState holds separate lifecycle flags, and Description reduces them to one label by
 * priority: Stopped (or Aborted when WasAborted), then Stopping, Paused, Started and Starting,
 * else None. MetaTag pairs a tag name with its text value.
 */
namespace WebSiteAuditor
{
    #region WebAuditEngineState
    public class WebAuditEngineState : IWebAuditEngineState
    {
        public bool Starting { get; set; }
        public bool Started { get; set; }
        public bool Stopping { get; set; }
        public bool Stopped { get; set; }
        public bool Paused { get; set; }
        public bool WasAborted { get; set; }

        /// <summary>
        /// True only when all six flags are false, as in a newly constructed state.
        /// </summary>
        public bool IsNoState()
        {
            return !Starting && !Started && !Stopping && !Stopped && !Paused && !WasAborted;
        }

        public string Description()
        {
            if (Stopped)
            {
                // For example, Started, Stopped and WasAborted all true give "Aborted", because
                // Stopped outranks every other flag.
                return WasAborted ? "Aborted" : "Stopped";
            }
            if (Stopping)
            {
                return "Stopping";
            }
            if (Paused)
            {
                return "Paused";
            }
            if (Started)
            {
                return "Started";
            }
            return Starting ? "Starting" : "None";
        }
    }
    #endregion

    #region MetaTag
    public class MetaTag
    {
        public MetaTagName Name;
        public string Value;

        public MetaTag(MetaTagName name, string value)
        {
            Name = name;
            Value = value;
        }
    }
    #endregion
}
