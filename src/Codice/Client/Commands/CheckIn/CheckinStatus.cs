/*
 * Mutable progress record for a checkin: a status value, total and transferred byte counts, and
 * the block currently uploading.
 */
namespace Codice.Client.Commands.CheckIn
{
    public class CheckinStatus
    {
        /// <summary>
        /// Derived classes may override this; the base returns the enum member's name through
        /// ToString.
        /// </summary>
        public virtual string StatusString
        {
            get { return mStatus.ToString(); }
        }

        public EnumCheckinStatus Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }

        public long TotalSize = 0;
        public long TransferredSize = 0;
        public CurrentUploadBlock CurrentCheckinBlock;

        EnumCheckinStatus mStatus;
    }
}
