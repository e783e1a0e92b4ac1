/*
 * Computes the transaction timeout once per instance, caches it in milliseconds and logs it on
 * first read. Null, empty, non-numeric or out-of-range text gives 120000 ms. Otherwise the number
 * is multiplied by 1000 and raised to 120000 unless HackTransactionMode is active. For example,
 * "300" gives 300000, while "60" gives 120000, or 60000 in hack mode.
 */
using System;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
   class TransactionTimeoutConfig
   {
      internal TransactionTimeoutConfig(ServerConfigData data)
      {
         mData = data;
      }

      internal int GetTransactionTimeout()
      {
         if (mTransactionTimeout == -1)
         {
            mTransactionTimeout = DoGetTransactionTimeout();
            ILog log = LogManager.GetLogger("Transaction");
            log.InfoFormat("Transaction timeout -> {0}ms",
                mTransactionTimeout);
         }

         return mTransactionTimeout;
      }

      int DoGetTransactionTimeout()
      {
         const int TRANSACTION_ABANDONED_TIME = 120000;

         string inSeconds = mData.TransactionTimeout;

         if (inSeconds == null || inSeconds == string.Empty)
         {
            return TRANSACTION_ABANDONED_TIME;
         }

         try
         {
            int inMillisecs = Int32.Parse(inSeconds);
            inMillisecs = inMillisecs * 1000;

            if ((inMillisecs < TRANSACTION_ABANDONED_TIME) && (!HackTransactionMode.Active()))
            {
               return TRANSACTION_ABANDONED_TIME;
            }
            return inMillisecs;
         }
         catch
         {
            return TRANSACTION_ABANDONED_TIME;
         }
      }

      int mTransactionTimeout = -1;
      ServerConfigData mData;
   }
}
