/*
 * Maps a chosen option text back to the name that is stored for it.
 */
using System;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class ComboboxResult
    {
        string mSelectedName;

        readonly string[] mOptionsNames;
        readonly string[] mOptionsValues;

        public readonly string Name;
        public string SelectedName { get { return mSelectedName; } }

        public ComboboxResult(string name, string[] optionNames, string[] optionValues)
        {
            Name = name;
            mOptionsNames = optionNames;
            mOptionsValues = optionValues;
        }

        /// <summary>
        /// Searches the option values in order and takes the name at the same index, so duplicate
        /// texts resolve to the first match. Example: values [None, A] with names ['', a] turn A
        /// into a. Throws when nothing matches, and SelectedName then stays null.
        /// </summary>
        public void SetResult(string result)
        {
            for (int i = 0; i < mOptionsValues.Length; ++i)
            {
                if (mOptionsValues[i] == result)
                {
                    mSelectedName = mOptionsNames[i];
                    return;
                }
            }
            throw new Exception("The result is not among the options");
        }
    }
}
