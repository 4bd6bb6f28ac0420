using System;
using SDRSharp.RTLSDR;
using System.IO;
using System.Reflection;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using SDRSharp.Radio;

namespace SolarSweeper
{
    class Program
    {
        #region Variables

        /// <summary>
        /// Switches read by ScanExecute on every hop: outVolt picks magnitude or scaled power
        /// output, filterSpike runs SpikeKiller, and balanceIQ runs the SDRSharp IQ balancer.
        /// </summary>
        static bool outVolt = true, filterSpike = false, balanceIQ = false;

        /// <summary>
        /// FFT size per hop: 16, 32 or 64 depending on the bandwidth mode, doubled for high
        /// resolution, so at most 128 of the 512 samples read per hop are transformed.
        /// </summary>
        static int channelFFT = 32;

        /// <summary>
        /// Centre frequency of the first hop in Hz; Main sets it to the requested lower edge plus
        /// half of usedChannelBandwidth.
        /// </summary>
        static uint initFreq = 88000000;

        /// <summary>
        /// Gain is in tenths of a dB (280 means 28.0 dB), the unit rtlsdr_set_tuner_gain takes;
        /// ppmAdj goes to rtlsdr_set_freq_correction.
        /// </summary>
        static int gain = 280, ppmAdj = 60; //These are the main interests in this version

        static float edgeCutOff = 0.125f; //Elimina los bordes que presentan problemas, entre 6% (16 ffts) y 12.5% (32 ffts)
        static int hoops = 10;// Cantidad de saltos que completan el scanRange, originalmente eran 10. (Con 5 tambien se ve bien)

        /// <summary>
        /// With sampleRate 2048000 and edgeCutOff 0.125 this gives 2048000 - 512000 = 1536000 Hz.
        /// That is the part of each hop that is kept and also the step between hop centres; Main
        /// never recomputes it because neither input changes.
        /// </summary>
        static uint usedChannelBandwidth = (uint)(sampleRate - (sampleRate * edgeCutOff * 2));
        /// <summary>
        /// By default 1536000 * 10 = 15.36 MHz of total span; Main recomputes it after hoops may
        /// have changed.
        /// </summary>
        static uint finalBandWidth = usedChannelBandwidth * (uint)hoops;

        /// <summary>
        /// For a 32-point FFT, 4 bins are dropped from each edge, 24 are kept, and a scan yields
        /// 240 values; narrow (64, 5 hops) and wide (16, 20 hops) also give 240, and doubling
        /// channelFFT gives 480.
        /// </summary>
        static int fftCutOff = (int)(channelFFT * edgeCutOff);
        static int finalChFFT = channelFFT - (2 * fftCutOff);
        static int cropScanFFT = hoops * finalChFFT;

        /// <summary>
        /// Multiplier applied to every bin before the values are clamped to 4095 for sending.
        /// </summary>
        static int dcGain = 500;        

        /// <summary>
        /// 1024 raw bytes per hop hold 512 interleaved I/Q pairs.
        /// </summary>
        const int bufferSize = 1024;
        const uint sampleRate = 2048000;

        /// <summary>
        /// Device handle opened in Main and used by every ScanExecute call.
        /// </summary>
        static IntPtr dev;
        #endregion

        #region Methods

        static unsafe void RemoveDC(Complex* data, int length)
        {
            float sumI = 0.0f, sumQ = 0.0f;
            for (int n = 0; n < length; n++)
            {
                sumI += data[n].Real;
                sumQ += data[n].Imag;
            }
            float avgI = sumI / length;
            float avgQ = sumQ / length;

            for (int n = 0; n < length; n++)
            {
                data[n].Real -= avgI;
                data[n].Imag -= avgQ;
            }
        }

