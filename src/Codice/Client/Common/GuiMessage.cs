/*
 * Offers static methods that forward message boxes and questions to the IGuiMessage implementation
 * passed to Initialize. Initialize must run first, because every call goes through mGuiMessage and
 * fails while it is null. Methods without a title argument use GetTitle, which falls back to
 * DEFAULT_TITLE when no title, or an empty one, was set. The bool-returning question helpers
 * return true only when the first button was chosen.
 */
namespace Codice.Client.Common
{
    public class GuiMessage
    {
        /// <summary>
        /// Replaces only the implementation, so any title set earlier stays in place.
        /// </summary>
        public static void Initialize(IGuiMessage plasticMessage)
        {
            mGuiMessage = plasticMessage;
        }

        public static void Initialize(IGuiMessage plasticMessage, string title)
        {
            mGuiMessage = plasticMessage;
            mTitle = title;
        }

        public static void ShowWarning(string message)
        {
            mGuiMessage.ShowMessage(
                GetTitle(),
                message,
                GuiMessageType.Warning);
        }

        public static void ShowWarning(string title, string message)
        {
            mGuiMessage.ShowMessage(
                title,
                message,
                GuiMessageType.Warning);
        }

        /// <summary>
        /// Unlike the other question helpers, this one delegates to ShowYesNoQuestionWithType and
        /// returns that method's answer unchanged.
        /// </summary>
        public static bool ShowYesNoMessage(string title, string message, GuiMessageType messageType)
        {
            return mGuiMessage.ShowYesNoQuestionWithType(title, message, messageType);
        }

        public static void ShowError(string message)
        {
            mGuiMessage.ShowMessage(
                GetTitle(),
                message,
                GuiMessageType.Critical);
        }

        public static void ShowInformation(string message)
        {
            mGuiMessage.ShowMessage(
                GetTitle(),
                message,
                GuiMessageType.Informational);
        }

        public static void ShowInformation(string title, string message)
        {
            mGuiMessage.ShowMessage(
                title,
                message,
                GuiMessageType.Informational);
        }

        /// <summary>
        /// First, Second and Third in the result correspond to firstActionButton,
        /// secondActionButton and thirdActionButton in that order.
        /// </summary>
        public static GuiMessageResponseButton ShowQuestion(
            string title,
            string message,
            string firstActionButton,
            string secondActionButton,
            string thirdActionButton,
            bool isFirstButtonEnabled)
        {
            return mGuiMessage.ShowQuestion(
                title,
                message,
                firstActionButton,
                secondActionButton,
                thirdActionButton,
                isFirstButtonEnabled);
        }

        /// <summary>
        /// The second button is fixed to "No" and there is no third one, so choosing No or closing
        /// the dialog in any other way gives false.
        /// </summary>
        public static bool ShowQuestion(string title, string message, string yesButton)
        {
            GuiMessageResponseButton result = mGuiMessage.ShowQuestion(
                title,
                message,
                yesButton,
                "No",
                null,
                true);

            return result == GuiMessageResponseButton.First;
        }

        public static bool ShowYesNoQuestion(string title, string message)
        {
            GuiMessageResponseButton result = mGuiMessage.ShowQuestion(
                title,
                message,
                "Yes",
                "No",
                null,
                true);

            return result == GuiMessageResponseButton.First;
        }

        /// <summary>
        /// Returns the raw button: First for Yes, Second for No, Third for Cancel.
        /// </summary>
        public static GuiMessageResponseButton ShowYesNoCancelQuestion(string message)
        {
            return mGuiMessage.ShowQuestion(
                GetTitle(),
                message,
                "Yes",
                "No",
                "Cancel",
                true);
        }

        public enum GuiMessageType
        {
            Informational,
            Warning,
            Critical,
            Question,
        }

        public enum GuiMessageResponseButton
        {
            First,
            Second,
            Third,
        }

        public interface IGuiMessage
        {
            void ShowMessage(string title, string message, GuiMessageType alertType);
            void ShowError(string message);
            GuiMessageResponseButton ShowQuestion(
                string title,
                string message,
                string firstActionButton,
                string secondActionButton,
                string thirdActionButton,
                bool isFirstButtonEnabled);

            bool ShowQuestion(string title, string message, string yesButton);
            bool ShowYesNoQuestion(string title, string message);
            GuiMessageResponseButton ShowYesNoCancelQuestion(string title, string message);

            bool ShowYesNoQuestionWithType(
                string title,
                string message,
                GuiMessageType messageType);
        }

        /// <summary>
        /// Returns DEFAULT_TITLE when mTitle is null or empty, so Initialize(plasticMessage, "")
        /// also falls back to it.
        /// </summary>
        public static string GetTitle()
        {
            if (string.IsNullOrEmpty(mTitle))
                return DEFAULT_TITLE;

            return mTitle;
        }

        /// <summary>
        /// This state is static and shared by the whole process, so a later Initialize call
        /// replaces the target for every caller.
        /// </summary>
        static IGuiMessage mGuiMessage;
        static string mTitle;
        const string DEFAULT_TITLE = "Plastic SCM";
    }
}
