/*
 * Computes the root-mean-square level of audio from float arrays, 32-bit float byte buffers or
 * 16-bit little-endian PCM byte buffers, and converts a level to decibels with a -96 dB floor.
 */
namespace AudioMixer.Audio.Metering;

public static class RmsCalculator
{
    public static float Calculate(float[] buffer, int count)
    {
        if (count <= 0) return 0;

        double sum = 0;
        for (int i = 0; i < count; i++)
        {
            double sample = buffer[i];
            sum += sample * sample;
        }
        return (float)Math.Sqrt(sum / count);
    }

    public static float Calculate(byte[] buffer, int bytesRecorded)
    {
        if (bytesRecorded < 4) return 0;

        int sampleCount = bytesRecorded / 4;
        double sumOfSquares = 0;

        // Trailing bytes that do not form a whole 4-byte sample are skipped, which matches the
        // integer division used for sampleCount.
        for (int i = 0; i < bytesRecorded - 3; i += 4)
        {
            float sample = BitConverter.ToSingle(buffer, i);
            sumOfSquares += sample * sample;
        }

        return (float)Math.Sqrt(sumOfSquares / sampleCount);
    }

    public static float Calculate16Bit(byte[] buffer, int bytesRecorded)
    {
        if (bytesRecorded <= 0) return 0;

        int sampleCount = bytesRecorded / 2;
        double sumOfSquares = 0;

        for (int i = 0; i < bytesRecorded; i += 2)
        {
            // Assembles a signed little-endian sample and scales it to about -1..1; bytes 0x00,
            // 0x40 give 16384 / 32768 = 0.5.
            double sample = (short)(buffer[i] | (buffer[i + 1] << 8)) / 32768.0;
            sumOfSquares += sample * sample;
        }

        return (float)Math.Sqrt(sumOfSquares / sampleCount);
    }

    public static float ToDecibels(float rms)
    {
        if (rms <= 0) return -96f;
        // An rms of 1.0 gives 0 dB and 0.1 gives -20 dB.
        return 20f * MathF.Log10(rms);
    }
}
