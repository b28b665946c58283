/*
 * Holds one parsed sub-file entry as two lists of key/value pair lists, and reads typed views out
 * of them by tag. Each inner list in Requirements is tagged by a "Name" pair, and each inner list
 * in SubValues is tagged by a "SubValueType" pair. GetRequirements and GetSubValues filter on
 * those tags ignoring case, and the public properties call them with a fixed tag. ChassisType and
 * SeatingType go one step further: they take the "Value" pair from the first match and parse it as
 * a ushort.
 */
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
    [ClassName("SubFileEntry")]
    public class SubFileEntry
    {
        public List<List<KeyValuePair<string, string>>> Requirements { get; set; }
        public List<List<KeyValuePair<string, string>>> SubValues { get; set; }

        /// <summary>
        /// Uses only the first requirement named ChassisType and its first "Value" pair. It returns
        /// 0 when either is missing or the text is not a ushort; for example, "70000" and "-1" both
        /// give 0, so 0 cannot be told apart from an absent value.
        /// </summary>
        public ushort ChassisType
        {
            get
            {
                List<List<KeyValuePair<string, string>>> requirements = this.GetRequirements("ChassisType");
                if (requirements.IsNullOrEmpty() || !requirements[0].Any(req => req.Key.Equals("Value", System.StringComparison.InvariantCultureIgnoreCase))) { return (ushort)0; }
                string chassisValue = requirements[0].First(req => req.Key.Equals("Value", System.StringComparison.InvariantCultureIgnoreCase)).Value;
                ushort chassisType = 0;
                if (!ushort.TryParse(chassisValue, out chassisType)) { return (ushort)0; }
                return chassisType;
            }
        }
        /// <summary>
        /// Same lookup and fallback as ChassisType, keyed by the SeatingType requirement.
        /// </summary>
        public ushort SeatingType
        {
            get
            {
                List<List<KeyValuePair<string, string>>> requirements = this.GetRequirements("SeatingType");
                if (requirements.IsNullOrEmpty() || !requirements[0].Any(req => req.Key.Equals("Value", System.StringComparison.InvariantCultureIgnoreCase))) { return (ushort)0; }
                string seatingValue = requirements[0].First(req => req.Key.Equals("Value", System.StringComparison.InvariantCultureIgnoreCase)).Value;
                ushort seatingType = 0;
                if (!ushort.TryParse(seatingValue, out seatingType)) { return (ushort)0; }
                return seatingType;
            }
        }
        /// <summary>
        /// Each of these properties builds a new filtered list on every read. The inner lists are
        /// the ones stored in Requirements or SubValues, so editing them changes this entry.
        /// </summary>
        public List<List<KeyValuePair<string, string>>> GeneralRequirements { get { return this.GetRequirements("Require"); } }
        public List<List<KeyValuePair<string, string>>> FirmwareRequirements { get { return this.GetRequirements("Firmware"); } }
        public List<List<KeyValuePair<string, string>>> ModelRequirements { get { return this.GetRequirements("Model"); } }
        public List<List<KeyValuePair<string, string>>> UiRequirements { get { return this.GetRequirements("UI"); } }
        public List<List<KeyValuePair<string, string>>> Parameters { get { return this.GetSubValues("Parameter"); } }
        public List<List<KeyValuePair<string, string>>> LinParameters { get { return this.GetSubValues("LINParameter"); } }
        public List<List<KeyValuePair<string, string>>> JsmIcons { get { return this.GetSubValues("JSMIcon"); } }

        public SubFileEntry()
        {
            Requirements = new List<List<KeyValuePair<string, string>>>();
            SubValues = new List<List<KeyValuePair<string, string>>>();
        }

        /// <summary>
        /// Returns every requirement list that has a "Name" pair equal to name, ignoring case, in
        /// stored order; an empty list when nothing matches.
        /// </summary>
        private List<List<KeyValuePair<string, string>>> GetRequirements(string name)
        {
            List<List<KeyValuePair<string, string>>> results = new List<List<KeyValuePair<string, string>>>();
            foreach (List<KeyValuePair<string, string>> requirement in this.Requirements)
            {
                if (requirement.Any(req => req.Key.Equals("Name", System.StringComparison.InvariantCultureIgnoreCase) && req.Value.Equals(name, System.StringComparison.InvariantCultureIgnoreCase))) { results.Add(requirement); }
            }
            return results;
        }

        private List<List<KeyValuePair<string, string>>> GetSubValues(string name)
        {
            List<List<KeyValuePair<string, string>>> results = new List<List<KeyValuePair<string, string>>>();
            foreach (List<KeyValuePair<string, string>> subValue in this.SubValues)
            {
                if (subValue.Any(sv => sv.Key.Equals("SubValueType", System.StringComparison.InvariantCultureIgnoreCase) && sv.Value.Equals(name, System.StringComparison.InvariantCultureIgnoreCase))) { results.Add(subValue); }
            }
            return results;
        }

        public override string ToString()
        {
            // Counts every stored list, not only those tagged Parameter.
            return string.Format("{0} requirements and {1} parameters", Requirements.Count, SubValues.Count);
        }
    }
}
