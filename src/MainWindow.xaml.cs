/*
 * Drives an oscilloscope through the PSImports driver wrapper from a WPF window and turns captured
 * blocks into CSV files. Start_Click reads the settings, picks a timebase from PS_SamplingRate,
 * opens the device if needed and runs BlockCaptureProc on captureTask. BlockCaptureProc sets up
 * channels A and B and the trigger, then repeats RunBlock and GetValues, and puts a copy of each
 * two-channel block on measuredDataQueue. DequeueProc runs on its own task, takes the blocks off
 * that queue, writes each one to a numbered CSV and adds a row of per-step peak values to a
 * summary file. The two tasks share flags (_run, canceled, _ready, stopUiDeque) and reach UI
 * controls only through Dispatcher.Invoke helpers; the signal generator and the offline CSV
 * buttons reuse the same fields.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using BKScope.Properties;
using System.Diagnostics;

namespace BKScope
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the cmbResolution index cast to the driver's resolution enum, so BlockCaptureProc
        /// can reopen a stale handle at the same resolution.
        /// </summary>
        private PSImports.DeviceResolution _resolution;
        /// <summary>
        /// Holds the cmbRange index, which is used in two ways: cast to PSImports.Range for
        /// channels A and B, and as an index into inputRanges for the mV scaling in DequeueProc.
        /// Both lists must therefore stay in the same order.
        /// </summary>
        private int psRange;
        /// <summary>
        /// Selects the external-trigger setup in BlockCaptureProc and changes when DequeueProc is
        /// allowed to stop (see the exit test in DequeueProc).
        /// </summary>
        private bool bExtTrigger;
        /// <summary>
        /// Capture length taken from txtDurationTime. samplecount is computed as duration * 1000 in
        /// uint arithmetic, so duration must stay at or below 4,294,967 for the product to fit in
        /// 32 bits.
        /// </summary>
        private uint duration;
        /// <summary>
        /// The delegate handed to RunBlock is kept in a field so it stays reachable while the
        /// native driver may still call it; a delegate passed only as a call argument can be
        /// collected by the garbage collector.
        /// </summary>
        private PSImports.ps5000aBlockReady _callbackDelegate;
        /// <summary>
        /// Set by Stop_Click, by a repeated Start_Click and by Window_Closing. When set, the wait
        /// loop in BlockCaptureProc breaks without a finished block.
        /// </summary>
        private bool canceled;
        /// <summary>
        /// Set by BlockCallback on a driver thread and polled by the capture loop. It is cleared
        /// before each RunBlock, so every pass waits for its own block.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Keeps the outer capture loop running. It is cleared by the stop, start and close
        /// handlers, or by the loop itself once AutoStopCount blocks have been queued.
        /// </summary>
        private bool _run;
        /// <summary>
        /// Samples per channel per block. It is set in BlockCaptureProc or Button_Click_1,
        /// overwritten by GetValues through ref, and read by DequeueProc as the bound of its sample
        /// loop.
        /// </summary>
        private uint samplecount;
        private bool IsOutputOn;
        /// <summary>
        /// Asks DequeueProc to finish. With an external trigger, the consumer still empties the
        /// queue first; without one, it stops at once.
        /// </summary>
        private bool stopUiDeque;
        /// <summary>
        /// The task running BlockCaptureProc. Start_Click awaits it before starting again, and
        /// Window_Closing postpones closing until it completes.
        /// </summary>
        private Task captureTask;
        /// <summary>
        /// Upper limit in mV read from txtValidMax. Channel values at or above it are never taken
        /// as a step maximum in DequeueProc.
        /// </summary>
        private int ValidMax;

        public void MeasureStop()
        {
        }

        private void OnFetchStopped()
        {
            // Only the consumer flag is set here; _run and canceled keep their values, so the
            // capture loop is not stopped by this call.
            stopUiDeque = true;
        }

        private void OnMeasureStarted(string message)
        {
        }

        private void OnMeasuringStopped()
        {
        }

        private void BlockCallback(short handle, short status, IntPtr pVoid)
        {
            // A cancelled block leaves _ready false, so the wait loop can only leave through
            // canceled or the auto-stop count.
            if(status != (short)PSImports.StatusCodes.PICO_CANCELLED)
                _ready = true;
        }

        /// <summary>
        /// Producer loop, run on captureTask. It configures the channels, timebase and trigger,
        /// starts DequeueProc, then arms one block per pass and enqueues a copy of each block it
        /// reads, until _run is cleared or an enqueue fails.
        /// </summary>
        private void BlockCaptureProc()
        {
            // The per-block file names in DequeueProc come from triggerCount, so resetting it here
            // restarts the numbering at 1.csv for every capture.
            triggerCount = 0;
            _run = true;
            stopUiDeque = false;
            // Starts the busy animation from this worker thread; DequeueProc hides it again when
            // it ends.
            SetProcessbar(true);
            // Start_Click assigns captureTask before calling Start, so its Id is available here.
            Logger.Instance.Write(captureTask.Id.ToString() + " Block capture started.\r\n");
            canceled = false;
            uint status;

            // Channels A and B are enabled with DC coupling, zero analogue offset and the range
            // chosen in cmbRange.
            status = PSImports.SetChannel(_handle, PSImports.Channel.ChannelA, 1, PSImports.Coupling.PS5000A_DC,
            (PSImports.Range)psRange, 0f);
            status = PSImports.SetChannel(_handle, PSImports.Channel.ChannelB, 1, PSImports.Coupling.PS5000A_DC,
            (PSImports.Range)psRange, 0f);
            // Channels C and D are switched off (enabled = 0), so only A and B are captured and
            // buffered.
            status = PSImports.SetChannel(_handle, PSImports.Channel.ChannelC, 0, PSImports.Coupling.PS5000A_DC,
            PSImports.Range.Range_2V, 0f);
            status = PSImports.SetChannel(_handle, PSImports.Channel.ChannelD, 0, PSImports.Coupling.PS5000A_DC,
            PSImports.Range.Range_2V, 0f);
            // The external input is enabled at the 5 V range because it is the trigger source when
            // bExtTrigger is set.
            status = PSImports.SetChannel(_handle, PSImports.Channel.External, 1, PSImports.Coupling.PS5000A_DC,
            PSImports.Range.Range_5V, 0f);


            // Get max ADC value
            status = PSImports.MaximumValue(_handle, out max_value);

            // max_value is the divisor in every raw-to-mV conversion in DequeueProc and the basis
            // of the external trigger threshold below.
            Logger.Instance.Write("max_value :" + max_value.ToString());

            // The callback and ready flag are set up before configuration and again before each
            // block, so no earlier callback can count as the current block.
            _ready = false;
            _callbackDelegate = BlockCallback;

            int timeIndisposedMs;
            int timeInterval = 1, maxSamples;


            bool retry;
            Task capt;
            // 스코프 설정
            {
                // Asks for the sample interval of the _timebase chosen by FindSamplingRate. The
                // sample count passed here is whatever samplecount holds from an earlier capture
                // (0 on the first); the block length for this capture is set only further down.
                status =
                    PSImports.GetTimebase(_handle, _timebase, (int)samplecount, out timeInterval, out maxSamples, 0);

                if (status == (uint)PSImports.StatusCodes.PICO_OK)
                {
                    Logger.Instance.Write("Timebase set " + _timebase.ToString());
                }
                else if (status == (uint)PSImports.StatusCodes.PICO_INVALID_HANDLE)
                {
                    // A stale handle is reopened and the interval is asked for again on the new one.
                    OpenPicoscope(_resolution);
                    status = PSImports.GetTimebase(_handle, _timebase, (int)samplecount, out timeInterval, out maxSamples, 0);
                }
                else if (status != (uint)PSImports.StatusCodes.PICO_OK)
                {
                    // Any other status is only shown to the user; the capture carries on with the
                    // interval returned by the call.
                    BKMessageBox.ShowDialog("GetTimebase returned " + status.ToString());

                }

                // measureInterval is read by DequeueProc to build its step boundaries. It is
                // assigned here, before the consumer task is started, so the consumer sees this
                // value.
                measureInterval = timeInterval;
                Logger.Instance.Write("timeinterval : " + timeInterval.ToString());
                //Set trigger(simple trigger)
                short enableTrigger = 0;
                uint delayTime = 0;
                // Threshold in ADC counts for SetSimpleTrigger. An autoTriggerMs of 0 means the
                // device waits for a real trigger event with no timeout.
                short thresholdSample = 25000;
                short autoTriggerMs = 0;

                if (bExtTrigger)
                {
                    delayTime = 0;
                    // The simple trigger is enabled on the external input for a rising edge with
                    // no delay and no auto-trigger, so each RunBlock waits for an edge. Stop_Click
                    // or the auto-stop count are the ways out of that wait.
                    status = PSImports.SetSimpleTrigger(_handle, 1, PSImports.Channel.External, thresholdSample,
                        PSImports.ThresholdDirection.Rising, delayTime, autoTriggerMs);

                    Logger.Instance.Write("Trigger Delay Count is " + delayTime.ToString());

                    var channelProperties = new PSImports.TriggerChannelProperties[2];
                    channelProperties[0].Channel = PSImports.Channel.External;
                    // The upper threshold is set to half the ADC maximum in level mode; for
                    // example, a max_value of 32512 gives 16256.
                    channelProperties[0].ThresholdUpper = (short)(max_value/2);
                    channelProperties[0].ThresholdMode = PSImports.ThresholdMode.Level;

                    status = PSImports.SetTriggerChannelProperties(_handle, channelProperties, 2, 0, 0);
                }
                else
                {
                    // With enable set to 0 the trigger is off, so each block starts as soon as
                    // RunBlock is called and the channel and threshold arguments have no effect.
                    status = PSImports.SetSimpleTrigger(_handle, enableTrigger, PSImports.Channel.ChannelA,
                        thresholdSample, PSImports.ThresholdDirection.Rising, delayTime, autoTriggerMs);
                }


                // Example: with the default duration of 320000 and an interval of 10, this is
                // 320,000 * 1000 / 10 = 32,000,000 samples per channel. The uint division
                // truncates any remainder.
                samplecount = (uint)((duration * 1000) /measureInterval);

                // The driver fills the same two arrays on every pass; a copy of them is enqueued,
                // so the next GetValues never refills a block that DequeueProc still writes.
                var buffers = new short[2][];
                // At 32,000,000 samples each array holds 64 MB of shorts. Each queued block clones
                // both arrays, so every waiting block adds another 128 MB.
                buffers[0] = new short[samplecount];
                buffers[1] = new short[samplecount];

                // select channel A and channel B buffers and set them with the buffers using psimports.SetDataBuffer

                status = PSImports.SetDataBuffer(_handle, PSImports.Channel.ChannelA, buffers[0], (int)samplecount, 0,
                    PSImports.RatioMode.None);
                // The driver writes segment 0 of each channel into these arrays at every GetValues
                // call, with no downsampling. The local buffers array keeps them alive for the
                // whole capture loop.
                status = PSImports.SetDataBuffer(_handle, PSImports.Channel.ChannelB, buffers[1], (int)samplecount, 0,
                    PSImports.RatioMode.None);


                // Shows the interval the driver reported, so the user can see the effect of the
                // chosen timebase.
                SetText(txtTimeInterval, timeInterval.ToString(), false);

                _ready = false;
                _callbackDelegate = BlockCallback;

                // The consumer is started only after measureInterval and samplecount are final,
                // because it builds its boundaries from measureInterval once, when it begins.
                capt = new Task(DequeueProc);
                capt.Start();
                // Counts only blocks that were actually enqueued; it is compared with
                // AutoStopCount in the wait loop and after each block.
                int capturedCount = 0;
                while (_run)
                {
                    do
                    {
                        retry = false;

                        // Arms one block with 0 pre-trigger samples and samplecount post-trigger
                        // samples on segment 0; BlockCallback signals when it is done.
                        status = PSImports.RunBlock(_handle, 0, (int)samplecount, _timebase,
                            out timeIndisposedMs, 0, _callbackDelegate, IntPtr.Zero);


                        // These three power statuses are acknowledged with ChangePowerSource and
                        // the block is armed again. The do-loop repeats for as long as RunBlock
                        // keeps returning one of them.
                        if (status == (uint)PSImports.StatusCodes.PICO_POWER_SUPPLY_CONNECTED ||
                            status == (uint)PSImports.StatusCodes.PICO_POWER_SUPPLY_NOT_CONNECTED ||
                            status == (uint)PSImports.StatusCodes.PICO_POWER_SUPPLY_UNDERVOLTAGE)
                        {
                            status = PSImports.ChangePowerSource(_handle, status);
                            retry = true;
                        }
                        else
                            retry = false;

                    } while (retry);

                    // 설정 끝.
                    // to measure. Here sample count & time Intervel are being used.

                    while (!_ready)
                    {
                        // An AutoStopCount of 0 means no limit. Example: with 3, after the third
                        // block capturedCount is 3, so the next wait breaks and _run becomes
                        // false.
                        if (capturedCount >= AutoStopCount && AutoStopCount > 0)
                        {
                            _run = false;
                            break;
                        }
                            

                        // A cancel breaks the wait without a block; the code below then logs the
                        // pass as aborted.
                        if (canceled)
                            break;
                        // Each poll blanks lblProgress through Dispatcher.Invoke, which blocks
                        // this thread until the UI thread runs it. The UI thread must therefore
                        // never wait synchronously on this task.
                        UpdateText(lblProgress, " ");
                        Thread.Sleep(10);
                    }
                    // Every pass stops the device, whether the block completed or the wait was
                    // abandoned, before the next RunBlock arms a new one.
                    PSImports.Stop(_handle);

                    if (_ready)
                    {
                        // The block that has just completed is still read and queued even when
                        // this check ends the loop.
                        if(capturedCount >= AutoStopCount && AutoStopCount > 0)
                        {
                            _run = false;
                            Logger.Instance.Write("capture count reached .");
                        }

                        short overflow;
                        // Reads from sample 0 with a downsample ratio of 1 from segment 0. Because
                        // samplecount is passed by ref, the count the driver reports back replaces
                        // it, and DequeueProc loops up to that value. overflow receives
                        // per-channel over-range flags.
                        status = PSImports.GetValues(_handle, 0, ref samplecount, 1, PSImports.RatioMode.None, 0, out overflow);

                        if (status == (uint)PSImports.StatusCodes.PICO_OK)
                        {
                            UpdateText(lblProgress, "Capturing data...");
                                
                            try
                            {
                                measuredDataQueue.Enqueue(new short[][] { (short[])buffers[0].Clone(), (short[])buffers[1].Clone() });
                                capturedCount++;
                            }
                            catch (Exception err)
                            {
                                Logger.Instance.Write("enqueue error : " + err.ToString());
                                // This break leaves the outer while (_run) loop, so a failed
                                // enqueue ends the whole capture, not just this block.
                                break;
                            }
                            
                        }
                        else
                        {
                            // When GetValues fails, nothing is queued and capturedCount stays the
                            // same, so the block does not count toward AutoStopCount.
                            Logger.Instance.Write("No data");
                        }
                    }
                    else
                    {
                        // This is reached after a cancel or an auto-stop, when the wait loop broke
                        // before the callback fired.
                        Logger.Instance.Write("data collection aborted");
                    }

                    // Clearing the flag here stops a stale true from letting the next pass skip
                    // its wait.
                    _ready = false;
                    _callbackDelegate = BlockCallback;
                }
            }

            // The device is stopped once more after the loop, which also covers the exit through
            // the enqueue break.
            PSImports.Stop(_handle);
            Logger.Instance.Write("Block capture stopped.\r\n");

            // Set last, after the device is stopped, so DequeueProc with an external trigger
            // writes every queued block before it exits. The task waits for it, so a new Start
            // never runs beside a consumer that still drains.
            stopUiDeque = true;
            capt.Wait();
        }

        /// <summary>
        /// Converts the text in txtSamplingRate to Hz and picks the PS_SamplingRate index whose
        /// rate is nearest. That index becomes _timebase, and the nearest rate is written back to
        /// the box.
        /// </summary>
        private void FindSamplingRate()
        {
            // The text is read through SampleRate, which uses Dispatcher.Invoke, so this works
            // from any thread. UnitToDouble throws on text it cannot parse.
            uint hz = (uint)UnitToDouble(SampleRate);

            int i = 0;

            /* find appropriate timebase */
            for (i = 0; i < PS_SamplingRate.Length - 1; i++)
            {
                // This test is true on the first pass or never, since hz does not change; a
                // request of 1 GHz or more always gives timebase 0.
                if (hz >= 1000000000)
                {
                    _timebase = 0;
                    SetText(txtSamplingRate, "1G", false);
                    break;
                }
                // The search relies on the table being in descending order and on each index being
                // the timebase for that rate. It looks for the pair of neighbours that brackets
                // hz.
                if (PS_SamplingRate[i] > hz && hz >= PS_SamplingRate[i + 1])
                {
                    // Example: hz = 100,000,000 falls between index 3 (125,000,000) and index 4
                    // (62,500,000). diff1 = 25,000,000 and diff2 = 37,500,000, so index 3 is
                    // chosen and "125M" is shown.
                    ulong diff1 = PS_SamplingRate[i] - hz;
                    long diff2 = hz - PS_SamplingRate[i + 1];

                    // On a tie the faster rate at i is kept, because i + 1 is chosen only when
                    // diff1 is strictly larger.
                    var select = (diff1 > (ulong)diff2) ? (i + 1) : i;
                    _timebase = (uint)select;
                    // samplingRate is set only in this branch, and DequeueProc appends it to every
                    // summary row.
                    samplingRate = GetUnitString(PS_SamplingRate[select], "");
                    SetText(txtSamplingRate, samplingRate, false);
                    break;

                }

            }

            // Reached when hz is below every bracketing pair. The last table rate is shown, but
            // _timebase and samplingRate keep their earlier values.
            if (i == PS_SamplingRate.Length - 1)
            {
                string sr = GetUnitString(PS_SamplingRate[i], "");
                SetText(txtSamplingRate, sr, false);
                Logger.Instance.Write("timebase not found!");
            }
        }

        /// <summary>
        /// Formats a value with a k, M or G prefix, chosen by its count of integer digits.
        /// </summary>
        public string GetUnitString(double value, string unit)
        {
            string returnValue = "";

            // The digit count is the truncated log10 plus one. For example, 2,976,190 gives 7,
            // which formats as "2.97619M"; 999 gives 3 and 1000 gives 4, which formats as "1k".
            int digitCount = (int)(Math.Log10(Math.Abs(value)) + 1);

            if (digitCount <= 3)
            {
                returnValue = value.ToString() + unit;
            }
            else if (digitCount > 3 & digitCount <= 6)
            {
                returnValue = (value / 1000).ToString() + "k" + unit;
            }
            else if (digitCount > 6 & digitCount <= 9)
            {
                returnValue = (value / 1000000).ToString() + "M" + unit;
            }
            else if (digitCount > 9)
            {
                // Ten or more digits are always shown in G, so 1,000,000,000 becomes "1G".
                returnValue = (value / 1000000000).ToString() + "G" + unit;
            }
            return returnValue;
        }

        /// <summary>
        /// Parses text such as "2.5M" as 2,500,000. The unit letter is matched without case, so
        /// "5m" also means 5,000,000; G is checked first, then M, then K.
        /// </summary>
        public double UnitToDouble(string hz)
        {
            double unit = 1;
            if (hz.ToUpper().IndexOf("G") >= 0)
                unit = 1e9;
            else if (hz.ToUpper().IndexOf("M") >= 0)
                unit = 1e6;
            else if (hz.ToUpper().IndexOf("K") >= 0)
                unit = 1e3;

            // All unit letters are removed before parsing; double.Parse uses the current culture
            // and throws on any other leftover text.
            return (double.Parse(hz.ToUpper().Replace("G", "").Replace("M", "").Replace("K", "")) * unit);
        }

        /// <summary>
        /// Consumer loop on its own task. For each queued block it writes every sample of A and B
        /// in mV to a numbered CSV. It splits the block into 16 equal steps and records, per step,
        /// the peak and minimum of A inside a window plus the peak of B near A's peak.
        /// </summary>
        private void DequeueProc()
        {
            string str = "";

            // Holds the 17 edges of the 16 equal steps; edge k is where step k begins.
            ulong[] boundary = new ulong [17];
            ulong tmp_bound = 0;
            
            
            for(int i=0; i < 16 ; i++)
            {
                boundary[i] = tmp_bound;
                // A step is 20,000,000 / measureInterval samples long. With an interval of 10 that
                // is 2,000,000 samples, so the edges run 0, 2,000,000, … 32,000,000, which exactly
                // covers a 32,000,000-sample block.
                tmp_bound += (uint)(20000000 / measureInterval);
                Console.WriteLine(tmp_bound.ToString());
            }
            boundary[16] = tmp_bound;
            // 20,000,000 * 16

            Console.WriteLine(tmp_bound.ToString() + ", sampleCount : " + samplecount.ToString());

            // In each step, A's peak is searched in a window that starts end_dropout samples after
            // the step edge and lasts front_dropout samples. With an interval of 10, step 0
            // searches [1,000,000, 1,150,000).
            uint front_dropout = (uint)(1500000 / measureInterval );
            uint end_dropout = (uint)(10000000 / measureInterval );
            // One summary file is named when the consumer starts, and every block appends one row
            // to it.
            string maxValFile = outputFolder + "\\output_max_" + DateTime.Now.ToString("MMdd-HHmmss") + " .csv";
            try
            {
                while (true)
                {
                    // With an external trigger, the loop ends only when the stop flag is set and
                    // the queue is empty, so every captured block is written. Without one, it ends
                    // as soon as the flag is set.
                    if( (bExtTrigger && stopUiDeque && measuredDataQueue.IsEmpty)  || (!bExtTrigger && stopUiDeque))
                        break;

                    // TryDequeue does not block; when the queue is empty the loop spins with
                    // Sleep(0) until a block or the stop flag arrives.
                    if (measuredDataQueue.TryDequeue(out short[][] mData))
                    {
                        triggerCount++;
                        int bound_cnt = 0, min, max, maxB;
                        ulong maxBdx = 0, maxdx = 0;
                        string csv = "";
                        // The number of samples searched either side of A's peak when looking for
                        // B's peak; with an interval of 10 this is 100. An interval above 1000
                        // makes it 0, and B's peak is then just B at A's peak index.
                        int diff = 1000 / measureInterval; // diff = 1000ns

                        ulong dropout_A = boundary[bound_cnt] + end_dropout;
                        
                        // The running max and min are seeded from the first window sample of step
                        // 0, converted to mV the same way as every other sample.
                        int maxFirst = mData[0][dropout_A] * inputRanges[psRange] / max_value;
                        min = maxFirst;
                        // A seed at or above ValidMax is not allowed to be the maximum, so max
                        // starts at 0 instead.
                        if (maxFirst < ValidMax)
                            max = maxFirst;
                        else
                            max = 0;

                        // Blocks are named 1.csv, 2.csv, … in outputFolder. The writer appends, so
                        // an existing file of the same name grows instead of being replaced.
                        string IOpath = outputFolder + "\\" + triggerCount.ToString() + ".csv";

                        // From the 10,000th block on, each block picks a new summary file name
                        // from the current time; blocks written within the same second still share
                        // one file.
                        if(triggerCount >= 10000)
                        {
                            maxValFile = outputFolder + "\\output-max" + DateTime.Now.ToString("MMdd-HHmmss") + " .csv";  
                        }

                        using (TextWriter writer = new StreamWriter(IOpath, true))
                        {
                            for (ulong smp = 0; smp < samplecount; smp++)
                            {
                                // Integer mV scaling: raw * range / max_value, truncated toward
                                // zero. Example: raw 16256 at the 1 V range (1000) with max_value
                                // 32512 gives 500.
                                int ch1 = mData[0][smp] * inputRanges[psRange] / max_value;
                                int ch2 = mData[1][smp] * inputRanges[psRange] / max_value;
                            
                                // Only samples inside the current step's search window update max
                                // and min.
                                if ( (boundary[bound_cnt] + end_dropout <= smp) && (smp <  boundary[bound_cnt] + end_dropout + front_dropout) )
                                {
                                
                                    // The maximum ignores values at or above ValidMax and records
                                    // the index of its sample; the minimum has no such limit.
                                    if (ch1 < ValidMax && ch1 > max)
                                    {
                                        max = ch1;
                                        maxdx = smp;
                                    }
                                    if (min > ch1)
                                        min = ch1;
                                }

                                // Closes a step at its end boundary, or at the last sample if the
                                // block ends earlier; samples after the 16th step close none.
                                if (bound_cnt < 16 && (smp >= boundary[bound_cnt + 1] || (smp == samplecount - 1)))
                                {
                                    // A step has closed. B's peak index starts at A's peak index,
                                    // then B is searched around it.
                                    maxBdx = maxdx;
                                    // The starting value for B is taken at A's peak index without
                                    // the ValidMax test; only the values in the search loop below
                                    // are tested against it.
                                    maxB = mData[1][maxdx] * inputRanges[psRange] / max_value;

                                    ulong left;
                                    // The left edge of the B search is clamped at 0, so a peak
                                    // near the start of the block does not wrap the unsigned
                                    // index.
                                    if (maxdx >= (ulong)diff)
                                        left = maxdx - (ulong)diff;
                                    else
                                        left = 0;

                                  // The search covers maxdx - diff up to, but not including, maxdx
                                  // + diff. Example: maxdx 1,050,000 with diff 100 scans 1,049,900
                                  // to 1,050,099.
                                  for (ulong j = left ; j < (ulong)((long)maxdx + diff); j++)
                                    {
                                        int tmp_max = mData[1][j] * inputRanges[psRange] / max_value;
                                        if (tmp_max < ValidMax && tmp_max > maxB)
                                        {
                                            maxB = tmp_max;
                                            maxBdx = j;
                                        }
                                    }
                                    // Each closed step adds four fields: A max, A min, A peak
                                    // index and B peak index. A full block therefore yields 64
                                    // fields before the sampling-rate text.
                                    csv += string.Format("{0},{1},{2},{3},", max, min, maxdx, maxBdx);

                                    //reset and stepforwards

                                    int maxAfter = mData[0][smp] * inputRanges[psRange] / max_value;
                                    // Starts the next step from the sample at the edge, with the
                                    // same ValidMax rule as the seed; max and min from this sample
                                    // only matter once the next window begins.
                                    if (maxAfter < ValidMax )
                                        max = maxAfter;
                                    else
                                        max = 0;
                                
                                    min = maxAfter;
                                    maxdx = smp;
                                    maxBdx = smp;
                                    // Moving to the next step changes both the window test and the
                                    // edge that closes the next step.
                                    bound_cnt++;
                                }

                                // Each sample line holds the A and B values in mV, separated by a
                                // comma.
                                str = ch1.ToString() + "," + ch2.ToString();

                                writer.WriteLine(str);
                            }

                        
                     
                            // The summary row is appended while the block's own file is still
                            // open, so both files are written for the same block.
                            using (TextWriter maxWriter = new StreamWriter(maxValFile, true))
                            {
                                maxWriter.WriteLine(csv + samplingRate);
                                maxWriter.Close();
                            }
                        }
                    }

                    // Sleep(0) gives up the rest of the time slice so the spin on an empty queue
                    // does not hold the CPU.
                    Thread.Sleep(0);
                }
                // On a normal exit, any blocks still queued are dropped; without an external
                // trigger these can be blocks that were never written.
                ClearConcurrentQueue(measuredDataQueue);
                Thread.Sleep(10);
            }
            catch(Exception e)
            {
                // An exception ends the consumer. The capture loop may keep filling the queue, but
                // nothing takes blocks from it after that.
                AppendLog(e.Message);
                Logger.Instance.Write("DequeueProc : " + e.Message);
            }
            // The busy animation is hidden on both the normal and the exception path.
            SetProcessbar(false);
            Logger.Instance.Write("Deque ended.");
        }

        /// <summary>
        /// Empties the queue with TryDequeue and discards each element. If another thread keeps
        /// enqueuing, the loop runs until it finds the queue empty.
        /// </summary>
        void ClearConcurrentQueue(ConcurrentQueue<short[][]> conQueue)
        {
            while(!conQueue.IsEmpty)
            {
                conQueue.TryDequeue(out short[][] mData);
            }
        }

        /// <summary>
        /// The getter reads the text box through Dispatcher.Invoke, so it can be used from worker
        /// threads. Empty text gives 0, and non-numeric text makes double.Parse throw. The setter
        /// writes the control directly, so it must run on the UI thread.
        /// </summary>
        public double StartFreq
        {
            get
            {
                string freq = ""; this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Normal, new System.Action( () => { freq = txtStartFreq.Text; } ));

                if(freq != "")
                    return double.Parse(freq);

                return 0;
                
            }
            set
            {
                txtStartFreq.Text = value.ToString();
            }
        }

        /// <summary>
        /// Reads the sampling-rate text on the UI thread; FindSamplingRate uses it so it can be
        /// called from any thread.
        /// </summary>
        public string SampleRate
        {
            get
            {
                string rate = ""; this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Normal, new System.Action( () => { rate = txtSamplingRate.Text; } ));
                return rate;
            }
        }

        /// <summary>
        /// Works like StartFreq: an empty box gives 0, the getter works from any thread, and the
        /// setter only from the UI thread.
        /// </summary>
        public double PkToPkVoltage
        {
            get
            {
                string volt = ""; this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => { volt = txtPkToPkVolt.Text; }));

                if (volt != "")
                    return double.Parse(volt);

                return 0;
            }
            set
            {
                txtPkToPkVolt.Text = value.ToString();
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the UI thread has applied the change; the same
        /// holds for every helper below.
        /// </summary>
        public void SetButtonEnable(Button button, bool bEnabled)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => { button.IsEnabled = bEnabled; }));
        }

        public void SetButtonVisibility(Button button, System.Windows.Visibility visibility)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => { button.Visibility = visibility; }));
        }

        private void UpdateText(Label label, string text)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal , new System.Action(() => { label.Content = text; }));
        }

        private void UpdateText(TextBlock control, string text)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal , new System.Action(() => { control.Text = text; }));
        }

        /// <summary>
        /// Replaces or appends the text depending on bAppend, and logs each change with the
        /// control's name.
        /// </summary>
        private void SetText(TextBox control, string text, bool bAppend = false)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                 if(bAppend)
                    control.AppendText(text);
                 else
                    control.Text = text;

                Logger.Instance.Write(control.Name + " : " +text);
                
            }));
        }

        /// <summary>
        /// Appends the text to textLog without adding a line break and writes it to the logger.
        /// </summary>
        private void AppendLog(string log)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => {
                textLog.AppendText(log);
                Logger.Instance.Write(log);
            }));
        }

        
        // -+ 1%
        uint[] PS_SamplingRate = new uint[]
{
            // 1000000000
            1000000000, //0
            500000000, //1
            250000000, //2
            125000000, //3
            62500000, //4
            41666666, //5
            31250000, //6
            25000000, //7
            20833333, //8
            17857142, //9
            15625000, //10
            13888888, //11
            12500000, //12
            11363636, //13
            10416666, //14
            9615384, //15
            8928571, //16
            8333333, //17
            7812500, //18
            7352941, //19
            6944444, //20 ~ 6.94MS/s | difference : 4,629,629
            6578947, //21
            6250000, //22
            5952380, //23
            5681818, //24
            5434782, //25
            5208333, //26
            5000000, //27
            4807692, //28
            4629629, //29
            4464285, //30
            4310344, //31
            4166666, //32
            4032258, //33
            3906250, //34
            3787878, //35
            3676470, //36
            3571428, //37
            3472222, //38
            3378378, //39
            3289473, //40 ~ 3.28MS/s | difference : 90,053
            3205128, //41
            3125000, //42
            3048780, //43
            2976190, //44
            2906976, //45
            2840909, //46
            2777777, //47
            2717391, //48
            2659574, //49
            2604166, //50
            2551020, //51
            2500000, //52
            2450980, //53
            2403846, //54
            2358490, //55
            2314814, //56
            2272727, //57
            2232142, //58
            2192982, //59
            2155172, //60
            2118644, //61
            2083333, //62
            2049180, //63
            2016129, //64
            1984126, //65
            1953125, //66
            1923076, //67
            1893939, //68
            1865671, //69
            1838235, //70
            1811594, //71
            1785714, //72
            1760563, //73
            1736111, //74
            1712328, //75
            1689189, //76
            1666666, //77
            1644736, //78
            1623376, //79
            1602564, //80
            1582278, //81
            1562500, //82
            1543209, //83
            1524390, //84
            1506024, //85
            1488095, //86
            1470588, //87
            1453488, //88
            1436781, //89
            1420454, //90
            1404494, //91
            1388888, //92
            1373626, //93
            1358695, //94
            1344086, //95
            1329787, //96
            1315789, //97
            1302083, //98
            1288659, //99
            1275510, //100
            1262626, //101
            1250000, //102
            1237623, //103
            1225490, //104
            1213592, //105
            1201923, //106
            1190476, //107
            1179245, //108
            1168224, //109
            1157407, //110
            1146788, //111
            1136363, //112
            1126126, //113
            1116071, //114 ~
            1106194, //115
            1096491, //116
            1086956, //117
            1077586, //118
            1068376, //119
            1059322, //120
            1050420, //121
            1041666, //122
            1033057, //123
            1024590, //124
            1016260, //125
            1008064, //126
            1000000, //127
            992063, //128
            984251, //129
            976562, //130
            968992, //131
            961538, //132
            954198, //133
            946969, //134
            939849, //135
            932835, //136
            925925, //137
            919117, //138
            912408, //139
            905797, //140
            899280, //141
            892857, //142
            886524, //143
            880281, //144
            874125, //145
            868055, //146
            862068, //147
            856164, //148
            850340, //149
            844594, //150
            838926, //151
            833333, //152
            827814, //153
            822368, //154
            816993, //155
            811688, //156
            806451, //157
            801282, //158
            796178, //159
            791139, //160
            786163, //161
            781250, //162
            776397, //163
            771604, //164
            766871, //165
            762195, //166
            757575, //167
            753012, //168
            748502, //169
            744047, //170
            739644, //171
            735294, //172
            730994, //173
            726744, //174
            722543, //175
            718390, //176
            714285, //177
            710227, //178
            706214, //179
            702247, //180
            698324, //181
            694444, //182
            690607, //183
            686813, //184
            683060, //185
            679347, //186
            675675, //187
            672043, //188
            668449, //189
            664893, //190
            661375, //191
            657894, //192
            654450, //193
            651041, //194
            647668, //195
            644329, //196
            641025, //197
            637755, //198
            634517, //199
            631313, //200
            628140, //201
            625000, //202
            621890, //203
            618811, //204
            615763, //205
            612745, //206
            609756, //207
            606796, //208
            603864, //209
            600961, //210
            598086, //211
            595238, //212
            592417, //213
            589622, //214
            586854, //215
            584112, //216
            581395, //217
            578703, //218
            576036, //219
            573394, //220
            570776, //221
            568181, //222
            565610, //223
            563063, //224
            560538, //225
            558035, //226
            555555, //227
            553097, //228
            550660, //229
            548245, //230
            545851, //231
            543478, //232
            541125, //233
            538793, //234
            536480, //235
            534188, //236
            531914, //237
            529661, //238
            527426, //239
            525210, //240
            523012, //241
            520833, //242
            518672, //243
            516528, //244
            514403, //245
            512295, //246 ~
            510204, //247
            508130, //248 // 5000000 ~ 5.08 MS/S 1,904,761
            506072, //249// 4999.833 ~ 5.07 MS/S
            504032, //250// 4999.666
            502008, //251// 4999.5
            500000, //252// 4999.333
            498007, //253// 4999.166
            496031, //254// 4999
            494071, //255// 4998.833
            492125, //256// 4998.666
            490196, //257// 4998.5
            488281, //258// 4998.333
            486381, //259// 4998.16
            484496, //260// 4997.962
            482625, //261// 4997.833
            480769, //262// 4997.666
            478927, //263// 4997.5
            477099, //264// 4997.333
            475285, //265// 4997.166
            473484, //266// 4996.999
            471698, //267// 4996.833
            469924, //268// 4996.666
            468164, //269// 4996.499
            466417, //270// 4996.333
            464684, //271// 4996.166
            462962, //272// 4995.999 4F5C1 - hex
            461254, //273
            459558, //274
            457875, //275
            456204, //276
            454545, //277
            452898, //278
            451263, //279
            449640, //280
            448028, //281
            446428, //282
            444839, //283
            443262, //284
            441696, //285
            440140, //286
            438596, //287
            437062, //288
            435540, //289
            434027, //290
            432525, //291
            431034, //292
            429553, //293
            428082, //294
            426621, //295
            425170, //296
            423728, //297
            422297, //298
            420875, //299
            419463, //300
            418060, //301
            416666, //302
            415282, //303
            413907, //304
            412541, //305
            411184, //306
            409836, //307
            408496, //308
            407166, //309
            405844, //310
            404530, //311
            403225, //312
            401929, //313
            400641, //314
            399361, //315
            398089, //316
            396825, //317
            395569, //318
            394321, //319
            393081, //320
            391849, //321
            390625, //322
            389408, //323
            388198, //324
            386996, //325
            385802, //326
            384615, //327
            383435, //328
            382262, //329
            381097, //330
            379939, //331
            378787, //332
            377643, //333
            376506, //334
            375375, //335
            374251, //336
            373134, //337
            372023, //338
            370919, //339
            369822, //340
            368731, //341
            367647, //342
            366568, //343
            365497, //344
            364431, //345
            363372, //346
            362318, //347
            361271, //348
            360230, //349
            359195, //350
            358166, //351
            357142, //352
            356125, //353
            355113, //354
            354107, //355
            353107, //356
            352112, //357
            351123, //358
            350140, //359
            349162, //360
            348189, //361
            347222, //362
            346260, //363
            345303, //364
            344352, //365
            343406, //366
            342465, //367
            341530, //368
            340599, //369
            339673, //370
            338753, //371
            337837, //372
            336927, //373
            336021, //374
            335120, //375
            334224, //376
            333333, //377
            332446, //378
            331564, //379
            330687, //380
            329815, //381
            328947, //382
            328083, //383
            327225, //384
            326370, //385
            325520, //386
            324675, //387
            323834, //388
            322997, //389
            322164, //390
            321336, //391
            320512, //392
            319693, //393
            318877, //394
            318066, //395
            317258, //396
            316455, //397
            315656, //398
            314861, //399
            314070, //400
            313283, //401
            312500, //402
            311720, //403
            310945, //404
            310173, //405
            309405, //406
            308641, //407
            307881, //408
            307125, //409
            306372, //410
            305623, //411
            304878, //412
            304136, //413
            303398, //414
            302663, //415
            301932, //416
            301204, //417
            300480, //418
            299760, //419
            299043, //420
            298329, //421
            297619, //422
            296912, //423
            296208, //424
            295508, //425
            294811, //426
            294117, //427
            293427, //428
            292740, //429
            292056, //430
            291375, //431
            290697, //432
            290023, //433
            289351, //434
            288683, //435
            288018, //436
            287356, //437
            286697, //438
            286041, //439
            285388, //440
            284738, //441
            284090, //442
            283446, //443
            282805, //444
            282167, //445
            281531, //446
            280898, //447
            280269, //448
            279642, //449
            279017, //450
            278396, //451
            277777, //452
            277161, //453
            276548, //454
            275938, //455
            275330, //456
            274725, //457
            274122, //458
            273522, //459
            272925, //460
            272331, //461
            271739, //462
            271149, //463
            270562, //464
            269978, //465
            269396, //466
            268817, //467
            268240, //468
            267665, //469
            267094, //470
            266524, //471
            265957, //472
            265392, //473
            264830, //474
            264270, //475
            263713, //476
            263157, //477
            262605, //478
            262054, //479
            261506, //480
            260960, //481
            260416, //482
            259875, //483
            259336, //484
            258799, //485
            258264, //486
            257731, //487
            257201, //488
            256673, //489
            256147, //490
            255623, //491
            255102, //492
            254582, //493
            254065, //494
            253549, //495
            253036, //496
            252525, //497
            252016, //498
            251509, //499
            251004, //500
            250501, //501
            250000, //502
            249500, //503
            249003, //504
            248508, //505
            248015, //506
            247524, //507
            247035, //508
            246548, //509
            246062, //510
            245579, //511
            245098, //512
            244618, //513
            244140, //514
            243664, //515
            243190,
            242718,
            242248,
            241779,
            241312, //520
            240847,
            240384,
            239923,
            239463,
            239005,
            238549,
            238095,
            237642,
            237191,
            236742,
            236294,
            235849,
            235404,
            234962,
            234521,
            234082,
            233644,
            233208,
            232774,
            232342,
            231910,//540
            231481,
            231053,
            230627,
            230202,
            229779,
            229357,
            228937,
            228519,
            228102,
            227686,
            227272,//550
            226860,
            226449,
            226039,
            225631,
            225225,
            224820,
            224416,
            224014,
            223613,
            223214,//560
            222816,
            222419,
            222024,
            221631,
            221238,
            220848,
            220458,
            220070,
            219683,
            219298,
            218914,
            218531,
            218150,
            217770,
            217391,
            217013,
            216637,
            216262,
            215889,
            215517,
            215146,
            214776,
            214408,
            214041,
            213675,
            213310,
            212947,
            212585,
            212224,
            211864,
            211505,
            211148,
            210792,
            210437,
            210084,
            209731,//600
            209380,
            209030,
            208681,
            208333,
            207986,
            207641,
            207296,
            206953,
            206611,
            206270,
            205930,
            205592,
            205254,
            204918,
            204582,
            204248,
            203915,
            203583,
            203252,
            202922,
            202593,
            202265,
            201938,
            201612,
            201288,
            200964,
            200642,
            200320,
            200000,
            199680,
            199362,
            199044,
            198728,
            198412,
            198098,
            197784,
            197472,
            197160,
            196850,
            196540,
            196232,
            195924,
            195618,
            195312,
            195007,
            194704,
            194401,
            194099,
            193798,
            193498,
            193199,
            192901,
            192604,
            192307,
            192012,
            191717,
            191424,
            191131,
            190839,
            190548,
            190258,
            189969,
            189681,
            189393,
            189107,
            188821,
            188536,
            188253,
            187969,
            187687,
            187406,
            187125,
            186846,
            186567,
            186289,
            186011,
            185735,
            185459,
            185185,
            184911,
            184638,
            184365,
            184094,
            183823,
            183553,
            183284,
            183016,
            182748,
            182481,
            182215,
            181950,
            181686,
            181422,
            181159,
            180897,
            180635,
            180375,
            180115,
            179856,
            179597,
            179340,
            179083,
            178826,
            178571,
            178316,
            178062,
            177809,
            177556,
            177304,
            177053,
            176803,
            176553,
            176304,
            176056,
            175808,
            175561,
            175315,
            175070,
            174825,
            174581,
            174337,
            174094,
            173852,
            173611,
            173370,
            173130,//840
            172890,
            172651,
            172413,
            172176,
            171939,
            171703,
            171467,
            171232,
            170998,
            170765,
            170532,
            170299,
            170068,
            169836,
            169606,
            169376,
            169147,
            168918,
            168690,
            168463,
            168236,
            168010,
            167785,
            167560,
            167336,
            167112,
            166889,
            166666,
            166444,
            166223,
            166002,
            165782,
            165562,
            165343,
            165125,
            164907,
            164690,
            164473,
            164257,
            164041,
            163826,
            163612,
            163398,
            163185,
            162972,
            162760,
            162548,
            162337,
            162127,
            161917,
            161707,
            161498,
            161290,
            161082,
            160875,//900
            160668,
            160462,
            160256,
            160051,
            159846,
            159642,
            159438,
            159235,
            159033,
            158831,
            158629,
            158428,
            158227,
            158027,
            157828,
            157629,
            157430,
            157232,
            157035,
            156838,
            156641,
            156445,
            156250,
            156054,
            155860,
            155666,
            155472,
            155279,
            155086,
            154894,
            154702,
            154511,
            154320,
            154130,
            153940,
            153751,
            153562,
            153374,
            153186,
            152998,
            152811,
            152625,
            152439,
            152253,
            152068,
            151883,
            151699,
            151515,
            151331,
            151148,
            150966,
            150784,
            150602,
            150421,
            150240,
            150060,
            149880,
            149700,
            149521,
            149342,
            149164,
            148986,
            148809,
            148632,
            148456,
            148279,
            148104,
            147928,
            147754,
            147579,
            147405,
            147232,
            147058,
            146886,
            146713,
            146541,
            146370,
            146198,
            146028,
            145857,
            145687,
            145518,
            145348,
            145180,
            145011,
            144843,
            144675,
            144508,
            144341,
            144175,
            144009,
            143843,
            143678,
            143513,
            143348,
            143184,
            143020,
            142857,
            142694,
            142531,
            142369,
            142207,
            142045,
            141884,
            141723,
            141562,
            141402,
            141242,
            141083,
            140924,
            140765,
            140607,
            140449,
            140291,
            140134,
            139977,
            139821,
            139664,
            139508,
            139353,
            139198,
            139043,
            138888,
            138734,
            138580,
            138427,
            138274,
            138121,
            137969,
            137816,
            137665,
            137513,
            137362,
            137211,
            137061,
            136911,
            136761,
            136612,
            136462,
            136314,
            136165,
            136017,
            135869,
            135722,
            135574,
            135427,
            135281,
            135135,
            134989,
            134843,
            134698,
            134553,
            134408,
            134264,
            134120,
            133976,
            133832,
            133689,
            133547,
            133404,
            133262,
            133120,
            132978,
            132837,
            132696,
            132555,
            132415,
            132275,
            132135,
            131995,
            131856,
            131717,
            131578,
            131440,
            131302,
            131164,
            131027,
            130890,
            130753,
            130616,
            130480,
            130344,
            130208,
            130072,
            129937,
            129802,
            129668,
            129533,
            129399,
            129265,
            129132,
            128998,
            128865,
            128733,
            128600,
            128468,
            128336,
            128205,
            128073,
            127942,
            127811,
            127681,
            127551,
            127420,
            127291,
            127161,
            127032,
            126903,
            126774,
            126646,
            126518,
            126390,
            126262,
            126135,
            126008,
            125881,
            125754,
            125628,
            125502,
            125376
        }; 

        /// <summary>
        /// A value of -1 means no device has been opened. GenSignal_Click tests for -1, while
        /// Start_Click and GetDeviceInfo treat any value above 0 as open.
        /// </summary>
        short _handle = -1;
        /// <summary>
        /// An index into PS_SamplingRate, set by FindSamplingRate and passed to both GetTimebase
        /// and RunBlock.
        /// </summary>
        uint _timebase = 5;

        /// <summary>
        /// Full-scale values in mV by range index, in the same order as the range labels in
        /// Window_Loaded: "10mV" maps to 10 and "20V" to 20000. The array has one entry more than
        /// that list.
        /// </summary>
        ushort[] inputRanges = new ushort[12] {10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000};
        /// <summary>
        /// Every element is a pair of arrays, index 0 for channel A and index 1 for channel B.
        /// BlockCaptureProc or Button_Click_1 fill the queue, and DequeueProc empties it.
        /// </summary>
        ConcurrentQueue<short[][]> measuredDataQueue = new ConcurrentQueue<short[][]>();

        /// <summary>
        /// The sample interval returned by GetTimebase or derived from the rate text. Every step
        /// size in DequeueProc divides by it, so it must not be 0.
        /// </summary>
        int measureInterval = 10;
        /// <summary>
        /// Counts blocks taken by DequeueProc and names their files; BlockCaptureProc resets it to
        /// 0.
        /// </summary>
        double triggerCount = 0;
        double ApertureTime = 0.001;

        string configDir = Environment.CurrentDirectory + "\\config";
        string outputFolder;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
        /// TimerEventProcessor goes through SetImageTo's Dispatcher.Invoke.
        /// </summary>
        System.Timers.Timer progressTimer = new System.Timers.Timer();
        /// <summary>
        /// The ADC maximum, used as the divisor of every mV conversion; Button_Click_1 sets it
        /// directly, without a device.
        /// </summary>
        private short max_value;
        private uint src_signalFreq = 1000000;
        /// <summary>
        /// The rate text chosen by FindSamplingRate, placed at the end of each summary row.
        /// </summary>
        private string samplingRate;

        public MainWindow()
        {
            Logger.Instance.Write("------------------- 프로그램을 시작합니다 -------------------");
            System.Diagnostics.Process.GetCurrentProcess().PriorityBoostEnabled = true;
            // The priority class applies to the whole process, including the capture and consumer
            // tasks, and is set before the window is built.
            System.Diagnostics.Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The position of each entry becomes the resolution value through a cast in
            // Start_Click and GenSignal_Click, so the order must match the driver's resolution
            // enum.
            string[] resolutions = new string[] { "8-bit", "12-bit", "14-bit", "15-bit", "16-bit" };
            for (int i = 0; i < resolutions.Length; i++)
            {
                cmbResolution.Items.Add(resolutions[i]);
            }
            // The order must match both inputRanges and the driver's Range enum, because the
            // selected index feeds both.
            string[] ranges = new string[] { "10mV", "20mV", "50mV", "100mV", "200mV", "500mV", "1V", "2V", "5V", "10V", "20V" };
            for (int i = 0; i < ranges.Length; i++)
            {
                cmbRange.Items.Add(ranges[i]);
            }
            // With no resolution selected, Start_Click and GenSignal_Click refuse to run until the
            // user picks one.
            cmbResolution.SelectedIndex = -1;
            chkExtTrigger.IsChecked = true;
        }
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // With an interval of 10, this default gives 32,000,000 samples, which is exactly the
            // 16 steps of 2,000,000 samples that DequeueProc expects.
            txtDurationTime.Text = "320000";
            // The folder name takes the month and day, and the path is relative to the current
            // directory.
            txtOutputFolder.Text = "Output" + DateTime.Now.ToString("MMdd");
        }


        private int imgCount;
        private int AutoStopCount;

        // This is the method to run when the timer is raised. 
        private void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
        {
            // Shows a four-frame animation, one frame per timer tick; SetProcessbar sets imgCount
            // to 0 so each capture starts on the first frame.
            if (imgCount % 4 == 0)
                SetImageTo(pictureBox1, Properties.Resources.bkd3);
            else if (imgCount % 4 == 1)
                SetImageTo(pictureBox1, Properties.Resources.bkd1);
            else if (imgCount % 4 == 2)
                SetImageTo(pictureBox1, Properties.Resources.bkd2);
            else if (imgCount % 4 == 3)
                SetImageTo(pictureBox1, Properties.Resources.bkd4);

            imgCount++;
        }
       
        /// <summary>
        /// Starts the built-in sine generator at a fixed frequency and amplitude, opening the
        /// device first if no handle exists.
        /// </summary>
        private void GenSignal_Click(object sender, RoutedEventArgs e)
        {
            if (txtPkToPkVolt.Text == "")
            {
                BKMessageBox.ShowDialog("진폭을 입력하세요!");
                return;
            }
            if (txtStartFreq.Text == "")
            {
                BKMessageBox.ShowDialog("주파수를 입력하세요!");
                return;
            } 

            uint status;
            short i = 0;
            int offset = 0;
            uint pkToPkVoltage;
            uint start = 0;
            uint stop = 0;
            float startFreq, stopFreq, increment, dwellTime;

            PSImports.SweepType sweepType = PSImports.SweepType.PS5000A_UP;
            PSImports.WaveType waveType = PSImports.WaveType.PS5000A_SINE;

            // The device is opened only when there is no handle; an already open device keeps its
            // resolution.
            if (_handle == -1)
            {
                if (cmbResolution.SelectedIndex < 0)
                {
                    BKMessageBox.ShowDialog("분해능을 선택하세요");
                    return;
                }
                _resolution = (PSImports.DeviceResolution)cmbResolution.SelectedIndex;

            try {
                // A null serial opens the first unit found. A missing power supply or a USB 2 port
                // is acknowledged with ChangePowerSource before the generator is set.
                status = PSImports.OpenUnit(out _handle, null, _resolution);
                if (status == (uint)PSImports.StatusCodes.PICO_POWER_SUPPLY_NOT_CONNECTED ||
                    status == (uint)PSImports.StatusCodes.PICO_USB3_0_DEVICE_NON_USB3_0_PORT)
                    status = PSImports.ChangePowerSource(_handle, status);
                else if (status != (uint)PSImports.StatusCodes.PICO_OK)
                {
                    Logger.Instance.Write("Cannot open device error code: " + status.ToString());
                    BKMessageBox.ShowDialog("Cannot open device error code: " + status.ToString());
                    return;
                }
                else
                {
                    Logger.Instance.Write("Picoscope is opened.");
                    }
                } catch ( Exception err ) {
                    Logger.Instance.Write(err.Message);
                }
            }

            i = 0;
            offset = 0;
            start = 0;
            stop = 0;
            // Only whole numbers parse here, multiplied by 1000; for example, "2" gives 2000. Text
            // such as "1.5" makes Convert.ToUInt32 throw.
            pkToPkVoltage = Convert.ToUInt32(txtPkToPkVolt.Text)*1000;

            startFreq = (float)Convert.ToDouble(txtStartFreq.Text);
            
            dwellTime = 0f;
            // The stop frequency equals the start frequency and the increment and dwell are 0, so
            // the output stays at one frequency with no sweep.
            stopFreq = startFreq;
            increment = 0f;

            sweepType = PSImports.SweepType.PS5000A_UP;
            waveType = PSImports.WaveType.PS5000A_SINE;

            Logger.Instance.Write(string.Format("p to p : {0}mV, freq : {1}Hz", txtPkToPkVolt.Text, txtStartFreq.Text));

                // Shots and sweeps are 0 and the trigger source is none, so the output starts
                // without waiting for a trigger.
                status = PSImports.SetSigGenBuiltIn(
                    _handle, //handle
                    offset,   //offset
                    pkToPkVoltage, //pkTopkVoltage
                    waveType, //int wavetype
                    startFreq, //startFreq
                    stopFreq, //stopFreq
                    increment, //increment
                    dwellTime, //dwellTime
                    sweepType, //sweeptype
                    PSImports.ExtraOperations.PS5000A_ES_OFF, //extOption
                    start, //shots
                    stop, //sweeps
                    PSImports.SigGenTrigType.PS5000A_SIGGEN_RISING, //trigType
                    PSImports.SigGenTrigSource.PS5000A_SIGGEN_NONE, //trigSource
                    i //extInThreshold
                );

            // Only PICO_OK counts as success; the two common failures get their own messages, and
            // every failure status is logged.
            if (status == (uint)PSImports.StatusCodes.PICO_OK)
            {
                AppendLog("Signal generating started.\r\n");
            } else
            {
                if (status == (uint)PSImports.StatusCodes.PICO_SIGGEN_PK_TO_PK)
                {
                    BKMessageBox.ShowDialog("The analog peak-to-peak voltage is out of range.");
                }
                else if (status == (uint)PSImports.StatusCodes.PICO_BUSY)
                {
                    BKMessageBox.ShowDialog("The device is busy.");
                }
                else
                {
                    BKMessageBox.ShowDialog("Error SetSigGenBuiltIn error code :" +status.ToString());
                }
                
                Logger.Instance.Write("SetSigGenBuiltIn returned " + status.ToString());
            }

        }

        /// <summary>
        /// Checks the inputs, opens the device if needed and starts BlockCaptureProc. A capture
        /// still running is stopped and waited for first, so two capture loops never share the
        /// device or the queue. The wait is an await, so the UI thread stays free for the
        /// Dispatcher.Invoke calls of the running tasks.
        /// </summary>
        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            if(captureTask != null)
                if (captureTask.Status == TaskStatus.Running)
                {
                    _run = false;
                    canceled = true;
                    await captureTask;
                }

            // Leftover blocks from an earlier run are discarded before the new consumer starts, so
            // they are never written into the new folder.
            ClearConcurrentQueue(measuredDataQueue);

            if (cmbResolution.SelectedIndex < 0)
            {
                BKMessageBox.ShowDialog("분해능을 선택하세요");
                return;
            }
            _resolution = (PSImports.DeviceResolution)cmbResolution.SelectedIndex;

            if (txtSamplingRate.Text == "")
            {
                BKMessageBox.ShowDialog("sampling rate 을 입력하세요.");
                return;
            }
            // The timebase is chosen before the later checks, so _timebase and the rate box are
            // updated even if a check below returns early.
            FindSamplingRate();

            if (cmbRange.SelectedIndex < 0)
            {
                BKMessageBox.ShowDialog("Range를 선택하세요.");
                return;
            }

            if (txtOutputFolder.Text == "")
            {
                BKMessageBox.ShowDialog("결과 파일이 저장될 폴더명을 입력하세요.");
                return;
            }

            if(txtStartFreq.Text != "")
            {
                // The frequency is stored only when the box holds a whole number; a decimal value
                // makes Convert.ToUInt32 throw.
                src_signalFreq = Convert.ToUInt32(txtStartFreq.Text);
            }

            // ValidMax must be a whole number; an empty box makes Convert.ToInt32 throw.
            ValidMax = Convert.ToInt32(txtValidMax.Text);

            bool bOpen = false;

            // ready for capturing
            if (_handle > 0)
            {
                // An open handle is reused as it is, so a different resolution chosen in the combo
                // is not applied to it.
                bOpen = true;
            }
            else
            { 
                bOpen = OpenPicoscope(_resolution);
            }

            // An empty count means no limit, the same as the 0 that chkInfinite enters.
            if(txtCount.Text == "")
                AutoStopCount = 0;
            else
                AutoStopCount = System.Convert.ToInt32(txtCount.Text);

            // These fields are read by BlockCaptureProc and DequeueProc, so they are set before
            // the task starts.
            psRange = cmbRange.SelectedIndex;
            bExtTrigger = (bool)chkExtTrigger.IsChecked;

            duration = Convert.ToUInt32(txtDurationTime.Text);
            outputFolder = txtOutputFolder.Text;
            // Creates the output folder relative to the current directory; DequeueProc writes
            // every file into it.
            CreateDirectory(outputFolder);
            
            Logger.Instance.Write(string.Format("Range : {0},\t Use Trigger : {1},\t Duration : {2}ms,\t Output Path : {3}", cmbRange.Text, bExtTrigger, duration, outputFolder));
            //////// perform the capture task
            if (bOpen)
            {
                // captureTask is assigned before Start, so BlockCaptureProc can log its Id and
                // later handlers can check its state.
                captureTask = new Task(BlockCaptureProc);
                captureTask.Start();
            }
        }

        /// <summary>
        /// Opens the first device at the given resolution. A missing power supply or a USB 2 port
        /// is acknowledged, and true is returned when the driver accepts that power source.
        /// </summary>
        private bool OpenPicoscope(PSImports.DeviceResolution resolution)
        {
            Logger.Instance.Write("open picoscope");
            bool bRet = false;
            try
            {
                uint status;
                status = PSImports.OpenUnit(out _handle, null, resolution);
                if (status == (uint)PSImports.StatusCodes.PICO_POWER_SUPPLY_NOT_CONNECTED ||
                    status == (uint)PSImports.StatusCodes.PICO_USB3_0_DEVICE_NON_USB3_0_PORT)
                {
                    status = PSImports.ChangePowerSource(_handle, status);
                    // After a power-source change, success depends on what ChangePowerSource
                    // returns, and device information is not logged on this path.
                    bRet = status == (uint)PSImports.StatusCodes.PICO_OK;
                }
                else if (status != (uint)PSImports.StatusCodes.PICO_OK)
                {
                    Logger.Instance.Write("Cannot open device error code: " + status.ToString());
                    BKMessageBox.ShowDialog("Cannot open device error code: " + status.ToString());
                }
                else
                {
                    // The device information is logged only when the unit opens at once with
                    // PICO_OK.
                    GetDeviceInfo();
                    bRet = true;
                }
            }
            catch (Exception err)
            {
                // Any exception is logged and leaves bRet false, so Start_Click does not start the
                // capture.
                Logger.Instance.Write(err.Message);
            }
            return bRet;
        }

        private void GetDeviceInfo()
        {
            // Entry i labels info code i, because the loop passes the index itself as the info
            // code to GetUnitInfo.
            string[] description = {
                    "Driver Version",
                    "USB Version",
                    "Hardware Version",
                    "Variant Info",
                    "Serial",
                    "Calibration Date",
                    "Kernel Version",
                    "Digital Hardware",
                    "Analogue Hardware",
                    "Firmware 1",
                    "Firmware 2"};
            // The capacity matches the 80 passed as the string length to GetUnitInfo.
            var line = new System.Text.StringBuilder(80);

            if (_handle > 0)
            {
                for (int i = 0; i < description.Length; i++)
                {
                    short requiredSize;
                    PSImports.GetUnitInfo(_handle, line, 80, out requiredSize, (uint)i);
                    string infoLine = String.Format("{0}: {1}", description[i], line);
                    AppendLog(infoLine);
                }
                AppendLog("\r\n");
                Console.WriteLine();
            }
        }
        
        private void SetImageTo(System.Windows.Controls.Image imagebox, Bitmap bitmap)
        {
            BitmapFrame bmpFrame = null;
            // Bitmap -> BitmapFrame
            try
            {
                MemoryStream ms = new MemoryStream();
                // The bitmap is written as PNG into memory so WPF can decode it as a BitmapFrame.
                bitmap.Save(ms, ImageFormat.Png);
                // Every resource access makes a new bitmap, so it is released once copied.
                bitmap.Dispose();
                bmpFrame = BitmapFrame.Create(ms);

                // 2. 페인팅
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { imagebox.Source = bmpFrame; }));
            }
            catch (Exception e)
            {
                Logger.Instance.Write("SetImageTo Error : " + e.Message);
            }
        }


        /// <summary>
        /// Clearing _run ends the capture loop after the current pass, and canceled breaks the
        /// block wait. stopUiDeque ends the consumer: at once without an external trigger, or after
        /// it empties the queue with one.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            _run = false;
            canceled = true;
            stopUiDeque = true;
            
        }
        /// <summary>
        /// Reads a fixed CSV of two integer columns and appends each line's absolute difference,
        /// for example "120,80" gives 40, to split.csv in the current directory. A non-integer
        /// column makes Convert.ToInt32 throw.
        /// </summary>
        private void btnSplit_Click(object sender, RoutedEventArgs e)
        {
            using (StreamReader sr = new StreamReader("D:\\Project\\PicoScope5000\\BKScope\\bin\\Release\\0530-1\\1-ch1.csv"))
            using (TextWriter csvWriter = new StreamWriter("split.csv", true))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    var columns = line.Split(',');
                    int i1 = Convert.ToInt32(columns[0]);
                    int i2 = Convert.ToInt32(columns[1]);
                    string diff = Math.Abs(i1 - i2).ToString();
                    csvWriter.WriteLine(diff);
                }
                
            
            }

        }

        private void SetProcessbar(bool bStart)
        {
            
            if( bStart)
            {
                imgCount = 0;
                // Removing the handler before adding it leaves exactly one subscription, so
                // repeated captures do not make the timer fire the animation twice per tick.
                progressTimer.Elapsed -= new System.Timers.ElapsedEventHandler(TimerEventProcessor);
                progressTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimerEventProcessor);
                // Set the Interval to 0.2 seconds (200 milliseconds).
                progressTimer.Interval = 200;
                progressTimer.Start();
                // This method is called from worker tasks, so the panel's visibility is changed on
                // the UI thread.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { progressPanel.Visibility = Visibility.Visible; }));
            } else
            {
                progressTimer.Stop();
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { progressPanel.Visibility = Visibility.Hidden; }));
            }
        }

        private void txtSamplingRate_KeyUp(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the rate box picks the nearest timebase without starting a
            // capture.
            if (e.Key == Key.Return && txtSamplingRate.Text != "")
            {
                FindSamplingRate();
            }
        }

        private void chkInfinite_Checked(object sender, RoutedEventArgs e)
        {
            // A count of 0 is how BlockCaptureProc means "no limit", so checking the box writes 0
            // and locks the field.
            if ((bool)chkInfinite.IsChecked)
            {
                AutoStopCount = 0;
                txtCount.Text = "0";
                txtCount.IsEnabled = false;
            }
            else
            {
                txtCount.IsEnabled = true;
            }
        }

        private void txtCount_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the typed text is checked; input ending in a non-digit is
            // rejected.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
                e.Handled = true;
        }

        /// <summary>
        /// Creates the folder if it is missing; the result is always true, and an invalid path
        /// throws from Create.
        /// </summary>
        private bool CreateDirectory(string Dir)
        {
            System.IO.DirectoryInfo d1 = new System.IO.DirectoryInfo(Dir);

            if (!d1.Exists)
            {
                d1.Create();
                d1 = new System.IO.DirectoryInfo(Dir);
            }

            return true;
        }


        /// <summary>
        /// Counts how many times a character occurs, for example ',' in "a,b,c" gives 2; an empty
        /// string gives 0.
        /// </summary>
        private int CountChar(string str, char substr)
        {
            int count = 0;
            char[] chars = str.ToCharArray();
            foreach (char c in chars)
            {
                if (c == substr)
                    count++;
            }
            return count;
        }
        /// <summary>
        /// Stops both tasks by flags and closes the device handle. While the capture task runs, the
        /// closing is put off and the window closes again once the task has ended.
        /// </summary>
        private void Window_Closing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            _run = false;
            canceled = true;
            stopUiDeque = true;
            // While the capture runs, the close is cancelled and repeated on the UI thread after
            // the task ends; that second pass reaches CloseUnit.
            if (captureTask != null && !captureTask.IsCompleted)
            {
                e.Cancel = true;
                captureTask.ContinueWith(t => Dispatcher.BeginInvoke(new Action(Close)));
                return;
            }
            // The handle is closed only on a pass where no capture task is active.
            PSImports.CloseUnit(this._handle);
        }
        // Window Resize Events ///////////////////////////////////////////
        private void Window_StateChanged(object sender, System.EventArgs e)
        {
            // Swaps the custom maximize and restore buttons so only the one that matches the
            // window state is visible.
            if (WindowState == System.Windows.WindowState.Maximized)
            {
                // Use the RestoreButton instead 
                // of the MaximizeButton.
                RestoreWindow.Visibility = Visibility.Visible;
                MaximizeWindow.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Use the MaximizeButton instead
                // of the RestoreButton.
                RestoreWindow.Visibility = Visibility.Collapsed;
                MaximizeWindow.Visibility = Visibility.Visible;
            }
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // All the window commands bound here are always enabled.
            e.CanExecute = true;
        }

        private void CommandBinding_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Recomputes the timebase from the rate box without opening the device.
            FindSamplingRate();
            
        }

        /// <summary>
        /// Replays a stored CSV of raw A,B counts through DequeueProc without a device, using the
        /// current UI settings for range, duration, trigger mode and output folder.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            string input = "D:\\Project\\PicoScope5000\\BKScope\\bin\\Debug\\Output0608\\0607.csv";
            ValidMax = Convert.ToInt32(txtValidMax.Text);
            // A fixed ADC maximum is used because no device is queried in this replay.
            max_value = 32512;

            ClearConcurrentQueue(measuredDataQueue);

            if (txtCount.Text == "")
                AutoStopCount = 0;
            else
                AutoStopCount = System.Convert.ToInt32(txtCount.Text);

            psRange = cmbRange.SelectedIndex;
            bExtTrigger = (bool)chkExtTrigger.IsChecked;

            duration = Convert.ToUInt32(txtDurationTime.Text);
            outputFolder = txtOutputFolder.Text;
            CreateDirectory(outputFolder);

            Logger.Instance.Write(string.Format("Range : {0},\t Use Trigger : {1},\t Duration : {2}ms,\t Output Path : {3}", cmbRange.Text, bExtTrigger, duration, outputFolder));


            _resolution = (PSImports.DeviceResolution)cmbResolution.SelectedIndex;
            int samplingRateHz = (int)UnitToDouble(txtSamplingRate.Text);
            // Example: "100M" gives 1,000,000,000 / 100,000,000 = 10; "3M" gives 333 after integer
            // division. A rate of 0 makes this division throw.
            measureInterval = 1000000000 / samplingRateHz;
            // DequeueProc writes samplecount lines per block, so the replay file must contain at
            // least that many rows.
            samplecount = (uint)((duration * 1000) / measureInterval);
            if (txtStartFreq.Text != "")
            {
                src_signalFreq = Convert.ToUInt32(txtStartFreq.Text);
            }

            // stopUiDeque is cleared so the consumer runs. Nothing in this handler sets it again,
            // so the consumer keeps polling until Stop or closing sets it.
            stopUiDeque = false;
            Task capt = new Task(DequeueProc);
            capt.Start();

            int i1 = 0;
            int i2 = 0;

            using (StreamReader sr = new StreamReader(input))
            {
                string line;
                long lLen = sr.BaseStream.Length;
                short[][] values = new short[2][];
                // The file's byte length is an upper bound on its line count, because each line
                // takes several bytes, so the arrays always have room for every row.
                values[0] = new short[lLen];
                values[1] = new short[lLen];

                while ((line = sr.ReadLine()) != null)
                {
                    // An empty line ends the read, and later rows are not loaded.
                    if (line == "")
                        break;

                    var columns = line.Split(',');
                    // Each column must fit in a short, or Convert.ToInt16 throws.
                    values[0][i1++] = Convert.ToInt16(columns[0]);
                    values[1][i2++] = Convert.ToInt16(columns[1]);
                }
                // The whole file goes in as one block; the consumer names it from the running
                // triggerCount.
                measuredDataQueue.Enqueue(values);
            }
            
        }

        /// <summary>
        /// Splits a chosen CSV into one file per step, using the same 16 step edges as DequeueProc,
        /// in a folder named "splited" plus the file name next to the source.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            if (openFileDialog.ShowDialog() == true)
            {
                // Open document
                string fileName = openFileDialog.FileName;

                int samplingRateHz = (int)UnitToDouble(txtSamplingRate.Text);
                // The interval comes from the rate box, as in the replay handler, so the step
                // edges match a file captured at that rate.
                measureInterval = 1000000000 / samplingRateHz;

            // boundaries of each step
                        uint[] boundary = new uint[17];
                        uint tmp_bound = 0;

                        for (int i = 0; i < 16; i++)
                        {
                            boundary[i] = tmp_bound;
                            // With an interval of 10, each edge is 2,000,000 lines after the
                            // previous one.
                            tmp_bound += (uint)(20000000 / measureInterval);
                            Console.WriteLine(tmp_bound.ToString());
                        }
                        boundary[16] = tmp_bound;
                        // 20,000,000 * 16

                int i1 = 0;
                        using (StreamReader sr = new StreamReader(fileName))
                        {
                            string line;
                            long lLen = sr.BaseStream.Length;

                            // section progress

                            int cnt = 1;
                            string dir = Path.GetDirectoryName(fileName) + "\\splited" + Path.GetFileNameWithoutExtension(fileName);
                            CreateDirectory(dir);
                            // Step files are numbered from 1 and opened in append mode, so running
                            // the split again adds to files left from an earlier run.
                            TextWriter tw = new StreamWriter(dir + "\\" + cnt.ToString() + ".csv", true);
                            // The loop is bounded by the byte length, an upper bound on the line
                            // count; it ends when ReadLine returns null at the end of the file.
                            for (int i = 0; i < lLen; i++)
                            {
                                line = sr.ReadLine();
                                if (line == null)
                                    break;
                                tw.WriteLine(line);
                                i1++;

                                if (i1 >= boundary[cnt])
                                {
                                    Console.WriteLine(cnt.ToString() + ":" + i1.ToString());
                                    tw.Close();
                                    cnt++;

                                    // After the 16th file is closed, cnt reaches 17, the loop
                                    // stops and later lines of the source are not copied.
                                    if (cnt >= boundary.Length)
                                        break;

                                    tw = new StreamWriter(dir + "\\" + cnt.ToString() + ".csv", true);
                                }
                            }
                            // Closes the file still open when the source ends early; after a 16th
                            // close this is a second call on a writer that is already closed.
                            tw.Close();
                        }
            }

        }
    }
}
