/*
 * Reads and writes plug type definitions for the plug types pages. BuildModel splits every stored
 * definition into built-in and custom lists. Create, Find and Edit cover only custom types: Create
 * derives the file name from the display name, and Edit writes back to the file found for the
 * existing name. GetRunningConfigurations lists the configs of one type, each with a running or
 * stopped status taken from the plug service.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    public static class PlugTypesModelBuilder
    {
        internal static PlugTypesModel BuildModel()
        {
            var availableTypes =
                PlugDefinitionStorage.LoadAllPlugs(DevopsStoragePath.Get());

            // Where and Select are deferred, so the projections run each time the model's lists
            // are enumerated.
            var builtInPlugs = availableTypes
                .Where(plug => plug.BuiltIn)
                .Select(plug => BuildBuiltInPlug(plug));

            var customPlugs = availableTypes
                .Where(plug => !plug.BuiltIn)
                .Select(plug => BuildCustomPlug(plug));

            return new PlugTypesModel()
            {
                BuiltInPlugTypes = builtInPlugs,
                CustomPlugTypes = customPlugs
            };
        }

        internal static void Create(
            CustomPlugTypeModel model, string devopsStoragePath)
        {
            PlugDefinition plug = BuildPlugDefinition(model);

            // The type name is derived from the display name so that it can form a file name; any
            // Name already on the model is ignored.
            plug.Name = GetNameFromDisplayName(model.DisplayName);

            string filePath =
                PlugDefinitionStorage.GetDefinitionFilePath(
                    devopsStoragePath, plug.Name);

            PlugDefinitionStorage.SavePlug(plug, filePath);
        }

        internal static CustomPlugTypeModel Find(
            string plugTypeName, string devopsStoragePath)
        {
            string filePath = PlugDefinitionStorage.FindDefinitionFilePath(
                devopsStoragePath, plugTypeName);

            var plug = PlugDefinitionStorage.LoadPlug(filePath);

            // Built-in types return null, the same as missing ones, so they cannot be opened as
            // custom types.
            if (plug == null || plug.BuiltIn)
            {
                return null;
            }

            return BuildCustomPlug(plug);
        }

        internal static void Edit(
            CustomPlugTypeModel model, string devopsStoragePath)
        {
            // Edit keeps the model's existing Name, so the definition file stays the same even
            // when the display name changes.
            PlugDefinition plug = BuildPlugDefinition(model);

            string filePath =
                PlugDefinitionStorage.FindDefinitionFilePath(
                    devopsStoragePath, plug.Name);

            PlugDefinitionStorage.SavePlug(plug, filePath);
        }

        internal static IEnumerable<PlugModel> GetRunningConfigurations(
            string plugTypeName, string devopsStoragePath)
        {
            string filePath = PlugDefinitionStorage.FindDefinitionFilePath(
                devopsStoragePath, plugTypeName);

            PlugDefinition plugDefinition =
                PlugDefinitionStorage.LoadPlug(filePath);

            // A missing type yields null, which differs from the empty list returned for a type
            // with no configs.
            if (plugDefinition == null)
            {
                return null;
            }

            // Configs are loaded from DevopsStoragePath.Get(), not from the devopsStoragePath
            // argument.
            var allPlugs = PlugConfigStorage.LoadAllPlugs(
                DevopsStoragePath.Get());

            var runningPlugs =
                new List<string>();

            // Without a plug service the running list stays empty, and every config is reported as
            // Stopped.
            if (DevopsPlugService.Get() != null)
            {
                runningPlugs = DevopsPlugService.Get().GetRunningPlugs();
            }

            return allPlugs
                .Where(plug => plug.Plug == plugTypeName)
                .Select(plug => BuildPlugModel(plug, plugDefinition.BuiltIn, runningPlugs))
                .ToList();
        }

        /// <summary>
        /// True when the path found for this type name points to an existing file.
        /// </summary>
        public static bool Exists(
            string plugTypeName, string devopsStoragePath)
        {
            string filePath = PlugDefinitionStorage.FindDefinitionFilePath(
                devopsStoragePath, plugTypeName);

            return File.Exists(filePath);
        }

        static PlugModel BuildPlugModel(
            PlugConfig plug, bool isBuiltIn, List<string> runningPlugs)
        {
            // Status is decided by name only: a config counts as running when its name is in the
            // service's running list.
            PlugStatus status = runningPlugs.Contains(plug.Name) ?
                PlugStatus.Running : PlugStatus.Stopped;

            return new PlugModel(
                plug.Name, plug.Plug, isBuiltIn, status);
        }

        /// <summary>
        /// Reads the log file kept under the storage path for the plug with this name.
        /// </summary>
        internal static string GetLog(string plugName)
        {
            return DevopsLogFile.ReadLogFile(DevopsStoragePath.Get(), plugName);
        }

        static BuiltInPlugTypeModel BuildBuiltInPlug(PlugDefinition plug)
        {
            return new BuiltInPlugTypeModel()
            {
                Name = plug.Name,
                DisplayName = plug.DisplayName,
                Type = plug.Type,
                Description = plug.Description
            };
        }

        static CustomPlugTypeModel BuildCustomPlug(PlugDefinition plug)
        {
            return new CustomPlugTypeModel()
            {
                Name = plug.Name,
                DisplayName = plug.DisplayName,
                Description = plug.Description,
                CommandLine = plug.Command,
                TemplateFile = plug.Template,
                Type = plug.Type
            };
        }

        static PlugDefinition BuildPlugDefinition(CustomPlugTypeModel model)
        {
            return new PlugDefinition()
            {
                Name = model.Name,
                DisplayName = model.DisplayName,
                Type = model.Type,
                BuiltIn = false,
                Description = model.Description,
                Command = model.CommandLine,
                Template = model.TemplateFile
            };
        }

        /// <summary>
        /// Replaces every occurrence of each listed character, spaces included, with '-'. For
        /// example, 'My Plug: v2' becomes 'My-Plug--v2', because the colon and the space that
        /// follows it each become a dash.
        /// </summary>
        static string GetNameFromDisplayName(string displayName)
        {
            char[] invalidFileNameChars = new char[] {
                '/', '\\', '<', '>', ':', '"', '|', '?', '*', ' ' };

            string name = displayName;
            // When none of the characters occur, the loop is skipped and the display name is
            // returned unchanged.
            if (displayName.IndexOfAny(invalidFileNameChars) != -1)
            {
                foreach (char c in invalidFileNameChars)
                {
                    name = name.Replace(c, '-');
                }
            }

            return name;
        }
    }
}
