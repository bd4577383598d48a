namespace WebSiteAuditor
{
    /// <summary>
    /// Type of child link.
    /// </summary>
    public enum ChildlLinkType
    {
        HTML,

        CSS,

        JS,

        Image,

        Favicon

    }
}
