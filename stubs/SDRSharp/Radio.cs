// Stand-in for SDR#'s SDRSharp.Radio assembly: only the members that RTLSolarSweeper calls.
using System;

namespace SDRSharp.Radio
{
    public struct Complex
    {
        public float Real;
        public float Imag;

        public float Modulus()
        {
            return (float)Math.Sqrt(ModulusSquared());
        }

        public float ModulusSquared()
        {
            return Real * Real + Imag * Imag;
        }
    }

    public static class Fourier
    {
        // In-place radix-2 forward FFT (e^(-j2πkn/N), no scaling) of the first length points, a power of two.
        // With rearrange the two halves are swapped: index 0 holds the most negative frequency, length/2 holds DC.
        public static unsafe void ForwardTransform(Complex* buffer, int length, bool rearrange)
        {
            for (int i = 1, j = 0; i < length; i++)
            {
                int bit = length >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;
                j ^= bit;

                if (i < j)
                    Swap(buffer + i, buffer + j);
            }

            for (int size = 2; size <= length; size <<= 1)
            {
                for (int k = 0; k < size / 2; k++)
                {
                    double angle = -2 * Math.PI * k / size;
                    float wReal = (float)Math.Cos(angle), wImag = (float)Math.Sin(angle);

                    for (int start = 0; start < length; start += size)
                    {
                        Complex* a = buffer + start + k;
                        Complex* b = a + size / 2;
                        float tReal = b->Real * wReal - b->Imag * wImag;
                        float tImag = b->Real * wImag + b->Imag * wReal;

                        b->Real = a->Real - tReal;
                        b->Imag = a->Imag - tImag;
                        a->Real += tReal;
                        a->Imag += tImag;
                    }
                }
            }

            if (rearrange)
            {
                for (int i = 0; i < length / 2; i++)
                    Swap(buffer + i, buffer + i + length / 2);
            }
        }

        static unsafe void Swap(Complex* a, Complex* b)
        {
            Complex temp = *a;
            *a = *b;
            *b = temp;
        }
    }

    public class IQBalancer
    {
        public bool AutoBalanceIQ { get; set; }

        // Estimates over the block the gain and phase mismatch between I (Real) and Q (Imag),
        // then corrects Q so that both have equal power and are uncorrelated.
        public unsafe void Process(Complex* buffer, int length)
        {
            if (!AutoBalanceIQ)
                return;

            double powerI = 0, powerQ = 0, crossIQ = 0;
            for (int n = 0; n < length; n++)
            {
                powerI += buffer[n].Real * buffer[n].Real;
                powerQ += buffer[n].Imag * buffer[n].Imag;
                crossIQ += buffer[n].Real * buffer[n].Imag;
            }

            double phase = crossIQ / powerI;
            double powerQOrthogonal = powerQ - crossIQ * phase;
            if (powerI == 0 || powerQOrthogonal <= 0)
                return;

            float gain = (float)Math.Sqrt(powerI / powerQOrthogonal);
            for (int n = 0; n < length; n++)
                buffer[n].Imag = (buffer[n].Imag - (float)phase * buffer[n].Real) * gain;
        }
    }
}