        static unsafe void SpikeKiller(Complex* data, int length)
        {
            float avgTotalI = 0.0f, avgTotalQ = 0.0f;
            
            for (int n = 0; n < length; n++)
            {
                avgTotalQ += Math.Abs(data[n].Imag);
                avgTotalI += Math.Abs(data[n].Real);
            }
            
            float localDCoffsetI = avgTotalI / length;//We check the local DC offset over the whole array (not hoops scanRange).
            float localDCoffsetQ = avgTotalQ / length;

            localDCoffsetQ *= 2f;
            localDCoffsetI *= 2f;

            float maxDev = (localDCoffsetQ + localDCoffsetI);

            float prevI = data[0].Real, prevQ = data[0].Imag;

            for (int n = 1; n < length; n++)
            {
                // Max minus Min is the absolute difference between this sample and the previous
                // one.
                float current = Math.Max(data[n].Real, prevI) - Math.Min(data[n].Real, prevI);
                if (current > maxDev)
                    data[n].Real = 0.0f;
                prevI = data[n].Real;

                current = Math.Max(data[n].Imag, prevQ) - Math.Min(data[n].Imag, prevQ);
                if (current > maxDev)
                    data[n].Imag = 0.0f;
                prevQ = data[n].Imag;
            }
        }

        /// <summary>
        /// For each hop, ScanExecute tunes, reads, converts, cleans and transforms the samples,
        /// keeping only the middle bins. It returns hoops * finalChFFT values with the hops
        /// concatenated in tuning order.
        /// </summary>
        static unsafe float[] ScanExecute()
        {
            List<float> results = new List<float>();

            for (int chanCount = 0; chanCount < hoops; chanCount++)
            {
                // Later hops add usedChannelBandwidth to the centre read back from the device, so
                // the kept regions of neighbouring hops sit side by side, for example 21268000,
                // 22804000, and so on.
                uint centerFreq = (chanCount == 0) ? initFreq : (NativeMethods.rtlsdr_get_center_freq(dev) + usedChannelBandwidth);
                NativeMethods.rtlsdr_set_center_freq(dev, centerFreq);
                // Clears samples buffered before the retune so the read below reflects the new
                // frequency.
                NativeMethods.rtlsdr_reset_buffer(dev);

                byte[] buffer = new byte[bufferSize];

                int bytesSynced;

                IntPtr bufferIn;
                fixed (Byte* b = &buffer[0])
                {
                    bufferIn = new IntPtr(b);
                    // Blocking read into the array, which stays pinned for the native call.
                    NativeMethods.rtlsdr_read_sync(dev, bufferIn, bufferSize, out bytesSynced);
                }

                Complex[] samples = new Complex[bufferSize/2];//1024/2= 512

                for (int sample = 0; sample < samples.Length; sample++)
                {
                    samples[sample].Imag = (buffer[(sample * 2) + 1] - 127f) * 0.01f;
                    samples[sample].Real = (buffer[sample * 2] - 127f) * 0.01f;
                }

                fixed (Complex* ptr = &samples[0])
                {
                    if (balanceIQ)
                    {
                        // A new balancer is created for each hop, so no balancing state carries
                        // between frequencies.
                        IQBalancer iqBalancer = new IQBalancer();
                        iqBalancer.AutoBalanceIQ = true;
                        iqBalancer.Process(ptr, samples.Length);
                    }

                    // DC is removed before the spike filter so SpikeKiller's mean absolute values
                    // measure swing around zero rather than the offset.
                    RemoveDC(ptr, samples.Length);

                    if (filterSpike)
                        SpikeKiller(ptr, samples.Length);

                    // Transforms in place over only the first channelFFT samples.
                    Fourier.ForwardTransform(ptr, channelFFT, true);

                    // With channelFFT 32 this keeps bins 4 through 27, which is 24 values per hop.
                    for (int fCount = fftCutOff; fCount < channelFFT - fftCutOff; fCount++)
                    {
                        // Voltage mode outputs |X| * dcGain; power mode outputs |X|² / 75 *
                        // dcGain.
                        if (outVolt)
                            results.Add(samples[fCount].Modulus() * dcGain);
                        else
                            results.Add(((samples[fCount].ModulusSquared() / 75f)) * dcGain);
                    }
                }
            }

            return results.ToArray();
        }

