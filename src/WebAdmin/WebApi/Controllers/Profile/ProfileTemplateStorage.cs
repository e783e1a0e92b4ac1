/*
 * Stores the user profile template, a list of TemplateEntry items that describe the properties a
 * user profile may hold, in one fixed file under the server storage folder. Save and Load both go
 * through TemplateStorage. Save always writes FileDescriptionComment as the file's header.
 * UsersControl loads the template and passes it to the merging of user profile patches.
 */
namespace WebAdmin.WebApi.Controllers.Profile
{
    using System.Collections.Generic;
    using System.IO;

    using WebAdmin.WebApi.Controllers.Config;
    using WebAdmin.WebApi.Controllers.Template;

    public static class ProfileTemplateStorage
    {
        /// <summary>
        /// This is the subfolder of the server storage folder where the template file lives.
        /// </summary>
        public const string PROFILES_FOLDER = "profiles";

        /// <summary>
        /// This text is written at the top of the saved file as a block comment. It explains the
        /// JSON format with three examples: plain properties, a group whose items are nested
        /// properties, and a string property whose items list the allowed choices.
        /// </summary>
        public const string FileDescriptionComment = @"/*
This file contains the profile template that will be use to fill the user profile properties.
The format of the file is standard json.

Examples:

== How to define two basic properties ==

[
{
  ""name"": ""email"",
  ""displayName"": ""Email"",
  ""type"": ""email"",
  ""description"": ""the user email""
},
{
  ""name"": ""slack_user"",
  ""displayName"": ""Slack username"",
  ""type"": ""string"",
  ""description"": ""username in slack""
}
]

== How to define a group with two properties ==

[
{
  ""name"": ""slack_props"",
  ""displayName"": ""Slack Properties"",
  ""type"": ""group"",
  ""description"": ""Properties to configure the slack account"",
  ""items"":
  [
    {
      ""name"": ""slack_user"",
      ""displayName"": ""Slack username"",
      ""type"": ""string"",
      ""description"": ""The username in slack""
    },
    {
      ""name"": ""slack_channel"",
      ""displayName"": ""Slack notifications channel"",
      ""type"": ""string"",
      ""description"": ""The slack channel to perform common notifications""
    }
  ]
}
]

== How to define a string field restricting the options that can be selected ==
[
{
  ""name"": ""notifications"",
  ""displayName"": ""Action notifications"",
  ""type"": ""string"",
  ""description"": ""What actions do you want to be notified"",
  ""items"":
  [
    {
      ""name"": ""build_failed"",
      ""displayName"": ""The build failed"",
    },
    {
      ""name"": ""tests_failed"",
      ""displayName"": ""Some tests failed"",
    },
    {
      ""name"": ""all"",
      ""displayName"": ""All"",
    }
  ]
}
]

*/
";

        /// <summary>
        /// The same header is passed on every save, so rewriting the template from entries keeps
        /// the guidance at the top of the file.
        /// </summary>
        public static void Save(
            List<TemplateEntry> entry,
            string filePath)
        {
            TemplateStorage.Save(entry, FileDescriptionComment, filePath);
        }

        public static List<TemplateEntry> Load(
            string filePath)
        {
            return TemplateStorage.Load(filePath);
        }

        /// <summary>
        /// Builds &lt;storage folder&gt;/profiles/profiletemplate.conf. All users share this one
        /// template, while each user profile path depends on a session id.
        /// </summary>
        public static string GetFilePath()
        {
            return Path.Combine(
                Codice.CM.Server.ServerPath.GetStorageFolder(),
               PROFILES_FOLDER,
               "profiletemplate.conf");
        }
    }
}
