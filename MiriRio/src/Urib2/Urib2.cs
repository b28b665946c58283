/*
 * Drives a test-interface board over an FTDI port by exchanging checksummed TLV packets, and
 * records the outcome of each step in a shared test-result object. Each public operation checks
 * that TlvHandler and an open Ftdi port exist, sets the handler's timeout, and sends a request
 * from one of the private builders. It then handles the reply in one callback and a missing reply
 * in another. Replies must hold exactly two top-level entries: a composite whose first child
 * echoes the request's command number, followed by a checksum. Most operations report through
 * AddTestResult, which writes to whichever of PcbTestResult or AssemblyTestResult is set. Success
 * continuations are called only on the success paths, so a failure ends the caller's chain of
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MiriRio.Urib2 {
    /// <summary>
    /// All members are static, so the port handles, the abort flag and the current result object
    /// are shared by every caller. They must be assigned before any operation is used.
    /// </summary>
    public class Urib2 {
        /// <summary>
        /// The enum value, cast to uint, is sent as the register number in read and write requests,
        /// so SerialUrib2 goes out as 0 and SerialApplication as 3. Reordering these members
        /// changes what reaches the device.
        /// </summary>
        public enum EepromRegisters {
            SerialUrib2,
            GeneralTestFlag,
            ApplicationTestFlag,
            SerialApplication
        }

        /// <summary>
        /// The position of each member is the configuration code sent with a pin request, from
        /// OutputLow = 0 to Usb = 9, so the order is part of the wire format.
        /// </summary>
        public enum PinConfigurations {
            OutputLow,
            OutputHigh,
            InputFloating,
            InputPullUp,
            InputAdc,
            Uart,
            I2C,
            Spi,
            Can,
            Usb
        }

        /// <summary>
        /// Port pins are numbered without gaps, 16 per port: PA0 = 0, PB0 = 16, PC0 = 32 and PE15 =
        /// 79. The cast to uint in the request builders sends these numbers directly.
        /// </summary>
        public enum Pins {
            PA0, PA1, PA2, PA3, PA4, PA5, PA6, PA7, PA8, PA9, PA10, PA11, PA12, PA13, PA14, PA15,
            PB0, PB1, PB2, PB3, PB4, PB5, PB6, PB7, PB8, PB9, PB10, PB11, PB12, PB13, PB14, PB15,
            PC0, PC1, PC2, PC3, PC4, PC5, PC6, PC7, PC8, PC9, PC10, PC11, PC12, PC13, PC14, PC15,
            PD0, PD1, PD2, PD3, PD4, PD5, PD6, PD7, PD8, PD9, PD10, PD11, PD12, PD13, PD14, PD15,
            PE0, PE1, PE2, PE3, PE4, PE5, PE6, PE7, PE8, PE9, PE10, PE11, PE12, PE13, PE14, PE15,
            /// <summary>
            /// The non-port entries jump to 128 and up instead of following on from PE15, so their
            /// explicit values are what go on the wire.
            /// </summary>
            TempSensor = 128,
            VrefInt = 129,
            Vbat = 130,
            Undefined = 255
        }

        /// <summary>
        /// The member's value is sent as the test selector and must be echoed back in the reply.
        /// RunSelfTest also adds one to it to get the recorded test id, so Test0_Rom is recorded as
        /// test 1 and Test3_Rtc as test 4.
        /// </summary>
        public enum SelfTests {
            Test0_Rom,
            Test1_Adc,
            Test2_Rnet,
            Test3_Rtc
        }

        private static PcbTestResult _pcbTestResult;
        /// <summary>
        /// Setting a non-null PCB result clears the assembly result, so at most one of the two is
        /// active. AddTestResult and its null-conditional calls then write only to that one.
        /// Assigning null leaves the other result unchanged.
        /// </summary>
        public static PcbTestResult PcbTestResult {
            get { return _pcbTestResult; }
            set {
                _pcbTestResult = value;
                if (value != null) {
                    _assemblyTestResult = null;
                }
            }
        }

        private static AssemblyTestResult _assemblyTestResult;
        /// <summary>
        /// This mirrors PcbTestResult: a non-null assignment clears the PCB result, so later test
        /// entries and saves go only to the assembly result.
        /// </summary>
        public static AssemblyTestResult AssemblyTestResult {
            get { return _assemblyTestResult; }
            set {
                _assemblyTestResult = value;
                if (value != null) {
                    _pcbTestResult = null;
                }
            }
        }

        /// <summary>
        /// Every public operation checks that this is non-null and IsOpen before sending, and fails
        /// with "Port not open" otherwise.
        /// </summary>
        public static FtdiDeviceHandler Ftdi { get; set; }
        /// <summary>
        /// This is the single channel every request goes through. Each operation sets its timeout
        /// right before sending, because a value left by an earlier call would otherwise still
        /// apply.
        /// </summary>
        public static TlvFtdiHandler TlvHandler { get; set; }
        /// <summary>
        /// Checked only by operations that receive a progress form. The first check that sees it
        /// true resets it to false and records an "Aborted" result, so one abort stops one step.
        /// </summary>
        public static bool TestAborted { get; set; }

        #region Private functions
        /// <summary>
        /// Each builder follows the same layout: a context-specific composite TLV with tag 0,
        /// containing the command number (0 here) and its parameters, then a separate unsigned-int
        /// TLV holding GetIcs4PacketChecksum over the composite's encoded bytes. The reply handlers
        /// expect the same two-part shape back.
        /// </summary>
        private static List<byte> GetTestModeRequest(bool testMode) {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(0);
            // The flag goes out as 1 to enter test mode and 0 to leave it.
            TlvEntry testModeTlv = TlvEntry.CreateUnsignedIntTlv((uint)(testMode ? 1 : 0));
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes().Concat(testModeTlv.ToBytes()).ToList());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        /// <summary>
        /// Command 1 carries the test selector, and RunSelfTest checks that the reply echoes both
        /// values.
        /// </summary>
        private static List<byte> GetSelfTestRequest(SelfTests test) {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(1);
            TlvEntry testTypeTlv = TlvEntry.CreateUnsignedIntTlv((uint)test);
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes().Concat(testTypeTlv.ToBytes()).ToList());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        /// <summary>
        /// Command 2 applies one configuration to every pin in the list; each pin becomes one
        /// element of an unsigned-int sequence TLV.
        /// </summary>
        private static List<byte> GetConfigurePinsRequest(PinConfigurations configuration, List<Pins> pins) {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(2);
            TlvEntry configurationTlv = TlvEntry.CreateUnsignedIntTlv((uint)configuration);
            TlvEntry pinsTlv = TlvEntry.CreateUnsignedIntSequenceTlv(pins.Select(p => (uint)p).ToArray());
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes().Concat(configurationTlv.ToBytes()).Concat(pinsTlv.ToBytes()).ToList());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        /// <summary>
        /// Command 3 takes a single pin number. GetDigitalLevel accepts only 0 or 1 as the reading
        /// in the reply.
        /// </summary>
        private static List<byte> GetDigitalLevelRequest(Pins pin) {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(3);
            TlvEntry pinTlv = TlvEntry.CreateUnsignedIntTlv((uint)pin);
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes().Concat(pinTlv.ToBytes()).ToList());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        /// <summary>
        /// Command 4 takes a single pin number. The reply carries a nested list of readings, which
        /// GetAnalogueLevel requires to have exactly ten entries.
        /// </summary>
        private static List<byte> GetAnalogueLevelRequest(Pins pin) {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(4);
            TlvEntry pinTlv = TlvEntry.CreateUnsignedIntTlv((uint)pin);
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes().Concat(pinTlv.ToBytes()).ToList());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        /// <summary>
        /// Command 5 sends the register number followed by the 32-bit value to store.
        /// </summary>
        private static List<byte> GetWriteEepromRequest(EepromRegisters register, uint value) {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(5);
            TlvEntry registerTlv = TlvEntry.CreateUnsignedIntTlv((uint)register);
            TlvEntry valueTlv = TlvEntry.CreateUnsignedIntTlv(value);
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes().Concat(registerTlv.ToBytes()).Concat(valueTlv.ToBytes()).ToList());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        /// <summary>
        /// Command 6 sends only the register number. The reply carries status and value, which
        /// ReadEeprom checks.
        /// </summary>
        private static List<byte> GetReadEepromRequest(EepromRegisters register) {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(6);
            TlvEntry registerTlv = TlvEntry.CreateUnsignedIntTlv((uint)register);
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes().Concat(registerTlv.ToBytes()).ToList());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        /// <summary>
        /// Command 7 sends the slave address, the start address and then the data bytes as one
        /// sequence TLV, so the whole write goes out in a single packet.
        /// </summary>
        private static List<byte> GetWriteI2CRequest(byte slaveAddress, byte startAddress, List<byte> bytes) {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(7);
            TlvEntry slaveAddressTlv = TlvEntry.CreateUnsignedIntTlv(slaveAddress);
            TlvEntry startAddressTlv = TlvEntry.CreateUnsignedIntTlv(startAddress);
            TlvEntry bytesTlv = TlvEntry.CreateUnsignedIntSequenceTlv(bytes.ToArray());
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes().Concat(slaveAddressTlv.ToBytes()).Concat(startAddressTlv.ToBytes()).Concat(bytesTlv.ToBytes()).ToList());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        /// <summary>
        /// Command 8 asks for a count of bytes starting at startAddress. ReadI2C does not compare
        /// this count with the number of values returned.
        /// </summary>
        private static List<byte> GetReadI2CRequest(byte slaveAddress, byte startAddress, uint amount) {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(8);
            TlvEntry slaveAddressTlv = TlvEntry.CreateUnsignedIntTlv(slaveAddress);
            TlvEntry startAddressTlv = TlvEntry.CreateUnsignedIntTlv(startAddress);
            TlvEntry amountTlv = TlvEntry.CreateUnsignedIntTlv(amount);
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes().Concat(slaveAddressTlv.ToBytes()).Concat(startAddressTlv.ToBytes()).Concat(amountTlv.ToBytes()).ToList());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        #endregion

        #region Public functions
        /// <summary>
        /// This is the common sink for outcomes. It always logs result, and then does up to three
        /// things chosen by the flags. With add set, it records the entry on the active result
        /// object. With save set, it persists that result, and shows a prompt through mainForm if
        /// the save reports no connection. Finally, it shows message if there is one, or else
        /// closes the form. Success paths pass a null form with save false, which records without
        /// closing the form, so a running sequence stays open.
        /// </summary>
        public static void AddTestResult(LorvatixMainForm mainForm, 
            LorvatixProgressForm form, bool add, bool save, uint id, 
            bool passed, string result, string info, string message) {
            LogHandler.Log(result);
            if (add) {
                // Only one of the two results can be non-null, because the property setters clear
                // each other, so the entry is written once.
                PcbTestResult?.AddTest(id, result, passed, info);
                AssemblyTestResult?.AddTest(id , result, passed, info);
            }
            if (save) {
                // The callback runs only when the save finds no connection. It both logs and
                // prompts the operator, so the problem is seen on screen as well as in the log.
                PcbTestResult?.Save(() => {
                    LogHandler.Log("No internet connection");
                    mainForm.ShowMessage("Fix your internet connection before proceeding!");
                }, true);
                AssemblyTestResult?.Save(() => {
                    LogHandler.Log("No internet connection");
                    mainForm.ShowMessage("Fix your internet connection before proceeding!");
                }, true);
            }
            // A non-empty message is shown on the form. Otherwise the form, if given, is closed
            // and disposed, so a failed step without a message still ends the progress dialog.
            if (message.IsNotNullOrEmpty()) {
                mainForm.ShowMessage(form, message);
            } else {
                if (form != null)
                    mainForm.InvokeCloseAndDispose(form);
            }
        }
        /// <summary>
        /// Sends command 0 to switch the board in or out of test mode. The reply counts as success
        /// only when its composite has exactly two children, both 0: the echoed command number and
        /// a zero status. The three failure paths (bad frame, bad content, no reply) all log,
        /// optionally show a message, and call failed. Unlike the test operations, this records
        /// nothing in a test result.
        /// </summary>
        public static void SetTestMode(LorvatixMainForm mainForm, LorvatixProgressForm form, bool testMode, Action success, Action failed = null, bool showMessages = true) {
            LogHandler.LogNewSection(testMode ? "Entering test mode..." : "Leaving test mode...");
            // failed has a default of null and is passed to Execute as is on every failure path.
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                LogHandler.Log("Port not open.");
                if (showMessages)
                    mainForm.ShowMessage(form, "Could not connect to URIB2.");
                failed.Execute();
                return;
            }
            TlvHandler.SetTimeout(0);
            TlvHandler.Send(new PacketTlv(GetTestModeRequest(testMode), entries => {
                // The reply must hold just the composite and its checksum, and the checksum is
                // checked before any content is read.
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    LogHandler.Log("Could not {0} test mode", testMode ? "enter" : "leave");
                    if (showMessages)
                        mainForm.ShowMessage(form, new List<string>() { string.Format("Could not {0} test mode.", testMode ? "enter" : "leave") });
                    failed.Execute();
                    return;
                }
                var error = false;
                // Entries unpacks the composite's children and sets error if they cannot be
                // decoded. Every check that follows tests error first, so the list is used only
                // when it is valid.
                var dataList = entries[0].Entries(ref error);
                if (error || dataList.Count != 2 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 0 || TlvEntry.CreateUnsignedIntValue(dataList[1]) != 0) {
                    LogHandler.Log("Could not {0} test mode", testMode ? "enter" : "leave");
                    if (showMessages)
                        mainForm.ShowMessage(form, new List<string>() { string.Format("Could not {0} test mode.", testMode ? "enter" : "leave") });
                    failed.Execute();
                    return;
                }
                LogHandler.Log("Test mode {0}", testMode ? "entered" : "left");
                success.Execute();
            }, () => {
                LogHandler.Log("Could not {0} test mode", testMode ? "enter" : "leave");
                if (showMessages)
                    mainForm.ShowMessage(form, new List<string>() { string.Format("Could not {0} test mode.", testMode ? "enter" : "leave") });
                failed.Execute();
            }));
        }
        /// <summary>
        /// Runs one self test and writes the outcome to label and to the result record under id +
        /// 1. A valid reply has four children: command 1, the echoed test id, a flag, and a nested
        /// list of exactly ten values. The test passes only if all ten are zero. Framing errors and
        /// missing replies save the result, close the form and do not call success. A non-zero flag
        /// or a completed measurement, pass or fail, records without saving and calls success, so
        /// the caller's sequence continues.
        /// </summary>
        public static void RunSelfTest(LorvatixMainForm mainForm, LorvatixProgressForm form, LorvatixLabel label, SelfTests id, int timeout, bool logResult, Action success, bool retry = false) {
            LogHandler.LogNewSection("Self test {0}", id);
            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Yellow, TranslationKeys.Progress_PleaseWait);
            // Example: SelfTests.Test2_Rnet (2) is recorded as test 3.
            var testIndex = (uint)id + 1;
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainForm, form, logResult, logResult, testIndex, false, "Port not open", "", "Could not connect to URIB2.");
                return;
            }
            // Abort is checked before sending, so a test already sent still finishes. The flag is
            // cleared here so the next sequence starts clean.
            if (form != null && TestAborted) {
                TestAborted = false;
                mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Aborted);
                AddTestResult(mainForm, form, logResult, logResult, testIndex, false, "Aborted", "", "");
                return;
            }
            // The start time is taken just before sending, so the logged duration covers the wait
            // for the reply under this test's own timeout.
            var start = DateTime.Now;
            TlvHandler.SetTimeout(timeout);
            TlvHandler.Send(new PacketTlv(GetSelfTestRequest(id), entries => {
                var now = DateTime.Now;
                LogHandler.Log("Self test took {0}ms", now.Subtract(start).TotalMilliseconds);
                // Progress moves by one whether the reply is good or bad, and the no-reply
                // callback does the same, so each self test adds exactly one step.
                if (form != null)
                    form.Progress += 1;
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainForm, form, logResult, logResult, testIndex, false, "Invalid response 1", "", "");
                    return;
                }
                var error = false;
                var dataList = entries[0].Entries(ref error);
                // The second child must equal the requested test, so a reply meant for a different
                // test is rejected as "Invalid response 2".
                if (error || dataList.Count != 4 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 1 || TlvEntry.CreateUnsignedIntValue(dataList[1]) != (uint) id) {
                    mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainForm, form, logResult, logResult, testIndex, false, "Invalid response 2", "", "");
                    return;
                }
                var success_ = TlvEntry.CreateUnsignedIntValue(dataList[2]);
                // A non-zero flag means the device could not give results. This is recorded as a
                // failure with a null form and no save, and success is still called, so the
                // sequence continues rather than stopping.
                if (success_ != 0) {
                    mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Failed);
                    AddTestResult(mainForm, null, logResult, false, testIndex, false, string.Format("Successflag: {0}", success_), "", "");
                    success.Execute();
                    return;
                }
                // The fourth child is itself a composite. Its children are the ten result values,
                // and it is unpacked with the same error flag.
                var resultsList = dataList[3].Entries(ref error);
                if (error) {
                    mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainForm, form, logResult, logResult, testIndex, false, "Invalid response 3", "", "");
                    return;
                }
                if (resultsList.Count != 10) {
                    mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainForm, form, logResult, logResult, testIndex, false, "Invalid response 4", "", "");
                    return;
                }
                var resultValueList = resultsList.Select(TlvEntry.CreateUnsignedIntValue).ToList();
                // Pass means every value is zero. For example, ten zeros pass, while a single 3
                // anywhere fails.
                var passed = resultValueList.All(uintValue => uintValue == 0);
                // For the R-Net test, a failed result is read as a status code taken from the
                // first value, and the label shows that status instead of an average. The recorded
                // result still uses passed, which is false on this path even when the label shows
                // "Running" in green.
                if (!passed && id == SelfTests.Test2_Rnet) {
                    var status = resultValueList[0];
                    switch (status) {
                        case 0:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Green, "Running");
                            break;
                        case 1:
                            // Status 1 gets one retry. The first time, it prompts the operator and
                            // calls this method again with retry true, and returns so this reply
                            // records nothing. A second status 1 just shows "Powered off".
                            if (retry) {
                                mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Powered off");
                            } else {
                                LogHandler.Log(resultValueList.ToUintString());
                                mainForm.ShowMessage("Make sure R-Net is powered on and configured before proceeding!");
                                // The recursive call reuses the same form, label and continuation,
                                // so the retry's own reply decides what is recorded and calls
                                // success.
                                RunSelfTest(mainForm, form, label, id, timeout, logResult, success, true);
                                return;
                            }
                            break;
                        case 2:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Test in progress");
                            break;
                        case 3:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Hardware failure");
                            break;
                        case 4:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Pre-armed");
                            break;
                        case 5:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Sleeping");
                            break;
                        case 6:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Bus off");
                            break;
                        case 7:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Isolated");
                            break;
                        case 8:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Disarmed");
                            break;
                        case 9:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Cable error");
                            break;
                        default:
                            mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, "Unknown error");
                            break;
                    }
                } else {
                    // On a pass the label shows the translated "passed" text. On a failure it
                    // shows the Average of the ten values, so for example nine zeros and one 10
                    // shows what Average returns for them.
                    mainForm.InvokeSetTextAndBackColor(label, passed ? LorvatixColors.Green : LorvatixColors.Red, passed ? TranslationKeys.Labels_Passed.Translate() : resultValueList.Average().ToString());
                }
                // The ten values are stored in the result text. The form is null and save is
                // false, so the result is recorded without closing the dialog, and success then
                // continues the sequence.
                AddTestResult(mainForm, null, logResult, false, testIndex, passed, resultValueList.ToUintString(), "", "");
                success.Execute();
            }, () => {
                if (form != null)
                    form.Progress += 1;
                mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainForm, form, logResult, logResult, testIndex, false, "No response", "", "");
            }));
        }
        /// <summary>
        /// Applies one configuration to the listed pins with command 2. Success needs exactly two
        /// children: the echoed 2 and a zero status. Each failure path marks label red, saves a
        /// result under the caller's id naming the pins and the configuration, and shows a fixed
        /// message. Success only calls the continuation and records nothing.
        /// </summary>
        public static void ConfigurePins(LorvatixMainForm mainForm, LorvatixProgressForm form, LorvatixLabel label, 
            bool logResult, uint id, PinConfigurations configuration, List<Pins> pins, Action success) {
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainForm, form, logResult, logResult, id, false, "Port not open", "", "Could not connect to URIB2.");
                return;
            }
            TlvHandler.SetTimeout(0);
            TlvHandler.Send(new PacketTlv(GetConfigurePinsRequest(configuration, pins), entries => {
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainForm, form, logResult, logResult, id, false, string.Format("Could not configure pins {0} as {1}", pins.ToEnumString(), configuration), "", "Could not configure the URIB2 pins.");
                    return;
                }
                var error = false;
                var dataList = entries[0].Entries(ref error);
                // Here the second child is a status, and any non-zero value rejects the
                // configuration.
                if (error || dataList.Count != 2 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 2 || TlvEntry.CreateUnsignedIntValue(dataList[1]) != 0) {
                    mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainForm, form, logResult, logResult, id, false, string.Format("Could not configure pins {0} as {1}", pins.ToEnumString(), configuration), "", "Could not configure the URIB2 pins.");
                    return;
                }
                success.Execute();
            }, () => {
                mainForm.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainForm, form, logResult, logResult, id, false, string.Format("Could not configure pins {0} as {1}", pins.ToEnumString(), configuration), "", "Could not configure the URIB2 pins.");
            }));
        }
        /// <summary>
        /// Writes one register with command 5 and reports only through the callbacks, without
        /// touching any form or test result. It allows 5000 for the reply, more than the other
        /// operations here. After a good reply it waits one second before calling success, so a
        /// read made from the continuation comes after the write.
        /// </summary>
        public static void WriteEeprom(EepromRegisters register, uint value, Action success, Action failed) {
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                LogHandler.Log("Port not open.");
                failed.Execute();
                return;
            }
            // The value stays set on the shared handler until the next operation sets its own.
            TlvHandler.SetTimeout(5000);
            TlvHandler.Send(new PacketTlv(GetWriteEepromRequest(register, value), entries => {
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    // The numbers 1, 2 and 3 at the start of the failure logs show which check
                    // failed: the frame, the content, or a missing reply.
                    LogHandler.Log("1 Could not write eeprom register {0}", register);
                    failed.Execute();
                    return;
                }
                var error = false;
                var dataList = entries[0].Entries(ref error);
                if (error || dataList.Count != 2 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 5 || TlvEntry.CreateUnsignedIntValue(dataList[1]) != 0) {
                    // The decoded children are logged only when decoding succeeded and the child
                    // exists; otherwise "-" is logged. For example, a one-child reply logs its
                    // command number and then "-".
                    LogHandler.Log("2 Could not write eeprom register {0}, {1}, {2}, {3}", register, error, !error && dataList.Count > 0 ? TlvEntry.CreateUnsignedIntValue(dataList[0]).ToString() : "-", !error && dataList.Count > 1 ? TlvEntry.CreateUnsignedIntValue(dataList[1]).ToString() : "-");
                    failed.Execute();
                    return;
                }
                LogHandler.Log("Eeprom register {0} written to {1}", register, value);
                // Eeprom write can take a while...
                Thread.Sleep(1000);
                success.Execute();
            }, () => {
                LogHandler.Log("3 Could not write eeprom register {0}", register);
                failed.Execute();
            }));
        }
        /// <summary>
        /// Reads one register with command 6. The reply must have three children: the echoed 6, a
        /// zero status, and the stored value, which is passed to success. All failures only log and
        /// call failed.
        /// </summary>
        public static void ReadEeprom(EepromRegisters register, Action<uint> success, Action failed) {
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                LogHandler.Log("Port not open.");
                failed.Execute();
                return;
            }
            TlvHandler.SetTimeout(0);
            TlvHandler.Send(new PacketTlv(GetReadEepromRequest(register), entries => {
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    LogHandler.Log("Could not read eeprom register {0}", register);
                    failed.Execute();
                    return;
                }
                var error = false;
                var dataList = entries[0].Entries(ref error);
                // Exactly three children are required, so the value can be read from the third
                // without a further bounds check.
                if (error || dataList.Count != 3 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 6 || TlvEntry.CreateUnsignedIntValue(dataList[1]) != 0) {
                    LogHandler.Log("Could not read eeprom register {0}", register);
                    failed.Execute();
                    return;
                }
                var value = TlvEntry.CreateUnsignedIntValue(dataList[2]);
                LogHandler.Log("Eeprom register {0} read as {1}", register, value);
                success.Execute(value);
            }, () => {
                LogHandler.Log("Could not read eeprom register {0}", register);
                failed.Execute();
            }));
        }
        /// <summary>
        /// Sends a write with command 7. Success needs the echoed 7 and a zero status, and then
        /// calls the continuation without recording anything. Failures mark label red and save a
        /// result under id with a distinct "Invalid response" number, using the same pattern as the
        /// other test operations.
        /// </summary>
        public static void WriteI2C(LorvatixMainForm mainform, LorvatixProgressForm form, LorvatixLabel label, bool logResult, uint id, byte slaveAddress, byte startAddress, List<byte> bytes, Action success) {
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainform, form, logResult, logResult, id, false, "Port not open", "", "Could not connect to URIB2.");
                return;
            }
            TlvHandler.SetTimeout(0);
            TlvHandler.Send(new PacketTlv(GetWriteI2CRequest(slaveAddress, startAddress, bytes), entries => {
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, "Invalid response 1", "", "Could not write to I2C");
                    return;
                }
                var error = false;
                var dataList = entries[0].Entries(ref error);
                // The device's status is the only sign that the bytes were written; no data is
                // read back here.
                if (error || dataList.Count != 2 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 7 || TlvEntry.CreateUnsignedIntValue(dataList[1]) != 0) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, "Invalid response 2", "", "Could not write to I2C");
                    return;
                }
                success.Execute();
            }, () => {
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainform, form, logResult, logResult, id, false, "No response", "", "Could not write to I2C");
            }));
        }
        /// <summary>
        /// Requests amount bytes with command 8. The reply has three children: the echoed 8, a zero
        /// status, and a nested list whose values become the bytes passed to success.
        /// </summary>
        public static void ReadI2C(LorvatixMainForm mainform, LorvatixProgressForm form, LorvatixLabel label, bool logResult, uint id, byte slaveAddress, byte startAddress, uint amount, Action<List<byte>> success) {
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainform, form, logResult, logResult, id, false, "Port not open", "", "Could not connect to URIB2.");
                return;
            }
            TlvHandler.SetTimeout(0);
            TlvHandler.Send(new PacketTlv(GetReadI2CRequest(slaveAddress, startAddress, amount), entries => {
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, "Invalid response 1", "", "Could not read from I2C");
                    return;
                }
                var error = false;
                var dataList = entries[0].Entries(ref error);
                if (error || dataList.Count != 3 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 8 || TlvEntry.CreateUnsignedIntValue(dataList[1]) != 0) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, "Invalid response 2", "", "Could not read from I2C");
                    return;
                }
                // The third child is a composite, and each of its children carries one value.
                var resultList = dataList[2].Entries(ref error);
                if (error) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, "Invalid response 3", "", "Could not read from I2C");
                    return;
                }
                // The cast to byte keeps only the low eight bits of each value, so a value of 300
                // would arrive as 44.
                success.Execute(resultList.Select(v => (byte) TlvEntry.CreateUnsignedIntValue(v)).ToList());
            }, () => {
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainform, form, logResult, logResult, id, false, "No response", "", "Could not read from I2C");
            }));
        }
        /// <summary>
        /// Reads one pin's level with command 3 and passes true for high to success. Like the other
        /// test operations, it checks the abort flag before sending. Unlike them, it does not log a
        /// section or set the label to yellow first.
        /// </summary>
        public static void GetDigitalLevel(LorvatixMainForm mainform, LorvatixProgressForm form, LorvatixLabel label, uint id, bool logResult, Pins pin, Action<bool> success) {
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainform, form, logResult, logResult, id, false, "Port not open", "", "Could not connect to URIB2.");
                return;
            }
            if (form != null && TestAborted) {
                TestAborted = false;
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Aborted);
                AddTestResult(mainform, form, logResult, logResult, id, false, "Aborted", "", "");
                return;
            }
            TlvHandler.SetTimeout(0);
            TlvHandler.Send(new PacketTlv(GetDigitalLevelRequest(pin), entries => {
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, "Invalid response 1", "", string.Format("Could not get pin {0}", pin));
                    return;
                }
                var error = false;
                var dataList = entries[0].Entries(ref error);
                // The reply has no status child. The second child is the level itself, and any
                // value from 2 upwards is rejected, so only 0 (low) and 1 (high) get through.
                if (error || dataList.Count != 2 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 3 || TlvEntry.CreateUnsignedIntValue(dataList[1]) >= 2) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, "Invalid response 2", "", string.Format("Could not get pin {0}", pin));
                    return;
                }
                var value = TlvEntry.CreateUnsignedIntValue(dataList[1]);
                LogHandler.Log("Pin {0} is {1}", pin, value == 1 ? "high" : "low");
                success.Execute(value == 1);
            }, () => {
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainform, form, logResult, logResult, id, false, "No response", "", string.Format("Could not get pin {0}", pin));
            }));
        }
        /// <summary>
        /// Samples a pin ten times with command 4, scales each reading, and checks every scaled
        /// reading against [min, max]. success receives whether all were in range, the mean, and a
        /// text summary. A caller can pass doNotSetToGreen and feed the returned summary back in as
        /// previousLog, so several measurements end up in one recorded result joined by " ; ".
        /// </summary>
        public static void GetAnalogueLevel(LorvatixMainForm mainform, LorvatixProgressForm form, LorvatixLabel label, uint id, Pins pin, int timeout, double factor, int min, int max, bool logResult, Action<bool, uint, string> success, bool doNotSetToGreen = false, string previousLog = "") {
            LogHandler.LogNewSection("Analogue test {0}", pin);
            mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Yellow, TranslationKeys.Progress_PleaseWait);
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                // Every recorded result is prefixed with previousLog and " ; " when one is given,
                // so earlier measurements from a chain stay in the same entry.
                AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Port not open", "", "Could not connect to URIB2 Interface.");
                return;
            }
            if (form != null && TestAborted) {
                TestAborted = false;
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Aborted);
                AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Aborted", "", "");
                return;
            }
            var start = DateTime.Now;
            TlvHandler.SetTimeout(timeout);
            TlvHandler.Send(new PacketTlv(GetAnalogueLevelRequest(pin), entries => {
                var now = DateTime.Now;
                LogHandler.Log("Analogue test took {0}ms", now.Subtract(start).TotalMilliseconds);
                if (form != null)
                    form.Progress += 1;
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Invalid response 1", "", "");
                    return;
                }
                var error = false;
                var dataList = entries[0].Entries(ref error);
                // The reply has no status child; the second child is the nested list of readings.
                if (error || dataList.Count != 2 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 4) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Invalid response 2", "", "");
                    return;
                }
                var resultsList = dataList[1].Entries(ref error);
                if (error) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Invalid response 3", "", "");
                    return;
                }
                if (resultsList.Count != 10) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Invalid response 4", "", "");
                    return;
                }
                var resultValueList = resultsList.Select(TlvEntry.CreateUnsignedIntValue).ToList();
                // Scaling multiplies by factor and truncates back to uint. For example, a raw 2047
                // with a factor of 0.5 gives 1023.
                resultValueList = resultValueList.Select(u => (uint)(u * factor)).ToList();
                var resultStringList = resultValueList.ToUintString();
                var mean = resultValueList.Average();
                var min_ = resultValueList.Min();
                var max_ = resultValueList.Max();
                LogHandler.Log("Mean:{0} Min:{1} Max:{2}", mean, min_, max_);
                // The summary lists the scaled readings followed by the allowed limits, not the
                // measured extremes. For example: previous text, then " ; ", then the readings and
                // "(Min:100 Max:200)".
                var addToResult = (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + string.Format("{0} (Min:{1} Max:{2})", resultStringList, min, max);
                // A uint reading compared with an int limit is widened to long, so a negative min
                // never rejects a reading. Both the lowest and the highest reading must lie within
                // the limits.
                if (min_ < min || max_ > max) {
                    // Below-range is checked first, so if readings are both too low and too high,
                    // the label shows the low one. For example, readings of 90 and 250 with limits
                    // 100 and 200 show 90.
                    if (min_ < min)
                        mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, min_.ToString());
                    else
                        mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, max_.ToString());
                    // An out-of-range result is recorded without saving or closing the form, and
                    // success is called with false and an empty summary, so the caller's chain
                    // continues.
                    AddTestResult(mainform, null, logResult, false, id, false, addToResult, "", "");
                    success.Execute(false, mean, "");
                    return;
                }
                // With doNotSetToGreen, a pass is only logged and nothing is recorded. The caller
                // is expected to record the returned summary later.
                if (!doNotSetToGreen) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Green, TranslationKeys.Labels_Passed);
                    AddTestResult(mainform, null, logResult, false, id, true, addToResult, "", "");
                } else {
                    LogHandler.Log("{0} (Min:{1} Max:{2})", resultStringList, min, max);
                }
                // On a pass, the full summary is returned so the caller can use it as the next
                // call's previousLog.
                success.Execute(true, mean, addToResult);
            }, () => {
                // No reply counts as one progress step, is saved as "No response", and closes the
                // form, ending the chain.
                if (form != null)
                    form.Progress += 1;
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "No response", "", "");
            }));
        }
        /// <summary>
        /// Command 128 is sent with no parameters, so the composite holds only the command number.
        /// </summary>
        private static List<byte> GetAimDetectSignalRequest() {
            TlvEntry commandIdTlv = TlvEntry.CreateUnsignedIntTlv(128);
            TlvEntry commandTlv = new TlvEntry(TlvIdentifierClass.ContextSpecific, TlvIdentifierMeaning.Composite, 0, commandIdTlv.ToBytes());
            TlvEntry checkSumTlv = TlvEntry.CreateUnsignedIntTlv(ChecksumMethods.GetIcs4PacketChecksum(commandTlv.ToBytes()));
            return commandTlv.ToBytes().Concat(checkSumTlv.ToBytes()).ToList();
        }
        /// <summary>
        /// Has the same flow and callback contract as GetAnalogueLevel, but with command 128 and no
        /// pin. The reply has three children: the echoed 128, a zero status, and a nested list of
        /// ten readings. Scaling, the range check and the previousLog chaining work the same way.
        /// </summary>
        public static void TestAimDetectSignal(LorvatixMainForm mainform, LorvatixProgressForm form, LorvatixLabel label, uint id, int timeout, double factor, int min, int max, bool logResult, Action<bool, uint, string> success, bool doNotSetToGreen = false, string previousLog = "") {
            LogHandler.LogNewSection("AIM detect signal test");
            mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Yellow, TranslationKeys.Progress_PleaseWait);
            if (TlvHandler == null || Ftdi == null || !Ftdi.IsOpen) {
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Port not open", "", "Could not connect to URIB2 Interface.");
                return;
            }
            if (form != null && TestAborted) {
                TestAborted = false;
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Aborted);
                AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Aborted", "", "");
                return;
            }
            var start = DateTime.Now;
            TlvHandler.SetTimeout(timeout);
            TlvHandler.Send(new PacketTlv(GetAimDetectSignalRequest(), entries => {
                var now = DateTime.Now;
                LogHandler.Log("Detect signal test took {0}ms", now.Subtract(start).TotalMilliseconds);
                if (form != null)
                    form.Progress += 1;
                if (entries.Count != 2 || !TlvEntry.VerifyChecksum(entries)) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Invalid response 1", "", "");
                    return;
                }
                var error = false;
                var dataList = entries[0].Entries(ref error);
                // Unlike the pin sampling reply, this one has a status child in second place, and
                // it must be 0.
                if (error || dataList.Count != 3 || TlvEntry.CreateUnsignedIntValue(dataList[0]) != 128 || TlvEntry.CreateUnsignedIntValue(dataList[1]) != 0) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Invalid response 2", "", "");
                    return;
                }
                var resultsList = dataList[2].Entries(ref error);
                if (error) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Invalid response 3", "", "");
                    return;
                }
                if (resultsList.Count != 10) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                    AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "Invalid response 4", "", "");
                    return;
                }
                var resultValueList = resultsList.Select(TlvEntry.CreateUnsignedIntValue).ToList();
                resultValueList = resultValueList.Select(u => (uint)(u * factor)).ToList();
                var resultStringList = resultValueList.ToUintString();
                var mean = resultValueList.Average();
                var min_ = resultValueList.Min();
                var max_ = resultValueList.Max();
                LogHandler.Log("Mean:{0} Min:{1} Max:{2}", mean, min_, max_);
                var addToResult = (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + string.Format("{0} (Min:{1} Max:{2})", resultStringList, min, max);
                // Every scaled reading must lie within [min, max]. When one does not, the label
                // shows the mean rather than the offending reading, so a single low reading can
                // show a value that is itself in range.
                if (min_ < min || max_ > max) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, mean.ToString());
                    AddTestResult(mainform, null, logResult, false, id, false, addToResult, "", "");
                    success.Execute(false, mean, "");
                    return;
                }
                if (!doNotSetToGreen) {
                    mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Green, TranslationKeys.Labels_Passed);
                    AddTestResult(mainform, null, logResult, false, id, true, addToResult, "", "");
                } else {
                    LogHandler.Log("{0} (Min:{1} Max:{2})", resultStringList, min, max);
                }
                success.Execute(true, mean, addToResult);
            }, () => {
                // No reply counts as a progress step and is saved with the form closed. The
                // continuation is not called.
                if(form != null)
                    form.Progress += 1;
                mainform.InvokeSetTextAndBackColor(label, LorvatixColors.Red, TranslationKeys.Labels_Error);
                AddTestResult(mainform, form, logResult, logResult, id, false, (previousLog.IsNotNullOrEmpty() ? previousLog + " ; " : "") + "No response", "", "");
            }));
        }
        #endregion
    }
}
