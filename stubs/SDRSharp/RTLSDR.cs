// Stand-in for SDR#'s SDRSharp.RTLSDR assembly and the librtlsdr driver behind it, with a dongle attached:
// only the calls that RTLSolarSweeper makes. rtlsdr_read_sync plays 8-bit unsigned interleaved I/Q bytes
// (I first, as rtl_sdr writes a capture file) from the file that RTLSDR_IQ_FILE names, wrapping round at its end;
// without it every byte is 127 (no signal).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SDRSharp.RTLSDR
{
    // librtlsdr's tuner types.
    public enum RtlSdrTunerType
    {
        Unknown,
        E4000,
        FC0012,
        FC0013,
        FC2580,
        R820T,
        R828D
    }

    public static class NativeMethods
    {
        // R820T gains in tenths of dB.
        static readonly int[] tunerGains = { 0, 9, 14, 27, 37, 77, 87, 125, 144, 157, 166, 197, 207, 229, 254, 280, 297, 328, 338, 364, 372, 386, 402, 421, 434, 439, 445, 480, 496 };

        static uint centerFreq;
        static byte[] samples;
        static int samplePos;

        public static int rtlsdr_open(out IntPtr dev, uint index)
        {
            // Always succeeds; librtlsdr returns a negative code when no dongle opens.
            dev = new IntPtr(index + 1);
            return 0;
        }

        public static string rtlsdr_get_device_name(uint index)
        {
            return index == 0 ? "RTL-SDR stand-in (no dongle)" : "";
        }

        public static RtlSdrTunerType rtlsdr_get_tuner_type(IntPtr dev)
        {
            return RtlSdrTunerType.R820T;
        }

        public static int rtlsdr_get_tuner_gains(IntPtr dev, int[] gains)
        {
            // A null gains array throws here, unlike librtlsdr, which then returns only the count.
            tunerGains.CopyTo(gains, 0);
            return tunerGains.Length;
        }

        public static uint rtlsdr_get_center_freq(IntPtr dev)
        {
            return centerFreq;
        }

        public static int rtlsdr_set_center_freq(IntPtr dev, uint freq)
        {
            centerFreq = freq;
            return 0;
        }

        public static int rtlsdr_reset_buffer(IntPtr dev)
        {
            return 0;
        }

        public static int rtlsdr_read_sync(IntPtr dev, IntPtr buf, int len, out int nRead)
        {
            if (samples == null)
            {
                string iqFile = Environment.GetEnvironmentVariable("RTLSDR_IQ_FILE");
                samples = iqFile != null ? File.ReadAllBytes(iqFile) : new byte[] { 127 };
            }

            byte[] block = new byte[len];
            for (int n = 0; n < len; n++)
            {
                block[n] = samples[samplePos];
                samplePos = (samplePos + 1) % samples.Length;
            }

            Marshal.Copy(block, 0, buf, len);
            nRead = len;
            return 0;
        }

        public static int rtlsdr_set_sample_rate(IntPtr dev, uint rate)
        {
            return 0;
        }

        public static int rtlsdr_set_tuner_gain_mode(IntPtr dev, int manual)
        {
            return 0;
        }

        public static int rtlsdr_set_agc_mode(IntPtr dev, int on)
        {
            return 0;
        }

        public static int rtlsdr_set_tuner_gain(IntPtr dev, int gain)
        {
            return 0;
        }

        public static int rtlsdr_set_freq_correction(IntPtr dev, int ppm)
        {
            return 0;
        }
    }
}
