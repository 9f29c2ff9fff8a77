/*
 * Declares the managed side of the ps5000a oscilloscope driver. The enums and the struct mirror
 * the driver's own constants and record layout, and each extern function forwards one call into
 * ps5000a.dll. Each function returns the driver's status as a uint, which callers can compare with
 * StatusCodes. The declarations share no state; the handle that OpenUnit writes out is what ties
 * later calls to one device.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BKScope
{
    /// <summary>
    /// The calls into the oscilloscope driver, ps5000a.dll. Every function returns the driver's
    /// status code (PICO_STATUS).
    /// </summary>
    static class PSImports
    {
        /// <summary>
        /// Every DllImport below resolves against this one file name, and the library is loaded
        /// when the first of these functions is called.
        /// </summary>
        private const string DriverFile = "ps5000a.dll";

        /// <summary>
        /// The members carry no explicit values, so they count up from 0: PS5000A_DR_8BIT is 0 and
        /// PS5000A_DR_16BIT is 4. Reordering them changes the number OpenUnit sends.
        /// </summary>
        public enum DeviceResolution
        {
            PS5000A_DR_8BIT,
            PS5000A_DR_12BIT,
            PS5000A_DR_14BIT,
            PS5000A_DR_15BIT,
            PS5000A_DR_16BIT
        }

        /// <summary>
        /// The numbering is implicit, ChannelA through External as 0 to 4. The same values reach
        /// SetChannel, SetDataBuffer, the trigger calls and TriggerChannelProperties.
        /// </summary>
        public enum Channel
        {
            ChannelA,
            ChannelB,
            ChannelC,
            ChannelD,
            External
        }

        public enum Coupling
        {
            PS5000A_DC = 1
        }

        /// <summary>
        /// Implicit numbering runs from Range_10mV as 0 to Range_50V as 11, so each position in the
        /// list is the exact value passed to SetChannel.
        /// </summary>
        public enum Range
        {
            Range_10mV,
            Range_20mV,
            Range_50mV,
            Range_100mV,
            Range_200mV,
            Range_500mV,
            Range_1V,
            Range_2V,
            Range_5V,
            Range_10V,
            Range_20V,
            Range_50V
        }

        public enum ThresholdDirection
        {
            Rising = 2
        }

        public enum ThresholdMode
        {
            Level = 0
        }

        public enum RatioMode
        {
            None = 0
        }

        public enum WaveType
        {
            PS5000A_SINE = 0
        }

        public enum SweepType
        {
            PS5000A_UP = 0
        }

        public enum ExtraOperations
        {
            PS5000A_ES_OFF = 0
        }

        public enum SigGenTrigType
        {
            PS5000A_SIGGEN_RISING = 0
        }

        public enum SigGenTrigSource
        {
            PS5000A_SIGGEN_NONE = 0
        }

        /// <summary>
        /// Based on uint so any import's return value can be cast and compared directly. A returned
        /// number with no matching member still casts without error and simply equals none of
        /// these.
        /// </summary>
        public enum StatusCodes : uint
        {
            PICO_OK = 0x00,
            PICO_INVALID_HANDLE = 0x0C,
            PICO_BUSY = 0x27,
            PICO_SIGGEN_PK_TO_PK = 0x39,
            PICO_CANCELLED = 0x3A,
            PICO_POWER_SUPPLY_CONNECTED = 0x119,
            PICO_POWER_SUPPLY_NOT_CONNECTED = 0x11A,
            PICO_POWER_SUPPLY_UNDERVOLTAGE = 0x11C,
            PICO_USB3_0_DEVICE_NON_USB3_0_PORT = 0x11E
        }

        /// <summary>
        /// Sequential layout with Pack = 1 places the fields back to back in written order with no
        /// padding: four 2-byte fields, then two enums that marshal as 4-byte ints, 16 bytes in
        /// all. Field order and types must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TriggerChannelProperties
        {
            public short ThresholdUpper;
            public ushort ThresholdUpperHysteresis;
            public short ThresholdLower;
            public ushort ThresholdLowerHysteresis;
            public Channel Channel;
            public ThresholdMode ThresholdMode;
        }

        /// <summary>
        /// This is the callback shape RunBlock takes. The delegate instance passed in must stay
        /// referenced from managed code until the callback has run, because the garbage collector
        /// does not see references held by native code.
        /// </summary>
        public delegate void ps5000aBlockReady(short handle, short status, IntPtr pVoid);

        [DllImport(DriverFile, EntryPoint = "ps5000aOpenUnit")]
        public static extern uint OpenUnit(out short handle, string serial, DeviceResolution resolution);

        [DllImport(DriverFile, EntryPoint = "ps5000aCloseUnit")]
        public static extern uint CloseUnit(short handle);

        [DllImport(DriverFile, EntryPoint = "ps5000aChangePowerSource")]
        public static extern uint ChangePowerSource(short handle, uint powerState);

        [DllImport(DriverFile, EntryPoint = "ps5000aGetUnitInfo")]
        public static extern uint GetUnitInfo(short handle, StringBuilder infoString, short stringLength,
            out short requiredSize, uint info);

        [DllImport(DriverFile, EntryPoint = "ps5000aSetChannel")]
        public static extern uint SetChannel(short handle, Channel channel, short enabled, Coupling type, Range range,
            float analogOffset);

        [DllImport(DriverFile, EntryPoint = "ps5000aMaximumValue")]
        public static extern uint MaximumValue(short handle, out short value);

        [DllImport(DriverFile, EntryPoint = "ps5000aGetTimebase")]
        public static extern uint GetTimebase(short handle, uint timebase, int noSamples,
            out int timeIntervalNanoseconds, out int maxSamples, uint segmentIndex);

        [DllImport(DriverFile, EntryPoint = "ps5000aSetSimpleTrigger")]
        public static extern uint SetSimpleTrigger(short handle, short enable, Channel source, short threshold,
            ThresholdDirection direction, uint delay, short autoTriggerMs);

        /// <summary>
        /// The array is marshaled as a pointer to its first element, and its length travels
        /// separately in nChannelProperties, so the two must agree.
        /// </summary>
        [DllImport(DriverFile, EntryPoint = "ps5000aSetTriggerChannelProperties")]
        public static extern uint SetTriggerChannelProperties(short handle,
            TriggerChannelProperties[] channelProperties, short nChannelProperties, short auxOutputEnable,
            int autoTriggerMilliseconds);

        [DllImport(DriverFile, EntryPoint = "ps5000aSetDataBuffer")]
        public static extern uint SetDataBuffer(short handle, Channel channel, short[] buffer, int bufferLth,
            uint segmentIndex, RatioMode ratioMode);

        [DllImport(DriverFile, EntryPoint = "ps5000aRunBlock")]
        public static extern uint RunBlock(short handle, int noOfPreTriggerSamples, int noOfPostTriggerSamples,
            uint timebase, out int timeIndisposedMs, uint segmentIndex, ps5000aBlockReady lpReady, IntPtr pParameter);

        [DllImport(DriverFile, EntryPoint = "ps5000aStop")]
        public static extern uint Stop(short handle);

        /// <summary>
        /// noOfSamples is passed by ref, so the count the caller sets goes in, and whatever the
        /// driver writes back is left in the same variable.
        /// </summary>
        [DllImport(DriverFile, EntryPoint = "ps5000aGetValues")]
        public static extern uint GetValues(short handle, uint startIndex, ref uint noOfSamples, uint downSampleRatio,
            RatioMode downSampleRatioMode, uint segmentIndex, out short overflow);

        [DllImport(DriverFile, EntryPoint = "ps5000aSetSigGenBuiltIn")]
        public static extern uint SetSigGenBuiltIn(short handle, int offsetVoltage, uint pkToPk, WaveType waveType,
            float startFrequency, float stopFrequency, float increment, float dwellTime, SweepType sweepType,
            ExtraOperations operation, uint shots, uint sweeps, SigGenTrigType triggerType,
            SigGenTrigSource triggerSource, short extInThreshold);
    }
}
