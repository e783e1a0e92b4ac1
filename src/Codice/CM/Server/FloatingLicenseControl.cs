/*
 * Leases a bounded number of license spots to users for a fixed number of minutes. Spots sit in a
 * FIFO queue ordered by grant time, plus a dictionary keyed by the user's SEID data; both
 * collections change together under one lock. A new user takes a free slot, or evicts the oldest
 * spot if it has expired, and otherwise gets USERS_EXCEEDED. A user with a live lease is left as
 * is, and one with an expired lease is renewed and moved to the back of the queue.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class FloatingLicenseControl
    {
        public class Spot
        {
            public SEID User;
            internal DateTime Expiration;
        }

        public FloatingLicenseControl(int maxSpots, int leaseTimeInMinutes)
        {
            mMaxSpots = maxSpots;
            mLeaseTimeInMinutes = leaseTimeInMinutes;
        }

        public void SetTimeForTesting(DateTime now)
        {
            mTime = now;
        }

        public void ReserveSpot(SEID user)
        {
            lock (mLock)
            {
                DateTime now = GetTime();

                if (!mSpotsByUser.TryGetValue(user.Data, out Spot spot))
                {
                    if (mReservedSpots.Count < mMaxSpots)
                    {
                        AddSpot(user, now);
                        return;
                    }

                    // The queue head was granted earliest, so with equal lease lengths it expires
                    // first; if it is still live, the rest are too. E.g. with 2 spots and 10
                    // minutes, A at 9:00 and B at 9:05: C at 9:08 gets USERS_EXCEEDED, while C at
                    // 9:11 evicts A and holds a spot until 9:21.
                    if (!Expired(mReservedSpots.Peek(), now))
                    {
                        mLog.WarnFormat("{0} can't be activated because there are not free spots", user.Data);
                        throw new CmException("USERS_EXCEEDED");
                    }

                    RemoveFirstSpot();
                    AddSpot(user, now);
                    return;
                }

                if (!Expired(spot, now))
                    return;

                // The user's spot is dequeued together with every spot queued before it. Those
                // earlier spots were granted earlier and are treated as expired, so they are also
                // dropped from the dictionary; RenewSpot then re-enqueues the user's spot at the
                // back.
                RemoveSpotsUntil(spot);
                RenewSpot(spot, now);
            }
        }

        public List<SEID> GetReservedSeids()
        {
            lock (mLock)
            {
                List<SEID> result = new List<SEID>();

                DateTime now = GetTime();
                foreach (Spot spot in mReservedSpots)
                {
                    if (Expired(spot, now))
                        continue;

                    result.Add(spot.User);
                }

                return result;
            }
        }

        public List<Spot> GetSpotsForTesting()
        {
            return new List<Spot>(mReservedSpots.ToArray());
        }

        public Dictionary<string, Spot> GetSpotDictionaryForTesting()
        {
            return mSpotsByUser;
        }

        bool Expired(Spot spot, DateTime now)
        {
            // Strict comparison: a spot is still live at exactly its expiration time.
            return spot.Expiration < now;
        }

        void AddSpot(SEID user, DateTime now)
        {
            Spot spot = new Spot();

            spot.User = user;
            spot.Expiration = now + TimeSpan.FromMinutes(mLeaseTimeInMinutes);
            mReservedSpots.Enqueue(spot);
            mSpotsByUser.Add(user.Data, spot);

            mLog.InfoFormat("{0} reserved until {1}", user.Data, spot.Expiration.ToLongTimeString());
        }

        void RemoveSpotsUntil(Spot spot)
        {
            Spot removed;
            do
            {
                removed = mReservedSpots.Dequeue();

                if (removed == spot)
                    continue;

                mSpotsByUser.Remove(removed.User.Data);
                mLog.InfoFormat("{0} removed because the reservation must be expired. {1}",
                    removed.User.Data, removed.Expiration.ToLongTimeString());
            } while (removed != spot);
        }

        void RemoveFirstSpot()
        {
            Spot removed = mReservedSpots.Dequeue();
            mSpotsByUser.Remove(removed.User.Data);

            mLog.InfoFormat("{0} removed because the reservation expired. {1}",
                removed.User.Data, removed.Expiration.ToLongTimeString());
        }

        void RenewSpot(Spot spot, DateTime now)
        {
            spot.Expiration = now + TimeSpan.FromMinutes(mLeaseTimeInMinutes);
            mReservedSpots.Enqueue(spot);

            mLog.InfoFormat("{0} renewed until {1}", spot.User.Data, spot.Expiration.ToLongTimeString());
        }

        DateTime GetTime()
        {
            // MinValue means no test time was set, so local time is used; once SetTimeForTesting
            // sets a value, time stays frozen at it.
            if (mTime == DateTime.MinValue)
                return DateTime.Now;

            return mTime;
        }

        readonly object mLock = new object();
        int mLeaseTimeInMinutes;
        int mMaxSpots;

        Queue<Spot> mReservedSpots = new Queue<Spot>();
        Dictionary<string, Spot> mSpotsByUser = new Dictionary<string, Spot>();

        DateTime mTime = DateTime.MinValue;

        static readonly ILog mLog = LogManager.GetLogger("FloatingLicense");
    }
}
