/*
 * Drives up to sixteen SMI motors behind one module address over an IProtocolConnector, using
 * short checksummed frames made of a module byte, a length byte, a command, payload and two
 * trailing checksum bytes. Initialize and AutoAddressMotors learn which motors are present and
 * ready, and can move motors into the slots named by saved serial numbers. Callers then use Action
 * to record per-motor targets and to enqueue action kinds. A background worker started by Action
 * drains that queue, groups motors that share the same target into two eight-bit masks (slots 0..7
 * and 8..15) and sends frames for each group, then polls unready motors and reports through the
 * status callback. StartAnswerLock guards the queue and target arrays shared by callers and the
 * worker, and locking on the connector keeps each request together with its reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.SMI
{
    /// <summary>
    /// Each instance owns the state of one module: per-motor target arrays indexed by slot 0..15, a
    /// queue of action kinds, and one SmiMotorData per slot that is updated in place and handed out
    /// by reference.
    /// </summary>
    public class SmiProcessor
    {
        /// <summary>
        /// These bounds match the lowest and highest SmiMotorStatus values, MotorFehler (-5) and
        /// AlleAuf (7).
        /// </summary>
        public const int SMI_STATUS_MIN = -5;

        public const int SMI_STATUS_MAX = 7;

        public const int SMI_GATEWAY_COUNT = 16;

        /// <summary>
        /// Slots 0..7 travel in the first bitmask byte of a group frame and slots 8..15 in the
        /// second, bit c of the second byte standing for slot c+8.
        /// </summary>
        public const int SMI_MOTOR_COUNT = 16;

        public const int SMI_STEPS_MIN = 1;

        /// <summary>
        /// Requested step counts must lie in 1..255. The same 0xFF value also serves as the
        /// all-slots mask in SendStopQuick and as the unknown ManuId marker for empty slots.
        /// </summary>
        public const int SMI_STEPS_MAX = 0xFF;

        /// <summary>
        /// Signed pending step count per slot, kept within -255..255 by Action: StepUp adds,
        /// StepDown subtracts, and the worker consumes it in chunks shared by all slots with the
        /// same pending step action.
        /// </summary>
        private int[] actionCounter;

        /// <summary>
        /// Target tilt bytes from GetTiltFromPerc, read by the worker when it groups Rotation
        /// requests.
        /// </summary>
        private byte[] tilts;

        /// <summary>
        /// Last requested action per slot. The worker reads it to decide which slots belong to a
        /// dequeued action kind, and for grouped kinds it resets each chosen slot to Stop once that
        /// slot's frame is built.
        /// </summary>
        private SmiMotorActions[] motorActions;

        /// <summary>
        /// Raw 0..65535 targets for Position; posVals1 and posVals2 hold the same for SetPos1 and
        /// SetPos2.
        /// </summary>
        private ushort[] posVals;

        private ushort[] posVals1;

        private ushort[] posVals2;

        private double[] posPercVals;

        private double[] tiltPercVals;

        /// <summary>
        /// One entry per slot, created in the constructor. SetSerNrForOneMotor swaps entries
        /// between slots, so an entry follows its physical motor when that motor is given a new
        /// slot.
        /// </summary>
        private SmiMotorData[] motorData;

        /// <summary>
        /// Indexed by the SmiMotorActions value of a dequeued action; the entry is sent as the
        /// command byte of that action's group frame.
        /// </summary>
        private static byte[] AnswerLen;

        static SmiProcessor()
        {
            // Eleven entries cover action values 0 (Stop) through 10 (SetPos2), matching
            // SmiMotorActions.Count. For example Stop maps to 18, the same 0x12 that SendStopQuick
            // sends, and StepUp maps to 19.
            AnswerLen = new byte[11];
            AnswerLen[2] = 17;
            AnswerLen[1] = 16;
            AnswerLen[4] = 20;
            AnswerLen[3] = 19;
            AnswerLen[0] = 18;
            AnswerLen[5] = 22;
            AnswerLen[6] = 21;
            AnswerLen[7] = 25;
            AnswerLen[8] = 26;
            AnswerLen[9] = 41;
            AnswerLen[10] = 43;
        }

        /// <summary>
        /// Held by Action while it updates targets and the queue, and by the worker while it
        /// dequeues and builds masks. Bus traffic runs outside this lock, under the lock on pc.
        /// </summary>
        private object StartAnswerLock = new object();

        private SmiVersionInfo versInfo;

        /// <summary>
        /// Also the monitor object that keeps each written request and its read reply together.
        /// Monitor is reentrant, so helpers that lock it again on the same thread proceed.
        /// </summary>
        private IProtocolConnector pc;

        private byte mAddress;

        /// <summary>
        /// First byte of every frame and the expected first byte of every reply: module address
        /// plus 192, so module 3 becomes 195; the byte cast wraps module addresses of 64 and above.
        /// </summary>
        private byte modAddress;

        private string traceModul;

        private string traceSmi;

        private SmiStatusCallback statusCallback;

        /// <summary>
        /// Holds action kinds rather than per-motor requests. Action enqueues a kind only when it
        /// is not already queued, and the per-motor detail lives in motorActions and the target
        /// arrays.
        /// </summary>
        private Queue<SmiMotorActions> motorActionsQueue;

        /// <summary>
        /// While false the worker loop ends; Stop and AutoAddressMotors clear it to halt the
        /// worker.
        /// </summary>
        private bool initOk;

        /// <summary>
        /// Set by the worker on entry and cleared in its finally block. Action polls it to see that
        /// the worker started, and Stop and AutoAddressMotors wait on it.
        /// </summary>
        private bool aductionRunning;

        /// <summary>
        /// Refreshed by CheckAnswer from every ping or group-frame reply, and cleared by a failed
        /// serial read or an invalid status answer. It starts false, so Initialize auto-addresses
        /// unless a ping reports every present motor ready.
        /// </summary>
        private bool allMotorsReady;

        /// <summary>
        /// Tick count of the most recent SendPing call.
        /// </summary>
        private long additionAlarmStart;

        public SmiProcessor(IProtocolConnector pc, byte modulAddress, SmiStatusCallback statusCallback)
        {
            this.mAddress = modulAddress;
            this.modAddress = (byte)(modulAddress + 192);
            this.traceModul = "SMI-Mod " + this.mAddress.ToString() + ": ";
            this.traceSmi = "SMI-Motor " + this.mAddress.ToString() + ": ";
            this.pc = pc;
            actionCounter = new int[SMI_MOTOR_COUNT];
            actionCounter = new int[SMI_MOTOR_COUNT];
            posPercVals = new double[SMI_MOTOR_COUNT];
            tiltPercVals = new double[SMI_MOTOR_COUNT];
            tilts = new byte[SMI_MOTOR_COUNT];
            posVals = new ushort[SMI_MOTOR_COUNT];
            posVals1 = new ushort[SMI_MOTOR_COUNT];
            posVals2 = new ushort[SMI_MOTOR_COUNT];
            motorData = new SmiMotorData[SMI_MOTOR_COUNT];
            // Every slot gets a data object up front, so later code indexes motorData without null
            // checks; a new object reports Missing until a ping marks it present.
            for (int i = 0; i < SMI_MOTOR_COUNT; i++)
            {
                motorData[i] = new SmiMotorData();
            }
            this.statusCallback = statusCallback;
            motorActions = new SmiMotorActions[SMI_MOTOR_COUNT];
            // Count (11) only sets the initial capacity; the Contains check in Action keeps at
            // most one entry per kind in the queue.
            motorActionsQueue = new Queue<SmiMotorActions>((int)SmiMotorActions.Count);
            versInfo = new SmiVersionInfo();
        }

        public bool Initialized
        {
            get
            {
                return initOk;
            }
        }

        private void SetInitOk(bool initOk)
        {
            this.initOk = initOk;
        }

        public bool Trace { set; get; }

        /// <summary>
        /// Brings the module into a known state. It reads the version (logged only), stops all
        /// motors and pings to learn presence and readiness. If every present motor is ready it
        /// reads status and serials, otherwise it runs auto-addressing. With settings it then moves
        /// motors into the slots their saved serials name. Initialized becomes true even when a
        /// step fails; the return value carries the failure.
        /// </summary>
        public bool Initialize(Dictionary<byte, object> settings)
        {
            // The version result only selects the log line; a failed read does not stop
            // initialization.
            bool ok = GetVersion();
            if (ok)
            {
                LogMfc.Debug(traceModul + "SMI Version: " + versInfo.ToString());
            }
            else
            {
                LogMfc.Debug(traceSmi + "SMI Version ERROR");
            }
            // The all-slots stop goes out before the ping, and its reply also refreshes presence
            // and readiness through CheckAnswer.
            SendStopQuick();
            ok = SendPing(0xA0, 1000);
            if (ok && allMotorsReady)
            {
                ok = GetStatusForAllMotors(false);
            }
            if (ok && allMotorsReady)
            {
                ok = GetSerNrForAllMotors();
            }
            // This runs whenever the last reply left allMotorsReady false, including when the ping
            // itself failed, and its result replaces ok.
            if (!allMotorsReady)
            {
                ok = AutoAddressMotors(null);
            }
            if (ok && settings != null)
            {
                ok = SetSerNrForAllMotors(settings);
            }
            if (ok)
            {
                GetStatusForAllMotors(false);
            }
            // Set unconditionally, so Action can start the worker even after a partial failure.
            SetInitOk(true);
            return ok;
        }

        // 1..16 -> 0..15
        public static byte MAddress2Motornr(byte maddress)
        {
            // Example: address 16 gives slot 0 and address 5 gives slot 5; any value above 15
            // lands on slot 0, and 0 itself also returns 0.
            if (maddress > SMI_MOTOR_COUNT - 1)
                return 0;
            return maddress;
        }

        // 0..15 -> 1..16
        public static byte Motornr2MAddress(byte motornr)
        {
            // Inverse of MAddress2Motornr: slot 0 is reported as address 16, slots 1..15 keep
            // their number. These addresses are the keys of the settings dictionaries.
            if (motornr == 0)
                return 16;
            return motornr;
        }

        /// <summary>
        /// Re-learns the motor set. It halts the worker, forgets all known motors and sends the
        /// 0x21 ping. It then pings with 0xA0 every half second for up to 60 seconds until all
        /// present motors report ready, reading status and serials whenever they do. With settings
        /// the discovered serials are written back into the dictionary. The previous Initialized
        /// value is restored only when no exception occurs.
        /// </summary>
        public bool AutoAddressMotors(Dictionary<byte, object> settings)
        {
            bool oldInitOk = Initialized;
            // Clearing the flag makes a running worker leave its loop; the wait below then blocks
            // until its finally block has cleared aductionRunning.
            SetInitOk(false);
            while (aductionRunning)
            {
                Thread.Sleep(100);
            }
            bool ok = false;
            // Queued kinds are dropped because the slot contents may change.
            motorActionsQueue.Clear();
            try
            {
                for (int c = 0; c < SMI_MOTOR_COUNT; c++)
                {
                    // Marks every slot absent, so only motors reported by the following pings
                    // count as present.
                    motorData[c].MotorMissing();
                }
                ok = SendPing(0x21, 1000);
                if (ok && allMotorsReady)
                {
                    ok = GetStatusForAllMotors(false);
                }
                if (ok && allMotorsReady)
                {
                    ok = GetSerNrForAllMotors();
                }
                if (ok)
                {
                    long start = DateTime.Now.Ticks;
                    // The loop stops when a ping reports every present motor ready or after 60
                    // seconds; a failed round does not end it, and ok holds the result of the last
                    // round.
                    while (!allMotorsReady && DateTime.Now.Ticks - start < 60 * TimeSpan.TicksPerSecond)
                    {
                        Thread.Sleep(500);
                        ok = SendPing(0xA0, 1000);
                        if (ok && allMotorsReady)
                        {
                            ok = GetStatusForAllMotors(false);
                        }
                        if (ok && allMotorsReady)
                        {
                            ok = GetSerNrForAllMotors();
                        }
                    }
                }
                if (ok && settings != null)
                {
                    LoadSettings(settings);
                }
                SetInitOk(oldInitOk);
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc(traceSmi + "AutoAddressMotors", ex);
            }
            return ok;
        }

        /// <summary>
        /// Fills settings with the current slot layout. The key is the address (slot 0 under 16)
        /// and the value is the serial as uppercase hex without prefix, or "0" for an empty slot.
        /// Existing keys are overwritten and others added; nothing is written if the ping or any
        /// serial read fails.
        /// </summary>
        public void LoadSettings(Dictionary<byte, object> settings)
        {
            bool ok = SendPing(0xA0, 1000);
            if (ok)
            {
                ok = GetSerNrForAllMotors();
            }
            if (ok)
            {
                for (byte c = 0; c < SMI_MOTOR_COUNT; c++)
                {
                    byte motorAddress = Motornr2MAddress(c);
                    string data;
                    if (this.motorData[c].MotorPresent)
                    {
                        data = this.motorData[c].SerialNumber.ToString("X");
                    }
                    else
                    {
                        data = "0";
                    }
                    if (settings.ContainsKey(motorAddress))
                        settings[motorAddress] = data;
                    else
                        settings.Add(motorAddress, data);
                }
            }
        }

        /// <summary>
        /// Reorders motors so that each saved serial sits at the slot its settings key names. The
        /// first pass clears WasMoved. The second moves motors one slot at a time through
        /// SetSerNrForOneMotor. The last pass sends every present motor that a swap displaced its
        /// own serial together with its new slot.
        /// </summary>
        private bool SetSerNrForAllMotors(Dictionary<byte, object> settings)
        {
            bool ok = true;
            for (int c = 0; c < SMI_MOTOR_COUNT; c++)
            {
                motorData[c].WasMoved = false;
                motorData[c].LastStatusQuery = 0;
            }
            for (byte c = 0; c < SMI_MOTOR_COUNT; c++)
            {
                byte motorAddress = Motornr2MAddress(c);
                uint sn = 0;
                // Values are parsed as hex, matching what LoadSettings writes; a missing key or an
                // unparseable value leaves that slot as it is. Example: key 16 with "1A2B" asks
                // for serial 0x1A2B at slot 0.
                if (settings.ContainsKey(motorAddress) && uint.TryParse(settings[motorAddress].ToString(), System.Globalization.NumberStyles.HexNumber, null, out sn))
                {
                    if (!SetSerNrForOneMotor(sn, c))
                    {
                        ok = false;
                        LogMfc.Debug(traceSmi + "Motor " + motorAddress.ToString() + " Programmierung mit SerNr. 0" + sn.ToString("X"));
                    }
                }
            }
            for (int c = 0; c < SMI_MOTOR_COUNT; c++)
            {
                SmiMotorData md = motorData[c];
                if (md.MotorPresent && md.WasMoved)
                {
                    ok = SetSerNrMotor(md.SerialNumber, (byte)c, md.ManuId);
                }
            }
            return ok;
        }

        /// <summary>
        /// Moves the motor with serial sn into slot newMNr by sending it the new slot number, then
        /// swaps the two SmiMotorData entries to mirror the move. A zero serial, or a present slot
        /// that already holds that serial, returns true without bus traffic; a serial found in no
        /// slot returns false.
        /// </summary>
        private bool SetSerNrForOneMotor(uint sn, byte newMNr)
        {
            bool ok = false;
            SmiMotorData md = motorData[newMNr];
            if (sn > 0)
            {
                if (!md.MotorPresent || md.SerialNumber != sn)
                {
                    try
                    {
                        int actIdx = -1;
                        byte manuId = 0;
                        for (int c = 0; c < SMI_MOTOR_COUNT; c++)
                        {
                            // Absent slots hold serial 0 and sn is positive here, so only a known
                            // motor can match.
                            if (motorData[c].SerialNumber == sn)
                            {
                                actIdx = c;
                                manuId = motorData[c].ManuId;
                                break;
                            }
                        }
                        if (actIdx < 0)
                        {
                            ok = false;
                        }
                        else if (md.MotorPresent)
                        {
                            if (sn != md.SerialNumber)
                            {
                                // The occupying motor is not re-addressed here: it moves to the
                                // old slot in motorData and is flagged WasMoved, so
                                // SetSerNrForAllMotors sends it its new slot afterwards.
                                ok = SetSerNrMotor(sn, newMNr, manuId);
                                if (ok)
                                {
                                    this.motorData[newMNr] = this.motorData[actIdx];
                                    this.motorData[actIdx] = md;
                                    this.motorData[newMNr].WasMoved = false;
                                    this.motorData[actIdx].WasMoved = true;
                                }
                            }
                        }
                        else
                        {
                            // The target slot is empty, so after the swap the empty entry sits at
                            // the old slot and nothing needs re-addressing.
                            ok = SetSerNrMotor(sn, newMNr, manuId);
                            if (ok)
                            {
                                this.motorData[newMNr] = this.motorData[actIdx];
                                this.motorData[actIdx] = md;
                                this.motorData[newMNr].WasMoved = false;
                                this.motorData[actIdx].WasMoved = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMfc.DebugExc(traceSmi + "G01-SetSerNr..", ex);
                    }

                    return ok;
                }
            }
            ok = true;
            return ok;
        }

        /// <summary>
        /// Returns the live SmiMotorData for an address after a fresh ping and, for a present
        /// motor, a status read. An unknown serial (0) or the 0xFF ManuId marker triggers a serial
        /// read first. The returned object is the shared slot entry, so the worker and later calls
        /// keep changing it; when the ping fails the previous data come back unchanged.
        /// </summary>
        public SmiMotorData GetStatus(ushort maddress)
        {
            byte motornr = MAddress2Motornr((byte)maddress);
            SmiMotorData smiMotorData = this.motorData[motornr];
            if (SendPing(0xA0, 1000) && smiMotorData.MotorPresent)
            {
                if (smiMotorData.SerialNumber == 0 || smiMotorData.ManuId == SMI_STEPS_MAX)
                {
                    GetSerNrForOneMotor(motornr);
                }
                if (!GetStatusForOneMotor(motornr))
                {
                    // A failed status read resets status, position, rotation and cycle count but
                    // keeps presence and serial.
                    smiMotorData.Init();
                }
            }
            return smiMotorData;
        }

        /// <summary>
        /// Records a request for one motor and makes sure the worker runs. The parameter is a step
        /// count (1..255) for StepUp and StepDown and a percentage (0..100) for Rotation, Position,
        /// SetPos1 and SetPos2; other actions ignore it. Frames are built later by the worker,
        /// which may merge this request with other motors' requests of the same kind.
        /// </summary>
        public bool Action(ushort maddress, SmiMotorActions action, double parameter)
        {
            // This check throws before the try block, so unlike the parameter checks below its
            // exception reaches the caller.
            if (maddress < 1 || maddress > SMI_MOTOR_COUNT)
            {
                throw new ArgumentOutOfRangeException("maddress", "Adresse muss zwischen 1 und " + SMI_MOTOR_COUNT.ToString());
            }
            // Holding the lock while the worker starts means the worker's first dequeue waits
            // until this call has finished updating the queue.
            Monitor.Enter(StartAnswerLock);
            byte motornr = MAddress2Motornr((byte)maddress);
            try
            {
                if (action == SmiMotorActions.StepUp)
                {
                    // The cast truncates toward zero, so 2.9 becomes 2 and 0.5 becomes 0, which
                    // the range check rejects.
                    int val = (int)parameter;
                    if (val < 1 || val > SMI_STEPS_MAX)
                    {
                        throw new ArgumentOutOfRangeException("parameter", "Wert muss zwischen " + 1.ToString() + " und " + SMI_STEPS_MAX.ToString());
                    }
                    // Steps accumulate until the worker consumes them, capped at 255. Example: a
                    // pending 200 plus a new 100 gives 255, not 300.
                    if (actionCounter[motornr] + val > SMI_STEPS_MAX)
                    {
                        actionCounter[motornr] = SMI_STEPS_MAX;
                    }
                    else
                    {
                        actionCounter[motornr] += val;
                    }
                }
                else if (action == SmiMotorActions.StepDown)
                {
                    int val = (int)parameter;
                    if (val < 1 || val > SMI_STEPS_MAX)
                    {
                        throw new ArgumentOutOfRangeException("parameter", "Wert muss zwischen " + 1.ToString() + " und " + SMI_STEPS_MAX.ToString());
                    }
                    // The same accumulation downward, floored at -255. A StepDown that follows an
                    // unconsumed StepUp first cancels the pending upward steps: a pending +30 and
                    // a new 50 leave -20.
                    if (actionCounter[motornr] - val < -SMI_STEPS_MAX)
                    {
                        actionCounter[motornr] = -SMI_STEPS_MAX;
                    }
                    else
                    {
                        actionCounter[motornr] -= val;
                    }
                }
                else if (action == SmiMotorActions.Rotation)
                {
                    if (parameter < 0 || parameter > 100)
                    {
                        throw new ArgumentOutOfRangeException("parameter", "Wert muss zwischen " + 0.ToString() + " und " + 100.ToString());
                    }
                    tiltPercVals[motornr] = parameter;
                    // Both the percentage and the converted tilt byte are kept; the worker sends
                    // the byte.
                    tilts[motornr] = GetTiltFromPerc(parameter);
                }
                else if (action == SmiMotorActions.Position)
                {
                    if (parameter < 0 || parameter > 100)
                    {
                        throw new ArgumentOutOfRangeException("parameter", "Wert muss zwischen " + 0.ToString() + " und " + 100.ToString());
                    }
                    posPercVals[motornr] = parameter;
                    posVals[motornr] = GetPosFrPercent(parameter);
                }
                else if (action == SmiMotorActions.SetPos1)
                {
                    if (parameter < 0 || parameter > 100)
                    {
                        throw new ArgumentOutOfRangeException("parameter", "Wert muss zwischen " + 0.ToString() + " und " + 100.ToString());
                    }
                    posVals1[motornr] = GetPosFrPercent(parameter);
                }
                else if (action == SmiMotorActions.SetPos2)
                {
                    if (parameter < 0 || parameter > 100)
                    {
                        throw new ArgumentOutOfRangeException("parameter", "Wert muss zwischen " + 0.ToString() + " und " + 100.ToString());
                    }
                    posVals2[motornr] = GetPosFrPercent(parameter);
                }
                // Overwrites any earlier pending action of this motor, so only the latest kind per
                // motor is acted on, while pending step counts stay.
                SetMotorAction(motornr, action);
                // One queue entry per kind is enough, because the worker gathers all motors whose
                // pending action matches when it dequeues that kind.
                if (!motorActionsQueue.Contains(action))
                {
                    motorActionsQueue.Enqueue(action);
                }
                // While Initialized is false the request only stays queued; a later Action call
                // after initialization starts the worker that handles it.
                if (motorActionsQueue.Count > 0 && Initialized)
                {
                    if (!aductionRunning)
                    {
                        Task.Run(() => StartActionThread());
                        // Waits up to 100 polls of 5 ms (about 500 ms) for the worker to raise its
                        // running flag; the trace reports the time taken, e.g. 3 polls give 15 ms.
                        int alarmCounter = 100;
                        while (!aductionRunning && alarmCounter > 0)
                        {
                            alarmCounter -= 1;
                            Thread.Sleep(5);
                        }
                        if (alarmCounter < 1 || !aductionRunning)
                        {
                            LogMfc.Debug(traceSmi + "StartActionThread could not be started!");
                        }
                        else if (Trace)
                        {
                            LogMfc.Debug(traceModul + "ACU RUN start: " + ((100 - alarmCounter) * 5).ToString() + "ms");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc(traceSmi + "G02-Action", ex);
                return false;
            }
            finally
            {
                Monitor.Exit(StartAnswerLock);
            }
            // Validation errors thrown above are caught, logged and reported as false.
            return true;
        }

        /// <summary>
        /// Passes the percentage to RangeValue with the bounds 0..65535 and 0..100, the mirror of
        /// the call in GetPercentPosition, and truncates the result to ushort.
        /// </summary>
        private static ushort GetPosFrPercent(double value)
        {
            return (ushort)MathMfc.RangeValue(value, 0, 65535, 0, 100);
        }

        public static double GetPercentPosition(ushort parameter)
        {
            // Mirror of GetPosFrPercent for raw positions read from a motor, rounded to two
            // decimals for the Position properties.
            return Math.Round(MathMfc.RangeValue(parameter, 0, 100, 0, 65535), 2);
        }

        // SMI:50 -> 0, SMI:100 -> 127, SMI:0->128, SMI: 50->255, 
        private static byte GetTiltFromPerc(double val)
        {
            // The percent scale is split at 50: the upper half goes to RangeValue with bounds
            // 0..127 and the lower half with bounds 128..255, so a request of exactly 50 takes the
            // first branch.
            if (val >= 50)
            {
                return (byte)MathMfc.RangeValue(val, 0, 127, 50, 100);
            }
            return (byte)MathMfc.RangeValue(val, 128, 255, 0, 50);
        }

        // SMI:50 -> 0, SMI:100 -> 127, SMI:0->128, SMI: 50->255, 
        public static double GetRotFromTilt(byte tilt)
        {
            // Bytes below 128 belong to the 0..127 half and go back to 50..100, the rest to 0..50,
            // mirroring GetTiltFromPerc; results are rounded to two decimals.
            if (tilt < 128)
            {
                return Math.Round(MathMfc.RangeValue(tilt, 50, 100, 0, 127), 2);
            }
            return Math.Round(MathMfc.RangeValue(tilt, 0, 50, 128, 255), 2);
        }

        /// <summary>
        /// Worker loop entered through StartActionThread. While Initialized it either takes the
        /// next action kind from the queue and sends frames for every motor pending that kind, or,
        /// with an empty queue, keeps polling unready motors and reporting through statusCallback.
        /// Each dequeue and mask build runs under StartAnswerLock, but bus requests run outside it,
        /// so Action calls are not blocked during I/O.
        /// </summary>
        private void AditionThread()
        {
            // Raised without the lock; Action polls it to confirm the start.
            aductionRunning = true;
            try
            {
                SmiMotorActions mAction;
                byte answLen;
                byte motorOK;
                byte motorError;
                int c;
                int i;
                byte motorDir;
                byte motorStep;
                int addressCount = 0;
                while (Initialized)
                {
                    mAction = SmiMotorActions.NULL;
                    answLen = 0;
                    motorOK = 0;
                    motorError = 0;
                    byte motorInPos = 0;
                    byte motorTilt = 0;
                    motorDir = 0;
                    motorStep = 0;
                    ushort? posi;
                    ushort? motVal2;
                    ushort motorPos = 0;

                    // Counts loop passes; with 5 ms idle sleeps, roughly 100 of them pass between
                    // status polls.
                    addressCount += 1;
                    if (motorActionsQueue.Count < 1)
                    {
                        // The worker ends when nothing is queued and either all motors are ready
                        // or no callback is set; otherwise it stays to report on motors that are
                        // still busy.
                        if (allMotorsReady || statusCallback == null)
                        {
                            // The lock is held until the running flag is cleared in finally, so an
                            // action queued meanwhile is either seen here or starts a new worker.
                            Monitor.Enter(StartAnswerLock);
                            if (motorActionsQueue.Count > 0)
                            {
                                Monitor.Exit(StartAnswerLock);
                                continue;
                            }
                            if (Trace)
                            {
                                LogMfc.Debug(traceModul + "Stopped AditionThread");
                            }
                            return;
                        }
                        // Once the count passes 100 the module is pinged, and a successful ping
                        // restarts the count.
                        if (addressCount > 100)
                        {
                            if (SendPing(0xA0, 1000))
                            {
                                addressCount = 0;
                                if (motorActionsQueue.Count < 1)
                                {
                                    // With true only present slots that are not yet ready are
                                    // queried, and the callback, which runs only when every query
                                    // succeeds, receives the whole live motorData array.
                                    if (GetStatusForAllMotors(true))
                                    {
                                        if (Trace)
                                        {
                                            LogMfc.Debug(traceModul + "AditionThread-Callback");
                                        }
                                        statusCallback(mAddress, motorData);
                                    }
                                }
                            }
                        }
                        if (motorActionsQueue.Count < 1)
                        {
                            Thread.Sleep(5);
                        }
                    }
                    else
                    {
                        Monitor.Enter(StartAnswerLock);
                        try
                        {
                            // Only the kind is dequeued; which motors take part is decided by
                            // motorActions at this moment.
                            mAction = motorActionsQueue.Dequeue();
                            // The table entry becomes the command byte for this kind, e.g. StepUp
                            // (3) sends 19.
                            answLen = AnswerLen[(byte)mAction];
                            if (Trace)
                            {
                                LogMfc.Debug(traceModul + "AditionThread: " + mAction.ToString());
                            }
                            // The grouping helpers pick the motors for this kind and return their
                            // masks; for Rotation and the position kinds they also mark the chosen
                            // motors Stop, so the next round picks the remaining ones.
                            if (mAction == SmiMotorActions.Rotation)
                            {
                                motorTilt = ResetPosReportFlag(ref motorOK, ref motorError);
                            }
                            else if (mAction == SmiMotorActions.Position)
                            {
                                ResetPosReportFlag(SmiMotorActions.Position, posVals, ref motorOK, ref motorError, ref motorDir, ref motorStep, ref motorPos);
                            }
                            else if (mAction == SmiMotorActions.SetPos1)
                            {
                                ResetPosReportFlag(SmiMotorActions.SetPos1, posVals1, ref motorOK, ref motorError, ref motorDir, ref motorStep, ref motorPos);
                            }
                            else if (mAction == SmiMotorActions.SetPos2)
                            {
                                ResetPosReportFlag(SmiMotorActions.SetPos2, posVals2, ref motorOK, ref motorError, ref motorDir, ref motorStep, ref motorPos);
                            }
                            else
                            {
                                motorInPos = ResetReachedFlag(mAction, ref motorOK, ref motorError);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMfc.DebugExc(traceSmi + "G05-Action", ex);
                        }
                        finally
                        {
                            Monitor.Exit(StartAnswerLock);
                        }
                        // Nothing is sent when no motor is pending this kind, for example when
                        // later Action calls gave every such motor a different action.
                        if (motorOK > 0 || motorError > 0)
                        {
                            if (answLen > 0 && mAction != SmiMotorActions.NULL)
                            {
                                // Only StepUp and StepDown produce a nonzero step count here;
                                // every other kind leaves motorInPos at 0 and falls through to the
                                // branches below.
                                if (motorInPos > 0)
                                {
                                    // Each round sends one step frame for all motors sharing the
                                    // chunk, then recomputes: motors whose counter reached zero
                                    // drop out and the rest get the next chunk. Example: StepUp
                                    // counters 5 and 12 send 5 to both motors, then 7 to the
                                    // second motor only.
                                    while (motorInPos > 0 && (motorOK > 0 || motorError > 0))
                                    {
                                        try
                                        {
                                            RequestAnswer(answLen, motorOK, motorError, motorInPos);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogMfc.DebugExc(traceSmi + "G06-RequestReachedAns", ex);
                                        }
                                        Monitor.Enter(StartAnswerLock);
                                        try
                                        {
                                            try
                                            {
                                                motorInPos = ResetReachedFlag(mAction, ref motorOK, ref motorError);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogMfc.DebugExc(traceSmi + "G07-ResetReachedFlag", ex);
                                            }
                                        }
                                        finally
                                        {
                                            Monitor.Exit(StartAnswerLock);
                                        }
                                    }
                                }
                                else if (mAction == SmiMotorActions.Position)
                                {
                                    // Motors with different target positions are served in
                                    // successive rounds: each round sends one frame for all motors
                                    // sharing the first value found, and the regroup call below
                                    // picks the next value until no Position motor is left.
                                    while (motorOK > 0 || motorError > 0)
                                    {
                                        try
                                        {
                                            this.RequestPosAnswer(answLen, motorOK, motorError, motorDir, motorStep);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogMfc.DebugExc(traceSmi + "G08-RequestPositionAns", ex);
                                        }
                                        Monitor.Enter(StartAnswerLock);
                                        try
                                        {
                                            try
                                            {
                                                this.ResetPosReportFlag(SmiMotorActions.Position, posVals, ref motorOK, ref motorError, ref motorDir, ref motorStep, ref motorPos);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogMfc.DebugExc(traceSmi + "G09-ResetPosReportFlag", ex);
                                            }
                                        }
                                        finally
                                        {
                                            Monitor.Exit(StartAnswerLock);
                                        }
                                    }
                                }
                                else if (mAction == SmiMotorActions.Rotation)
                                {
                                    // The same round-by-round grouping by tilt byte, with the tilt
                                    // sent as the single value byte.
                                    while (motorOK > 0 || motorError > 0)
                                    {
                                        try
                                        {
                                            RequestAnswer(answLen, motorOK, motorError, motorTilt);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogMfc.DebugExc(traceSmi + "G10-RequestReachedAns", ex);
                                        }
                                        Monitor.Enter(StartAnswerLock);
                                        try
                                        {
                                            try
                                            {
                                                motorTilt = ResetPosReportFlag(ref motorOK, ref motorError);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogMfc.DebugExc(traceSmi + "G11-ResetPosReportFlag", ex);
                                            }
                                        }
                                        finally
                                        {
                                            Monitor.Exit(StartAnswerLock);
                                        }
                                    }
                                }
                                else if (mAction == SmiMotorActions.SetPos1)
                                {
                                    while (motorOK > 0 || motorError > 0)
                                    {
                                        try
                                        {
                                            // Unlike the other kinds, SetPos1 addresses each
                                            // selected motor separately: it sends the raw value
                                            // split into two bytes, then reads the stored position
                                            // back into MotorPos1, keeping the old value when the
                                            // read fails.
                                            for (c = 0; c < 8; c++)
                                            {
                                                if (Bits.IsBitSet(motorOK, c))
                                                {
                                                    posi = GetPosForMotor(answLen, (byte)c, motorDir, motorStep);
                                                    if (posi != null)
                                                    {
                                                        this.motorData[c].MotorPos1 = posi;
                                                    }
                                                }
                                                if (Bits.IsBitSet(motorError, c))
                                                {
                                                    i = c + 8;
                                                    motVal2 = GetPosForMotor(answLen, (byte)i, motorDir, motorStep);
                                                    if (motVal2 != null)
                                                    {
                                                        this.motorData[i].MotorPos1 = motVal2;
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogMfc.DebugExc(traceSmi + "G12-GetPosForMotor", ex);
                                        }
                                        Monitor.Enter(StartAnswerLock);
                                        try
                                        {
                                            try
                                            {
                                                this.ResetPosReportFlag(SmiMotorActions.SetPos1, posVals1, ref motorOK, ref motorError, ref motorDir, ref motorStep, ref motorPos);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogMfc.DebugExc(traceSmi + "G09-ResetPosReportFlag", ex);
                                            }
                                        }
                                        finally
                                        {
                                            Monitor.Exit(StartAnswerLock);
                                        }
                                    }
                                }
                                else if (mAction == SmiMotorActions.SetPos2)
                                {
                                    while (motorOK > 0 || motorError > 0)
                                    {
                                        try
                                        {
                                            // Same per-motor handling as SetPos1, storing the
                                            // read-back value into MotorPos2.
                                            for (c = 0; c < 8; c++)     // 16 moegliche Motoren
                                            {
                                                if (Bits.IsBitSet(motorOK, c))
                                                {
                                                    posi = GetPosForMotor(answLen, (byte)c, motorDir, motorStep);     // rufe die Pos. des Motors c ab
                                                    if (posi != null)
                                                    {
                                                        this.motorData[c].MotorPos2 = posi;
                                                    }
                                                }
                                                if (Bits.IsBitSet(motorError, c))
                                                {
                                                    i = c + 8;
                                                    motVal2 = GetPosForMotor(answLen, (byte)i, motorDir, motorStep);
                                                    if (motVal2 != null)
                                                    {
                                                        this.motorData[i].MotorPos2 = motVal2;
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogMfc.DebugExc(traceSmi + "G14-GetPosForMotor", ex);
                                        }
                                        Monitor.Enter(StartAnswerLock);
                                        try
                                        {
                                            try
                                            {
                                                this.ResetPosReportFlag(SmiMotorActions.SetPos2, posVals2, ref motorOK, ref motorError, ref motorDir, ref motorStep, ref motorPos);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogMfc.DebugExc(traceSmi + "G09-ResetPosReportFlag", ex);
                                            }
                                        }
                                        finally
                                        {
                                            Monitor.Exit(StartAnswerLock);
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // The remaining kinds (Stop, MoveUp, MoveDown, ToPos1,
                                        // ToPos2) send one frame with the masks and no value, and
                                        // their motorActions entries are left as they are.
                                        RequestAnswer(answLen, motorOK, motorError);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogMfc.DebugExc(traceSmi + "G15-RequestAns", ex);
                                    }
                                }
                            }
                        }

                    }
                }
                return;
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc(traceSmi + "AditionThread", ex);
                return;
            }
            finally
            {
                aductionRunning = false;
                // The lock is still held here only after the empty-queue exit; the other exits
                // have already released it.
                if (Monitor.IsEntered(StartAnswerLock))
                {
                    Monitor.Exit(StartAnswerLock);
                }
            }
        }

        /// <summary>
        /// Selects the motors pending mAction whose target in motorVal equals the first such target
        /// found, checking slot c and slot c+8 for each bit c. Selected motors go into motorOK
        /// (slots 0..7) or motorError (slots 8..15) and are set to Stop, so a later call picks the
        /// next distinct target. Example: slots 1 and 9 target 1000 and slot 2 targets 2000; the
        /// first call sets bit 1 in both masks for 1000, the next selects slot 2.
        /// </summary>
        private void ResetPosReportFlag(SmiMotorActions mAction, ushort[] motorVal, ref byte motorOK, ref byte motorError, ref byte motorDir, ref byte motorStep, ref ushort actionValue)
        {
            ushort? actValue = null;
            motorOK = 0;
            motorError = 0;
            for (int c = 0; c < 8; c++)
            {
                int hByte = c + 8;
                if (motorActions[c] == mAction)
                {
                    if (actValue != null)
                    {
                        if (actValue == motorVal[c])
                        {
                            motorOK = Bits.SetBit(motorOK, c, true);
                            SetMotorAction(c, SmiMotorActions.Stop);
                        }
                    }
                    else
                    {
                        actValue = motorVal[c];
                        motorOK = Bits.SetBit(motorOK, c, true);
                        SetMotorAction(c, SmiMotorActions.Stop);
                    }
                }
                if (motorActions[hByte] == mAction)
                {
                    if (actValue != null)
                    {
                        if (actValue == motorVal[hByte])
                        {
                            motorError = Bits.SetBit(motorError, c, true);
                            SetMotorAction(hByte, SmiMotorActions.Stop);
                        }
                    }
                    else
                    {
                        actValue = motorVal[hByte];
                        motorError = Bits.SetBit(motorError, c, true);
                        SetMotorAction(hByte, SmiMotorActions.Stop);
                    }
                }
            }
            // When nothing matched, both masks are zero and actionValue, motorDir and motorStep
            // keep their previous values.
            if (actValue != null)
            {
                actionValue = (ushort)actValue;
                // motorDir receives the low byte and motorStep the high byte: 1000 (0x03E8) gives
                // 0xE8 and 0x03.
                GetLSBAndMSB((ushort)actValue, out motorDir, out motorStep);
            }
        }

        private static void GetLSBAndMSB(ushort val, out byte bit8Lo, out byte bit8Hi)
        {
            bit8Lo = (byte)val;
            bit8Hi = (byte)(val >> 8);
        }

        /// <summary>
        /// Tilt counterpart of the method above: it groups Rotation motors by the first tilt byte
        /// found, marks them Stop and returns that tilt, or 0 when no motor is pending Rotation.
        /// </summary>
        private byte ResetPosReportFlag(ref byte motorOK, ref byte motorError)
        {
            byte? actValue = null;
            motorOK = 0;
            motorError = 0;
            for (int c = 0; c < 8; c++)
            {
                int hByte = c + 8;
                if (motorActions[c] == SmiMotorActions.Rotation)
                {
                    if (actValue != null)
                    {
                        if (actValue == tilts[c])
                        {
                            motorOK = Bits.SetBit(motorOK, c, true);
                            SetMotorAction(c, SmiMotorActions.Stop);
                        }
                    }
                    else
                    {
                        actValue = tilts[c];
                        motorOK = Bits.SetBit(motorOK, c, true);
                        SetMotorAction(c, SmiMotorActions.Stop);
                    }
                }
                if (motorActions[hByte] == SmiMotorActions.Rotation)
                {
                    if (actValue != null)
                    {
                        if (actValue == tilts[hByte])
                        {
                            motorError = Bits.SetBit(motorError, c, true);
                            SetMotorAction(hByte, SmiMotorActions.Stop);
                        }
                    }
                    else
                    {
                        actValue = tilts[hByte];
                        motorError = Bits.SetBit(motorError, c, true);
                        SetMotorAction(hByte, SmiMotorActions.Stop);
                    }
                }
            }
            if (actValue != null)
            {
                return (byte)actValue;
            }
            return 0;
        }

        /// <summary>
        /// For StepUp it finds the smallest positive pending count among StepUp motors, and for
        /// StepDown the negative count closest to zero; it subtracts that chunk from every motor
        /// still pending the kind and returns its size as a byte. Motors with nothing left in that
        /// direction are set to Stop first, so they fall out of the masks. Any other kind only has
        /// its pending motors marked in the masks and yields 0.
        /// </summary>
        private byte ResetReachedFlag(SmiMotorActions mAction, ref byte motorOK, ref byte motorError)
        {
            int step = 0;
            motorOK = 0;
            motorError = 0;
            if (mAction == SmiMotorActions.StepDown)
            {
                // Example: StepDown counters -10 and -30 give step -10; the counters become 0 and
                // -20, and 10 is returned.
                step = -SMI_STEPS_MAX;
                for (int b = 0; b < 8; b++)
                {
                    int hByte = b + 8;
                    if (motorActions[b] == mAction)
                    {
                        if (actionCounter[b] < 0)
                        {
                            if (actionCounter[b] > step)
                            {
                                step = actionCounter[b];
                            }
                        }
                        else
                        {
                            this.SetMotorAction(b, SmiMotorActions.Stop);
                        }
                    }
                    if (motorActions[hByte] == mAction)
                    {
                        if (actionCounter[hByte] < 0)
                        {
                            if (actionCounter[hByte] > step)
                            {
                                step = actionCounter[hByte];
                            }
                        }
                        else
                        {
                            this.SetMotorAction(hByte, SmiMotorActions.Stop);
                        }
                    }
                }
                this.SetMotorActionCounter(mAction, ref motorOK, ref motorError, step);
                step = -step;
            }
            else if (mAction == SmiMotorActions.StepUp)
            {
                // Starting from 255 lets a lone motor with a full count send 255; if no motor has
                // a positive count, 255 is returned with both masks empty and the caller sends
                // nothing.
                step = SMI_STEPS_MAX;
                for (int c = 0; c < 8; c++)
                {
                    int hByte = c + 8;
                    if (motorActions[c] == mAction)
                    {
                        if (actionCounter[c] > 0)
                        {
                            if (actionCounter[c] < step)
                            {
                                step = actionCounter[c];
                            }
                        }
                        else
                        {
                            this.SetMotorAction(c, SmiMotorActions.Stop);
                        }
                    }
                    if (motorActions[hByte] == mAction)
                    {
                        if (actionCounter[hByte] > 0)
                        {
                            if (actionCounter[hByte] < step)
                            {
                                step = actionCounter[hByte];
                            }
                        }
                        else
                        {
                            this.SetMotorAction(hByte, SmiMotorActions.Stop);
                        }
                    }
                }
                this.SetMotorActionCounter(mAction, ref motorOK, ref motorError, step);
            }
            else
            {
                int c;
                for (c = 0; c < 8; c++)
                {
                    int hByte = c + 8;
                    if (motorActions[c] == mAction)
                    {
                        motorOK = Bits.SetBit(motorOK, c, true);
                    }
                    if (motorActions[hByte] == mAction)
                    {
                        motorError = Bits.SetBit(motorError, c, true);
                    }
                }
            }
            return (byte)step;
        }

        /// <summary>
        /// Subtracts the shared chunk from every motor still pending mAction and sets its mask bit,
        /// so after the frame is sent each counter holds only what remains.
        /// </summary>
        private void SetMotorActionCounter(SmiMotorActions mAction, ref byte motorOK, ref byte motorError, int reset4MotorVal)
        {
            for (int c = 0; c < 8; c++)
            {
                int hByte = c + 8;
                if (this.motorActions[c] == mAction)
                {
                    this.actionCounter[c] -= reset4MotorVal;
                    motorOK = Bits.SetBit(motorOK, c, true);
                }
                if (this.motorActions[hByte] == mAction)
                {
                    this.actionCounter[hByte] -= reset4MotorVal;
                    // As in the other bitmask builders, motors 9..16 use bit c of motorError.
                    motorError = Bits.SetBit(motorError, c, true);
                }
            }
        }

        /// <summary>
        /// Sends the all-slots stop, clears Initialized and the queue so the worker leaves its
        /// loop, and blocks until the worker has finished. In the code shown, Initialized becomes
        /// true again only through Initialize.
        /// </summary>
        public void Stop()
        {
            SendStopQuick();
            SetInitOk(false);
            motorActionsQueue.Clear();
            while (aductionRunning)
            {
                Thread.Sleep(5);
            }
        }

        private void SendStopQuick()
        {
            try
            {
                // Command 0x12 with both mask bytes at 0xFF selects every slot; the reply is
                // parsed like a ping reply.
                RequestAnswer(0x12, SMI_STEPS_MAX, SMI_STEPS_MAX);
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc(traceSmi + "G16-SendOff", ex);
            }
        }

        private void SetMotorAction(int c, SmiMotorActions action)
        {
            motorActions[c] = action;
        }

        /// <summary>
        /// Frame without payload: module byte, length 3 (frame size minus the last two bytes),
        /// command, and two trailing zero bytes for the checksum applied by ComputeCrc16SMI.
        /// </summary>
        private bool SendCommand(byte command)
        {
            byte[] comms = new byte[] { modAddress, 3, command, 0, 0 };
            return SendAnswerMb(comms);
        }

        /// <summary>
        /// Adds the slot number as payload, so the length byte is 4; the readers of these replies
        /// check that the command and slot are echoed.
        /// </summary>
        private bool SendMotorCommand(byte command, byte motorNr)
        {
            byte[] motorComm = new byte[] { modAddress, 4, command, motorNr, 0, 0 };
            return SendAnswerMb(motorComm);
        }

        /// <summary>
        /// Writes only and reads nothing back; GetPosForMotor follows it with a separate position
        /// query.
        /// </summary>
        private bool SendMoveStepsAndReport(byte command, byte motorNr, byte motorDir, byte motorStep)
        {
            byte[] motorComm = new byte[] { modAddress, 6, command, motorNr, motorDir, motorStep, 0, 0 };
            return SendAnswerMb(motorComm);
        }

        /// <summary>
        /// Sends a bare command and reads the reply as a presence and readiness frame through
        /// CheckAnswer, updating every slot and allMotorsReady.
        /// </summary>
        private bool SendPing(byte command, int timeout)
        {
            additionAlarmStart = DateTime.Now.Ticks;
            byte[] ping = new byte[] { modAddress, 3, command, 0, 0 };
            return ReceiveAnswer(ping, timeout);
        }

        /// <summary>
        /// Group frames carry the two slot masks; the reply is read as a presence and readiness
        /// frame, so every group command also refreshes allMotorsReady.
        /// </summary>
        private bool RequestAnswer(byte command, byte motorOK, byte motorError)
        {
            byte[] comms = new byte[] { modAddress, 5, command, motorOK, motorError, 0, 0 };
            return SendCheckAnswerMb(comms);
        }

        /// <summary>
        /// Adds one value byte, either the step count or the tilt.
        /// </summary>
        private bool RequestAnswer(byte command, byte motorOK, byte motorError, byte value)
        {
            byte[] comms = new byte[] { modAddress, 6, command, motorOK, motorError, value, 0, 0 };
            return SendCheckAnswerMb(comms);
        }

        /// <summary>
        /// Carries a 16-bit target as two bytes, low byte first, as split by GetLSBAndMSB.
        /// </summary>
        private bool RequestPosAnswer(byte command, byte motorOK, byte motorError, byte motorDir, byte motorStep)
        {
            byte[] comms = new byte[] { modAddress, 7, command, motorOK, motorError, motorDir, motorStep, 0, 0 };
            return SendCheckAnswerMb(comms);
        }

        /// <summary>
        /// Tells the motor with serial newSer to take slot motorNr, sending the serial in the byte
        /// order of ConvertUintToByteArray, then the slot and the ManuId. The reply must echo bytes
        /// 2..8 of the request. Up to three attempts are made, the last after a 50 ms pause.
        /// </summary>
        private bool SetSerNrMotor(uint newSer, byte motorNr, byte manuId)
        {
            byte[] ba = ArrayExt.ConvertUintToByteArray(newSer);
            byte[] sr = new byte[] { modAddress, 9, 0x23, ba[0], ba[1], ba[2], ba[3], motorNr, manuId, 0, 0 };
            LogMfc.Debug(string.Format(traceModul + "SetSerNrMotor -- Ser#: 0x{0} - moNr: {1}", newSer.ToString("X0"), motorNr));
            bool ok = SendCheckAnswerMb(sr, 1000);
            if (!ok)
            {
                ok = SendCheckAnswerMb(sr, 1000);
            }
            if (!ok)
            {
                Thread.Sleep(50);
                ok = SendCheckAnswerMb(sr, 1000);
            }
            return ok;
        }

        /// <summary>
        /// Applies ComputeCrc16SMI to comms, discards unread input so the next read sees only the
        /// reply to this frame, then writes. Callers that expect a reply hold the pc lock around
        /// this call and the read.
        /// </summary>
        private bool SendAnswerMb(byte[] comms)
        {
            ArrayExt.ComputeCrc16SMI(comms);
            return pc.DiscardBuffer() && pc.WriteBytes(comms);
        }

        /// <summary>
        /// Used for frames whose reply echoes the request, checked by WaitForAnswer.
        /// </summary>
        private bool SendCheckAnswerMb(byte[] comms, int timeout)
        {
            Monitor.Enter(pc);
            try
            {
                if (SendAnswerMb(comms))
                    return WaitForAnswer(comms, timeout);
                LogMfc.Debug(traceSmi + "no Answer");
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc(traceSmi + "G17-SendAnsMb", ex);
            }
            finally
            {
                Monitor.Exit(pc);
            }
            return false;
        }

        /// <summary>
        /// This overload expects a presence and readiness reply through ReceiveAnswer, with a 1000
        /// ms timeout, rather than the echo checked by the overload above.
        /// </summary>
        private bool SendCheckAnswerMb(byte[] comms)
        {
            return ReceiveAnswer(comms, 1000);
        }

        /// <summary>
        /// Write and read happen under the pc lock, so no other request can slip in between them.
        /// </summary>
        private bool ReceiveAnswer(byte[] comms, int timeout)
        {
            Monitor.Enter(pc);
            try
            {
                if (SendAnswerMb(comms))
                    return CheckAnswer(comms[2], timeout);
                LogMfc.Debug(traceSmi + "Fehler bei rx CheckAns");

            }
            catch (Exception ex)
            {
                LogMfc.DebugExc(traceSmi + "G18-RecAns", ex);
            }
            finally
            {
                Monitor.Exit(pc);
            }
            return false;
        }

        /// <summary>
        /// Reads an 11-byte reply and accepts it only if the checksum passes, it comes from this
        /// module with length 9, and bytes 2..8 equal those of the request. comms needs at least
        /// nine bytes; its caller here, SetSerNrMotor, sends eleven.
        /// </summary>
        private bool WaitForAnswer(byte[] comms, int timeout)
        {
            byte[] answ = new byte[11];
            bool retVal = false;
            if (pc.ReadBytes(answ, 0, answ.Length, timeout))
            {
                if (ArrayExt.CheckCrc16SMI(answ) && answ[0] == modAddress && answ[1] == answ.Length - 2
                    && answ[2] == comms[2] && answ[3] == comms[3] && answ[4] == comms[4] && answ[5] == comms[5]
                    && answ[6] == comms[6] && answ[7] == comms[7] && answ[8] == comms[8])
                {
                    retVal = true;
                    if (Trace)
                    {
                        LogMfc.Debug(traceModul + "Omit CRC answer to motor, no supported function on Smi-Motors");
                    }
                }
                else
                {
                    LogMfc.TraceBytes(comms, 0, comms.Length, traceSmi + "CRC-Err for FB Comms");
                    LogMfc.TraceBytes(answ, 0, answ.Length, traceSmi + "CRC-Err Fb Answ");
                }
            }
            else
            {
                LogMfc.Debug(traceSmi + "!crc ReadBytes");
            }
            return retVal;
        }

        /// <summary>
        /// Parses the 9-byte presence and readiness reply: byte 3 holds the present bits of slots
        /// 0..7, byte 4 those of slots 8..15, and bytes 5 and 6 the ready bits. Absent slots are
        /// reset through MotorMissing, and an invalid reply leaves all motor data and
        /// allMotorsReady untouched. Example: byte 3 = 0x05 and byte 5 = 0x01 mean slots 0 and 2
        /// are present with slot 2 not ready, so allMotorsReady becomes false.
        /// </summary>
        private bool CheckAnswer(byte nr, int timeout)
        {
            byte[] answ = new byte[9];
            int c;
            bool gotAllReady;

            bool retVal = false;
            gotAllReady = true;
            if (pc.ReadBytes(answ, 0, answ.Length, timeout))
            {
                if (ArrayExt.CheckCrc16SMI(answ) && answ[0] == modAddress && answ[1] == answ.Length - 2 && answ[2] == nr)
                {
                    for (c = 0; c < 8; c++)
                    {
                        int hByte = c + 8;
                        motorData[c].MotorPresent = Bits.IsBitSet(answ[3], c);
                        motorData[hByte].MotorPresent = Bits.IsBitSet(answ[4], c);
                        motorData[c].MotorReady = Bits.IsBitSet(answ[5], c);
                        motorData[hByte].MotorReady = Bits.IsBitSet(answ[6], c);
                        if (motorData[c].MotorPresent)
                        {
                            if (!motorData[c].MotorReady)
                            {
                                gotAllReady = false;
                            }
                        }
                        else
                        {
                            motorData[c].MotorMissing();
                        }
                        if (motorData[hByte].MotorPresent)
                        {
                            if (!motorData[hByte].MotorReady)
                            {
                                gotAllReady = false;
                            }
                        }
                        else
                        {
                            motorData[hByte].MotorMissing();
                        }
                    }
                    retVal = true;
                    this.allMotorsReady = gotAllReady;
                    if (Trace)
                    {
                        LogMfc.Debug(traceModul + "PING");
                    }
                }
                else
                {
                    LogMfc.TraceBytes(answ, 0, answ.Length, traceSmi + "CheckAns CRC-Err Nr." + nr.ToString("X"));
                }
            }
            else
            {
                LogMfc.TraceBytes(answ, 0, answ.Length, traceSmi + "CheckAns !crc Readbytes Nr." + nr.ToString("X"));
            }
            return retVal;
        }

        /// <summary>
        /// Sends command 0x20 and reads a 9-byte reply whose bytes 3..6 fill Hard, Haupt, Neben and
        /// Rev. versInfo.Ok is cleared first, so after any failure ToString reports an invalid
        /// answer.
        /// </summary>
        private bool GetVersion()
        {
            Monitor.Enter(pc);
            try
            {
                versInfo.Ok = false;
                if (SendCommand(0x20))
                {
                    byte[] answ = new byte[9];
                    if (pc.ReadBytes(answ, 0, answ.Length, 1000))
                    {
                        if (ArrayExt.CheckCrc16SMI(answ) && answ[0] == modAddress && answ[1] == answ.Length - 2 && answ[2] == 0x20)
                        {
                            versInfo.Ok = true;
                            versInfo.Hard = (char)answ[3];
                            versInfo.Haupt = answ[4];
                            versInfo.Neben = answ[5];
                            versInfo.Rev = (char)answ[6];
                            if (Trace)
                            {
                                LogMfc.Debug(traceModul + "RCV: " + versInfo.ToString());
                            }
                            return true;
                        }
                        else
                        {
                            LogMfc.TraceBytes(answ, 0, answ.Length, traceSmi + "CRC-Err Vers_Answ");
                        }
                    }
                    else
                    {
                        LogMfc.TraceBytes(answ, 0, answ.Length, traceSmi + "!crc readbytes Vers_Answ");
                    }
                }
                else
                {
                    LogMfc.Debug(traceSmi + "GetVersion Err");
                }
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc(traceSmi + "get Version Infos", ex);
            }
            finally
            {
                Monitor.Exit(pc);
            }
            if (Trace)
            {
                LogMfc.Debug(traceSmi + "get Version Infos");
            }
            return false;
        }

        /// <summary>
        /// With onlyWhenReady false every present slot is queried; with true only present slots
        /// that are not yet ready. Absent slots are reset through Init. One failed query makes the
        /// result false, but the remaining slots are still queried.
        /// </summary>
        private bool GetStatusForAllMotors(bool onlyWhenReady)
        {
            bool retVal = true;
            for (byte c = 0; c < SMI_MOTOR_COUNT; c++)
            {
                if (motorData[c].MotorPresent)
                {
                    if ((!onlyWhenReady || !motorData[c].MotorReady) && !GetStatusForOneMotor(c))
                    {
                        retVal = false;
                    }
                }
                else
                {
                    motorData[c].Init();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sends 0xA1 for one slot and reads a 14-byte reply: byte 4 the status code, bytes 5..6
        /// the raw position (LSB first), byte 7 the tilt and bytes 8..11 the cycle counter. Setting
        /// MotorPos and Tilt also refreshes the percentage properties. Any failure resets the slot
        /// through Init while keeping presence and serial.
        /// </summary>
        private bool GetStatusForOneMotor(byte motorNr)
        {
            Monitor.Enter(pc);
            byte[] answ;
            SmiMotorData smiMo = motorData[motorNr];
            // Stamped before the request, so it records the attempt even when the read fails.
            smiMo.LastStatusQuery = DateTime.Now.Ticks;
            try
            {
                if (SendMotorCommand(0xA1, motorNr))
                {
                    answ = new byte[14];
                    if (pc.ReadBytes(answ, 0, answ.Length, 1000))
                    {
                        if (ArrayExt.CheckCrc16SMI(answ) && answ[0] == modAddress && answ[1] == answ.Length - 2 && answ[2] == 0xA1 && answ[3] == motorNr)
                        {
                            smiMo.MotorStatus = answ[4];
                            // A status code whose high nibble is 15 decodes to SmiAnswerInvalid
                            // and makes callers poll readiness again.
                            if (smiMo.Status == SmiMotorStatus.SmiAnswerInvalid)
                            {
                                allMotorsReady = false;
                            }
                            smiMo.MotorPos = Bits.GetUshortLsbFirst(answ, 5);
                            smiMo.Tilt = answ[7];
                            smiMo.Zyklus = Bits.GetUintLsbFirst(answ, 8);
                            if (Trace)
                            {
                                LogMfc.Debug(traceModul + "R-S-CycCnt-" + motorNr.ToString() + " " + smiMo.ToString());
                            }
                            return true;
                        }
                        else
                        {
                            smiMo.Init();
                            LogMfc.TraceBytes(answ, 0, answ.Length, traceSmi + "CRC-Err-answ");
                        }
                    }
                    else
                    {
                        smiMo.Init();
                        LogMfc.Debug(traceSmi + "!crc ReadB Status");
                    }
                }
                else
                {
                    smiMo.Init();
                    LogMfc.Debug(traceSmi + "GetStatus Err");
                }
            }
            catch (Exception ex)
            {
                smiMo.Init();
                LogMfc.DebugExc(traceSmi + "GetStatus.." + motorNr.ToString(), ex);
            }
            finally
            {
                Monitor.Exit(pc);
            }
            if (Trace)
            {
                LogMfc.Debug(traceSmi + "GetStatus.." + motorNr.ToString());
            }
            return false;
        }

        /// <summary>
        /// Reads every slot, including absent ones, which succeed without bus traffic; one failure
        /// makes the result false while the remaining slots are still read.
        /// </summary>
        private bool GetSerNrForAllMotors()
        {
            bool retVal = true;
            for (int c = 0; c < SMI_MOTOR_COUNT; c++)
            {
                if (!GetSerNrForOneMotor((byte)c))
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// For a present slot reads the serial (command 0x22, bytes 4..7 LSB first, zero counts as
        /// failure), then the ManuId (0x2C, byte 4) and both stored positions. Absent slots get
        /// serial 0 and the 0xFF ManuId marker that GetStatus checks. A failure clears
        /// allMotorsReady, which keeps the polling loop in AutoAddressMotors going.
        /// </summary>
        private bool GetSerNrForOneMotor(byte motorNr)
        {
            Monitor.Enter(pc);
            try
            {
                byte[] answ;
                SmiMotorData smiMo = motorData[motorNr];
                bool retVal;
                byte[] answ2;
                if (!smiMo.MotorPresent)
                {
                    smiMo.SerialNumber = 0;
                    smiMo.ManuId = SMI_STEPS_MAX;     // 0xFF=255
                    return true;
                }
                retVal = false;
                if (SendMotorCommand(0x22, motorNr))
                {
                    answ = new byte[10];
                    if (pc.ReadBytes(answ, 0, answ.Length, 1000))
                    {
                        if (ArrayExt.CheckCrc16SMI(answ) && answ[0] == modAddress && answ[1] == answ.Length - 2 && answ[2] == 0x22 && answ[3] == motorNr)
                        {
                            smiMo.SerialNumber = Bits.GetUintLsbFirst(answ, 4);
                            retVal = smiMo.SerialNumber != 0;
                        }
                        else
                        {
                            LogMfc.TraceBytes(answ, 0, answ.Length, traceSmi + "CRC-Err Ser nr");
                        }
                    }
                    else
                    {
                        LogMfc.Debug(traceSmi + "!crc ReadBytes Ser");
                    }
                }
                else
                {
                    LogMfc.Debug(traceSmi + "GetSerNr Err" + motorNr.ToString());
                }
                if (retVal)
                {
                    if (SendMotorCommand(0x2C, motorNr))
                    {

                        answ2 = new byte[7];
                        if (pc.ReadBytes(answ2, 0, answ2.Length, 1000))
                        {
                            if (ArrayExt.CheckCrc16SMI(answ2) && answ2[0] == modAddress && answ2[1] == answ2.Length - 2 && answ2[2] == 0x2C && answ2[3] == motorNr)
                            {
                                if (Trace)
                                {
                                    LogMfc.Debug(traceModul + "got  ManuID: " + answ2[4].ToString("X") + " for motor " + motorNr.ToString() + " SMI-mID: " + smiMo.ManuId.ToString("X") + " (0=0x0F  255=0xFF unkn)");
                                }
                                // A zero ManuId leaves the earlier value in place, e.g. the 0xFF
                                // marker set for a missing motor.
                                if (answ2[4] > 0)
                                {
                                    smiMo.ManuId = answ2[4];
                                }
                            }
                            else
                            {
                                LogMfc.TraceBytes(answ2, 0, answ2.Length, traceSmi + "CRC-Err MId2");
                            }
                        }
                        else
                        {
                            LogMfc.Debug(traceSmi + "!crc readbytes ManuId");
                        }
                    }
                    else
                    {
                        LogMfc.Debug(traceSmi + "SendManuId err " + motorNr.ToString());
                    }
                    if (Trace)
                    {
                        LogMfc.Debug(traceModul + "Got SerNr: " + motorNr.ToString() + " SN: 0x" + smiMo.SerialNumber.ToString("X4") + " ManuID: " + smiMo.ManuId.ToString("X"));
                    }
                    // Stored positions are read only after a valid serial; a failed read stores
                    // null, which leaves Position1 and Position2 at their previous percentages.
                    smiMo.MotorPos1 = GetPositionFrMotor(motorNr, 0x28);
                    smiMo.MotorPos2 = GetPositionFrMotor(motorNr, 0x2A);
                }
                if (!retVal)
                {
                    this.allMotorsReady = false;
                }
                return retVal;
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc(traceSmi + "G18-GetSerNrOne" + motorNr.ToString(), ex);
            }
            finally
            {
                Monitor.Exit(pc);
            }
            return false;
        }

        /// <summary>
        /// Holds the pc lock across both writes, so the position query directly follows the
        /// move-and-report frame; returns null when the first write fails or the reply is invalid.
        /// </summary>
        private ushort? GetPosForMotor(byte command, byte motorNr, byte motorDir, byte motorStep)
        {
            Monitor.Enter(pc);
            try
            {
                if (SendMoveStepsAndReport(command, motorNr, motorDir, motorStep))
                {
                    return GetPositionFrMotor(motorNr, command);
                }
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc(traceSmi + "gepfmot", ex);
            }
            finally
            {
                Monitor.Exit(pc);
            }
            return null;
        }

        /// <summary>
        /// Sends command for one slot and reads an 8-byte reply with the position at bytes 4..5,
        /// LSB first; callers hold the pc lock. A reply whose slot byte is the slot number with
        /// 0xF0 set is not traced, but null is still returned.
        /// </summary>
        private ushort? GetPositionFrMotor(byte motorNr, byte command)
        {
            if (SendMotorCommand(command, motorNr))
            {
                byte[] answ = new byte[8];
                if (pc.ReadBytes(answ, 0, answ.Length, 1000))
                {
                    if (ArrayExt.CheckCrc16SMI(answ) && answ[0] == modAddress && answ[1] == answ.Length - 2 && answ[2] == command && answ[3] == motorNr)
                    {
                        return Bits.GetUshortLsbFirst(answ, 4);
                    }
                    if (answ[3] != (motorNr | 0xF0))
                    {
                        LogMfc.TraceBytes(answ, 0, answ.Length, traceSmi + "GetPosFromMot CRC-Err");
                    }
                }
                else
                {
                    LogMfc.Debug(traceSmi + "GetPosFromMot !crc Readbytes");
                }
            }
            return null;
        }

        private void StartActionThread()
        {
            AditionThread();
        }

        /// <summary>
        /// Holds the fields of the version reply; ToString prints them only when Ok is set.
        /// </summary>
        public class SmiVersionInfo
        {
            private bool ok;

            private char hard;

            private byte haupt;

            private byte neben;

            private char rev;

            public bool Ok
            {
                set
                {
                    ok = value;
                }
                get
                {
                    return ok;
                }
            }

            public char Hard
            {
                set
                {
                    hard = value;
                }
                get
                {
                    return hard;
                }
            }

            public byte Haupt
            {
                set
                {
                    haupt = value;
                }
                get
                {
                    return haupt;
                }
            }

            public byte Neben
            {
                set
                {
                    neben = value;
                }
                get
                {
                    return neben;
                }
            }

            public char Rev
            {
                set
                {
                    rev = value;
                }
                get
                {
                    return rev;
                }
            }

            public override string ToString()
            {
                if (Ok)
                {
                    return "HW: " + Hard.ToString() + "." + Haupt.ToString() + "." + Neben.ToString() + " REV" + Rev.ToString();
                }
                return "Smi-Version ungueltige Antwort empfangen!";
            }
        }

        /// <summary>
        /// Per-slot state. The raw setters for position, tilt and status also derive the
        /// percentage, the rotation and the status enum, so readers use the derived getters without
        /// converting.
        /// </summary>
        public class SmiMotorData
        {
            private bool present;

            private bool ready;

            private uint ser;

            private byte mStatus;

            private SmiMotorStatus status;

            private ushort mPos;

            private double pos;

            private byte tilt;

            private double rot;

            private ushort? pos1;

            private double pos_1;

            private ushort? pos2;

            private double pos_2;

            private uint mZykluz;

            private byte mManuId;

            private bool moved;

            private long lastStatus;

            public SmiMotorData()
            {
                SetStatus(SmiMotorStatus.Missing);
            }

            public bool MotorPresent
            {
                set
                {
                    // Clearing presence forces the status to Missing; setting it true leaves the
                    // status unchanged until the next status read.
                    present = value;
                    if (!present)
                        SetStatus(SmiMotorStatus.Missing);
                }
                get
                {
                    return present;
                }
            }

            public bool MotorReady
            {
                set
                {
                    ready = value;
                }
                get
                {
                    return ready;
                }
            }

            public uint SerialNumber
            {
                set
                {
                    ser = value;
                }
                get
                {
                    return ser;
                }
            }

            public byte MotorStatus
            {
                set
                {
                    mStatus = value;
                    // Decoding order: high nibble 1 gives OhneWendeInfo and 15 gives
                    // SmiAnswerInvalid; otherwise, with bit 3 set the low three bits select one of
                    // eight states, and with bit 3 clear the status is MotorFehler. Example: 0x0B
                    // has high nibble 0, bit 3 set and low bits 3, giving AlleStop; 0x02 gives
                    // MotorFehler.
                    int code = mStatus >> 4;
                    if (code == 1)
                        SetStatus(SmiMotorStatus.OhneWendeInfo);
                    else if (code == 15)
                        SetStatus(SmiMotorStatus.SmiAnswerInvalid);
                    else if (Bits.IsBitSet(MotorStatus, 3))
                        switch (mStatus & 7)
                        {
                            case 0:
                                SetStatus(SmiMotorStatus.AufAbStop); break;
                            case 1:
                                SetStatus(SmiMotorStatus.AbStop); break;
                            case 2:
                                SetStatus(SmiMotorStatus.AufStop); break;
                            case 3:
                                SetStatus(SmiMotorStatus.AlleStop); break;
                            case 4:
                                SetStatus(SmiMotorStatus.AufAb); break;
                            case 5:
                                SetStatus(SmiMotorStatus.AlleAb); break;
                            case 6:
                                SetStatus(SmiMotorStatus.AlleAuf); break;
                            case 7:
                                SetStatus(SmiMotorStatus.Undefiniert); break;
                        }
                    else
                        SetStatus(SmiMotorStatus.MotorFehler);
                }
                get
                {
                    return mStatus;
                }
            }

            public SmiMotorStatus Status
            {
                get
                {
                    return status;
                }
            }

            private void SetStatus(SmiMotorStatus val)
            {
                status = val;
            }

            public ushort MotorPos
            {
                set
                {
                    mPos = value;
                    // Keeps Position in step with the raw value.
                    SetPos(SmiProcessor.GetPercentPosition(mPos));
                }
                get
                {
                    return mPos;
                }
            }

            public double Position
            {
                get
                {
                    return pos;
                }
            }

            private void SetPos(double val)
            {
                pos = val;
            }

            public byte Tilt
            {
                set
                {
                    tilt = value;
                    SetRot(SmiProcessor.GetRotFromTilt(Tilt));
                }
                get
                {
                    return tilt;
                }
            }

            public double Rotation
            {
                get
                {
                    return rot;
                }
            }

            private void SetRot(double val)
            {
                rot = val;
            }

            public ushort? MotorPos1
            {
                set
                {
                    pos1 = value;
                    // A null value keeps the previous Position1 percentage.
                    if (value != null)
                    {
                        SetPosi(GetPercentPosition((ushort)pos1));
                    }
                }
                get
                {
                    return pos1;
                }
            }

            public double Position1
            {
                get
                {
                    return pos_1;
                }
            }

            private void SetPosi(double val)
            {
                pos_1 = val;
            }

            public ushort? MotorPos2
            {
                set
                {
                    pos2 = value;
                    if (value != null)
                    {
                        SetPos2(GetPercentPosition((ushort)pos2));
                    }
                }
                get
                {
                    return pos2;
                }
            }

            public double Position2
            {
                get
                {
                    return pos_2;
                }
            }

            private void SetPos2(double val)
            {
                pos_2 = val;
            }

            public uint Zyklus
            {
                set
                {
                    mZykluz = value;
                }
                get
                {
                    return mZykluz;
                }
            }

            public byte ManuId
            {
                set
                {
                    mManuId = value;
                }
                get
                {
                    return mManuId;
                }
            }

            public bool WasMoved
            {
                set
                {
                    moved = value;
                }
                get
                {
                    return moved;
                }
            }

            public long LastStatusQuery
            {
                set
                {
                    lastStatus = value;
                }
                get
                {
                    return lastStatus;
                }
            }

            /// <summary>
            /// Present motors print ready state, serial, status, position and rotation with their
            /// raw values in brackets, cycle count and ManuId; absent ones print only the presence
            /// marker.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(MotorPresent ? "MHE" : "MKE");
                if (MotorPresent)
                {
                    sb.Append(MotorReady ? "MR" : "MBS");
                    sb.Append(" 0x");
                    sb.Append(SerialNumber.ToString("X4"));
                    sb.Append(" MS: ");
                    sb.Append(Status);
                    sb.Append(" MP: ");
                    sb.Append(Position);
                    sb.Append("(");
                    sb.Append(MotorPos);
                    sb.Append(") ");
                    sb.Append("MR: ");
                    sb.Append(Rotation);
                    sb.Append(" ");
                    sb.Append("(");
                    sb.Append(Tilt);
                    sb.Append(") ");
                    sb.Append("ZC: ");
                    sb.Append(Zyklus);
                    sb.Append(" MIdSmi: 0x");
                    sb.Append(ManuId.ToString("X"));
                }
                return sb.ToString();
            }

            /// <summary>
            /// Resets the values a status read delivers; presence, readiness, serial, ManuId and
            /// stored positions are kept.
            /// </summary>
            internal void Init()
            {
                this.SetStatus(SmiMotorStatus.Missing);
                this.SetPos(0);
                this.SetRot(0);
                this.Zyklus = 0;
            }

            /// <summary>
            /// Full reset for a slot without a motor: besides Init it clears presence, readiness,
            /// serial, stored positions and the status timestamp, and sets ManuId to the 0xFF
            /// marker.
            /// </summary>
            internal void MotorMissing()
            {
                this.MotorPresent = false;
                this.MotorReady = false;
                this.SerialNumber = 0;
                this.ManuId = SMI_STEPS_MAX;
                this.MotorPos1 = null;
                this.MotorPos2 = null;
                this.LastStatusQuery = 0;
                this.Init();
            }
        }

        /// <summary>
        /// Values 0..10 index AnswerLen, so they must stay in step with that table, and Count (11)
        /// is its size. The aliases share values with the base names and behave identically. NULL
        /// (0xFF) is the worker's value for no dequeued action.
        /// </summary>
        public enum SmiMotorActions
        {
            Stop = 0,
            MoveUp = 1,
            MoveDown = 2,
            StepUp = 3,
            StepDown = 4,
            Rotation = 5,
            Position = 6,
            ToPos1 = 7,
            ToPos2 = 8,
            SetPos1 = 9,
            SetPos2 = 10,
            Count = 11,
            NULL = 0xFF,
            AutoAddressMotors = 99,
            AddressMotor = 98,
            MoveUpSteps = StepUp, MoveDownSteps = StepDown, GotoPosition = Position, GotoRotation = Rotation,
            Home = ToPos1, Halt = ToPos2, GotoZyklus = SetPos1, GotoReset = SetPos2
        }

        /// <summary>
        /// The non-negative values come from the decoded status byte; Missing and the other
        /// negative values mark states outside that range.
        /// </summary>
        public enum SmiMotorStatus
        {
            Missing = -1,
            OhneWendeInfo = 0,
            AufAbStop = 1,
            AbStop = 2,
            AufStop = 3,
            AlleStop = 4,
            AufAb = 5,
            AlleAb = 6,
            AlleAuf = 7,
            SmiAnswerInvalid = -3,
            Undefiniert = -4,
            MotorFehler = -5
        }

        /// <summary>
        /// Called on the worker thread with the module address and the live motorData array after
        /// each successful poll of unready motors.
        /// </summary>
        public delegate void SmiStatusCallback(byte modulAddress, SmiMotorData[] _motorData);
    }
}
