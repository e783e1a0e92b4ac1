namespace WebAdmin.Shared
{
    /// <summary>
    /// Names of the top sections of the admin site: the area a redirect to one of their pages
    /// names.
    /// </summary>
    public static class NavigationSections
    {
        public const string Configuration = "configuration";
    }
}
