/*
 * Keeps merge rules as a JSON array in one configuration file, and reads or rewrites the whole
 * array on each call. Both calls use the path resolved once, when the class is first used.
 */
using System.IO;

using Newtonsoft.Json;

using Codice.CM.Server.MergeRules;

using WebAdmin.Configuration.Controllers;

namespace WebAdmin.Areas.Configuration.Controllers.MergeRules
{
  public class StoreMergeRules : IStoreMergeRules
  {
    MergeRule[] IStoreMergeRules.Read(string organization)
    {
      if (!File.Exists(mFile))
        return new MergeRule[0];

      MergeRule[] mergeRules = JsonConvert.DeserializeObject<MergeRule[]>(File.ReadAllText(mFile));
      // A file holding the JSON literal null deserializes to null, so it is handled the same way
      // as a missing file.
      if (mergeRules == null)
        return new MergeRule[0];

      return mergeRules;
    }

    void IStoreMergeRules.Save(string organization, MergeRule[] mergeRules)
    {
      File.WriteAllText(mFile, JsonConvert.SerializeObject(mergeRules));
    }

    static string mFile = ConfigurationFiles.GetMergeRulesConfFilePath();
  }
}
