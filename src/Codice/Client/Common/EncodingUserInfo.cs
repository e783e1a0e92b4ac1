/*
 * Wraps a framework EncodingInfo and passes through its name, display name, code page and
 * encoding. ToString gives "display name - code page", for example "Western European (Windows) -
 * 1252". GetEncodings builds one wrapper per encoding the framework reports and skips the entry
 * whose Name equals UTF-32's EncodingName.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public class EncodingUserInfo
    {
      public static List<EncodingUserInfo> GetEncodings()
      {
         List<EncodingUserInfo> result = new List<EncodingUserInfo>();

         // An exception from any single entry is swallowed, so that entry is left out of the list
         // and the loop carries on with the rest.
         foreach (EncodingInfo info in Encoding.GetEncodings())
         {
            try
            {
               if (info.Name.Equals(Encoding.UTF32.EncodingName))
                  continue;

               result.Add(new EncodingUserInfo(info));
            }
            catch { }
         }

         return result;
      }

      public EncodingUserInfo(EncodingInfo info)
      {
         mInfo = info;
      }

      public Encoding GetEncoding()
      {
         return mInfo.GetEncoding();
      }

      public string Name
      {
         get
         {
            return mInfo.Name;
         }
      }

      public string DisplayName
      {
         get
         {
            return mInfo.DisplayName;
         }
      }

      public int CodePage
      {
         get
         {
            return mInfo.CodePage;
         }
      }

      public override string ToString()
      {
         return String.Format("{0} - {1}", mInfo.DisplayName, mInfo.CodePage);
      }

      EncodingInfo mInfo;
    }
}
