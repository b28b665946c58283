/*
 * Reads a wheelchair's stored settings into the loaded configuration files and starts live-value
 * reading, using chains of asynchronous calls. In each chain, every success callback starts the
 * next step and every failure callback ends the chain. For an ICS3 chair the chain checks or
 * writes the serial number, then checks that settings were downloaded and that seat and chassis
 * types match the configuration file. It then reads the firmware revision and history, walks the
 * SettingsToRead and then the Parameters enumerators one request at a time, and leaves
 * configuration mode before reloading. For ICS4 it reads the status info and then one block of
 * parameters covering the defined IDs. Live reading is driven by a button whose
 * _readLiveValueState decides whether a click starts, cancels or asks to stop.
 */
namespace WheelchairBuilder {
  using MiriRio;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Windows.Forms;

  public partial class MainForm : LorvatixMainForm {
    #region ReadSettings - ICS3
    /// <summary>
    /// Entry point of the ICS3 read chain. Every branch ends in
    /// ReadSettings_Ics3_HandleWheelchairSerialNumber_Continue, so an invalid or refused serial
    /// number never stops the read by itself. form, both actions and reloadScreens are passed
    /// unchanged down every later step.
    /// </summary>
    private void ReadSettings_Ics3_HandleWheelchairSerialNumber(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed, bool reloadScreens, string serialNumber) {
      long serial;
      // Valid only when the text parses as a long and the global settings accept the number; a
      // non-numeric string gives false without IsValidSerialNumber being called, because &&
      // short-circuits.
      var validSerial = long.TryParse(serialNumber, out serial) && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(serial);
      // Set label as valid or invalid (but most of the times valid)
      InvokeSetTextBackColorAndIsEnabled(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, true, serialNumber);
      if (validSerial) {
        ReadSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, reloadScreens);
        return;
      }

