/*
 * Reads live setting values from the connected device one entry at a time by walking the shared
 * LiveSettings enumerator of the loaded configuration file. Each successful asynchronous read
 * stores the converted value on the entry, flashes and updates its label, then calls back into the
 * handler for the next entry, so reads form a chain rather than a loop. Entries whose ViewLevel is
 * below the current UserLevel are skipped without a device read. The chain ends on cancellation,
 * on a failed read with a translated message, or when no visible entry exists;
 * ReadLiveSettings_Stop resets the state and the button.
 */
using MiriRio;

namespace WheelchairBuilder
{
    public partial class MainForm
    {
        //**************************************************************************
        // TYPES, ENUMS, FIELDS, and CONSTANTS
        //**************************************************************************

        //**************************************************************************
        // PUBLIC FUNCTIONS and PROPERTIES
        //**************************************************************************

        //**************************************************************************
        // INTERNAL FUNCTIONS
        //**************************************************************************
        private void ReadLiveSettings_HandleSetting()
        {
            // Cancellation is only noticed between reads: a read already in flight still
            // completes, and its callback re-enters here and stops.
            if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingSettings)
            {
                LogHandler.Log("Reading stopped");
                ReadLiveSettings_Stop();
                return;
            }
            // The enumerator's position lives in shared state, so each call advances it by exactly
            // one entry across the asynchronous callbacks.
            if (Program.FileHandler.ConfigurationFileIcs3.LiveSettings.MoveNext())
            {
                var entry = Program.FileHandler.ConfigurationFileIcs3.LiveSettings.Current;
                // Example: with UserLevel 3 and ViewLevel 2 the entry is hidden and skipped by
                // recursing at once, without contacting the device.
                if (Program.UserLevel > entry.ViewLevel)
                {
                    ReadLiveSettings_HandleSetting();
                    return;
                }
                // Success continues the chain from the callback; failure ends it with a message.
                ConnectionHandler
                    .RnetCommunicationHandler
                    .ReadLiveValue((SettingId) entry.Id,
                                   (byte) entry.X,
                                   0,
                                   value =>
                                   {
                                       entry.LiveValueRead = true;
                                       entry.Value = entry.CalculateValueFromReadSetting(value).ToString();
                                       // Entries without a bound label still get their Value
                                       // updated, but nothing is shown.
                                       if (entry.UiLabel != null)
                                       {
                                           Blink(entry.UiLabel);
                                           InvokeSetTextAndBackColor(entry.UiLabel,
                                                                     LorvatixColors.Yellow,
                                                                     $"{entry.DisplayedValue}{entry.Unit}");
                                       }
                                       // Requests the next entry only after this one is stored, so
                                       // at most one read is outstanding.
                                       ReadLiveSettings_HandleSetting();
                                   },
                                   () => { ReadLiveSettings_Stop(TranslationKeys.AttemptToReadFromIcsFailed.Translate()); });
            }
            else
            {
                // At the end of the list the enumerator is rewound and reading starts again from
                // the first setting, so values keep refreshing. If the list is empty or every
                // entry is hidden, reading stops.
                Program.FileHandler.ConfigurationFileIcs3.LiveSettings.Reset();
                // The scan stops at the first visible entry.
                var anyVisible = false;
                while (!anyVisible && Program.FileHandler.ConfigurationFileIcs3.LiveSettings.MoveNext())
                    anyVisible = !(Program.UserLevel > Program.FileHandler.ConfigurationFileIcs3.LiveSettings.Current.ViewLevel);
                // The scan moved the enumerator, so it is rewound again so the next pass starts at
                // the first entry.
                Program.FileHandler.ConfigurationFileIcs3.LiveSettings.Reset();
                if (!anyVisible)
                {
                    ReadLiveSettings_Stop();
                    return;
                }
                ReadLiveSettings_HandleSetting();
            }
        }

        /// <summary>
        /// With the default empty failure text the reading stops silently.
        /// </summary>
        private void ReadLiveSettings_Stop(string failure = "")
        {
            _readLiveValueState = ReadLiveValuesStates.NotReading;
            InvokeSetTextAndToolTip(_settingsButtonReadLiveValues,
                                    TranslationKeys.ReadLiveValues,
                                    TranslationKeys.ReadLiveValueSettings);
            // Only non-empty failure text produces a message to the user.
            if (failure.IsNotNullOrEmpty())
                ShowMessage(failure);
        }

        //**************************************************************************
        // EVENTS, DELEGATES, and CALLBACK FUNCTIONS
        //**************************************************************************
    }
}
