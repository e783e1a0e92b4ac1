/*
 * Orders EncodingUserInfo entries by DisplayName using current-culture string comparison, which is
 * how GetSystemEncodings sorts its list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.Client.Common
{
   class EncodingNameComparer : IComparer<EncodingUserInfo>
   {
      public int Compare(EncodingUserInfo x, EncodingUserInfo y)
      {
         return StringComparer.CurrentCulture.Compare(
             x.DisplayName, y.DisplayName);
      }
   }
}
