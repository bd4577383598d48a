/*
 * Defines a callback type that takes one WebAuditProgressDataCollection argument and returns
 * nothing.
 */
using Engine.MultiThreading;

namespace WebSiteAuditor
{
    public delegate void WebAuditProgressDataHandler(WebAuditProgressDataCollection progressDataCollection);
}
