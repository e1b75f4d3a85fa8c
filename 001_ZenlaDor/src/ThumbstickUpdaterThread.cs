using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Collections.Generic;
using Microsoft.Win32;
using VantageLibrary;

namespace ZenlaDor
{
    /// <summary>
    /// All run state lives in instance fields shared by the event handler and the state methods, so
    /// the transitions set inside each method are the only ordering guarantee. A step reached out
    /// of order reads whatever earlier steps left, or the defaults of 0 and 127. Reset only moves
    /// the state back to SearchingForController, and that step is what clears the collected data.
    /// </summary>
    class ThumbstickUpdaterThread
    {
        /// <summary>
        /// Bytes of the current key already passed to SendFeature. ProcessSendData adds each
        /// payload length and compares the total with totalSize to detect the end of a key. The
        /// bootloader steps, ReadFile and SearchingForController set it back to 0.
        /// </summary>
        int bytesSent = 0;

        /// <summary>
        /// Taken once when the instance is built and never restamped; ProcessWaitForReset measures
        /// seconds from it.
        /// </summary>
        DateTime StartTime = DateTime.Now;
        /// <summary>
        /// Shared timestamp for the timed steps. CheckTestMode and CheckBLTestMode wait until more
        /// than 2 s have passed since it, and ReadRawData ends once movingTimeout seconds pass
        /// without it being pushed forward. It starts null and those steps cast it to DateTime, so
        /// the step before each of them must have stamped it.
        /// </summary>
        DateTime? WaitForRALSARO = null;

        const double X_SCALE = 145.0;
        const double Y_SCALE = 145.0;
        /// <summary>
        /// Subtracted from each cross point in ProcesssCalculateScale before 99.06 is divided by
        /// the result, so a cross point of 77.78 gives 99.06 / 75.78 ≈ 1.307. A cross point of
        /// exactly 2 gives a double division by zero, which is infinity, and the 2.5 limit in
        /// ProcesssCalculateGainFactor rejects it.
        /// </summary>
        const double DEADZONE = 2.0;

        // from message
        bool rawData;
        /// <summary>
        /// Latest stick positions, overwritten by Vantage_OnButtonChanged on every report and read
        /// by ReadRawCentre and ReadRawData. Those steps treat 127 as the nominal centre and
        /// compare the readings against fixed raw thresholds such as 100, 170 and 180.
        /// </summary>
        int leftX;
        int leftY;
        int rightX;
        int rightY;
        /// <summary>
        /// In this table and the two below, row 0 is left X, row 1 left Y, row 2 right X and row 3
        /// right Y. lookUpTables holds the gain-corrected curve for each raw value, and
        /// offsetLookUpTables holds the same curve shifted by the axis centre offset. Each is
        /// filled one index per Process call and reallocated by ProcessSearchingForController.
        /// </summary>
        int[,] lookUpTables = new int[4, 256];
        int[,] offsetLookUpTables = new int[4, 256];

        /// <summary>
        /// Holds 512 positions per axis, built from the offset table. Position 2r copies the entry
        /// for raw value r, and the odd position between two raw values holds their integer
        /// average. ParseTable and all sixteen PsKey steps read it, and a raw reading r is looked
        /// up at position r * 2.
        /// </summary>
        int[,] fiveTwelveLookUpTables = new int[4, 512];
        /// <summary>
        /// Bytes written so far into each psKeys row. Each emitted pair adds 2, so the value is
        /// always even. ProcesssReadFile uses it as the length of the key to send, and packet byte
        /// 1 carries half of it.
        /// </summary>
        int[] sizeOfPsKey = new int[16];
        /// <summary>
        /// Raw rest positions captured in ProcessReadRawCentre. CalculateMinMax turns each into an
        /// offset from 127, and ParseTable requires the 512-entry table at centre * 2 to fall
        /// within 118..136. A centre of 130, for example, is checked at position 260.
        /// </summary>
        public int leftXCentre { get; set; }
        public int leftYCentre { get; set; }
        public int rightXCentre { get; set; }
        public int rightYCentre { get; set; }

        /// <summary>
        /// Set by the caller. ProcessWaitForReset reads it only during the first pass, and once it
        /// is true that step starts the second run from SearchingForController.
        /// </summary>
        public bool reset { get; set; }
        /// <summary>
        /// Set by the caller to leave ThumbsticksMoved and capture the centre again.
        /// ProcessReadRawCentre clears it each time a stick is found outside the centre window, so
        /// each retry needs it set again.
        /// </summary>
        public bool recalibrateCenter { get; set; }
        double rightBottomLeftTheta = 0;
        double rightTopLeftTheta = 0;
        double rightTopRightTheta = 0;
        double rightBottomRightTheta = 0;
        /// <summary>
        /// Counts of 0 entries per axis over all 512 positions, built up in
        /// ProcessCreateFiveTwelveLookUpTable. Each count goes into the first zero pair of psKeys
        /// rows 0, 4, 8 and 12. SearchingForController clears them, and no other step does.
        /// </summary>
        double amountOfZeroslX = 0;
        double amountOfZerosrX = 0;
        double amountOfZeroslY = 0;
        double amountOfZerosrY = 0;
        /// <summary>
        /// Cross points per quadrant: the X reach on that side times the sine of the quadrant
        /// angle. With a reach of 110 on both X and Y, the angle is 0.785 rad and the cross point
        /// is 110 × 0.7071 ≈ 77.78.
        /// </summary>
        double leftBottomLeftCrossPoint = 0;
        double leftTopRightCrossPoint = 0;
        double leftTopLeftCrossPoint = 0;
        double leftBottomRightCrossPoint = 0;
        double rightBottomLeftCrossPoint = 0;
        double rightTopRightCrossPoint = 0;
        double rightTopLeftCrossPoint = 0;
        double rightBottomRightCrossPoint = 0;
        /// <summary>
        /// Scale per quadrant: 99.06 divided by the cross point less DEADZONE.
        /// ProcesssCalculateGainFactor combines pairs of these into the gain factors.
        /// </summary>
        double leftBottomLeftScale = 0;
        double leftTopRightScale = 0;
        double leftTopLeftScale = 0;
        double leftBottomRightScale = 0;
        double rightBottomLeftScale = 0;
        double rightTopRightScale = 0;
        double rightTopLeftScale = 0;
        double rightBottomRightScale = 0;
        /// <summary>
        /// Gain per axis and side. The 127 suffix covers the side from the minimum up to centre,
        /// and the 256 suffix the side from centre up to the maximum. Each gain is the larger of
        /// the two quadrant scales that share that side, and all eight must lie within 1.2..2.5 for
        /// the run to continue.
        /// </summary>
        double leftGainFactorX127 = 0;
        double leftGainFactorX256 = 0;
        double leftGainFactorY127 = 0;
        double leftGainFactorY256 = 0;
        double rightGainFactorX127 = 0;
        double rightGainFactorX256 = 0;
        double rightGainFactorY127 = 0;
        double rightGainFactorY256 = 0;
        /// <summary>
        /// Counts of 255 entries per axis. ProcesssGenerateLookupTable increments them as it
        /// clamps, ProcesssCheckMinMax zeroes them, and ProcessCreateFiveTwelveLookUpTable counts
        /// again over 512 positions. The count written into the keys and checked in ParseTable is
        /// therefore the 512-position one.
        /// </summary>
        int amountOfTwoFiveFiverlX = 0;
        int amountOfTwoFiveFiverlY = 0;
        int amountOfTwoFiveFiverrX = 0;
        int amountOfTwoFiveFiverrY = 0;
        /// <summary>
        /// Next table position to fill. GenerateLookupTable and CreateOffsetLookUpTable each run it
        /// from 0 to 255, and CreateFiveTwelveLookUpTable from 0 to 511, one position per call.
        /// CheckOffsetMinMax and CheckMinMax set it back to 0 between them.
        /// </summary>
        int lookUpIndex = 0;
        /// <summary>
        /// True until ProcessWaitForReset starts the second run. ProcessSearchingForController does
        /// not touch it, so the instance performs at most two runs before it releases the device.
        /// </summary>
        bool firstTime = true;

        /// <summary>
        /// Length of the key currently being sent, copied from sizeOfPsKey in ProcesssReadFile;
        /// ProcessSendData finishes a key when bytesSent reaches it.
        /// </summary>
        int totalSize;

        /// <summary>
        /// Position within the key, in two-byte units, that goes into packet byte 3. Each packet
        /// adds half its payload length, so a 60-byte payload moves it by 30. ProcesssReadFile
        /// zeroes it for every key.
        /// </summary>
        byte dataOffset = 0;
        /// <summary>
        /// Sixteen rows of encoded table data. Rows 0..3 hold left X positions 0..127, 128..255,
        /// 256..383 and 384..511 of the 512-entry table; rows 4..7 hold the same ranges of left Y,
        /// rows 8..11 right X and rows 12..15 right Y. A row gets at most one two-byte pair per
        /// even position, which is 64 pairs and fills the 128 bytes exactly.
        /// </summary>
        private byte[,] psKeys = new byte[16, 128];
        /// <summary>
        /// Every reading that arrives while rawData is true, in arrival order, one list per axis.
        /// ParseTable walks the two left lists together and the two right lists together, up to the
        /// shorter list of each pair.
        /// </summary>
        private List<int> LeftXRawValues = new List<int>();
        private List<int> LeftYRawValues = new List<int>();
        private List<int> RightXRawValues = new List<int>();
        private List<int> RightYRawValues = new List<int>();
        /// <summary>
        /// Bytes of the key being sent, copied from its psKeys row in ProcesssReadFile and read by
        /// ProcessSendData in slices of up to 60 bytes.
        /// </summary>
        byte[] dataToSend;
        /// <summary>
        /// Selects the step Process runs; it changes only through SetState.
        /// </summary>
        private UpdaterState currentState = UpdaterState.SearchingForController;
        /// <summary>
        /// Rebuilt on every report from two version parts joined by a dot; CheckTestMode and
        /// CheckBLTestMode compare it with fixed strings.
        /// </summary>
        private String firmwareVersion = "";
        /// <summary>
        /// Set once keys 0..3 have been sent and psIndex has gone back to 0, so ProcessSendData
        /// repeats that first group only once per run.
        /// </summary>
        private bool resent = false;
        /// <summary>
        /// Running extremes per axis during ReadRawData. They start at 127 so that any movement
        /// widens them, and ProcessSearchingForController puts them back to 127.
        /// </summary>
        int leftXMax = 127;
        int leftXMin = 127;
        int leftYMax = 127;
        int leftYMin = 127;
        int rightXMax = 127;
        int rightXMin = 127;
        int rightYMax = 127;
        int rightYMin = 127;
        /// <summary>
        /// 255 minus each axis maximum, computed in ProcessCalculateMinMax; a maximum of 240 gives
        /// 15.
        /// </summary>
        byte leftXMaxDelta = 0;
        byte leftYMaxDelta = 0;
        byte rightXMaxDelta = 0;
        byte rightYMaxDelta = 0;
        /// <summary>
        /// 127 minus each axis centre, so a centre of 130 gives -3. The values are whole numbers
        /// stored as double. They correct the reach in ProcessCalculateMax and shift the table
        /// index in ProcessCreateOffsetLookUpTable.
        /// </summary>
        double leftXOffset = 0;
        double leftYOffset = 0;
        double rightXOffset = 0;
        double rightYOffset = 0;
        /// <summary>
        /// The ZeroCheck, SevernFlag and FFFlag fields make the PsKey steps emit the count pair for
        /// 0, 127 or 255 at most once per axis across that axis's four rows. The SevernF fields
        /// count the 127 entries of the 512-entry table, and ParseTable needs at least 8 per axis.
        /// leftXSevernF is a byte, while the other three are int.
        /// </summary>
        bool leftXZeroCheck = false;
        byte leftXSevernF = 0;
        int rightYSevernF = 0;
        int rightXSevernF = 0;
        int leftYSevernF = 0;
        bool leftXSevernFlag = false;
        bool leftXFFFlag = false;
        bool leftYZeroCheck = false;
        bool leftYSevernFlag = false;
        bool leftYFFFlag = false;
        bool rightXSevernFlag = false;
        bool rightXFFFlag = false;
        bool rightXZeroCheck = false;
        bool rightYZeroCheck = false;
        bool rightYSevernFlag = false;
        bool rightYFFFlag = false;

        /// <summary>
        /// Set in ParseTable when any recorded sample maps into a corner, meaning both axes are ≤
        /// 28 or ≥ 226 in the 512-entry table. They are kept as fields and do not change
        /// ParseTable's result.
        /// </summary>
        bool leftTopLeftCheck = false;
        bool leftBottomLeftCheck = false;
        bool leftTopRightCheck = false;
        bool leftBottomRightCheck = false;
        bool rightBottomRightCheck = false;
        bool rightTopRightCheck = false;
        bool rightBottomLeftCheck = false;
        bool rightTopLeftCheck = false;

