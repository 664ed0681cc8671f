/*
 * Reads a raw file, turns each little-endian byte pair into a signed 16-bit sample, and passes the
 * whole interleaved buffer to a StreamEncoder set up from the arguments. Every Write event's bytes
 * go straight into the output file. Exit code is 2 for a wrong argument count, 1 when Process or
 * Finish throws InvalidOperationException, and 0 otherwise.
 */
using System;
using System.IO;

namespace FlacSharp.Example
{
    /// <summary>
    /// Encodes raw 16-bit signed little-endian interleaved PCM into a FLAC file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: IN.raw OUT.flac CHANNELS SAMPLE_RATE");
                return 2;
            }

            var bytes = File.ReadAllBytes(args[0]);
            var channels = int.Parse(args[2]);
            // An odd trailing byte is dropped by the integer division.
            var buffer = new int[bytes.Length / 2];
            for (var i = 0; i < buffer.Length; i++)
                buffer[i] = (short)(bytes[2 * i] | bytes[2 * i + 1] << 8);

            using (var output = File.Create(args[1]))
            using (var encoder = new StreamEncoder())
            {
                encoder.Channels = channels;
                encoder.BitsPerSample = 16;
                encoder.SampleRate = int.Parse(args[3]);
                encoder.Write += (sender, e) => output.Write(e.Buffer, 0, e.Buffer.Length);
                try
                {
                    // The count is samples per channel: 8000 bytes in stereo give 4000 ints, so
                    // 2000.
                    encoder.Process(buffer, buffer.Length / channels);
                    encoder.Finish();
                }
                catch (InvalidOperationException ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }

            return 0;
        }
    }
}
