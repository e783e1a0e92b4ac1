using System;

namespace Codice.Client.Common.EventTracking
{
    /// <summary>
    /// Numbers are not in declaration order: Cm is 18 and CmShell is 17. They may be recorded as
    /// event data, so never renumber; the next free value after Unreal is 20.
    /// </summary>
    public enum ApplicationIdentifier : Int16
    {
        Unknown = 0,
        Server = 1,

        Cm = 18,

        CmShell = 17,

        /// <summary>
        /// Plastic SCM client.
        /// </summary>
        Plastic = 2,

        /// <summary>
        /// Gluon SCM client.
        /// </summary>
        Gluon = 3,

        /// <summary>
        /// Visual Studio package.
        /// </summary>
        VisualStudioPackage = 4,

        /// <summary>
        /// Explorer Shell extension.
        /// </summary>
        ShellExtension = 5,

        /// <summary>
        /// Unity Exe.
        /// </summary>
        UnityExe = 6,

        /// <summary>
        /// Generic eclipse plugin.
        /// </summary>
        Eclipse = 7,

        /// <summary>
        /// Rider IDE.
        /// </summary>
        Rider = 8,

        /// <summary>
        /// IntelliJ editor.
        /// </summary>
        IntelliJ = 9,

        Crucible = 10,

        Bamboo = 11,

        TeamCity = 12,

        Polarion = 13,

        Maven = 14,

        GoCD = 15,

        Fmod = 16,

        Unreal = 19,

    }
}