        /// <summary>
        /// Reach of each axis in raw units after centre correction. The 127 suffix runs from the
        /// minimum up to the corrected centre, and the 256 suffix from the corrected centre up to
        /// the maximum. With minimum 20, maximum 240 and offset -3, both are 110.
        /// </summary>
        double leftX127 = 0;
        double leftY127 = 0;
        double rightX127 = 0;
        double rightY127 = 0;
        double leftX256 = 0;
        double leftY256 = 0;
        double rightX256 = 0;
        double rightY256 = 0;

        /// <summary>
        /// Quadrant angles in radians, each from Math.Atan of the X reach over the Y reach; equal
        /// reaches give 0.785.
        /// </summary>
        double leftBottomLeftTheta = 0;
        double leftTopLeftTheta = 0;
        double leftTopRightTheta = 0;
        double leftBottomRightTheta = 0;

        /// <summary>
        /// Which of the sixteen keys the blank and send steps are on. Packet byte 2 carries 0x51
        /// plus this index, and psKeys row psIndex supplies the data.
        /// </summary>
        int psIndex = 0;
        /// <summary>
        /// Device handle used for sending and for attachment checks. ProcessWaitForReset destroys
        /// it and sets the field to null on the second pass.
        /// </summary>
        public VantageController Vantage = new VantageController();

        /// <summary>
        /// Whole seconds set through setTimeouts; movingTimeout is how long ReadRawData keeps
        /// capturing once both X axes have reached full travel.
        /// </summary>
        int notouchTimeout;
        int movingTimeout;

