/*
 * Converts the frontend and backend settings of a ServerConfigData from strings to long values.
 * Each getter computes its value on the first call and caches it in its own field. GetVal treats
 * null or empty text as 0 and multiplies any other parsed number by 1000, so "30" becomes 30000.
 */
namespace Codice.CM.Server
{
   class FrontendConfig
   {
      ServerConfigData mData;

      long mFrontendCheckInterval = -1;
      long mFrontendSpawnTimeout = -1;
      long mFrontendSpawnAttempts = -1;
      long mFrontendMaxBackends = -1;
      long mBackendMaxMemory = -1;

      internal FrontendConfig(ServerConfigData data)
      {
         mData = data;
      }

      internal long GetFrontendCheckInterval()
      {
         return GetVal(ref mFrontendCheckInterval, mData.FrontendCheckInterval);
      }

      internal long GetFrontendSpawnTimeout()
      {
         return GetVal(ref mFrontendSpawnTimeout, mData.FrontendSpawnTimeout);
      }

      internal long GetFrontendSpawnAttempts()
      {
         return GetVal(ref mFrontendSpawnAttempts, mData.FrontendSpawnAttempts);
      }

      internal long GetFrontendMaxBackends()
      {
         return GetVal(ref mFrontendMaxBackends, mData.FrontendMaxBackends);
      }

      internal long GetBackendMaxMemory()
      {
         return GetVal(ref mBackendMaxMemory, mData.BackendMaxMemory);
      }

      /// <summary>
      /// A -1 in the ref field means the value has not been read yet. Results are 0 or multiples of
      /// 1000, so a cached value is never -1. Non-numeric text makes long.Parse throw before the
      /// field is written, so the next call tries again.
      /// </summary>
      long GetVal(ref long value, string defaultValue)
      {
         if (value != -1)
            return value;

         string inSeconds = defaultValue;

         if (inSeconds == null || inSeconds == string.Empty)
         {
            value = 0;
         }
         else
         {
            value = long.Parse(inSeconds) * 1000;
         }

         return value;
      }
   }
}