      // Provided serial number on command line
      if (Program.ProvidedSerialNumber > 0) {
        // A start-up serial number above zero is written to the chair, and the label turns green
        // only once the write has completed. The chain resumes inside that callback, so nothing
        // more is read before the write finishes.
        ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(Program.ProvidedSerialNumber.ToString(), () => {
          InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, LorvatixColors.Green, Program.ProvidedSerialNumber.ToString());
          ReadSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, reloadScreens);
        });
        return;
      }

      // Ask user for serial number
      DialogResults.Generic<long> input = new DialogResults.Generic<long>(0);
      // The dialog fills input.Value; the extra flag is true only on a development or
      // co-development PC. If the dialog does not return OK, nothing is written and the label
      // keeps the red colour set above.
      var dialogResult = InvokeShowDialog(new LorvatixWheelchairSerialNumberForm(this, input, (EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc)));
      if (dialogResult == DialogResult.OK) {
        ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(input.Value.ToString(), () => {
          // The entered number is checked only after the write, and only to pick the label colour;
          // the chain continues whether it is valid or not.
          validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
          InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());
          ReadSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, reloadScreens);
        });
        return;
      }

      // Handle the rest
      ReadSettings_Ics3_HandleWheelchairSerialNumber_Continue(form, actionSucceeded, actionFailed, reloadScreens);
    }

    /// <summary>
    /// Adds one to progress and asks whether settings were downloaded. From here on, each failure
    /// callback shows the generic could-not-read message with actionFailed, which ends the chain.
    /// </summary>
    private void ReadSettings_Ics3_HandleWheelchairSerialNumber_Continue(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed, bool reloadScreens) {
      form.Progress += 1;
      ConnectionHandler.RnetCommunicationHandler.ReadSettingsDownloaded(
        (settingsDownloaded) => {
          ReadSettings_Ics3_HandleSettingsDownloaded(form, actionSucceeded, actionFailed, settingsDownloaded, reloadScreens);
        },
        () => {
          ShowMessage(form, TranslationKeys.generic_couldnt_read_from_the_wheelchair, actionFailed);
        }
      );
    }

    private void ReadSettings_Ics3_HandleSettingsDownloaded(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed, ushort settingsDownloaded, bool reloadScreens) {
      form.Progress += 1;
      // A flag of zero means the chair holds no written settings, so reading stops before any type
      // checks; any non-zero value continues.
      if (settingsDownloaded == 0) {
        LogHandler.Log("Settings not yet written");
        ShowMessage(form, TranslationKeys.settings_not_written.Translate(), actionFailed);
        return;
      }
      ConnectionHandler.RnetCommunicationHandler.ReadSeatingType((seatingType) => {
        ReadSettings_Ics3_HandleSeatingType(form, actionSucceeded, actionFailed, seatingType, reloadScreens);
      }, () => {
        ShowMessage(form, TranslationKeys.generic_couldnt_read_from_the_wheelchair, actionFailed);
      });
    }

    /// <summary>
    /// The seating type is carried along as a parameter so that both types can be compared together
    /// once the chassis type arrives.
    /// </summary>
    private void ReadSettings_Ics3_HandleSeatingType(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed, ushort seatingType, bool reloadScreens) {
      form.Progress += 1;
      ConnectionHandler.RnetCommunicationHandler.ReadChassisType((chassisType) => {
        ReadSettings_Ics3_HandleChassisType(form, actionSucceeded, actionFailed, seatingType, chassisType, reloadScreens);
      }, () => {
        ShowMessage(form, TranslationKeys.generic_couldnt_read_from_the_wheelchair, actionFailed);
      });
    }

    /// <summary>
    /// Both log lines are written when either type differs, so the log always shows both pairs. The
    /// message lists the wrong-wheelchair text, then seat and chassis each as a translated label, a
    /// name from the global settings and the raw number, for example a seating type of 3 as
    /// "&lt;seat&gt;: &lt;name&gt; (3)". Progress advances only after both types match.
    /// </summary>
    private void ReadSettings_Ics3_HandleChassisType(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed, ushort seatingType, ushort chassisType, bool reloadScreens) {
      // Verify type with config file
      if (Program.FileHandler.ConfigurationFileIcs3.Type.SeatType != seatingType ||
          Program.FileHandler.ConfigurationFileIcs3.Type.ChassisType != chassisType) {
        LogHandler.Log("The config file requires seat type {0}, but the wheelchair has seat type {1}", Program.FileHandler.ConfigurationFileIcs3.Type.SeatType, seatingType);
        LogHandler.Log("The config file requires chassis type {0}, but the wheelchair has chassis type {1}", Program.FileHandler.ConfigurationFileIcs3.Type.ChassisType, chassisType);

        ShowMessage(form, new List<string>() {
          TranslationKeys.wrong_wheelchair.Translate(),
          string.Format("{0}: {1} ({2})", TranslationKeys.seat.Translate(), EnvironmentHandler.GlobalSettings.GetSeatName(seatingType), seatingType),
          string.Format("{0}: {1} ({2})", TranslationKeys.chassis.Translate(), EnvironmentHandler.GlobalSettings.GetChassisName(chassisType), chassisType)
        }, actionFailed);
        return;
      }
      form.Progress += 1;
      ConnectionHandler.RnetCommunicationHandler.ReadFirmwareRevision((version) => {
        ReadSettings_Ics3_HandleFirmwareVersion(form, actionSucceeded, actionFailed, version, reloadScreens);
      }, () => {
        ShowMessage(form, TranslationKeys.generic_couldnt_read_from_the_wheelchair, actionFailed);
      });
    }

    private void ReadSettings_Ics3_HandleFirmwareVersion(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed, ushort firmwareRevision, bool reloadScreens) {
      // An outdated firmware revision is only logged here and reading carries on, unlike the
      // live-value path. The second argument is false.
      if (!Program.FileHandler.ConfigurationFileIcs3.ValidFirmware(firmwareRevision, false)) {
        LogHandler.Log("The master is not up to date, chair: " + firmwareRevision);
      }
      form.Progress += 1;
      ConnectionHandler.RnetCommunicationHandler.ReadHistory(true, (history) => {
        ReadSettings_Ics3_HandleHistory(form, actionSucceeded, actionFailed, history, reloadScreens);
      }, () => {
        ShowMessage(form, TranslationKeys.generic_couldnt_read_from_the_wheelchair, actionFailed);
      });
    }

    /// <summary>
    /// Copies the history strings into HistoryEntries by position: history[i] goes to the first
    /// entry whose Index equals i. With three strings and entries indexed 0 and 2, those entries
    /// get history[0] and history[2], and history[1] is dropped. Entries whose Index is not below
    /// history.Count keep their old values.
    /// </summary>
    private void ReadSettings_Ics3_HandleHistory(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed, List<string> history, bool reloadScreens) {
      var historyEntries = Program.FileHandler.ConfigurationFileIcs3.HistoryEntries;
      for (var index = 0; index < history.Count; index++) {
        var historyEntry = historyEntries.FirstOrDefault(entry => entry.Index == index);
        if (historyEntry != null) {
          historyEntry.Value = history[index];
        }
      }

      form.Progress += 1;
      // SettingsToRead is held by the configuration file and shared between reads, so it must be
      // reset before the walk; otherwise MoveNext would carry on from where an earlier read left
      // it.
      Program.FileHandler.ConfigurationFileIcs3.SettingsToRead.Reset();
      ReadSettings_Ics3_HandleSetting(form, actionSucceeded, actionFailed, reloadScreens);
    }

    /// <summary>
    /// Reads one setting per call and calls itself again from the success callback, so requests go
    /// to the chair strictly one after another, each adding one to progress. When MoveNext returns
    /// false, the parameter walk begins.
    /// </summary>
    private void ReadSettings_Ics3_HandleSetting(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed, bool reloadScreens) {
      if (Program.FileHandler.ConfigurationFileIcs3.SettingsToRead.MoveNext()) {
        var entry = Program.FileHandler.ConfigurationFileIcs3.SettingsToRead.Current;
        // Live-value settings are read using only X, with 0 in place of Y, and are also marked
        // LiveValueRead; the others are read with X and Y. Both keep the raw value in
        // LastReadValue and store the result of CalculateValueFromReadSetting as text in Value.
        if (entry.LiveValue) {
          ConnectionHandler.RnetCommunicationHandler.ReadLiveValue((SettingId)entry.Id, (byte)entry.X, 0, (value) => {
            entry.LiveValueRead = true;
            entry.LastReadValue = value;
            entry.Value = entry.CalculateValueFromReadSetting(value).ToString();
            form.Progress += 1;

            ReadSettings_Ics3_HandleSetting(form, actionSucceeded, actionFailed, reloadScreens);
          }, () => {
            ShowMessage(form, TranslationKeys.generic_couldnt_read_from_the_wheelchair, actionFailed);
          });
          return;
        }

        ConnectionHandler.RnetCommunicationHandler.ReadSettingInt((SettingId)entry.Id, (byte)entry.X, (byte)entry.Y, (value) => {
          entry.LastReadValue = value;
          entry.Value = entry.CalculateValueFromReadSetting(value).ToString();
          form.Progress += 1;

          ReadSettings_Ics3_HandleSetting(form, actionSucceeded, actionFailed, reloadScreens);
        }, () => {
          ShowMessage(form, TranslationKeys.generic_couldnt_read_from_the_wheelchair, actionFailed);
        });
        return;
      }

      // Parameters is reset for the same reason as SettingsToRead.
      Program.FileHandler.ConfigurationFileIcs3.Parameters.Reset();
      ReadSettings_Ics3_HandleParameter(form, actionSucceeded, actionFailed, reloadScreens);
    }

    /// <summary>
    /// Reads the parameter list entry for each function node in turn, addressed by function id,
    /// function type and actuator type each cast to a byte. The result is stored through
    /// ReadSettings_Ics3_HandleParameterListEntry before moving on, and each node adds two to
    /// progress.
    /// </summary>
    private void ReadSettings_Ics3_HandleParameter(LorvatixProgressForm form, Action actionSucceeded, Action actionFailed, bool reloadScreens) {
      if (Program.FileHandler.ConfigurationFileIcs3.Parameters.MoveNext()) {
        var functionNodeToHandle = Program.FileHandler.ConfigurationFileIcs3.Parameters.Current;
        ConnectionHandler.RnetCommunicationHandler.ReadParameterListEntry((byte)functionNodeToHandle.FunctionId, (byte)functionNodeToHandle.FunctionType, (byte)functionNodeToHandle.ActuatorType, (value) => {
          ReadSettings_Ics3_HandleParameterListEntry(functionNodeToHandle, value);
          form.Progress += 2;
          ReadSettings_Ics3_HandleParameter(form, actionSucceeded, actionFailed, reloadScreens);
        }, () => {
          ShowMessage(form, TranslationKeys.generic_couldnt_read_from_the_wheelchair, actionFailed);
        });
        return;
      }

      // After the last parameter the chair leaves configuration mode; only once that write
      // completes is the log written, the progress form closed and the settings reloaded with the
      // caller's reloadScreens flag.
      ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => {
        LogHandler.Log("Read from ICS");
        InvokeCloseAndDispose(form);
        ReadSettings_ReloadSettings(actionSucceeded, reloadScreens);
      });
    }

    /// <summary>
    /// Always keeps the node on functionNodeToHandle. Its values are copied into the configuration
    /// tree only when FunctionId, FunctionType and NodeTypeId are all above zero. Sub-entries are
    /// matched by name regardless of case, and names not listed are left unchanged.
    /// </summary>
    private void ReadSettings_Ics3_HandleParameterListEntry(FunctionNodeToHandle functionNodeToHandle, Node node) {
      functionNodeToHandle.Node = node;
      if (node.FunctionId > 0 && node.FunctionType > 0 && node.NodeTypeId > 0) {
        var parentEntry = functionNodeToHandle.FunctionNode.Entry;
        foreach (var subEntry in parentEntry.SubEntries) {
          switch (subEntry.Name.ToLower()) {
            case "actmin":
              // ActMin, ActMax and ActDefault are shown as signed 16-bit values, so a stored
              // 0xFFFF appears as -1.
              subEntry.Value = ((short)functionNodeToHandle.Node.Settings.ActMin).ToString();
              break;
            case "actmax":
              subEntry.Value = ((short)functionNodeToHandle.Node.Settings.ActMax).ToString();
              break;
            case "actdefault":
              subEntry.Value = ((short)functionNodeToHandle.Node.Settings.ActDefault).ToString();
              break;
            case "actspeedin":
              subEntry.Value = functionNodeToHandle.Node.Settings.ActSpeedIn.ToString();
              break;
            case "actspeedout":
              subEntry.Value = functionNodeToHandle.Node.Settings.ActSpeedOut.ToString();
              break;
            case "acterrorsmask":
              // The errors mask is capped at 0xFFFF, so 0x1FFFF is shown as 65535 while 0x00FF
              // stays 255.
              subEntry.Value = (functionNodeToHandle.Node.Settings.ActErrorsMask <= 0xFFFF ? (int)functionNodeToHandle.Node.Settings.ActErrorsMask : 0xFFFF).ToString();
              break;
            case "parameters":
              // Only node parameters with Index above zero are used, each matched to the sub-entry
              // whose IdOrParameterId equals that index; unmatched ones are skipped.
              foreach (var nodeParameter in functionNodeToHandle.Node.Parameters.Where(p => p.Index > 0)) {
                var subEntryParameter = subEntry.SubEntries.FirstOrDefault(p => p.IdOrParameterId == nodeParameter.Index);
                if (subEntryParameter != null) {
                  // The data is cut to 16 unsigned bits and shown as a signed short only for a
                  // Signed sub-entry, so 0xFFFE becomes -2 when signed and 65534 otherwise. The
                  // same text goes to both the node parameter and the sub-entry.
                  var unsigned = (ushort)nodeParameter.Data;
                  nodeParameter.DataString = subEntryParameter.Signed ? ((short)unsigned).ToString() : unsigned.ToString();
                  subEntryParameter.Value = nodeParameter.DataString;
                }
              }
              break;
          }
        }
      }
    }
    #endregion

    #region ReadSettings - ICS4
    /// <summary>
    /// ICS4 read. It leaves configuration mode, then reads the status info, and stops when the
    /// invalid-parameters error code is present. Otherwise it requests all parameters in one read.
    /// </summary>
    private void ReadSettings_Ics4_ReadStatusInfo(LorvatixDialogResultForm form, Action actionSucceeded, Action actionFailed) {
      ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, () => {
        ConnectionHandler.RnetFtdiHandler.ReadStatusInfo((status) => {
          if (status.ErrorCodes.Any(e => e.Key == 0x2F07)) { // Invalid parameters stored
            ShowMessage(form, "The ICS4 system has invalid parameters. Rewrite the parameters first.", actionFailed);
            return;
          }

          // The requested range spans the smallest to the largest defined ID, including any gaps
          // between definitions.
          var min = EnvironmentHandler.IdSettings.IdDefinitions.Min(id => id.Id);
          var max = EnvironmentHandler.IdSettings.IdDefinitions.Max(id => id.Id);
          LogHandler.Log("Reading ID {0} to {1}", min.ToHexString(true, 2), max.ToHexString(true, 2));
          ConnectionHandler.RnetFtdiHandler.ReadParameters(min, max, (entries) => {
            var settings = Program.FileHandler.ConfigurationFileIcs4.SettingsToReadElements;
            // Entries are handled in order, and the first one that cannot be handled stops the
            // loop and skips the reload. Settings from earlier entries keep the values already
            // set.
            foreach (var entry in entries) {
              if (!ReadSettings_Ics4_HandleEntry(settings, entry)) {
                ShowMessage(form, "One of the settings could not be handled.", actionFailed);
                return;
              }
            }
            LogHandler.Log("Read from ICS");
            InvokeCloseAndDispose(form);
            // ICS4 reads always reload the screens, whereas the ICS3 path passes on its
            // reloadScreens flag.
            ReadSettings_ReloadSettings(actionSucceeded, true);
          }, () => {
            ShowMessage(form, "Could not read settings.", actionFailed);
          });
        }, () => {
          ShowMessage(form, "Could not read status info.", actionFailed);
        });
      });
    }

    /// <summary>
    /// Returns true only when all of these hold: the entry splits into exactly three sub-entries;
    /// the first two give an ID and a type matching an ID definition; the definition's Name matches
    /// a setting's Id; and SetValues accepts the values. The result is also stored on the setting
    /// as ValueRead.
    /// </summary>
    private bool ReadSettings_Ics4_HandleEntry(List<SettingElement> settings, TlvEntry entry) {
      var failed = false;
      var subEntries = entry.Entries(ref failed);
      if (failed || subEntries.Count != 3) {
        return false;
      }

      // Verify if supported
      var settingId = TlvEntry.CreateUnsignedIntValue(subEntries[0]);
      var settingType = TlvEntry.CreateUnsignedIntValue(subEntries[1]);
      var idDefinition = EnvironmentHandler.IdSettings.GetIdDefinition(settingId);
      // A definition whose type differs from the type the chair reports is treated the same as a
      // missing definition.
      if (idDefinition == null || (uint)idDefinition.Type != settingType) {
        LogHandler.Log("No definition found for ID {0} and type {1}", settingId.ToHexString(true, 2), settingType);
        return false;
      }

      // Get setting
      var settingElement = settings.FirstOrDefault(s => s.Id == idDefinition.Name);
      if (settingElement == null) {
        LogHandler.Log("No setting found for ID {0}", idDefinition.Name);
        return false;
      }

      // Set values
      var valueEntry = new SettingElement(idDefinition, entry);
      // A temporary SettingElement built from the definition and the raw entry supplies the values
      // that SetValues copies into the setting found above.
      settingElement.ValueRead = settingElement.SetValues(valueEntry);

      // Return
      return settingElement.ValueRead;
    }
    #endregion

    #region Read Live Settings
    /// <summary>
    /// Each click acts on the current state. From NotReading it starts a read; from ReadingSettings
    /// it only requests cancellation; from ReadingStatus it asks the user to stop; and while
    /// cancelling it does nothing.
    /// </summary>
    private void ReadLiveSettings_ButtonClick() {
      LogHandler.LogNewSection("ReadLiveSettings");
      switch (_readLiveValueState) {
        case ReadLiveValuesStates.NotReading:
          // Live reading needs an ICS3 configuration file and a verified connection; without
          // either, the state stays NotReading.
          if (Program.FileHandler.ConfigurationFileIcs3 == null) {
            LogHandler.Log("No config file loaded");
            return;
          }
          if (!VerifyConnection()) {
            return;
          }
          // The state changes and the button is relabelled before connecting, so a second click
          // during the connection is treated as a cancel request.
          _readLiveValueState = ReadLiveValuesStates.ReadingSettings;
          InvokeSetTextAndToolTip(_settingsButtonReadLiveValues, TranslationKeys.settings_stop_reading_live_values, TranslationKeys.settings_live_values_tooltip);
          // A connection failure stops the read with its message. Once connected, the chair is put
          // into configuration mode and its serial number read; any failure there stops the read
          // with the generic could-not-read text.
          ConnectToPortAndExecuteAction((message) => {
            ReadLiveSettings_Stop(message);
          }, () => {
            ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(true, (modeChanged) => {
              ConnectionHandler.RnetCommunicationHandler.ReadWheelchairSerialNumber((serial) => {
                ReadLiveSettings_HandleWheelchairSerialNumber(serial);
              }, () => {
                ReadLiveSettings_Stop(TranslationKeys.generic_couldnt_read_from_the_wheelchair.Translate());
              });
            }, () => {
              ReadLiveSettings_Stop(TranslationKeys.generic_couldnt_read_from_the_wheelchair.Translate());
            });
          }, true);
          break;
        case ReadLiveValuesStates.ReadingSettings:
          // Cancellation is only recorded here; it takes effect once the chain has left
          // configuration mode.
          _readLiveValueState = ReadLiveValuesStates.CancellingReadingSettings;
          break;
        case ReadLiveValuesStates.ReadingStatus:
          AskForReadLiveValuesStop();
          break;
        case ReadLiveValuesStates.CancellingReadingSettings:
          break;
      }
    }

    /// <summary>
    /// Same serial-number steps as the ICS3 read; every branch ends in
    /// ReadLiveSettings_HandleWheelchairSerialNumber_Continue.
    /// </summary>
    private void ReadLiveSettings_HandleWheelchairSerialNumber(string serialNumber) {
      long serial;
      var validSerial = long.TryParse(serialNumber, out serial) && EnvironmentHandler.GlobalSettings.IsValidSerialNumber(serial);
      // Set label as valid or invalid (but most of the times valid)
      InvokeSetTextBackColorAndIsEnabled(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, true, serialNumber);
      if (validSerial) {
        ReadLiveSettings_HandleWheelchairSerialNumber_Continue();
        return;
      }

      // Provided serial number on command line
      if (Program.ProvidedSerialNumber > 0) {
        // Here the label is not recoloured after the start-up number is written.
        ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(Program.ProvidedSerialNumber.ToString(), ReadLiveSettings_HandleWheelchairSerialNumber_Continue);
        return;
      }

      // Ask user for serial number
      DialogResults.Generic<long> input = new DialogResults.Generic<long>(0);
      var dialogResult = InvokeShowDialog(new LorvatixWheelchairSerialNumberForm(this, input, (EnvironmentHandler.RunningOnDevelopmentPc || EnvironmentHandler.RunningOnCoDevelopmentPc)));
      if (dialogResult == DialogResult.OK) {
        ConnectionHandler.RnetCommunicationHandler.WriteWheelchairSerialNumber(input.Value.ToString(), () => {
          validSerial = EnvironmentHandler.GlobalSettings.IsValidSerialNumber(input.Value);
          InvokeSetTextAndBackColor(_startInfoControlWheelchairSerialNumber.LabelValue, validSerial ? LorvatixColors.Green : LorvatixColors.Red, input.Value.ToString());
          ReadLiveSettings_HandleWheelchairSerialNumber_Continue();
        });
        return;
      }

      // Handle the rest
      ReadLiveSettings_HandleWheelchairSerialNumber_Continue();
    }

    /// <summary>
    /// Live values are read only when the firmware is accepted; ValidFirmware's second argument is
    /// true only when the master update option is UpdateOrDowngradeToRequired. A rejected firmware
    /// stops reading with the requires-specific-version message.
    /// </summary>
    private void ReadLiveSettings_HandleWheelchairSerialNumber_Continue() {
      ConnectionHandler.RnetCommunicationHandler.ReadFirmwareRevision((firmwareRevision) => {
        if (Program.FileHandler.ConfigurationFileIcs3.ValidFirmware(firmwareRevision, (Program.PublicSettings.MasterUpdateOption == UpdateOptions.UpdateOrDowngradeToRequired))) {
          // LiveSettings is reset here, before any live setting is handled.
          Program.FileHandler.ConfigurationFileIcs3.LiveSettings.Reset();
          ConnectionHandler.RnetCommunicationHandler.WriteConfigurationMode(false, (modeChanged) => {
            // A cancel requested by a click during the earlier steps takes effect here: reading
            // stops with an empty message instead of going on to the settings.
            if (_readLiveValueState == ReadLiveValuesStates.CancellingReadingSettings) {
              LogHandler.Log("Reading stopped");
              ReadLiveSettings_Stop("");
              return;
            }
            ReadLiveSettings_HandleSetting();
          }, () => {
            ReadLiveSettings_Stop(TranslationKeys.generic_couldnt_read_from_the_wheelchair.Translate());
          });
          return;
        }
        ReadLiveSettings_Stop(TranslationKeys.readsettings_livevalues_requires_specific_version.Translate());
      }, () => {
        ReadLiveSettings_Stop(TranslationKeys.generic_couldnt_read_from_the_wheelchair.Translate());
      });
    }
    #endregion
  }
}