        /// <summary>
        /// Runs one step and returns its status text, so the caller must call it repeatedly; the
        /// table builders need one call per position. States without a case here, including
        /// Complete, Error and ErrorValidation, return an empty string and leave the state
        /// unchanged, so the run halts in them.
        /// </summary>
        public String Process()
        {
            string result = "";
            switch (currentState)
            {
                case UpdaterState.SearchingForController:
                    result = ProcessSearchingForController();
                    break;
                case UpdaterState.PlaceIntoTestMode:
                    result = ProcessPlaceIntoTestMode();
                    break;
                case UpdaterState.CheckTestMode:
                    result = ProcessCheckTestMode();
                    break;
                case UpdaterState.ReadRawCentre:
                    result = ProcessReadRawCentre();
                    break;
                case UpdaterState.ReadRawData:
                    result = ProcessReadRawData();
                    break;
                case UpdaterState.CalculateMinMax:
                    result = ProcessCalculateMinMax();
                    break;
                case UpdaterState.CalculateMax:
                    result = ProcessCalculateMax();
                    break;
                case UpdaterState.CalculateThetaMax:
                    result = ProcessCalculateThetaMax();
                    break;
                case UpdaterState.CalculateCrossPoint:
                    result = ProcesssCalculateCrossPoint();
                    break;
                case UpdaterState.CalculateScale:
                    result = ProcesssCalculateScale();
                    break;
                case UpdaterState.CalculateGainFactor:
                    result = ProcesssCalculateGainFactor();
                    break;
                case UpdaterState.GenerateLookupTable:
                    result = ProcesssGenerateLookupTable();
                    break;
                case UpdaterState.CheckOffsetMinMax:
                    result = ProcesssCheckOffsetMinMax();
                    break;
                case UpdaterState.CreateOffsetLookUpTable:
                    result = ProcessCreateOffsetLookUpTable();
                    break;
                case UpdaterState.CheckMinMax:
                    result = ProcesssCheckMinMax();
                    break;
                case UpdaterState.CreateFiveTwelveLookUpTable:
                    result = ProcessCreateFiveTwelveLookUpTable();
                    break;
                case UpdaterState.ParseTable:
                    result = ProcessParseTable();
                    break;
                case UpdaterState.PsKey31:
                    result = ProcesssPsKey31();
                    break;
                case UpdaterState.PsKey32:
                    result = ProcesssPsKey32();
                    break;
                case UpdaterState.PsKey33:
                    result = ProcesssPsKey33();
                    break;
                case UpdaterState.PsKey34:
                    result = ProcesssPsKey34();
                    break;
                case UpdaterState.PsKey35:
                    result = ProcesssPsKey35();
                    break;
                case UpdaterState.PsKey36:
                    result = ProcesssPsKey36();
                    break;
                case UpdaterState.PsKey37:
                    result = ProcesssPsKey37();
                    break;
                case UpdaterState.PsKey38:
                    result = ProcesssPsKey38();
                    break;
                case UpdaterState.PsKey39:
                    result = ProcesssPsKey39();
                    break;
                case UpdaterState.PsKey40:
                    result = ProcesssPsKey40();
                    break;
                case UpdaterState.PsKey41:
                    result = ProcesssPsKey41();
                    break;
                case UpdaterState.PsKey42:
                    result = ProcesssPsKey42();
                    break;
                case UpdaterState.PsKey43:
                    result = ProcesssPsKey43();
                    break;
                case UpdaterState.PsKey44:
                    result = ProcesssPsKey44();
                    break;
                case UpdaterState.PsKey45:
                    result = ProcesssPsKey45();
                    break;
                case UpdaterState.PsKey46:
                    result = ProcesssPsKey46();
                    break;
                case UpdaterState.BlankingWaitForBootloader:
                    result = ProcessBlankingWaitForBootloader();
                    break;
                case UpdaterState.BlankingWaitingForController:
                    result = ProcessBlankingWaitingForController();
                    break;
                case UpdaterState.BlankPsKey:
                    result = ProcesssBlankPsKey();
                    break;
                case UpdaterState.RestartController:
                    result = ProcessRestartController();
                    break;
                case UpdaterState.WaitingForReboot:
                    result = ProcessWaitingForReboot();
                    break;
                case UpdaterState.ReadCalibratedData:
                    result = ProcessReadCalibratedData();
                    break;
                case UpdaterState.ConfirmDataPoints:
                    result = ProcessConfirmDataPoints();
                    break;
                case UpdaterState.WaitingForController:
                    result = ProcessWaitingForController();
                    break;
                case UpdaterState.WaitForBootloader:
                    result = ProcessWaitForBootloader();
                    break;
                case UpdaterState.PlaceIntoBLTestMode:
                    result = ProcessPlaceIntoBLTestMode();
                    break;
                case UpdaterState.CheckBLTestMode:
                    result = ProcessCheckBLTestMode();
                    break;
                case UpdaterState.ReadFile:
                    result = ProcesssReadFile();
                    break;
                case UpdaterState.SendData:
                    result = ProcessSendData();
                    break;
                case UpdaterState.FinishedData:
                    result = ProcessFinishedData();
                    break;
                case UpdaterState.WaitForReset:
                    result = ProcessWaitForReset();
                    break;
                case UpdaterState.ThumbsticksMoved:
                    result = ProcessThumbsticksMoved();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Holds here after ProcessReadRawCentre saw a stick off centre, returning the same text on
        /// each call until the caller sets recalibrateCenter.
        /// </summary>
        private string ProcessThumbsticksMoved()
        {
            if (recalibrateCenter == true)
            {
                SetState(UpdaterState.ReadRawCentre);
            }
            return "ThumbsticksMoved";
        }

        /// <summary>
        /// Waits until more than 2 s have passed since WaitForRALSARO was stamped, then checks
        /// firmwareVersion. The value "B.L" leads on to ReadFile; anything else reopens the device
        /// and moves to WaitForBootloader. The cast needs WaitForRALSARO to hold a value, which
        /// ProcessPlaceIntoBLTestMode sets.
        /// </summary>
        private string ProcessCheckBLTestMode()
        {
            string result = "";
            // wait 2s for FW to parese data
            if (DateTime.Now.Subtract((DateTime)WaitForRALSARO).TotalSeconds > 2)
            {
                if (firmwareVersion == "B.L")
                {
                    // if in TM.
                    SetState(UpdaterState.ReadFile);
                }
                else
                {
                    Vantage.ReOpen();
                    SetState(UpdaterState.WaitForBootloader);
                    result = "Not in Test Mode";
                }
            }
            return result;
        }

        /// <summary>
        /// Waits more than 2 s after ProcessPlaceIntoTestMode stamped WaitForRALSARO, giving the
        /// event handler time to update firmwareVersion from incoming reports. A version of "0.8"
        /// leads to centre capture. Anything else reopens the device and sends the test-mode
        /// request again, and this loop has no retry limit.
        /// </summary>
        private string ProcessCheckTestMode()
        {
            string result = "";
            // wait 2s for FW to parese data
            if (DateTime.Now.Subtract((DateTime)WaitForRALSARO).TotalSeconds > 2)
            {
                if (firmwareVersion == "0.8")
                {
                    // if in TM.
                    SetState(UpdaterState.ReadRawCentre);
                }
                else
                {
                    Vantage.ReOpen();
                    SetState(UpdaterState.PlaceIntoTestMode);
                    result = "Not in Test Mode";
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the latest readings into the centre properties on every call. The centre kept is
        /// the reading seen on the call where FinishCenterCapture has taken effect.
        /// </summary>
        private string ProcessReadRawCentre()
        {
            leftXCentre = leftX;
            leftYCentre = leftY;
            rightXCentre = rightX;
            rightYCentre = rightY;

            // Each reading must lie within 100..170 inclusive, so 127 passes and 171 or 99 does
            // not. Clearing both flags means the caller must set recalibrateCenter and call
            // FinishCenterCapture again before capture can finish.
            if (leftX > 170 || leftY > 170 || rightX > 170 || rightY > 170 || leftX < 100 || leftY < 100 || rightX < 100 || rightY < 100)
            {
                SetState(UpdaterState.ThumbsticksMoved);
                recalibrateCenter = false;
                m_finishCenterCapture = false;
                return "Sticks Have Moved!";
            }
            // Stamping the time before rawData is switched on gives ReadRawData its start point;
            // from here on, every report is appended to the raw lists.
            if (m_finishCenterCapture == true)
            {
                WaitForRALSARO = DateTime.Now;
                rawData = true;
                SetState(UpdaterState.ReadRawData);
                return "Move the Sticks";
            }
            return "ReadRawCentre";
        }

        /// <summary>
        /// Sends a fixed eight-byte report without checking the result, stamps the time and moves
        /// to WaitingForReboot.
        /// </summary>
        private string ProcessRestartController()
        {
            byte[] toSend = { 211, 71, 101, 111, 114, 103, 101, 78 };
            Vantage.SendFeature(toSend);
            SetState(UpdaterState.WaitingForReboot);
            WaitForRALSARO = DateTime.Now;
            return "FinishedData";
        }

        /// <summary>
        /// Reopens the device on each call until it reports attached, then hands over to
        /// WaitingForController; the text stays empty while waiting.
        /// </summary>
        private string ProcessWaitingForReboot()
        {
            string result = "";
            if (Vantage.isAttached())
            {
                SetState(UpdaterState.WaitingForController);
                result = "WaitingForReboot ";
            }
            else
            {
                Vantage.ReOpen();
            }

            return result;
        }

        /// <summary>
        /// Sends one header-only packet per call for the current key: byte 0 is 0xFF, bytes 1 and 3
        /// are 0, and byte 2 selects the key. If the device is not attached, it is reopened and the
        /// same key is tried on the next call.
        /// </summary>
        private string ProcesssBlankPsKey()
        {
            if (Vantage.isAttached())
            {
                byte[] packet = new byte[64];
                int bytesLeft = totalSize - bytesSent;
                int bytesToSend = 60;
                dataToSend = new byte[6];
                if (bytesLeft > 59)
                {
                    bytesToSend = 60;
                }
                else
                {
                    for (int i = bytesLeft + 1; i < 60; i++)
                    {
                        packet[i] = (byte)0;
                    }
                    bytesToSend = (bytesLeft);

                }

                packet[0] = 255;
                packet[1] = 0;
                // Uses 0x51 for psIndex 0 up to 0x51 + 15 for psIndex 15, the same numbering
                // ProcessSendData uses.
                packet[2] = (byte)(0x51 + psIndex);
                packet[3] = (byte)0;
                dataOffset += (byte)((bytesToSend) / 2);

                Array.Copy(dataToSend, bytesSent, packet, 4, 0);
                if (Vantage.SendFeature(packet))
                {
                    bytesSent = bytesSent;
                }
                else
                {
                    // psIndex does not move on a failed send, so the next call retries the same
                    // key.
                    return "Failed to Send Data Block";
                }
                // ProcessBlankingWaitForBootloader zeroed bytesSent and this method leaves it at
                // 0, so every successful send takes this branch. Sixteen sends cover psIndex
                // 0..15, and the last one sets psIndex back to 0 for the send phase and moves to
                // RestartController.
                if (bytesSent == 0)
                {
                    if (psIndex == 15)
                    {
                        psIndex = 0;
                        WaitForRALSARO = DateTime.Now;
                        SetState(UpdaterState.RestartController);
                    }
                    else
                    {
                        psIndex++;

                        return "Cleared PsKey: " + psIndex;
                    }
                }
            }
            else
            {
                Vantage.ReOpen();
            }
            return "";
        }

        /// <summary>
        /// Lets the caller read the step without running it, for example to react to
        /// ErrorValidation or Complete.
        /// </summary>
        public UpdaterState getCurrentState()
        {
            return currentState;
        }

        /// <summary>
        /// Clears everything a previous run collected, so the second pass after WaitForReset starts
        /// from the same defaults: lists, tables, counters, flags, extremes and indices. It does
        /// not touch firstTime, the centre properties or WaitForRALSARO. It stays in this state,
        /// reopening the device, until the device reports attached.
        /// </summary>
        private string ProcessSearchingForController()
        {
            string result = "";

            LeftXRawValues = new List<int>();
            LeftYRawValues = new List<int>();
            RightXRawValues = new List<int>();
            RightYRawValues = new List<int>();
            leftTopLeftCheck = false;
            leftBottomLeftCheck = false;
            leftTopRightCheck = false;
            leftBottomRightCheck = false;
            rightBottomRightCheck = false;
            rightTopRightCheck = false;
            rightBottomLeftCheck = false;
            rightTopLeftCheck = false;
            bytesSent = 0;
            leftXMax = 127;
            leftXMin = 127;
            leftYMax = 127;
            leftYMin = 127;
            rightXMax = 127;
            rightXMin = 127;
            rightYMax = 127;
            rightYMin = 127;
            lookUpIndex = 0;
            psIndex = 0;

            lookUpTables = new int[4, 256];
            offsetLookUpTables = new int[4, 256];
            fiveTwelveLookUpTables = new int[4, 512];
            sizeOfPsKey = new int[16];
            amountOfZeroslX = 0;
            amountOfZerosrX = 0;
            amountOfZeroslY = 0;
            amountOfZerosrY = 0;
            psKeys = new byte[16, 128];
            amountOfTwoFiveFiverlX = 0;
            amountOfTwoFiveFiverlY = 0;
            amountOfTwoFiveFiverrX = 0;
            amountOfTwoFiveFiverrY = 0;
            dataOffset = 0;
            leftXZeroCheck = false;
            leftXSevernF = 0;
            rightYSevernF = 0;
            rightXSevernF = 0;
            leftYSevernF = 0;
            leftXSevernFlag = false;
            leftXFFFlag = false;
            leftYZeroCheck = false;
            leftYSevernFlag = false;
            leftYFFFlag = false;
            rightXSevernFlag = false;
            rightXFFFlag = false;
            rightXZeroCheck = false;
            rightYZeroCheck = false;
            rightYSevernFlag = false;
            rightYFFFlag = false;
            m_finishCenterCapture = false;
            resent = false;

            // The input handler is attached only once the device is present. The one from an
            // earlier pass is taken off first, so it is attached once.
            if (Vantage.isAttached())
            {
                Vantage.OnButtonChanged -= new VantageButtonChangedEventHandler(Vantage_OnButtonChanged);
                Vantage.OnButtonChanged += new VantageButtonChangedEventHandler(Vantage_OnButtonChanged);
                SetState(UpdaterState.PlaceIntoTestMode);
                result = "SearchingForController,Found RALSARO Controller";
            }
            else
            {
                Vantage.ReOpen();
            }

            return result;
        }

        /// <summary>
        /// Runs on each report from the device. It stores the four stick values and the firmware
        /// version for the state methods to read, and appends to the raw lists only while rawData
        /// is true.
        /// </summary>
        private void Vantage_OnButtonChanged(object sender, VantageButtonChangedEventArgs args)
        {
            try
            {
                if (args != null)
                {
                    if (args.Buttons != null)
                    {
                        leftX = args.Buttons.LeftStickX;
                        leftY = args.Buttons.LeftStickY;
                        rightX = args.Buttons.RightStickX;
                        rightY = args.Buttons.RightStickY;
                        // rawData stays on from the end of centre capture until ReadRawData's
                        // timeout, so the lists hold only the movement phase.
                        if (rawData)
                        {
                            LeftXRawValues.Add(leftX);
                            LeftYRawValues.Add(leftY);
                            RightXRawValues.Add(rightX);
                            RightYRawValues.Add(rightY);
                        }

                        // Parts 0 and 8 give "0.8", the value CheckTestMode waits for.
                        firmwareVersion = args.Buttons.FirstCharFwVersion.ToString() + "." + args.Buttons.SecondCharFwVersion.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is caught and dropped, so a bad report leaves the fields with
                // whatever values were set before it.
                string exception = ex.Message;
            }
        }

        /// <summary>
        /// Sends the same request as ProcessPlaceIntoTestMode, but the next state is
        /// CheckBLTestMode. If SetControllerData throws, the state stays put and the request is
        /// repeated on the next call; the time is stamped either way.
        /// </summary>
        private string ProcessPlaceIntoBLTestMode()
        {
            string result = "Placing RALSARO into TEST Mode";
            try
            {
                Vantage.SetControllerData(0xFF, 0x00, 0xFF, true, 0x00, 0x00, false, 0, false, 0, false, 0, false, 0, false, true);
                SetState(UpdaterState.CheckBLTestMode);
            }
            catch (Exception)
            {

            }
            WaitForRALSARO = DateTime.Now;
            return result;
        }
        /// <summary>
        /// Passes a fixed set of arguments to SetControllerData, then moves to CheckTestMode. An
        /// exception leaves the state here, so the request is repeated on the next call.
        /// </summary>
        private string ProcessPlaceIntoTestMode()
        {
            string result = "Placing RALSARO into TEST Mode";
            try
            {
                Vantage.SetControllerData(0xFF, 0x00, 0xFF, true, 0x00, 0x00, false, 0, false, 0, false, 0, false, 0, false, true);
                SetState(UpdaterState.CheckTestMode);
            }
            catch (Exception)
            {

            }
            // Stamped even when the request failed; CheckTestMode measures its 2 s wait from here.
            WaitForRALSARO = DateTime.Now;
            return result;
        }

        /// <summary>
        /// On every call, widens each axis's minimum and maximum with the latest reading, and ends
        /// capture once movingTimeout has passed with both X axes at full travel. The Y axes are
        /// tracked but do not affect when capture ends.
        /// </summary>
        private String ProcessReadRawData()
        {
            string result = "";
            if (leftX > leftXMax)
            {
                leftXMax = leftX;
            }
            if (leftX < leftXMin)
            {
                leftXMin = leftX;
            }
            if (leftY > leftYMax)
            {
                leftYMax = leftY;
            }
            if (leftY < leftYMin)
            {
                leftYMin = leftY;
            }
            if (rightX > rightXMax)
            {
                rightXMax = rightX;
            }
            if (rightX < rightXMin)
            {
                rightXMin = rightX;
            }
            if (rightY > rightYMax)
            {
                rightYMax = rightY;
            }
            if (rightY < rightYMin)
            {
                rightYMin = rightY;
            }
            // WaitForRALSARO is pushed forward below until the travel condition holds, so the
            // timeout only counts time after both X axes have reached full range.
            if (DateTime.Now.Subtract((DateTime)WaitForRALSARO).TotalSeconds > movingTimeout)
            {
                // Turning rawData off first fixes the raw lists before the calculations and
                // ParseTable read them.
                rawData = false;
                SetState(UpdaterState.CalculateMinMax);
                result = "Keep Going";
            }
            else
            {
                // The extremes never shrink, so once both X maxima reach at least 180 and both X
                // minima at most 100, the timer is no longer pushed and capture ends movingTimeout
                // seconds later.
                if (rightXMax < 180 || rightXMin > 100 || leftXMax < 180 || leftXMin > 100)
                {
                    WaitForRALSARO = DateTime.Now;
                }
            }
            return result;
        }

        /// <summary>
        /// Turns the captured centre into offsets from 127 and the maxima into distances to 255,
        /// then moves straight to CalculateMax; the returned text lists the four offsets.
        /// </summary>
        private String ProcessCalculateMinMax()
        {
            leftXMaxDelta = (byte)(255 - leftXMax);
            leftYMaxDelta = (byte)(255 - leftYMax);
            rightXMaxDelta = (byte)(255 - rightXMax);
            rightYMaxDelta = (byte)(255 - rightYMax);
            leftXOffset = (127 - leftXCentre);
            leftYOffset = (127 - leftYCentre);
            rightXOffset = (127 - rightXCentre);
            rightYOffset = (127 - rightYCentre);
            SetState(UpdaterState.CalculateMax);
            return "Offsets," + leftXOffset.ToString() + ", " + leftYOffset.ToString() + ", " + rightXOffset.ToString() + ", " + rightYOffset.ToString();
        }

        /// <summary>
        /// Computes each axis's reach on both sides of the corrected centre. For left X with
        /// minimum 20, maximum 240 and offset -3, the reach is 127 + 3 - 20 = 110 below and 240 - 3
        /// - 127 = 110 above.
        /// </summary>
        private String ProcessCalculateMax()
        {
            leftX127 = (127.0 - leftXOffset - (double)leftXMin);
            leftY127 = (127.0 - leftYOffset - (double)leftYMin);
            rightX127 = (127.0 - rightXOffset - (double)rightXMin);
            rightY127 = (127.0 - rightYOffset - (double)rightYMin);
            leftX256 = (double)leftXMax + leftXOffset - 127;
            leftY256 = (double)leftYMax + leftYOffset - 127;
            rightX256 = (double)rightXMax + rightXOffset - 127;
            rightY256 = (double)rightYMax + rightYOffset - 127;
            SetState(UpdaterState.CalculateThetaMax);
            return "Maxs," + leftX127.ToString() + ", " + leftY127.ToString() + ", " + rightX127.ToString() + ", " + rightY127.ToString() + ", " + leftX256.ToString() + ", " + leftY256.ToString() + ", " + rightX256.ToString() + ", " + rightY256.ToString();
        }

        /// <summary>
        /// Each quadrant angle is the arctangent of its X reach over its Y reach, for example
        /// atan(110 / 110) = 0.785 rad. A Y reach of 0 gives a double infinity, for which Math.Atan
        /// returns about 1.571 when the X reach is positive.
        /// </summary>
        private String ProcessCalculateThetaMax()
        {
            leftBottomLeftTheta = Math.Atan(leftX127 / leftY127);
            leftTopLeftTheta = Math.Atan(leftX127 / leftY256);
            leftTopRightTheta = Math.Atan(leftX256 / leftY256);
            leftBottomRightTheta = Math.Atan(leftX256 / leftY127);
            rightBottomLeftTheta = Math.Atan(rightX127 / rightY127);
            rightTopLeftTheta = Math.Atan(rightX127 / rightY256);
            rightTopRightTheta = Math.Atan(rightX256 / rightY256);
            rightBottomRightTheta = Math.Atan(rightX256 / rightY127);
            SetState(UpdaterState.CalculateCrossPoint);
            return "Thetas," + leftBottomLeftTheta.ToString() + ", " + leftTopLeftTheta.ToString() + ", " + leftTopRightTheta.ToString() + ", " + leftBottomRightTheta.ToString() + ", " + rightBottomLeftTheta.ToString() + ", " + rightTopLeftTheta.ToString() + ", " + rightTopRightTheta.ToString() + ", " + rightBottomRightTheta.ToString();
        }

        /// <summary>
        /// Multiplies each quadrant's X reach by the sine of its angle, so 110 × sin(0.785) ≈
        /// 77.78. These values feed only the scale step.
        /// </summary>
        private String ProcesssCalculateCrossPoint()
        {

            leftBottomLeftCrossPoint = (leftX127) * (Math.Sin(leftBottomLeftTheta));
            leftTopRightCrossPoint = (leftX256) * (Math.Sin(leftTopRightTheta));
            leftTopLeftCrossPoint = (leftX127) * (Math.Sin(leftTopLeftTheta));
            leftBottomRightCrossPoint = (leftX256) * (Math.Sin(leftBottomRightTheta));
            rightBottomLeftCrossPoint = (rightX127) * (Math.Sin(rightBottomLeftTheta));
            rightTopRightCrossPoint = (rightX256) * (Math.Sin(rightTopRightTheta));
            rightTopLeftCrossPoint = (rightX127) * (Math.Sin(rightTopLeftTheta));
            rightBottomRightCrossPoint = (rightX256) * (Math.Sin(rightBottomRightTheta));
            SetState(UpdaterState.CalculateScale);
            return "Cross Points," + leftBottomLeftCrossPoint.ToString() + ", " + leftTopRightCrossPoint.ToString() + ", " + leftTopLeftCrossPoint.ToString() + ", " + leftBottomRightCrossPoint.ToString() + ", " + rightBottomLeftCrossPoint.ToString() + ", " + rightTopRightCrossPoint.ToString() + ", " + rightTopLeftCrossPoint.ToString() + ", " + rightBottomRightCrossPoint.ToString();
        }

        /// <summary>
        /// Divides 99.06 by each cross point less DEADZONE, so 77.78 gives 1.307; above 2, a larger
        /// cross point gives a smaller scale.
        /// </summary>
        private String ProcesssCalculateScale()
        {
            leftBottomLeftScale = 99.0600 / (leftBottomLeftCrossPoint - DEADZONE);
            leftTopRightScale = 99.0600 / (leftTopRightCrossPoint - DEADZONE);
            leftTopLeftScale = 99.0600 / (leftTopLeftCrossPoint - DEADZONE);
            leftBottomRightScale = 99.0600 / (leftBottomRightCrossPoint - DEADZONE);
            rightBottomLeftScale = 99.0600 / (rightBottomLeftCrossPoint - DEADZONE);
            rightTopRightScale = 99.0600 / (rightTopRightCrossPoint - DEADZONE);
            rightTopLeftScale = 99.0600 / (rightTopLeftCrossPoint - DEADZONE);
            rightBottomRightScale = 99.0600 / (rightBottomRightCrossPoint - DEADZONE);
            SetState(UpdaterState.CalculateGainFactor);
            return "Scales," + leftBottomLeftScale.ToString() + ", " + leftTopRightScale.ToString() + ", " + leftTopLeftScale.ToString() + ", " + leftBottomRightScale.ToString() + ", " + rightBottomLeftScale.ToString() + ", " + rightTopRightScale.ToString() + ", " + rightTopLeftScale.ToString() + ", " + rightBottomRightScale.ToString();
        }

        /// <summary>
        /// Each side's gain is the larger of the two quadrant scales on that side; for example,
        /// left X below centre uses bottom-left and top-left. Any gain above 2.5 or below 1.2 sends
        /// the run to ErrorValidation with empty text. A gain of 1.307 on every side passes, and
        /// the eight gains are returned.
        /// </summary>
        private String ProcesssCalculateGainFactor()
        {
            leftGainFactorX127 = Math.Max(leftBottomLeftScale, leftTopLeftScale);
            leftGainFactorX256 = Math.Max(leftBottomRightScale, leftTopRightScale);
            leftGainFactorY127 = Math.Max(leftBottomLeftScale, leftBottomRightScale);
            leftGainFactorY256 = Math.Max(leftTopLeftScale, leftTopRightScale);
            rightGainFactorX127 = Math.Max(rightBottomLeftScale, rightTopLeftScale);
            rightGainFactorX256 = Math.Max(rightBottomRightScale, rightTopRightScale);
            rightGainFactorY127 = Math.Max(rightBottomLeftScale, rightBottomRightScale);
            rightGainFactorY256 = Math.Max(rightTopLeftScale, rightTopRightScale);


            if ((leftGainFactorX127 > 2.5) || (leftGainFactorX256 > 2.5) || (leftGainFactorY127 > 2.5) || (leftGainFactorY256 > 2.5) || (rightGainFactorX127 > 2.5) || (rightGainFactorX256 > 2.5) || (rightGainFactorY127 > 2.5) || (rightGainFactorY256 > 2.5) || (leftGainFactorX127 < 1.2) || (leftGainFactorX256 < 1.2) || (leftGainFactorY127 < 1.2) || (leftGainFactorY256 < 1.2) || (rightGainFactorX127 < 1.2) || (rightGainFactorX256 < 1.2) || (rightGainFactorY127 < 1.2) || (rightGainFactorY256 < 1.2))
            {
                SetState(UpdaterState.ErrorValidation);
                return "";
            }
            else
            {
                SetState(UpdaterState.GenerateLookupTable);
                return "Gain Factors," + leftGainFactorX127.ToString() + ", " + leftGainFactorX256.ToString() + ", " + leftGainFactorY127.ToString() + ", " + leftGainFactorY256.ToString() + ", " + rightGainFactorX127.ToString() + ", " + rightGainFactorX256.ToString() + ", " + rightGainFactorY127.ToString() + ", " + rightGainFactorY256.ToString();
            }
        }

        /// <summary>
        /// Fills one position of all four 256-entry tables per call. Positions above centre map as
        /// (i - 2 - 127) × gain + 127, clamped at 255 and counted. Positions below map as 127 -
        /// (127 - (i + 2)) × gain, clamped at 0. With gain 1.307, position 200 gives 219.8, rounded
        /// to 220. Position 17 gives 108 × 1.307 = 141.2, which exceeds 127, so the entry is 0.
        /// </summary>
        private String ProcesssGenerateLookupTable()
        {
            // Positions 126..128 are forced to 127. The formulas also give 127 at positions 125
            // and 129, so five positions around centre map to 127.
            if ((lookUpIndex < 129) && (lookUpIndex > 125))
            {
                lookUpTables[0, lookUpIndex] = 127;
                lookUpTables[1, lookUpIndex] = 127;
                lookUpTables[2, lookUpIndex] = 127;
                lookUpTables[3, lookUpIndex] = 127;
            }
            else
            {
                if ((lookUpIndex) > 127)
                {
                    if (((lookUpIndex) - 2 - (127.0)) * (leftGainFactorX256) + (127.0) > 255)
                    {
                        lookUpTables[0, lookUpIndex] = 255;
                        amountOfTwoFiveFiverlX++;
                    }
                    else
                    {
                        // Convert.ToInt16 rounds halves to even, so 233.5 becomes 234 and 14.5
                        // becomes 14.
                        lookUpTables[0, lookUpIndex] = (Convert.ToInt16(((lookUpIndex) - 2 - (127.0)) * (leftGainFactorX256) + (127.0)));
                    }
                    if (((lookUpIndex) - 2 - (127.0)) * (leftGainFactorY256) + (127.0) > 255)
                    {
                        lookUpTables[1, lookUpIndex] = 255;
                        amountOfTwoFiveFiverlY++;
                    }
                    else
                    {
                        lookUpTables[1, lookUpIndex] = (Convert.ToInt16(((lookUpIndex) - 2 - (127.0)) * (leftGainFactorY256) + (127.0)));
                    }
                    if (((lookUpIndex) - 2 - (127.0)) * (rightGainFactorX256) + (127.0) > 255)
                    {
                        lookUpTables[2, lookUpIndex] = 255;
                        amountOfTwoFiveFiverrX++;
                    }
                    else
                    {
                        lookUpTables[2, lookUpIndex] = (Convert.ToInt16(((lookUpIndex) - 2 - (127.0)) * (rightGainFactorX256) + (127.0)));
                    }
                    if (((lookUpIndex) - 2 - (127.0)) * (rightGainFactorY256) + (127.0) > 255)
                    {
                        lookUpTables[3, lookUpIndex] = 255;
                        amountOfTwoFiveFiverrY++;
                    }
                    else
                    {
                        lookUpTables[3, lookUpIndex] = (Convert.ToInt16(((lookUpIndex) - 2 - (127.0)) * (rightGainFactorY256) + (127.0)));
                    }
                }
                else
                {
                    // The below-centre branch clamps to 0 without counting; zeros are counted
                    // later, over the 512-position table.
                    if ((127.0 - ((lookUpIndex) + 2)) * (leftGainFactorX127) > 127)
                    {
                        lookUpTables[0, lookUpIndex] = 0;
                    }
                    else
                    {
                        lookUpTables[0, lookUpIndex] = (Convert.ToInt16(127.0 - (127.0 - ((lookUpIndex) + 2)) * (leftGainFactorX127)));
                    }
                    if ((127.0 - ((lookUpIndex) + 2)) * (leftGainFactorY127) > 127)
                    {
                        lookUpTables[1, lookUpIndex] = 0;
                    }
                    else
                    {
                        lookUpTables[1, lookUpIndex] = (Convert.ToInt16(127.0 - (127.0 - ((lookUpIndex) + 2)) * (leftGainFactorY127)));
                    }
                    if ((127.0 - ((lookUpIndex) + 2)) * (rightGainFactorX127) > 127)
                    {
                        lookUpTables[2, lookUpIndex] = 0;
                    }
                    else
                    {
                        lookUpTables[2, lookUpIndex] = (Convert.ToInt16(127.0 - (127.0 - ((lookUpIndex) + 2)) * (rightGainFactorX127)));
                    }
                    if ((127.0 - ((lookUpIndex) + 2)) * (rightGainFactorY127) > 127)
                    {
                        lookUpTables[3, lookUpIndex] = 0;
                    }
                    else
                    {
                        lookUpTables[3, lookUpIndex] = (Convert.ToInt16(127.0 - (127.0 - ((lookUpIndex) + 2)) * (rightGainFactorY127)));
                    }
                }
            }
            // After position 255 the state moves on. The index still increments, so the return
            // line reads lookUpIndex - 1, which is the position just filled.
            if (lookUpIndex == 255)
            {
                SetState(UpdaterState.CheckOffsetMinMax);
                lookUpIndex++;
            }
            else
            {
                lookUpIndex++;
            }
            return ((lookUpIndex - 1).ToString() + "," + lookUpTables[0, lookUpIndex - 1].ToString() + "," + lookUpTables[1, lookUpIndex - 1].ToString() + "," + lookUpTables[2, lookUpIndex - 1].ToString() + "," + lookUpTables[3, lookUpIndex - 1].ToString());
        }

        internal void Reset()
        {
            SetState(UpdaterState.SearchingForController);
        }

        /// <summary>
        /// Resets the index for the offset table and returns the column header for the rows the
        /// next 256 calls return.
        /// </summary>
        private String ProcesssCheckOffsetMinMax()
        {
            SetState(UpdaterState.CreateOffsetLookUpTable);
            lookUpIndex = 0;
            return ("Index,leftX,leftY,rightX,rightY");
        }

        /// <summary>
        /// Shifts each curve by its axis offset: entry i takes the base entry at i + offset,
        /// clamped to positions 0 and 255. With offset -3, entry 130 takes base entry 127, which is
        /// 127, so the captured centre maps to centre. Entry 1 falls below 0 and takes base entry
        /// 0.
        /// </summary>
        private String ProcessCreateOffsetLookUpTable()
        {
            if ((lookUpIndex + leftXOffset) < 0)
            {
                offsetLookUpTables[0, lookUpIndex] = lookUpTables[0, 0];
            }
            else if ((lookUpIndex + leftXOffset) > 255)
            {
                offsetLookUpTables[0, lookUpIndex] = lookUpTables[0, 255];
            }
            else
            {
                // The offsets are whole numbers, so the cast to int does no rounding here.
                offsetLookUpTables[0, lookUpIndex] = lookUpTables[0, (int)(lookUpIndex + leftXOffset)];
            }
            if ((lookUpIndex + leftYOffset) < 0)
            {
                offsetLookUpTables[1, lookUpIndex] = lookUpTables[1, 0];
            }
            else if ((lookUpIndex + leftYOffset) > 255)
            {
                offsetLookUpTables[1, lookUpIndex] = lookUpTables[1, 255];
            }
            else
            {
                offsetLookUpTables[1, lookUpIndex] = lookUpTables[1, (int)(lookUpIndex + leftYOffset)];
            }
            if ((lookUpIndex + rightXOffset) < 0)
            {
                offsetLookUpTables[2, lookUpIndex] = lookUpTables[2, 0];
            }
            else if ((lookUpIndex + rightXOffset) > 255)
            {
                offsetLookUpTables[2, lookUpIndex] = lookUpTables[2, 255];
            }
            else
            {
                offsetLookUpTables[2, lookUpIndex] = lookUpTables[2, (int)(lookUpIndex + rightXOffset)];
            }
            if ((lookUpIndex + rightYOffset) < 0)
            {
                offsetLookUpTables[3, lookUpIndex] = lookUpTables[3, 0];
            }
            else if ((lookUpIndex + rightYOffset) > 255)
            {
                offsetLookUpTables[3, lookUpIndex] = lookUpTables[3, 255];
            }
            else
            {
                offsetLookUpTables[3, lookUpIndex] = lookUpTables[3, (int)(lookUpIndex + rightYOffset)];
            }
            if (lookUpIndex == 255)
            {
                SetState(UpdaterState.CheckMinMax);
                lookUpIndex++;
            }
            else
            {
                lookUpIndex++;
            }
            return ((lookUpIndex - 1).ToString() + "," + offsetLookUpTables[0, lookUpIndex - 1].ToString() + "," + offsetLookUpTables[1, lookUpIndex - 1].ToString() + "," + offsetLookUpTables[2, lookUpIndex - 1].ToString() + "," + offsetLookUpTables[3, lookUpIndex - 1].ToString());
        }

        /// <summary>
        /// Zeroes the 255 counters filled during GenerateLookupTable so the 512-position pass
        /// counts from scratch, resets the index, and returns the header for the 512 rows that
        /// follow.
        /// </summary>
        private String ProcesssCheckMinMax()
        {
            SetState(UpdaterState.CreateFiveTwelveLookUpTable);
            amountOfTwoFiveFiverlX = 0;
            amountOfTwoFiveFiverlY = 0;
            amountOfTwoFiveFiverrX = 0;
            amountOfTwoFiveFiverrY = 0;
            lookUpIndex = 0;
            return ("512 Index,leftX,leftY,rightX,rightY");
        }

        /// <summary>
        /// Fills one of 512 positions for all four axes per call and counts the 0, 255 and 127
        /// values per axis. Even position 2r copies raw value r's entry. Odd position 2r + 1 takes
        /// the integer average of entries r and r + 1, so neighbours 10 and 13 give 11.
        /// </summary>
        private String ProcessCreateFiveTwelveLookUpTable()
        {
            if (lookUpIndex % 2 == 0)
            {
                fiveTwelveLookUpTables[0, lookUpIndex] = offsetLookUpTables[0, lookUpIndex / 2];
                fiveTwelveLookUpTables[1, lookUpIndex] = offsetLookUpTables[1, lookUpIndex / 2];
                fiveTwelveLookUpTables[2, lookUpIndex] = offsetLookUpTables[2, lookUpIndex / 2];
                fiveTwelveLookUpTables[3, lookUpIndex] = offsetLookUpTables[3, lookUpIndex / 2];
                switch (fiveTwelveLookUpTables[0, lookUpIndex])
                {
                    case 0:
                        amountOfZeroslX++;
                        break;
                    case 255:
                        amountOfTwoFiveFiverlX++;
                        break;
                    case 127:
                        leftXSevernF++;
                        break;
                }
                switch (fiveTwelveLookUpTables[1, lookUpIndex])
                {
                    case 0:
                        amountOfZeroslY++;
                        break;
                    case 255:
                        amountOfTwoFiveFiverlY++;
                        break;
                    case 127:
                        leftYSevernF++;
                        break;
                }
                switch (fiveTwelveLookUpTables[2, lookUpIndex])
                {
                    case 0:
                        amountOfZerosrX++;
                        break;
                    case 255:
                        amountOfTwoFiveFiverrX++;
                        break;
                    case 127:
                        rightXSevernF++;
                        break;
                }
                switch (fiveTwelveLookUpTables[3, lookUpIndex])
                {
                    case 0:
                        amountOfZerosrY++;
                        break;
                    case 255:
                        amountOfTwoFiveFiverrY++;
                        break;
                    case 127:
                        rightYSevernF++;
                        break;
                }
            }
            else if (lookUpIndex == 511)
            {
                // Position 511 has no entry r + 1 beyond 255, so it copies entry 255 and counts it
                // as a 255 for every axis without checking the value.
                fiveTwelveLookUpTables[0, lookUpIndex] = offsetLookUpTables[0, 255];
                fiveTwelveLookUpTables[1, lookUpIndex] = offsetLookUpTables[1, 255];
                fiveTwelveLookUpTables[2, lookUpIndex] = offsetLookUpTables[2, 255];
                fiveTwelveLookUpTables[3, lookUpIndex] = offsetLookUpTables[3, 255];
                amountOfTwoFiveFiverlX++;
                amountOfTwoFiveFiverlY++;
                amountOfTwoFiveFiverrX++;
                amountOfTwoFiveFiverrY++;
            }
            else
            {
                fiveTwelveLookUpTables[0, lookUpIndex] = ((int)(offsetLookUpTables[0, (lookUpIndex / 2)] + offsetLookUpTables[0, (lookUpIndex / 2) + 1]) / 2);
                switch (fiveTwelveLookUpTables[0, lookUpIndex])
                {
                    case 0:
                        amountOfZeroslX++;
                        break;
                    case 255:
                        amountOfTwoFiveFiverlX++;
                        break;
                    case 127:
                        leftXSevernF++;
                        break;
                }
                fiveTwelveLookUpTables[1, lookUpIndex] = ((int)(offsetLookUpTables[1, (lookUpIndex / 2)] + offsetLookUpTables[1, (lookUpIndex / 2) + 1]) / 2);
                switch (fiveTwelveLookUpTables[1, lookUpIndex])
                {
                    case 0:
                        amountOfZeroslY++;
                        break;
                    case 255:
                        amountOfTwoFiveFiverlY++;
                        break;
                    case 127:
                        leftYSevernF++;
                        break;
                }
                fiveTwelveLookUpTables[2, lookUpIndex] = ((int)(offsetLookUpTables[2, (lookUpIndex / 2)] + offsetLookUpTables[2, (lookUpIndex / 2) + 1]) / 2);
                switch (fiveTwelveLookUpTables[2, lookUpIndex])
                {
                    case 0:
                        amountOfZerosrX++;
                        break;
                    case 255:
                        amountOfTwoFiveFiverrX++;
                        break;
                    case 127:
                        rightXSevernF++;
                        break;
                }
                fiveTwelveLookUpTables[3, lookUpIndex] = ((int)(offsetLookUpTables[3, (lookUpIndex / 2)] + offsetLookUpTables[3, (lookUpIndex / 2) + 1]) / 2);
                switch (fiveTwelveLookUpTables[3, lookUpIndex])
                {
                    case 0:
                        amountOfZerosrY++;
                        break;
                    case 255:
                        amountOfTwoFiveFiverrY++;
                        break;
                    case 127:
                        rightYSevernF++;
                        break;
                }
            }
            // After position 511 the state moves to ParseTable; the return line again reports the
            // position just filled.
            if (lookUpIndex == 511)
            {
                SetState(UpdaterState.ParseTable);
                lookUpIndex++;
            }
            else
            {
                lookUpIndex++;
            }
            return ((lookUpIndex - 1).ToString() + "," + fiveTwelveLookUpTables[0, lookUpIndex - 1].ToString() + "," + fiveTwelveLookUpTables[1, lookUpIndex - 1].ToString() + "," + fiveTwelveLookUpTables[2, lookUpIndex - 1].ToString() + "," + fiveTwelveLookUpTables[3, lookUpIndex - 1].ToString());
        }
        /// <summary>
        /// Validates the four 512-entry tables in one call, collecting all failures into one
        /// result. It then goes to ErrorValidation on any failure, or to PsKey31 on success. The
        /// checks are: no column ever decreases; each axis has at least eight 127 entries and at
        /// least one 0 and one 255; the centre maps within 118..136; and the captured minimum maps
        /// to 0 and the maximum to 255.
        /// </summary>
        private String ProcessParseTable()
        {
            string result = "";
            int currentLeftX = 0;
            int previousLeftX = 0;
            int currentLeftY = 0;
            int previousLeftY = 0;
            int currentRightX = 0;
            int previousRightX = 0;
            int currentRightY = 0;
            int previousRightY = 0;
            // A decrease anywhere sets the failure text, but the loop still runs to the end; the
            // previous values carry the last entry of each column.
            for (int i = 0; i < 512; i++)
            {
                currentLeftX = fiveTwelveLookUpTables[0, i];
                if (fiveTwelveLookUpTables[0, i] < previousLeftX || fiveTwelveLookUpTables[0, i] > 255 || fiveTwelveLookUpTables[0, i] < 0)
                {
                    result = "Parse Failed";
                }
                currentLeftY = fiveTwelveLookUpTables[1, i];
                if (fiveTwelveLookUpTables[1, i] < previousLeftY || fiveTwelveLookUpTables[0, i] > 255 || fiveTwelveLookUpTables[0, i] < 0)
                {
                    result = "Parse Failed";
                }
                currentRightX = fiveTwelveLookUpTables[2, i];
                if (fiveTwelveLookUpTables[2, i] < previousRightX || fiveTwelveLookUpTables[0, i] > 255 || fiveTwelveLookUpTables[0, i] < 0)
                {
                    result = "Parse Failed";
                }
                currentRightY = fiveTwelveLookUpTables[3, i];
                if (fiveTwelveLookUpTables[3, i] < previousRightY || fiveTwelveLookUpTables[0, i] > 255 || fiveTwelveLookUpTables[0, i] < 0)
                {
                    result = "Parse Failed";
                }
                previousLeftX = currentLeftX;
                previousLeftY = currentLeftY;
                previousRightX = currentRightX;
                previousRightY = currentRightY;
            }
            // The empty branches are the pass cases; only the else branch sets the failure text.
            if ((leftXSevernF >= 8) && (amountOfZeroslX != 0) && (amountOfTwoFiveFiverlX != 0))
            {
            }
            else
            {
                result = "Parse Failed";
            }
            if ((leftYSevernF >= 8) && (amountOfZeroslY != 0) && (amountOfTwoFiveFiverlY != 0))
            {
            }
            else
            {
                result = "Parse Failed";
            }
            if ((rightXSevernF >= 8) && (amountOfZerosrX != 0) && (amountOfTwoFiveFiverrX != 0))
            {
            }
            else
            {
                result = "Parse Failed";
            }
            if ((rightYSevernF >= 8) && (amountOfZerosrY != 0) && (amountOfTwoFiveFiverrY != 0))
            {
            }
            else
            {
                result = "Parse Failed";
            }

            // Raw value r is read at position r * 2. Centre 130 reads position 260, which is 127
            // when the offset table was built from that centre, inside the window.
            if (fiveTwelveLookUpTables[0, leftXCentre * 2] > 136 || fiveTwelveLookUpTables[0, leftXCentre * 2] < 118)
            {
                result = "Parse Failed";
            }
            if (fiveTwelveLookUpTables[1, leftYCentre * 2] > 136 || fiveTwelveLookUpTables[1, leftYCentre * 2] < 118)
            {
                result = "Parse Failed";
            }
            if (fiveTwelveLookUpTables[2, rightXCentre * 2] > 136 || fiveTwelveLookUpTables[2, rightXCentre * 2] < 118)
            {
                result = "Parse Failed";
            }
            if (fiveTwelveLookUpTables[3, rightYCentre * 2] > 136 || fiveTwelveLookUpTables[3, rightYCentre * 2] < 118)
            {
                result = "Parse Failed";
            }
            // min must map to 0, max must map to 255
            if (fiveTwelveLookUpTables[0, leftXMin * 2] != 0 || fiveTwelveLookUpTables[0, leftXMax * 2] != 255)
            {
                result = "Parse Failed";
            }
            if (fiveTwelveLookUpTables[1, leftYMin * 2] != 0 || fiveTwelveLookUpTables[1, leftYMax * 2] != 255)
            {
                result = "Parse Failed";
            }
            if (fiveTwelveLookUpTables[2, rightXMin * 2] != 0 || fiveTwelveLookUpTables[2, rightXMax * 2] != 255)
            {
                result = "Parse Failed";
            }
            if (fiveTwelveLookUpTables[3, rightYMin * 2] != 0 || fiveTwelveLookUpTables[3, rightYMax * 2] != 255)
            {
                result = "Parse Failed";
            }
            // Maps the raw samples through the finished tables to mark which corners were reached.
            // The flags are kept in fields, and the result text does not depend on them.
            int[] leftXdata = LeftXRawValues.ToArray();
            int[] leftYdata = LeftYRawValues.ToArray();
            for (int i = 0; i < Math.Min(LeftXRawValues.Count, LeftYRawValues.Count); i++)
            {
                if (fiveTwelveLookUpTables[0, leftXdata[i] * 2] <= 28 && fiveTwelveLookUpTables[1, leftYdata[i] * 2] <= 28)
                {
                    leftTopLeftCheck = true;
                }
                if (fiveTwelveLookUpTables[0, leftXdata[i] * 2] <= 28 && fiveTwelveLookUpTables[1, leftYdata[i] * 2] >= 226)
                {
                    leftBottomLeftCheck = true;
                }
                if (fiveTwelveLookUpTables[0, leftXdata[i] * 2] >= 226 && fiveTwelveLookUpTables[1, leftYdata[i] * 2] <= 28)
                {
                    leftTopRightCheck = true;
                }
                if (fiveTwelveLookUpTables[0, leftXdata[i] * 2] >= 226 && fiveTwelveLookUpTables[1, leftYdata[i] * 2] >= 226)
                {
                    leftBottomRightCheck = true;
                }
            }
            int[] rightXdata = RightXRawValues.ToArray();
            int[] rightYdata = RightYRawValues.ToArray();
            for (int i = 0; i < Math.Min(RightXRawValues.Count, RightYRawValues.Count); i++)
            {
                if (fiveTwelveLookUpTables[2, rightXdata[i] * 2] <= 28 && fiveTwelveLookUpTables[3, rightYdata[i] * 2] <= 28)
                {
                    rightTopLeftCheck = true;
                }
                if (fiveTwelveLookUpTables[2, rightXdata[i] * 2] <= 28 && fiveTwelveLookUpTables[3, rightYdata[i] * 2] >= 226)
                {
                    rightBottomLeftCheck = true;
                }
                if (fiveTwelveLookUpTables[2, rightXdata[i] * 2] >= 226 && fiveTwelveLookUpTables[3, rightYdata[i] * 2] <= 28)
                {
                    rightTopRightCheck = true;
                }
                if (fiveTwelveLookUpTables[2, rightXdata[i] * 2] >= 226 && fiveTwelveLookUpTables[3, rightYdata[i] * 2] >= 226)
                {
                    rightBottomRightCheck = true;
                }
            }

            // Only the fixed text "Parse Failed" counts as failure, so every failing check, early
            // or late, leads here.
            if (result == "Parse Failed")
            {
                SetState(UpdaterState.ErrorValidation);
                return result;
            }
            else
            {
                SetState(UpdaterState.PsKey31);
                return ("Parse Passed");
            }
        }
        /// <summary>
        /// Encodes left X positions 0..127 into psKeys row 0 in one call. At each even position, a
        /// nonzero entry emits the pair (entry, next odd entry). The first zero emits (0, count of
        /// zeros over all 512 positions), and later zeros emit nothing. For example, zeros at
        /// positions 0, 2 and 4, then 3 at position 6 followed by 5, give (0, count) then (3, 5).
        /// </summary>
        private String ProcesssPsKey31()
        {
            string sendData = "";
            for (int i = 0; i < 128; i = i + 2)
            {
                if (fiveTwelveLookUpTables[0, i] == 0)
                {
                    if (!leftXZeroCheck)
                    {
                        sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                        sendData += ((int)amountOfZeroslX).ToString(("X2"));
                        psKeys[0, sizeOfPsKey[0]] = (byte)fiveTwelveLookUpTables[0, i];
                        psKeys[0, sizeOfPsKey[0] + 1] = (byte)amountOfZeroslX;
                        leftXZeroCheck = true;
                        sendData += " ";
                        sizeOfPsKey[0] = sizeOfPsKey[0] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[0, i] != 0)
                {
                    sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[0, i + 1].ToString("X2");
                    psKeys[0, sizeOfPsKey[0]] = (byte)fiveTwelveLookUpTables[0, i];
                    psKeys[0, sizeOfPsKey[0] + 1] = (byte)fiveTwelveLookUpTables[0, i + 1];
                    sendData += " ";
                    sizeOfPsKey[0] = sizeOfPsKey[0] + 2;
                }
            }

            // Each PsKey step runs once and passes straight to the next, so all sixteen take
            // sixteen calls and return empty text until the last.
            SetState(UpdaterState.PsKey32);
            return ("");
        }

        /// <summary>
        /// Encodes left X positions 128..255 into row 1. Zeros emit nothing here, since row 0's
        /// count pair covers them. The first 127 emits (127, count of 127s) and the first 255 emits
        /// (255, count of 255s). The flags live in fields, so each count pair appears once across
        /// rows 1..3. Every other entry emits (entry, next odd entry).
        /// </summary>
        private String ProcesssPsKey32()
        {
            string sendData = "";
            for (int i = 128; i < 256; i = i + 2)
            {
                if (fiveTwelveLookUpTables[0, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[0, i] == 127)
                {
                    if (!leftXSevernFlag)
                    {
                        leftXSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                        sendData += leftXSevernF.ToString(("X2"));
                        psKeys[1, sizeOfPsKey[1]] = (byte)fiveTwelveLookUpTables[0, i];
                        psKeys[1, sizeOfPsKey[1] + 1] = leftXSevernF;
                        sendData += " ";
                        sizeOfPsKey[1] = sizeOfPsKey[1] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[0, i] == 255)
                {
                    if (!leftXFFFlag)
                    {
                        leftXFFFlag = true;
                        sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverlX.ToString(("X2"));
                        psKeys[1, sizeOfPsKey[1]] = (byte)fiveTwelveLookUpTables[0, i];
                        psKeys[1, sizeOfPsKey[1] + 1] = (byte)amountOfTwoFiveFiverlX;
                        sendData += " ";
                        sizeOfPsKey[1] = sizeOfPsKey[1] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[0, i + 1].ToString("X2");
                    psKeys[1, sizeOfPsKey[1]] = (byte)fiveTwelveLookUpTables[0, i];
                    psKeys[1, sizeOfPsKey[1] + 1] = (byte)fiveTwelveLookUpTables[0, i + 1];
                    sendData += " ";
                    sizeOfPsKey[1] = sizeOfPsKey[1] + 2;
                }
            }

            SetState(UpdaterState.PsKey33);
            return ("");
        }

        /// <summary>
        /// Uses the same encoding as ProcesssPsKey32 for left X positions 256..383, writing into
        /// row 2; a 127 or 255 count pair already emitted in row 1 is not repeated.
        /// </summary>
        private String ProcesssPsKey33()
        {
            string sendData = "";
            for (int i = 256; i < 384; i = i + 2)
            {
                if (fiveTwelveLookUpTables[0, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[0, i] == 127)
                {
                    if (!leftXSevernFlag)
                    {
                        leftXSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                        sendData += leftXSevernF.ToString(("X2"));
                        psKeys[2, sizeOfPsKey[2]] = (byte)fiveTwelveLookUpTables[0, i];
                        psKeys[2, sizeOfPsKey[2] + 1] = leftXSevernF;
                        sendData += " ";
                        sizeOfPsKey[2] = sizeOfPsKey[2] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[0, i] == 255)
                {
                    if (!leftXFFFlag)
                    {
                        leftXFFFlag = true;
                        sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverlX.ToString(("X2"));
                        psKeys[2, sizeOfPsKey[2]] = (byte)fiveTwelveLookUpTables[0, i];
                        psKeys[2, sizeOfPsKey[2] + 1] = (byte)amountOfTwoFiveFiverlX;
                        sendData += " ";
                        sizeOfPsKey[2] = sizeOfPsKey[2] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[0, i + 1].ToString("X2");
                    psKeys[2, sizeOfPsKey[2]] = (byte)fiveTwelveLookUpTables[0, i];
                    psKeys[2, sizeOfPsKey[2] + 1] = (byte)fiveTwelveLookUpTables[0, i + 1];
                    sendData += " ";
                    sizeOfPsKey[2] = sizeOfPsKey[2] + 2;
                }
            }

            SetState(UpdaterState.PsKey34);
            return ("");
        }

        /// <summary>
        /// Uses the same encoding for left X positions 384..511, writing into row 3. At position
        /// 510, the pair's second byte comes from position 511, the copy of entry 255.
        /// </summary>
        private String ProcesssPsKey34()
        {
            string sendData = "";
            for (int i = 384; i < 512; i = i + 2)
            {
                if (fiveTwelveLookUpTables[0, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[0, i] == 127)
                {
                    if (!leftXSevernFlag)
                    {
                        leftXSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                        sendData += leftXSevernF.ToString(("X2"));
                        psKeys[3, sizeOfPsKey[3]] = (byte)fiveTwelveLookUpTables[0, i];
                        psKeys[3, sizeOfPsKey[3] + 1] = leftXSevernF;
                        sendData += " ";
                        sizeOfPsKey[3] = sizeOfPsKey[3] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[0, i] == 255)
                {
                    if (!leftXFFFlag)
                    {
                        leftXFFFlag = true;
                        sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverlX.ToString(("X2"));
                        psKeys[3, sizeOfPsKey[3]] = (byte)fiveTwelveLookUpTables[0, i];
                        psKeys[3, sizeOfPsKey[3] + 1] = (byte)amountOfTwoFiveFiverlX;
                        sendData += " ";
                        sizeOfPsKey[3] = sizeOfPsKey[3] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[0, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[0, i + 1].ToString("X2");
                    psKeys[3, sizeOfPsKey[3]] = (byte)fiveTwelveLookUpTables[0, i];
                    psKeys[3, sizeOfPsKey[3] + 1] = (byte)fiveTwelveLookUpTables[0, i + 1];
                    sendData += " ";
                    sizeOfPsKey[3] = sizeOfPsKey[3] + 2;
                }
            }

            SetState(UpdaterState.PsKey35);
            return ("");
        }

        /// <summary>
        /// Left Y version of ProcesssPsKey31: positions 0..127 go into row 4, and the first zero
        /// writes (0, amountOfZeroslY) into the key bytes.
        /// </summary>
        private String ProcesssPsKey35()
        {
            string sendData = "";
            for (int i = 0; i < 128; i = i + 2)
            {
                if (fiveTwelveLookUpTables[1, i] == 0)
                {
                    if (!leftYZeroCheck)
                    {
                        sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                        sendData += ((int)amountOfZeroslX).ToString(("X2"));
                        psKeys[4, sizeOfPsKey[4]] = (byte)fiveTwelveLookUpTables[1, i];
                        psKeys[4, sizeOfPsKey[4] + 1] = (byte)amountOfZeroslY;
                        leftYZeroCheck = true;
                        sendData += " ";
                        sizeOfPsKey[4] = sizeOfPsKey[4] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[1, i] != 0)
                {
                    sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[1, i + 1].ToString("X2");
                    psKeys[4, sizeOfPsKey[4]] = (byte)fiveTwelveLookUpTables[1, i];
                    psKeys[4, sizeOfPsKey[4] + 1] = (byte)fiveTwelveLookUpTables[1, i + 1];
                    sendData += " ";
                    sizeOfPsKey[4] = sizeOfPsKey[4] + 2;
                }
            }

            SetState(UpdaterState.PsKey36);
            return ("");
        }
        /// <summary>
        /// Called once the sticks rest at centre. ProcessReadRawCentre checks the flag on its next
        /// call and then starts raw capture. The flag is cleared again when the sticks are found
        /// off centre or a run restarts.
        /// </summary>
        internal void FinishCenterCapture()
        {
            m_finishCenterCapture = true;
        }
        private Boolean m_finishCenterCapture = false;

        /// <summary>
        /// Left Y positions 128..255 go into row 5, using the Y flags and counts with the encoding
        /// of ProcesssPsKey32.
        /// </summary>
        private String ProcesssPsKey36()
        {
            string sendData = "";
            for (int i = 128; i < 256; i = i + 2)
            {
                if (fiveTwelveLookUpTables[1, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[1, i] == 127)
                {
                    if (!leftYSevernFlag)
                    {
                        leftYSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                        sendData += leftYSevernF.ToString(("X2"));
                        psKeys[5, sizeOfPsKey[5]] = (byte)fiveTwelveLookUpTables[1, i];
                        psKeys[5, sizeOfPsKey[5] + 1] = (byte)leftYSevernF;
                        sendData += " ";
                        sizeOfPsKey[5] = sizeOfPsKey[5] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[1, i] == 255)
                {
                    if (!leftYFFFlag)
                    {
                        leftYFFFlag = true;
                        sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverlY.ToString(("X2"));
                        psKeys[5, sizeOfPsKey[5]] = (byte)fiveTwelveLookUpTables[1, i];
                        psKeys[5, sizeOfPsKey[5] + 1] = (byte)amountOfTwoFiveFiverlY;
                        sendData += " ";
                        sizeOfPsKey[5] = sizeOfPsKey[5] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[1, i + 1].ToString("X2");
                    psKeys[5, sizeOfPsKey[5]] = (byte)fiveTwelveLookUpTables[1, i];
                    psKeys[5, sizeOfPsKey[5] + 1] = (byte)fiveTwelveLookUpTables[1, i + 1];
                    sendData += " ";
                    sizeOfPsKey[5] = sizeOfPsKey[5] + 2;
                }
            }

            SetState(UpdaterState.PsKey37);
            return ("");
        }

        /// <summary>
        /// Left Y positions 256..383 go into row 6; a Y count pair already emitted in row 5 is not
        /// repeated.
        /// </summary>
        private String ProcesssPsKey37()
        {
            string sendData = "";
            for (int i = 256; i < 384; i = i + 2)
            {
                if (fiveTwelveLookUpTables[1, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[1, i] == 127)
                {
                    if (!leftYSevernFlag)
                    {
                        leftYSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                        sendData += leftYSevernF.ToString(("X2"));
                        psKeys[6, sizeOfPsKey[6]] = (byte)fiveTwelveLookUpTables[1, i];
                        psKeys[6, sizeOfPsKey[6] + 1] = (byte)leftYSevernF;
                        sendData += " ";
                        sizeOfPsKey[6] = sizeOfPsKey[6] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[1, i] == 255)
                {
                    if (!leftYFFFlag)
                    {
                        leftYFFFlag = true;
                        sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverlY.ToString(("X2"));
                        psKeys[6, sizeOfPsKey[6]] = (byte)fiveTwelveLookUpTables[1, i];
                        psKeys[6, sizeOfPsKey[6] + 1] = (byte)amountOfTwoFiveFiverlY;
                        sendData += " ";
                        sizeOfPsKey[6] = sizeOfPsKey[6] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[1, i + 1].ToString("X2");
                    psKeys[6, sizeOfPsKey[6]] = (byte)fiveTwelveLookUpTables[1, i];
                    psKeys[6, sizeOfPsKey[6] + 1] = (byte)fiveTwelveLookUpTables[1, i + 1];
                    sendData += " ";
                    sizeOfPsKey[6] = sizeOfPsKey[6] + 2;
                }
            }

            SetState(UpdaterState.PsKey38);
            return ("");
        }

        /// <summary>
        /// Left Y positions 384..511 go into row 7, the last of the left Y rows.
        /// </summary>
        private String ProcesssPsKey38()
        {
            string sendData = "";
            for (int i = 384; i < 512; i = i + 2)
            {
                if (fiveTwelveLookUpTables[1, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[1, i] == 127)
                {
                    if (!leftYSevernFlag)
                    {
                        leftYSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                        sendData += leftYSevernF.ToString(("X2"));
                        psKeys[7, sizeOfPsKey[7]] = (byte)fiveTwelveLookUpTables[1, i];
                        psKeys[7, sizeOfPsKey[7] + 1] = (byte)leftYSevernF;
                        sendData += " ";
                        sizeOfPsKey[7] = sizeOfPsKey[7] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[1, i] == 255)
                {
                    if (!leftYFFFlag)
                    {
                        leftYFFFlag = true;
                        sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverlY.ToString(("X2"));
                        psKeys[7, sizeOfPsKey[7]] = (byte)fiveTwelveLookUpTables[1, i];
                        psKeys[7, sizeOfPsKey[7] + 1] = (byte)amountOfTwoFiveFiverlY;
                        sendData += " ";
                        sizeOfPsKey[7] = sizeOfPsKey[7] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[1, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[1, i + 1].ToString("X2");
                    psKeys[7, sizeOfPsKey[7]] = (byte)fiveTwelveLookUpTables[1, i];
                    psKeys[7, sizeOfPsKey[7] + 1] = (byte)fiveTwelveLookUpTables[1, i + 1];
                    sendData += " ";
                    sizeOfPsKey[7] = sizeOfPsKey[7] + 2;
                }
            }

            SetState(UpdaterState.PsKey39);
            return ("");
        }

        /// <summary>
        /// Right X positions 0..127 go into row 8, and the first zero writes (0, amountOfZerosrX).
        /// </summary>
        private String ProcesssPsKey39()
        {
            string sendData = "";
            for (int i = 0; i < 128; i = i + 2)
            {
                if (fiveTwelveLookUpTables[2, i] == 0)
                {
                    if (!rightXZeroCheck)
                    {
                        sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                        sendData += ((int)amountOfZerosrX).ToString(("X2"));
                        psKeys[8, sizeOfPsKey[8]] = (byte)fiveTwelveLookUpTables[2, i];
                        psKeys[8, sizeOfPsKey[8] + 1] = (byte)amountOfZerosrX;
                        rightXZeroCheck = true;
                        sendData += " ";
                        sizeOfPsKey[8] = sizeOfPsKey[8] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[2, i] != 0)
                {
                    sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[2, i + 1].ToString("X2");
                    psKeys[8, sizeOfPsKey[8]] = (byte)fiveTwelveLookUpTables[2, i];
                    psKeys[8, sizeOfPsKey[8] + 1] = (byte)fiveTwelveLookUpTables[2, i + 1];
                    sendData += " ";
                    sizeOfPsKey[8] = sizeOfPsKey[8] + 2;
                }
            }

            SetState(UpdaterState.PsKey40);
            return ("");
        }

        /// <summary>
        /// Right X positions 128..255 go into row 9; from here the right X flags are shared across
        /// rows 9..11.
        /// </summary>
        private String ProcesssPsKey40()
        {
            string sendData = "";
            for (int i = 128; i < 256; i = i + 2)
            {
                if (fiveTwelveLookUpTables[2, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[2, i] == 127)
                {
                    if (!rightXSevernFlag)
                    {
                        rightXSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                        sendData += rightXSevernF.ToString(("X2"));
                        psKeys[9, sizeOfPsKey[9]] = (byte)fiveTwelveLookUpTables[2, i];
                        psKeys[9, sizeOfPsKey[9] + 1] = (byte)rightXSevernF;
                        sendData += " ";
                        sizeOfPsKey[9] = sizeOfPsKey[9] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[2, i] == 255)
                {
                    if (!rightXFFFlag)
                    {
                        rightXFFFlag = true;
                        sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverrX.ToString(("X2"));
                        psKeys[9, sizeOfPsKey[9]] = (byte)fiveTwelveLookUpTables[2, i];
                        psKeys[9, sizeOfPsKey[9] + 1] = (byte)amountOfTwoFiveFiverrX;
                        sendData += " ";
                        sizeOfPsKey[9] = sizeOfPsKey[9] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[2, i + 1].ToString("X2");
                    psKeys[9, sizeOfPsKey[9]] = (byte)fiveTwelveLookUpTables[2, i];
                    psKeys[9, sizeOfPsKey[9] + 1] = (byte)fiveTwelveLookUpTables[2, i + 1];
                    sendData += " ";
                    sizeOfPsKey[9] = sizeOfPsKey[9] + 2;
                }
            }

            SetState(UpdaterState.PsKey41);
            return ("");
        }

        /// <summary>
        /// Right X positions 256..383 go into row 10 with the same encoding.
        /// </summary>
        private String ProcesssPsKey41()
        {
            string sendData = "";
            for (int i = 256; i < 384; i = i + 2)
            {
                if (fiveTwelveLookUpTables[2, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[2, i] == 127)
                {
                    if (!rightXSevernFlag)
                    {
                        rightXSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                        sendData += rightXSevernF.ToString(("X2"));
                        psKeys[10, sizeOfPsKey[10]] = (byte)fiveTwelveLookUpTables[2, i];
                        psKeys[10, sizeOfPsKey[10] + 1] = (byte)rightXSevernF;
                        sendData += " ";
                        sizeOfPsKey[10] = sizeOfPsKey[10] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[2, i] == 255)
                {
                    if (!rightXFFFlag)
                    {
                        rightXFFFlag = true;
                        sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverrX.ToString(("X2"));
                        psKeys[10, sizeOfPsKey[10]] = (byte)fiveTwelveLookUpTables[2, i];
                        psKeys[10, sizeOfPsKey[10] + 1] = (byte)amountOfTwoFiveFiverrX;
                        sendData += " ";
                        sizeOfPsKey[10] = sizeOfPsKey[10] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[2, i + 1].ToString("X2");
                    psKeys[10, sizeOfPsKey[10]] = (byte)fiveTwelveLookUpTables[2, i];
                    psKeys[10, sizeOfPsKey[10] + 1] = (byte)fiveTwelveLookUpTables[2, i + 1];
                    sendData += " ";
                    sizeOfPsKey[10] = sizeOfPsKey[10] + 2;
                }
            }

            SetState(UpdaterState.PsKey42);
            return ("");
        }

        /// <summary>
        /// Right X positions 384..511 go into row 11, the last right X row.
        /// </summary>
        private String ProcesssPsKey42()
        {
            string sendData = "";
            for (int i = 384; i < 512; i = i + 2)
            {
                if (fiveTwelveLookUpTables[2, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[2, i] == 127)
                {
                    if (!rightXSevernFlag)
                    {
                        rightXSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                        sendData += rightXSevernF.ToString(("X2"));
                        psKeys[11, sizeOfPsKey[11]] = (byte)fiveTwelveLookUpTables[2, i];
                        psKeys[11, sizeOfPsKey[11] + 1] = (byte)rightXSevernF;
                        sendData += " ";
                        sizeOfPsKey[11] = sizeOfPsKey[11] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[2, i] == 255)
                {
                    if (!rightXFFFlag)
                    {
                        rightXFFFlag = true;
                        sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverrX.ToString(("X2"));
                        psKeys[11, sizeOfPsKey[11]] = (byte)fiveTwelveLookUpTables[2, i];
                        psKeys[11, sizeOfPsKey[11] + 1] = (byte)amountOfTwoFiveFiverrX;
                        sendData += " ";
                        sizeOfPsKey[11] = sizeOfPsKey[11] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[2, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[2, i + 1].ToString("X2");
                    psKeys[11, sizeOfPsKey[11]] = (byte)fiveTwelveLookUpTables[2, i];
                    psKeys[11, sizeOfPsKey[11] + 1] = (byte)fiveTwelveLookUpTables[2, i + 1];
                    sendData += " ";
                    sizeOfPsKey[11] = sizeOfPsKey[11] + 2;
                }
            }

            SetState(UpdaterState.PsKey43);
            return ("");
        }

        /// <summary>
        /// Right Y positions 0..127 go into row 12, and the key bytes take amountOfZerosrY as the
        /// zero count.
        /// </summary>
        private String ProcesssPsKey43()
        {
            string sendData = "";
            for (int i = 0; i < 128; i = i + 2)
            {
                if (fiveTwelveLookUpTables[3, i] == 0)
                {
                    if (!rightYZeroCheck)
                    {
                        sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                        sendData += ((int)amountOfZerosrX).ToString(("X2"));
                        psKeys[12, sizeOfPsKey[12]] = (byte)fiveTwelveLookUpTables[3, i];
                        psKeys[12, sizeOfPsKey[12] + 1] = (byte)amountOfZerosrY;
                        rightYZeroCheck = true;
                        sendData += " ";
                        sizeOfPsKey[12] = sizeOfPsKey[12] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[3, i] != 0)
                {
                    sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[3, i + 1].ToString("X2");
                    psKeys[12, sizeOfPsKey[12]] = (byte)fiveTwelveLookUpTables[3, i];
                    psKeys[12, sizeOfPsKey[12] + 1] = (byte)fiveTwelveLookUpTables[3, i + 1];
                    sendData += " ";
                    sizeOfPsKey[12] = sizeOfPsKey[12] + 2;
                }
            }

            SetState(UpdaterState.PsKey44);
            return ("");
        }

        /// <summary>
        /// Right Y positions 128..255 go into row 13, using the right Y 127 and 255 flags.
        /// </summary>
        private String ProcesssPsKey44()
        {
            string sendData = "";
            for (int i = 128; i < 256; i = i + 2)
            {
                if (fiveTwelveLookUpTables[3, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[3, i] == 127)
                {
                    if (!rightYSevernFlag)
                    {
                        rightYSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                        sendData += rightYSevernF.ToString(("X2"));
                        psKeys[13, sizeOfPsKey[13]] = (byte)fiveTwelveLookUpTables[3, i];
                        psKeys[13, sizeOfPsKey[13] + 1] = (byte)rightYSevernF;
                        sendData += " ";
                        sizeOfPsKey[13] = sizeOfPsKey[13] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[3, i] == 255)
                {
                    if (!rightYFFFlag)
                    {
                        rightYFFFlag = true;
                        sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverrY.ToString(("X2"));
                        psKeys[13, sizeOfPsKey[13]] = (byte)fiveTwelveLookUpTables[3, i];
                        psKeys[13, sizeOfPsKey[13] + 1] = (byte)amountOfTwoFiveFiverrY;
                        sendData += " ";
                        sizeOfPsKey[13] = sizeOfPsKey[13] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[3, i + 1].ToString("X2");
                    psKeys[13, sizeOfPsKey[13]] = (byte)fiveTwelveLookUpTables[3, i];
                    psKeys[13, sizeOfPsKey[13] + 1] = (byte)fiveTwelveLookUpTables[3, i + 1];
                    sendData += " ";
                    sizeOfPsKey[13] = sizeOfPsKey[13] + 2;
                }
            }

            SetState(UpdaterState.PsKey45);
            return ("");
        }

        /// <summary>
        /// Right Y positions 256..383 go into row 14 with the same encoding.
        /// </summary>
        private String ProcesssPsKey45()
        {
            string sendData = "";
            for (int i = 256; i < 384; i = i + 2)
            {
                if (fiveTwelveLookUpTables[3, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[3, i] == 127)
                {
                    if (!rightYSevernFlag)
                    {
                        rightYSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                        sendData += rightYSevernF.ToString(("X2"));
                        psKeys[14, sizeOfPsKey[14]] = (byte)fiveTwelveLookUpTables[3, i];
                        psKeys[14, sizeOfPsKey[14] + 1] = (byte)rightYSevernF;
                        sendData += " ";
                        sizeOfPsKey[14] = sizeOfPsKey[14] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[3, i] == 255)
                {
                    if (!rightYFFFlag)
                    {
                        rightYFFFlag = true;
                        sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverrY.ToString(("X2"));
                        psKeys[14, sizeOfPsKey[14]] = (byte)fiveTwelveLookUpTables[3, i];
                        psKeys[14, sizeOfPsKey[14] + 1] = (byte)amountOfTwoFiveFiverrY;
                        sendData += " ";
                        sizeOfPsKey[14] = sizeOfPsKey[14] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[3, i + 1].ToString("X2");
                    psKeys[14, sizeOfPsKey[14]] = (byte)fiveTwelveLookUpTables[3, i];
                    psKeys[14, sizeOfPsKey[14] + 1] = (byte)fiveTwelveLookUpTables[3, i + 1];
                    sendData += " ";
                    sizeOfPsKey[14] = sizeOfPsKey[14] + 2;
                }
            }

            SetState(UpdaterState.PsKey46);
            return ("");
        }

        /// <summary>
        /// Right Y positions 384..511 go into row 15, the last row; after this, the run leaves
        /// table building and starts working with the device.
        /// </summary>
        private String ProcesssPsKey46()
        {
            string sendData = "";
            for (int i = 384; i < 512; i = i + 2)
            {
                if (fiveTwelveLookUpTables[3, i] == 0)
                {
                }
                else if (fiveTwelveLookUpTables[3, i] == 127)
                {
                    if (!rightYSevernFlag)
                    {
                        rightYSevernFlag = true;
                        sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                        sendData += rightYSevernF.ToString(("X2"));
                        psKeys[15, sizeOfPsKey[15]] = (byte)fiveTwelveLookUpTables[3, i];
                        psKeys[15, sizeOfPsKey[15] + 1] = (byte)rightYSevernF;
                        sendData += " ";
                        sizeOfPsKey[15] = sizeOfPsKey[15] + 2;
                    }
                }
                else if (fiveTwelveLookUpTables[3, i] == 255)
                {
                    if (!rightYFFFlag)
                    {
                        rightYFFFlag = true;
                        sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                        sendData += amountOfTwoFiveFiverrY.ToString(("X2"));
                        psKeys[15, sizeOfPsKey[15]] = (byte)fiveTwelveLookUpTables[3, i];
                        psKeys[15, sizeOfPsKey[15] + 1] = (byte)amountOfTwoFiveFiverrY;
                        sendData += " ";
                        sizeOfPsKey[15] = sizeOfPsKey[15] + 2;
                    }
                }
                else
                {
                    sendData += fiveTwelveLookUpTables[3, i].ToString(("X2"));
                    sendData += fiveTwelveLookUpTables[3, i + 1].ToString("X2");
                    psKeys[15, sizeOfPsKey[15]] = (byte)fiveTwelveLookUpTables[3, i];
                    psKeys[15, sizeOfPsKey[15] + 1] = (byte)fiveTwelveLookUpTables[3, i + 1];
                    sendData += " ";
                    sizeOfPsKey[15] = sizeOfPsKey[15] + 2;
                }
            }

            // All sixteen rows are ready, so the next step prepares the device for blanking the
            // keys.
            SetState(UpdaterState.BlankingWaitingForController);
            return ("Generated PS Keys");
        }

        /// <summary>
        /// Restamps the time on every call and moves to WaitForBootloader once the device is
        /// attached; otherwise it reopens the device and reports that it was not found.
        /// </summary>
        private String ProcessWaitingForController()
        {
            String result = "";
            WaitForRALSARO = DateTime.Now;
            if (Vantage.isAttached())
            {
                SetState(UpdaterState.WaitForBootloader);
                result = "Placing RALSARO into Bootloader";
            }
            else
            {
                Vantage.ReOpen();
                result = "Error finding RALSARO";
            }
            return result;
        }

        /// <summary>
        /// Sends a fixed eight-byte report when the device is attached. On success, the send phase
        /// starts at ReadFile with bytesSent cleared. On a failed send or a missing device, it
        /// reopens and stays here, so the report is repeated until one succeeds. psIndex is still 0
        /// from the blanking phase.
        /// </summary>
        private String ProcessWaitForBootloader()
        {
            if (Vantage.isAttached())
            {
                WaitForRALSARO = DateTime.Now;
                byte[] dataToSend = { 0xD3, 0x43, 0x61, 0x74, 0x72, 0x69, 0x6E, 0x4D };
                if (Vantage.SendFeature(dataToSend))
                {
                    SetState(UpdaterState.ReadFile);
                    bytesSent = 0;
                }
                else
                {
                    Vantage.ReOpen();
                    bytesSent = 0;
                }
            }
            else
            {
                // try connecting again
                Vantage.ReOpen();
            }
            return "";
        }

        /// <summary>
        /// Works like ProcessWaitingForController, except that it leads to
        /// BlankingWaitForBootloader.
        /// </summary>
        private String ProcessBlankingWaitingForController()
        {
            String result = "";
            WaitForRALSARO = DateTime.Now;
            if (Vantage.isAttached())
            {
                SetState(UpdaterState.BlankingWaitForBootloader);
                result = "Placing RALSARO into Bootloader";
            }
            else
            {
                Vantage.ReOpen();
                result = "Error finding RALSARO";
            }
            return result;
        }

        /// <summary>
        /// Sends the same report as ProcessWaitForBootloader but then moves to BlankPsKey. A failed
        /// send here does not reopen the device; the state stays and the report is sent again on
        /// the next call.
        /// </summary>
        private String ProcessBlankingWaitForBootloader()
        {
            if (Vantage.isAttached())
            {
                WaitForRALSARO = DateTime.Now;
                byte[] dataToSend = { 0xD3, 0x43, 0x61, 0x74, 0x72, 0x69, 0x6E, 0x4D };
                if (Vantage.SendFeature(dataToSend))
                {
                    SetState(UpdaterState.BlankPsKey);
                    bytesSent = 0;
                }
            }
            else
            {
                // try connecting again
                Vantage.ReOpen();
            }
            return "";
        }

        /// <summary>
        /// Loads key psIndex into dataToSend and starts its transfer: totalSize is that row's
        /// length, and the counters start at 0. A row of 0 bytes gives a zero-length buffer, and
        /// the next step then sends one header packet and finishes the key.
        /// </summary>
        private String ProcesssReadFile()
        {
            dataToSend = new byte[sizeOfPsKey[psIndex]];
            SetState(UpdaterState.SendData);
            totalSize = sizeOfPsKey[psIndex];
            bytesSent = 0;
            dataOffset = 0;
            for (int i = 0; i < sizeOfPsKey[psIndex]; i++)
            {
                dataToSend[i] = psKeys[psIndex, i];
            }
            return "";
        }

        /// <summary>
        /// Sends the next slice of the current key, up to 60 bytes after a 4-byte header. Byte 0 is
        /// 0xFF, byte 1 the key length in pairs, byte 2 the key number and byte 3 the pair offset.
        /// A 100-byte key goes out as 60 bytes at offset 0, then 40 bytes at offset 30.
        /// </summary>
        private String ProcessSendData()
        {
            if (Vantage.isAttached())
            {
                byte[] packet = new byte[64];
                int bytesLeft = totalSize - bytesSent;
                int bytesToSend = 60;

                if (bytesLeft > 59)
                {
                    bytesToSend = 60;
                }
                else
                {
                    for (int i = bytesLeft + 1; i < 60; i++)
                    {
                        packet[i] = (byte)0;
                    }
                    bytesToSend = (bytesLeft);
                }

                packet[0] = 0xFF;
                packet[1] = (byte)(sizeOfPsKey[psIndex] / 2);
                packet[2] = (byte)(0x51 + psIndex);
                packet[3] = (byte)(dataOffset);
                dataOffset += (byte)((bytesToSend) / 2);

                // bytesToSend never exceeds bytesLeft, so the copy stays inside dataToSend.
                Array.Copy(dataToSend, bytesSent, packet, 4, bytesToSend);
                if (Vantage.SendFeature(packet))
                {
                    bytesSent += bytesToSend;
                }
                else
                {
                    Vantage.ReOpen();
                    // bytesSent is not advanced, so the next call sends from the same source
                    // position after the reopen.
                    return "Failed to Send Data Block";
                }
                if (bytesSent == totalSize)
                {
                    // After key 3 completes the first time, psIndex returns to 0 and resent is
                    // set, so each run sends keys 0..3 twice and keys 4..15 once.
                    if ((psIndex == 3) && !resent)
                    {
                        SetState(UpdaterState.ReadFile);
                        string hex = "";

                        foreach (var item in packet)
                        {
                            hex += item + ",";
                        }
                        string sent = "Sent PsKey: " + psIndex + " - " + hex;
                        psIndex = 0;
                        resent = true;
                        return sent;
                    }
                    else if (psIndex == 15)
                    {
                        // Key 15 ends the transfer. The time is stamped and FinishedData follows,
                        // with psIndex left at 15 for ProcessWaitForReset.
                        WaitForRALSARO = DateTime.Now;
                        SetState(UpdaterState.FinishedData);
                    }
                    else
                    {
                        // Moves to the next key; the text reports the key just finished, followed
                        // by the last packet as decimal bytes.
                        psIndex++;
                        SetState(UpdaterState.ReadFile);
                        string hex = "";
                        foreach (var item in packet)
                        {
                            hex += item + ",";
                        }
                        return "Sent PsKey: " + (psIndex - 1) + " - " + hex;
                    }
                }
                else
                {
                    string hex = "";
                    foreach (var item in packet)
                    {
                        hex += item + ",";
                    }
                    return "Sent PsKey: " + psIndex + " - " + hex;
                }
            }
            else
            {
                Vantage.ReOpen();
            }
            return "";
        }

        /// <summary>
        /// Once the device is attached, sends a third fixed eight-byte report without checking the
        /// result and moves to WaitForReset. Until then it reopens the device and returns empty
        /// text.
        /// </summary>
        private String ProcessFinishedData()
        {
            String result = "";
            if (Vantage.isAttached())
            {
                byte[] dataToSend = { 0xD3, 0x47, 0x65, 0x6F, 0x72, 0x67, 0x65, 0x4E };
                Vantage.SendFeature(dataToSend);
                SetState(UpdaterState.WaitForReset);
                WaitForRALSARO = DateTime.Now;
                return "FinishedData,Finished Sending Data";
            }
            else
            {
                Vantage.ReOpen();
                result = "";
            }

            return result;
        }

        /// <summary>
        /// Acts only when psIndex is 15, as ProcessSendData leaves it. On the first pass it returns
        /// "Attempt Two" on each call, sleeping 1 ms, until the caller sets reset; it then goes
        /// back to SearchingForController for a full second run. On the second pass it releases the
        /// device and ends at Complete.
        /// </summary>
        private String ProcessWaitForReset()
        {
            if (psIndex == 15)
            {
                double val = DateTime.Now.Subtract(StartTime).TotalSeconds;
                if (firstTime == true)
                {
                    if (reset)
                    {
                        SetState(UpdaterState.SearchingForController);
                        firstTime = false;
                    }
                    Thread.Sleep(1);
                    return "Attempt Two";
                }
                else
                {
                    // Complete has no case in Process, so after Vantage is set to null, later
                    // calls return empty text and do not use the device.
                    Vantage.Destroy();
                    Vantage = null;
                    SetState(UpdaterState.Complete);
                }

            }

            return "";
        }

        /// <summary>
        /// Returns empty text without changing state.
        /// </summary>
        private String ProcessReadCalibratedData()
        {
            return "";
        }

        /// <summary>
        /// Moves straight to Complete, stamps the time and returns the finished text.
        /// </summary>
        private String ProcessConfirmDataPoints()
        {
            byte[] dataToSend = { 0xD3, 0x54, 0x6F, 0x6D, 0x6F, 0x73, 0x41, 0x4D };

            SetState(UpdaterState.Complete);
            WaitForRALSARO = DateTime.Now;
            return "FinishedData,Finished Sending Data";
        }

        /// <summary>
        /// The only writer of currentState; each step calls it to choose what Process runs next.
        /// </summary>
        private void SetState(UpdaterState updaterState)
        {
            currentState = updaterState;
        }

        /// <summary>
        /// Stores both values. ProcessReadRawData reads movingTimeout as seconds, so this should be
        /// called before raw capture begins.
        /// </summary>
        internal void setTimeouts(int notouchTimeout, int movingTimeout)
        {
            this.notouchTimeout = notouchTimeout;
            this.movingTimeout = movingTimeout;
        }

        /// <summary>
        /// Names of the run's steps. Their declaration order does not match the run order, and only
        /// the names with a case in Process do anything when current.
        /// </summary>
        public enum UpdaterState
        {
            SearchingForController,
            PlaceIntoTestMode,
            ReadRawData,
            CalculateMinMax,
            CalculateMax,
            CalculateThetaMax,
            CalculateCrossPoint,
            ReadCalibratedData,
            ConfirmDataPoints,
            Complete,
            Error,
            PlaceIntoCalculateScale,
            CalculateScale,
            CalculateGainFactor,
            GenerateLookupTable,
            CheckOffsetMinMax,
            CreateOffsetLookUpTable,
            CheckMinMax,
            CreateFiveTwelveLookUpTable,
            PsKey34,
            PsKey33,
            PsKey32,
            PsKey31,
            PsKey46,
            PsKey45,
            PsKey44,
            PsKey43,
            PsKey42,
            PsKey41,
            PsKey40,
            PsKey39,
            PsKey38,
            PsKey37,
            PsKey36,
            PsKey35,
            ADMGenerateLookupTable,
            ADMGenerateEndPoints,
            ReadFile,
            SendData,
            WaitingForController,
            FinishedData,
            WaitForBootloader,
            CompressLeftX,
            BlankPsKey,
            RestartController,
            WaitingForReboot,
            BlankingWaitForBootloader,
            BlankingWaitForController,
            BlankingWaitingForController,
            ReadRawCentre,
            CheckTestMode,
            ParseTable,
            PlaceIntoBLTestMode,
            CheckBLTestMode,
            ThumbsticksMoved,
            ErrorValidation,
            ErrorSlowTurn,
            WaitForReset
        }
    }
}
