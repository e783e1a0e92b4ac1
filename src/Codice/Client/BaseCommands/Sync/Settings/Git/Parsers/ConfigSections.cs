/*
 * Lists section kinds for configuration parsing; Unknown is first, so it is the enum's default
 * zero value.
 */
namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    enum ConfigSections
    {
        Unknown,
        EmailMapping,
        Submodules
    }
}
