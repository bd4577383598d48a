// Stand-in for the Engine.MultiThreading scraper library: its log, utilities and status types.
using System;
using System.Globalization;

namespace Engine.MultiThreading
{
    #region MTLog
    public static class MTLog
    {
        public static string AppName = string.Empty;

        public static void Init()
        {
        }

        public static void Message(string message)
        {
            Console.Error.WriteLine(AppName + ": " + message);
        }

        public static void Exception(Exception ex)
        {
            Message(ex.ToString());
        }
    }
    #endregion

    #region EngineGlobal
    public class EngineBehaviour
    {
        public static EngineBehaviour WebSiteAuditor()
        {
            return new EngineBehaviour();
        }
    }

    public static class EngineGlobal
    {
        public static EngineBehaviour Behaviour = null;
    }

    public static class EngineUtils
    {
        /// <summary>
        /// Reads an HTTP date; DateTime.MinValue when empty or unreadable.
        /// </summary>
        public static DateTime ParseDateTime(string value)
        {
            DateTime result;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result))
            {
                return DateTime.MinValue;
            }
            return result;
        }
    }
    #endregion
}

namespace Engine.MultiThreading.Common
{
    #region Status
    public class DispatcherStatusInfo
    {
    }

    public class StatusInfoEventArgs : EventArgs
    {
        public DispatcherStatusInfo Info;

        public StatusInfoEventArgs(DispatcherStatusInfo info)
        {
            Info = info;
        }
    }

    public class HashAndValue
    {
        public string Value;

        public HashAndValue(string value)
        {
            Value = value;
        }
    }

    public interface IDispatcherStatusReceiverGUI
    {
        object OwnerEngine { set; }
        bool IsStarting { get; set; }
        bool IsStarted { get; }
        bool IsAborting { get; set; }
        bool IsDone { get; }
        void OnBeforeStart(StatusInfoEventArgs e);
        void OnAfterFinish(StatusInfoEventArgs e);
        void OnAfterAbort(StatusInfoEventArgs e);
    }
    #endregion
}

namespace Engine.MultiThreading.Web
{
    #region HyperLinkInfo
    public static class HyperLinkInfo
    {
        private const char separator = '\t';

        /// <summary>
        /// Joins a link found on a page into one key, unique for that page.
        /// </summary>
        public static string MakeCompositeLink(string fullUrl, string originalLink, bool isRelative, string pageNumber)
        {
            return fullUrl + separator + originalLink + separator + (isRelative ? "1" : "0") + separator + pageNumber;
        }

        public static void SplitCompositeLink(string compositeLink, ref string fullUrl, ref string originalLink, ref bool isRelative)
        {
            string[] parts = compositeLink.Split(separator);
            fullUrl = parts[0];
            originalLink = parts[1];
            isRelative = parts[2] == "1";
        }
    }
    #endregion
}

namespace Engine.MultiThreading.Web.HTTP
{
    #region HTTPUtils
    public static class HTTPUtils
    {
        /// <summary>
        /// True when link is on another host than url.
        /// </summary>
        public static bool IsOffsite(string url, string link, bool isSubdomainOnsite)
        {
            Uri site;
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out site) || !Uri.TryCreate(link, UriKind.Absolute, out target))
            {
                return false;
            }
            return !string.Equals(site.Host, target.Host, StringComparison.OrdinalIgnoreCase);
        }
    }
    #endregion
}
