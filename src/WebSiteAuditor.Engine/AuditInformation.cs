using System;

namespace WebSiteAuditor
{
    #region AuditInformation
    public abstract class AuditInformation
    {
        private const int successCode = 200;

        /// <summary>
        /// Starts at 200, so an instance reports a success status until a failing code is assigned.
        /// </summary>
        public int ErrorStatusCode = successCode;
        public string Error;
        public TimeSpan ResponseTime;
        public DateTime LastModifed;
        public DateTime Date;
        public DateTime Expires;

        /// <summary>
        /// Protected, so only subclasses construct instances.
        /// </summary>
        protected AuditInformation()
        {
        }
    }
    #endregion
}
