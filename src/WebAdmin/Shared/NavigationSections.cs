namespace WebAdmin.Shared
{
    /// <summary>
    /// Names of the top sections of the admin site, passed as the "section" route value so the
    /// layout marks the one shown.
    /// </summary>
    public static class NavigationSections
    {
        public const string Configuration = "configuration";
    }
}
