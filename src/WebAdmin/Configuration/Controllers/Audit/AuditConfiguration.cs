/*
 * Reads and writes the audit level and log file path in the server configuration file. The level
 * is stored as an int and cast to and from AuditLevel by value. Save reloads the file and changes
 * only these two fields.
 */
using Codice.CM.Server;

using WAModels = WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Audit
{
    public class AuditConfiguration
    {
        public static WAModels.AuditConfigurationModel Load(string serverConfFilePath)
        {
            ServerConfigData serverData = ServerConfigDataFile.Load(serverConfFilePath);

            WAModels.AuditConfigurationModel model = new WAModels.AuditConfigurationModel();

            model.Level = (WAModels.AuditLevel)serverData.AuditLogLevel;
            model.LogFile = serverData.AuditLogFile;

            return model;
        }

        public static void Save(WAModels.AuditConfigurationModel model, string serverConfFilePath)
        {
            ServerConfigData serverData = ServerConfigDataFile.Load(serverConfFilePath);

            // A null path is stored as an empty string; any other path has its surrounding
            // whitespace trimmed.
            serverData.AuditLogFile = model.LogFile == null ? string.Empty : model.LogFile.Trim();
            serverData.AuditLogLevel = (int)model.Level;

            ServerConfigDataFile.Save(serverConfFilePath, serverData);
        }

        public static bool Validate(WAModels.AuditConfigurationModel model, out string errorMessage)
        {
            errorMessage = string.Empty;

            // Level0 needs no log file. Every other level needs a non-empty LogFile.
            if (model.Level == WAModels.AuditLevel.Level0)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(model.LogFile))
            {
                return true;
            }

            errorMessage = "The log file must be specified.";
            return false;
        }
    }
}
