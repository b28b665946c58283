using System;
using System.IO;
using System.Linq;

namespace MiriRio
{
    /// <summary>
    /// Abstract class to define behavoirs of an XmlFile
    /// </summary>
    [ClassName("AbstractXmlFile")]
    public abstract class AbstractXmlFile
    {

        #region Properties & Fields

        /// <summary> Path of the file </summary>
        public string FilePath { get; protected set; }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Verifies the depths compared to an array of strings representing nodes
        /// from the root till the node the the doc is currently in. If the strings
        /// array exceeds the depths array in length we need to go one step further
        /// as the depths array is never empty.
        /// That means that we need to check the length of the strings array
        /// and whether it equals to the end of the depths array or the string
        /// within equals "StringEmpty"
        /// </summary>
        /// <param name="depths">Array of strings with tags we need to be on</param>
        /// <param name="strings">Array of strings representing the current depths of the doc</param>
        /// <returns>True if the depth is correct</returns>
        protected bool VerifyDepths(string[] depths, params string[] strings)
        {
            // If the given tags are longer than the required tags we know this is wrong
            if (strings.Length > depths.Length) { return false; }
            // Go through all the supported tags
            for (int index = 0; index < depths.Length; index++)
            {
                // verify whether we are still checking required tags
                if (index < strings.Length)
                {
                    // make sure that the string is not empty
                    if (strings[index].IsNullOrEmpty())
                    {
                        // if required also is empty return false, else go on
                        if (depths[index].IsNullOrEmpty()) { return false; }
                    }
                    // Compare the strings
                    else if (!depths[index].Equals(strings[index], StringComparison.InvariantCultureIgnoreCase)) { return false; }
                }
                // we are checking the end of the tags. the string has to be empty
                else if (!depths[index].Equals(string.Empty, StringComparison.InvariantCultureIgnoreCase)) { return false; }
            }
            // Everything went fine
            return true;
        }
        #endregion
    }
}
