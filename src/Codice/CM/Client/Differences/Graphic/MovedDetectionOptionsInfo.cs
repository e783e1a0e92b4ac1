/*
 * Carries the settings for detecting moved code: whether detection is on, a similarity percentage
 * with its derived allowed error rate, and a minimum line count. LoadConfig and SaveConfig read
 * and write these as three entries of one configuration file through ConfigurationManager. Every
 * instance, whether loaded or built directly, passes through the clamping constructor.
 */
using Codice.Utils;

namespace Codice.CM.Client.Differences.Graphic
{
    public class MovedDetectionOptionsInfo
    {
        /// <summary>
        /// Defaults are 80 percent similarity, a minimum of 2 lines, and detection enabled.
        /// </summary>
        public MovedDetectionOptionsInfo()
            :this(SIMILARITY_PERCENTAGE, MIN_NUMBER_OF_LINES, true)
        {
        }

        public int MinimunLinesNumber
        {
            get { return mMinLines; }
        }

        public int SimilarityPercentage
        {
            get { return mSimilarPercent; }
        }

        public double ErrorRateAllowed
        {
            get { return mErrorRateAllowed; }
        }

        public bool AllowMoveDetection
        {
            get { return mbAllowMoveDetection; }
            set { mbAllowMoveDetection = value; }
        }

        /// <summary>
        /// A missing or empty enable entry returns the defaults. Otherwise all three entries are
        /// read and passed through the constructor, which replaces out-of-range values.
        /// </summary>
        public static MovedDetectionOptionsInfo LoadConfig()
        {
            string confFileName = WIN_MERGE_CONFIGURATION_FILE;

            string allowMove =
                ConfigurationManager.GetEntry(confFileName, ENABLE_FIELD);
            if ((allowMove == null) || (allowMove == string.Empty))
            {
                return new MovedDetectionOptionsInfo();
            }

            int similarPercent = ConfigurationManager.GetInt(confFileName, RATIO_FIELD);
            int minLines = ConfigurationManager.GetInt(confFileName, LINES_FIELD);
            bool bAllow = ConfigurationManager.GetBool(confFileName, ENABLE_FIELD);

            MovedDetectionOptionsInfo detectionInfo =
                new MovedDetectionOptionsInfo(similarPercent, minLines, bAllow);

            return detectionInfo;
        }

        /// <summary>
        /// Writes all three values as strings and then saves the file.
        /// </summary>
        public static void SaveConfig(MovedDetectionOptionsInfo info)
        {
            string confFileName = WIN_MERGE_CONFIGURATION_FILE;

            ConfigurationManager.SetEntry(confFileName, ENABLE_FIELD, info.AllowMoveDetection.ToString());
            ConfigurationManager.SetEntry(confFileName, RATIO_FIELD, info.SimilarityPercentage.ToString());
            ConfigurationManager.SetEntry(confFileName, LINES_FIELD, info.MinimunLinesNumber.ToString());

            ConfigurationManager.Save(confFileName);
        }

        /// <summary>
        /// A percentage outside 1..100 falls back to 80, and minLines below 1 becomes 1. The error
        /// rate is the remaining share; for example, 80 gives (100-80)/100 = 0.2.
        /// </summary>
        public MovedDetectionOptionsInfo(int similarPercent, int minLines, bool bAllowed)
        {
            mSimilarPercent = similarPercent;

            if (similarPercent <= 0 || similarPercent > 100)
                mSimilarPercent = SIMILARITY_PERCENTAGE;

            if (minLines < 1)
                minLines = 1;

            // The double cast makes this a floating-point division, so 20/100 gives 0.2 rather
            // than 0.
            mErrorRateAllowed = (100 - mSimilarPercent) / (double)100;
            mMinLines = minLines;

            mbAllowMoveDetection = bAllowed;
        }

        bool mbAllowMoveDetection = true;

        double mErrorRateAllowed;
        int mSimilarPercent;
        int mMinLines;

        private const short SIMILARITY_PERCENTAGE = 80;
        private const short MIN_NUMBER_OF_LINES = 2;

        private const string WIN_MERGE_CONFIGURATION_FILE = "mergetool.conf";

        private const string ENABLE_FIELD = "ALLOW_MOVE_DETECTION";
        private const string RATIO_FIELD = "MOVE_DETECTION_RATION";
        private const string LINES_FIELD = "MIN_LINES_IN_DIFFERENCE";
    }
}