        static void Main(string[] args)
        {
            Console.WriteLine("*** Experimental Wide Span RTL-SDR spectrograph with Spike Removal Filter ***");
            Console.WriteLine();
            Console.WriteLine("Written by Alex Sample (N0CALL), RTL-SDR and SDRSharp libraries\ndeveloped by its respective authors were used on this project.");
            Console.WriteLine();
            Console.WriteLine("Thanks also goes to Sam Example, Lee Sample, Kim Placeholder and Pat Demo");
            Console.WriteLine();

            // A nonzero return means the open failed, so the program exits before any setup.
            if (NativeMethods.rtlsdr_open(out dev, 0) != 0)
            {
                Console.WriteLine("Could not open the RTL-SDR device: none attached or it is busy.");
                return;
            }

            Console.WriteLine("Device Detected: "+ NativeMethods.rtlsdr_get_device_name(0) + "   Tuner Type: "+ NativeMethods.rtlsdr_get_tuner_type(dev));

            //Lets get the gain value
            int[] gains = new int[29];
            // Fills up to 29 gains in tenths of a dB; unused slots stay 0 and are printed as 0.
            NativeMethods.rtlsdr_get_tuner_gains(dev, gains);

            Console.WriteLine();
            Console.WriteLine("Supported gain values are...");

            string sGains = "";
            foreach (var item in gains)
            {
                sGains = sGains + (((float)item) / 10).ToString() + "\t";
            }

            Console.WriteLine(sGains);

            string initFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SolarSweeper.ini");

            bool fileExist = File.Exists(initFile);

            if (fileExist == true)
            {
                // Values sit at odd indices 3 to 15, each after a comment line, matching the
                // layout the save block writes; a shorter file makes this indexing throw before
                // the server starts.
                string[] str = File.ReadAllLines(initFile);

                Console.WriteLine();
                Console.WriteLine("Configuration File found, setting parammeters...");
                Console.WriteLine();

                // "28.0" becomes 280 tenths of a dB.
                gain = (int)(float.Parse(str[3])*10);

                Console.WriteLine("RTL Dongle gain set to: " + str[3]);

                // MHz to Hz; for example, 20.5 gives 20500000, and the next line adds 768000 so
                // the first hop centres at 21268000.
                initFreq = (uint)(float.Parse(str[5]) * 1e6f);
                initFreq += (usedChannelBandwidth / 2);//Compensate

                Console.WriteLine("Scan lower frequency: " + str[5]);

                int scanMode = int.Parse(str[7]);
                                
                // Mode 1 and any unrecognised value keep the defaults of 32 FFT points and 10
                // hops.
                switch (scanMode)
                {
                    case 0:
                        channelFFT = 64;
                        hoops = 5;                        

                        Console.WriteLine("Scan bandwidth: Narrow");

                        break;
                    case 1:
                    default:
                        Console.WriteLine("Scan bandwidth: Normal");
                        break;
                    case 2:
                        channelFFT = 16;
                        hoops = 20;

                        Console.WriteLine("Scan bandwidth: Wide");
                        break;
                }

                if (int.Parse(str[9]) == 0)
                    filterSpike = false;
                else
                    filterSpike = true;

                Console.WriteLine("Spike filter enabled: " + filterSpike.ToString());
                
                if (int.Parse(str[11]) == 0)
                {
                    outVolt = false;
                    Console.WriteLine("Data out format: Power");
                }
                else
                {
                    outVolt = true;
                    Console.WriteLine("Data out format: Voltage");
                }
                // Doubling happens after the mode is applied, so narrow at high resolution uses
                // 128 points.
                if (int.Parse(str[13]) == 1)
                {
                    channelFFT *= 2;
                    Console.WriteLine("Output Channels: 480");
                }
                else
                    Console.WriteLine("Output Channels: 240");

                // If parsing fails, TryParse leaves dcGain at 0, which makes every output value
                // zero.
                int.TryParse(str[15], out dcGain);

                Console.WriteLine("Applied post-FFT gain: " + dcGain.ToString()); 


            }
            else
            {
                Console.WriteLine("Select a gain value to use: ");
                string gainStr = Console.ReadLine();
                float tempVal;
                // Unparseable input leaves tempVal at 0, giving gain 0.
                float.TryParse(gainStr, out tempVal);

                gain = Convert.ToInt32( tempVal * 10f);

                Console.WriteLine("Post-FFT gain applied to spectra (500 default):");

                int newDcGain;
                // A non-numeric answer keeps the default of 500.
                if (int.TryParse(Console.ReadLine(), out newDcGain))
                    dcGain = newDcGain;

                #region Scan Parameters
                
                Console.WriteLine("Indicate the scan lower frequency (in MHz):");
                string freqStr = Console.ReadLine();
                float initialF;
                // A parse failure yields 0 MHz, so initFreq becomes just the 768000 Hz
                // compensation.
                float.TryParse(freqStr, out initialF);
                initFreq = (uint)(initialF * 1e6f);
                initFreq += (usedChannelBandwidth / 2);//Compensate..

                Console.WriteLine("Indicate the scan bandwidth (0: Narrow   1: Medium   2: Wide):");
                string bndWidthStr = Console.ReadLine();
                int bndWidth;
                int.TryParse(bndWidthStr, out bndWidth);

                // Any other value keeps the defaults, the same as 1.
                switch (bndWidth)
                {
                    case 0:
                        channelFFT = 64;                        
                        hoops = 5;
                        break;

                    case 1://Nothing to do, default values.

                        break;

                    case 2:
                        channelFFT = 16;                        
                        hoops = 20;
                        break;
                }

                Console.WriteLine("Do you want to use the experimental spike filter (y/n):");
                string sfAns = Console.ReadLine();

                if (sfAns.ToUpper().StartsWith("Y"))
                    filterSpike = true;
                else
                    filterSpike = false;

                Console.WriteLine("Do you want output like voltage or power (v/p):");
                sfAns = Console.ReadLine();
                if (sfAns.ToUpper().StartsWith("V"))
                    outVolt = true;
                else
                    outVolt = false;

                Console.WriteLine("Scan Resolution, low (0) for 240 channels; high (1) for 480 channels:");
                bool highRes = false;
                sfAns = Console.ReadLine();
                if (sfAns.ToUpper().StartsWith("1"))
                {
                    channelFFT *= 2;
                    highRes = true;
                }

                #endregion Scan Parameters

                Console.WriteLine("Do you want to save current settings (y/n):");

                string spChanges = Console.ReadLine();

                if (spChanges.ToUpper().StartsWith("Y"))
                {
                    List<string> fileStr2Write = new List<string>();
                                        
                    fileStr2Write.Add("#RTL Solar Sweeper RSS Server Config File.");
                    fileStr2Write.Add("#DON'T MODIFY LAYOUT!!! Change only values.");

                    fileStr2Write.Add("#Gain of RTL Dongle (eg: 28.0)");
                    // 280 is written as "28.0", the form the load path multiplies back by 10.
                    fileStr2Write.Add((gain / 10f).ToString("00.0"));

                    fileStr2Write.Add("#Scan Lower Frequency in MHz (eg: 20.5)");
                    // Undoes the compensation so the saved value is the lower edge: 21268000 -
                    // 768000 gives "20.500".
                    fileStr2Write.Add(((initFreq - (usedChannelBandwidth / 2)) / 1e6).ToString("00.000"));

                    fileStr2Write.Add("#Scan Bandwidth Mode (0 is Narrow, 1 is Medium and 2 for Wide)");
                    // Maps the hop count back to the mode number read at index 7.
                    fileStr2Write.Add((hoops == 5) ? "0" : ((hoops == 10) ? "1" : "2"));

                    fileStr2Write.Add("#Rudimentary Spike Filter (0 is OFF, 1 is ON)");
                    fileStr2Write.Add((filterSpike)?"1":"0");

                    fileStr2Write.Add("#Output Mode (0 is Power, 1 is Voltage)");
                    fileStr2Write.Add((outVolt)?"1":"0");

                    fileStr2Write.Add("#Channels Number (0 for 240; 1 for 480)");
                    fileStr2Write.Add((highRes)?"1":"0");

                    fileStr2Write.Add("#Post FFT applied gain (eg: 500)");
                    fileStr2Write.Add(dcGain.ToString());

                    File.WriteAllLines(initFile, fileStr2Write);
                }
                
            }

            // Must run after both branches because channelFFT and hoops may have changed, and
            // before the header and any ScanExecute call use these values.
            finalBandWidth = usedChannelBandwidth * (uint)hoops;
            fftCutOff = (int)(channelFFT * edgeCutOff);
            finalChFFT = channelFFT - (2 * fftCutOff);
            cropScanFFT = hoops * finalChFFT;

            NativeMethods.rtlsdr_set_sample_rate(dev, sampleRate);
            // Manual gain mode with AGC off, so the fixed gain set next takes effect.
            NativeMethods.rtlsdr_set_tuner_gain_mode(dev, 1);
            NativeMethods.rtlsdr_set_agc_mode(dev, 0);
            NativeMethods.rtlsdr_set_tuner_gain(dev, gain);
            NativeMethods.rtlsdr_set_freq_correction(dev, ppmAdj);
            NativeMethods.rtlsdr_set_center_freq(dev, initFreq);

            TcpListener server = null;
            

            try
            {
                // Set the TcpListener on port 8888.
                Int32 port = 8888;
                IPAddress localAddr = IPAddress.Parse("127.0.0.1");

                server = new TcpListener(localAddr, port);

                // Start listening for client requests.
                server.Start();

                // Removes the compensation again; a 20.5 MHz lower edge with a 15.36 MHz span
                // gives a high edge of 35.86 MHz and a centre of 28.18 MHz.
                uint lowFreq = initFreq - usedChannelBandwidth / 2;
                uint highFreq = lowFreq + finalBandWidth;
                uint WindowCenter = (lowFreq + finalBandWidth / 2);

                // For that example the header reads "F 28180000|S 15360000|O 0|C 240|".
                string tellScanParams = "F " + WindowCenter + "|S " + finalBandWidth + "|O 0" + "|C " + cropScanFFT +"|";

                Console.WriteLine("");
                Console.WriteLine("Low Freq: " + (lowFreq / 1e6).ToString("00.000") + "MHz - High Freq: " + (highFreq / 1e6).ToString("00.000") + "MHz - Span: " + (finalBandWidth / 1e6).ToString("00.000") + "MHz");
                Console.WriteLine("");

                // Enter the listening loop.
                while (true)
                {
                    Console.WriteLine("Waiting for a connection... ");

                    // Perform a blocking call to accept requests.
                    TcpClient client = server.AcceptTcpClient();
                    Console.WriteLine("Connected!");

                    // Get a stream object for reading and writing
                    NetworkStream stream = client.GetStream();

                    // The header is sent once per client, before any scan frames.
                    byte[] configMsg = Encoding.ASCII.GetBytes(tellScanParams);

                    // Send the scan parameters to the client.
                    stream.Write(configMsg, 0, configMsg.Length);

                    Console.WriteLine("Reading samples now....");

                    // Loop to send scans while the client is connected.
                    while (client.Connected)
                    {
                        //Perform a scan

                        List<byte> buffer =new List<byte>();

                        // Every frame is a fresh sweep, so the loop rate is set by the blocking
                        // device reads.
                        float[] scanResult = ScanExecute();

                        //We have to format, then convert to bytes in reverse order.

                        for (int count = scanResult.Length - 1; count >= 0; count--)
                        {
                            // Clamps to 12 bits; the UInt16 cast below also drops the fraction.
                            if (scanResult[count] > 4095)
                            {
                                scanResult[count] = 4095;
                            }

                            byte[] trans = BitConverter.GetBytes((UInt16)scanResult[count]);

                            // BitConverter uses host byte order; on a little-endian machine
                            // trans[1] is the high byte, so each value goes out most significant
                            // byte first.
                            buffer.Add(trans[1]);//Invert MSB & LSB
                            buffer.Add(trans[0]);
                        }

                        // Since values are at most 4095, every high byte is at most 0x0F, and any
                        // two adjacent data bytes include a high byte, so 254, 254 cannot occur
                        // inside the data.
                        buffer.Add(254);//End of set
                        buffer.Add(254);
                        
                        configMsg = buffer.ToArray();

                        try
                        {
                            stream.Write(configMsg, 0, configMsg.Length);
                        }
                        catch (IOException)//The client has left, a failed write marks it as not connected.
                        {
                        }
                    }

                    // Releases the client, and the outer loop then waits for the next connection.
                    client.Close();
                }
            }
            catch (SocketException e)
            {
                // Catches, for example, a failure to bind the port; the program then ends.
                Console.WriteLine("SocketException: {0}", e);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e);
            }
        }
        #endregion
    }
}
