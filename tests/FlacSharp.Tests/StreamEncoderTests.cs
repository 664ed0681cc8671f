/*
 * Drives StreamEncoder with generated sines, silence and noise, gathering every Write event
 * through Start. The tests then check the joined bytes against the FLAC layout: the "fLaC" marker,
 * the STREAMINFO fields, frame sync codes and sample counts. Settings refused at the first Process
 * must surface as an InvalidOperationException whose message is the init status name. A handler
 * that raises FatalError must surface as ClientError or EncoderError. Disposal and finalization
 * are checked last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

namespace FlacSharp.Tests
{
    /// <summary>
    /// One test a job of StreamEncoder, on the real libFLAC, then the error paths they rest on.
    /// STREAMINFO follows "fLaC" at byte 4: its block size is at bytes 10-11, its channel count
    /// (less one) in bits 3-1 of byte 20.
    /// </summary>
    public class StreamEncoderTests
    {
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Encode_HandsOutHeaderThenFramesOfEveryProcessedSample(int channels)
        {
            using (var encoder = new StreamEncoder())
            {
                var writes = Start(encoder, channels);
                // Together the two calls give 8000 samples, which straddle the 4096-sample default
                // block, so frames come from both Process and Finish.
                encoder.Process(Sine(channels, 5000), 5000);
                encoder.Process(Sine(channels, 3000), 3000);
                encoder.Finish();

                AssertStream(writes, channels, 8000);
                var frames = writes.Where(w => w.Samples > 0).ToList();
                // Frame numbers must run 0, 1, 2 and so on with no gaps. The header writes carry
                // no samples and are filtered out above.
                Assert.Equal(Enumerable.Range(0, frames.Count), frames.Select(w => w.CurrentFrame));
                // 0xFF 0xF8 is the FLAC frame sync code with the fixed-blocksize bit clear.
                Assert.All(frames, w => Assert.Equal(new byte[] { 0xFF, 0xF8 }, w.Buffer.Take(2)));
            }
        }

        [Fact]
        public void Tune_SettingsReadBackShapeTheStreamAndLockOnceInitialized()
        {
            using (var encoder = new StreamEncoder())
            {
                var writes = Start(encoder, 1);
                encoder.BlockSize = 1152;
                encoder.MaxLpcOrder = 12;
                encoder.MinResidualPartitionOrder = 2;
                encoder.MaxResidualPartitionOrder = 6;
                encoder.DoExhaustiveModelSearch = true;
                encoder.Verify = true;
                Assert.Equal(new object[] { 1152, 12, 2, 6, true, true },
                    new object[] { encoder.BlockSize, encoder.MaxLpcOrder, encoder.MinResidualPartitionOrder, encoder.MaxResidualPartitionOrder, encoder.DoExhaustiveModelSearch, encoder.Verify });

                encoder.Process(Sine(1, 3000), 3000);
                // Any setter after the first Process must throw, leaving the 1152 block size in
                // force.
                var ex = Assert.Throws<InvalidOperationException>(() => encoder.BlockSize = 4096);
                Assert.Equal("Stream encoder is already initialized.", ex.Message);
                encoder.Finish();

                var stream = Join(writes);
                // Bytes 10-11 hold the big-endian minimum block size from STREAMINFO.
                Assert.Equal(1152, stream[10] << 8 | stream[11]);
                // 3000 samples split into 1152 + 1152 + 696, and the last, short block is flushed
                // by Finish.
                Assert.Equal(new[] { 1152, 1152, 696 }, writes.Where(w => w.Samples > 0).Select(w => w.Samples));
            }
        }

        [Fact]
        public void RefusedSettings_FirstProcessThrowsInitStatusName()
        {
            AssertRefused(e => e.Channels = 9, "InvalidNumberOfChannels");
            AssertRefused(e => e.BitsPerSample = 2, "InvalidBitsPerSample");
            // This rate lies outside the range FLAC accepts.
            AssertRefused(e => e.SampleRate = 2000000, "InvalidSampleRate");
            // 8 is below FLAC's smallest block size of 16, and 33 in the next line exceeds the LPC
            // order limit of 32.
            AssertRefused(e => e.BlockSize = 8, "InvalidBlockSize");
            AssertRefused(e => e.MaxLpcOrder = 33, "InvalidMaxLpcOrder");
            // 8192 is a legal FLAC block size, but it falls outside the streamable subset, which
            // caps blocks at 4608 for rates up to 48 kHz.
            AssertRefused(e => e.BlockSize = 8192, "NotStreamable");
        }

        [Fact]
        public void RefusedSettings_CanBeCorrectedBeforeTheNextProcess()
        {
            using (var encoder = new StreamEncoder())
            {
                var writes = Start(encoder, 9);
                // Nine channels exceed FLAC's maximum of eight, so init fails. The encoder stays
                // uninitialized, which is why Channels can still be set afterwards.
                Assert.Throws<InvalidOperationException>(() => encoder.Process(Sine(1, 100), 100));
                encoder.Channels = 1;
                encoder.Process(Sine(1, 100), 100);
                encoder.Finish();
                AssertStream(writes, 1, 100);
            }
        }

        [Fact]
        public void FatalError_FromHandlerStopsProcessAndFinishWithClientError()
        {
            using (var encoder = new StreamEncoder())
            using (var finishing = new StreamEncoder())
            {
                // 5000 samples fill a 4096-sample block, so Process writes a frame; 100 fill none,
                // so only Finish writes one.
                RefuseFrames(encoder);
                RefuseFrames(finishing);
                Assert.Equal("ClientError", Assert.Throws<InvalidOperationException>(() => encoder.Process(Sine(1, 5000), 5000)).Message);
                finishing.Process(Sine(1, 100), 100);
                Assert.Equal("ClientError", Assert.Throws<InvalidOperationException>(() => finishing.Finish()).Message);
            }
        }

        [Fact]
        public void FatalError_OnStreamHeaderMakesProcessThrowEncoderError()
        {
            using (var encoder = new StreamEncoder())
            {
                Start(encoder, 1);
                // This handler raises FatalError on every write, including the header that the
                // first Process emits, and that case is reported as EncoderError rather than
                // ClientError.
                encoder.Write += (sender, e) => e.FatalError = true;
                var ex = Assert.Throws<InvalidOperationException>(() => encoder.Process(Sine(1, 100), 100));
                Assert.Equal("EncoderError", ex.Message);
            }
        }

        [Fact]
        public void Verify_EncoderDecodesItsOwnOutputAndSucceeds()
        {
            using (var encoder = new StreamEncoder())
            {
                var writes = Start(encoder, 2);
                encoder.Verify = true;
                encoder.Process(Sine(2, 10000), 10000);
                encoder.Finish();
                AssertStream(writes, 2, 10000);
            }
        }

        [Fact]
        public void DisabledSubframes_ChangeWhatTheEncoderChooses()
        {
            var silence = new int[20000];
            var sine = Sine(1, 20000);
            var random = new Random(1);
            var noise = Enumerable.Range(0, 20000).Select(i => random.Next(-32768, 32768)).ToArray();
            // Silence codes smallest as constant subframes, so disabling them forces a costlier
            // type and a larger file.
            Assert.True(EncodedSize(e => e.DisableConstantSubframes(true), silence) > EncodedSize(e => { }, silence));
            // With LPC off, fixed predictors are the only prediction left for the sine, so
            // disabling them must grow the output.
            Assert.True(EncodedSize(e => { e.MaxLpcOrder = 0; e.DisableFixedSubframes(true); }, sine) > EncodedSize(e => e.MaxLpcOrder = 0, sine));
            // Seeded noise barely compresses, so verbatim subframes win. Forbidding them forces a
            // predictor whose residual costs more.
            Assert.True(EncodedSize(e => e.DisableVerbatimSubframes(true), noise) > EncodedSize(e => { }, noise));
        }

        [Fact]
        public void AnotherStream_AfterFinishStartsWithNewSettings()
        {
            using (var encoder = new StreamEncoder())
            {
                var writes = Start(encoder, 1);
                encoder.Process(Sine(1, 1000), 1000);
                encoder.Finish();
                // Clearing the list drops the first stream's writes, so AssertStream sees only the
                // second stream.
                writes.Clear();

                encoder.Channels = 2;
                encoder.Process(Sine(2, 3000), 3000);
                encoder.Finish();
                AssertStream(writes, 2, 3000);
            }
        }

        [Fact]
        public void Release_DisposeMidStreamThenCallsThrow()
        {
            var encoder = new StreamEncoder();
            Start(encoder, 1);
            // A null buffer must throw ArgumentNullException before any encoding starts.
            Assert.Throws<ArgumentNullException>(() => encoder.Process(null, 10));
            encoder.Process(Sine(1, 5000), 5000);
            encoder.Dispose();
            // A second Dispose must not throw.
            encoder.Dispose();
            Assert.Throws<ObjectDisposedException>(() => encoder.Process(new int[10], 10));
            Assert.Throws<ObjectDisposedException>(() => encoder.Finish());
        }

        [Fact]
        public void Release_EncoderNeverDisposedIsFinalized()
        {
            var abandoned = AbandonMidStream();
            GC.Collect();
            // Collect, then finalizers run, then a second collect frees the object. Because the
            // weak reference tracks resurrection, it stays alive until that last step.
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.False(abandoned.IsAlive);
        }

        /// <summary>
        /// Tracks resurrection, so the reference dies only once the finalizer has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference AbandonMidStream()
        {
            var encoder = new StreamEncoder();
            Start(encoder, 1);
            encoder.Process(Sine(1, 5000), 5000);
            return new WeakReference(encoder, true);
        }

        private static void AssertRefused(Action<StreamEncoder> setting, string status)
        {
            using (var encoder = new StreamEncoder())
            {
                Start(encoder, 1);
                setting(encoder);
                var ex = Assert.Throws<InvalidOperationException>(() => encoder.Process(new int[10], 10));
                Assert.Equal(status, ex.Message);
            }
        }

        /// <summary>
        /// Checks that the writes begin with "fLaC" and a STREAMINFO of the given channels, and that
        /// their frames hold the given samples per channel.
        /// </summary>
        private static void AssertStream(List<StreamEncoderWriteEventArgs> writes, int channels, int samples)
        {
            var stream = Join(writes);
            Assert.Equal("fLaC", Encoding.ASCII.GetString(stream, 0, 4));
            // The low seven bits give the metadata block type, where 0 means STREAMINFO. The
            // masked top bit is the last-block flag.
            Assert.Equal(0, stream[4] & 0x7F);
            // For example, byte 20 = 0x02 gives (0x02 >> 1 & 7) + 1 = 2 channels.
            Assert.Equal(channels, (stream[20] >> 1 & 7) + 1);
            // The header writes count 0 samples, so the sum covers frames only, as per-channel
            // samples.
            Assert.Equal(samples, writes.Sum(w => w.Samples));
        }

        private static int EncodedSize(Action<StreamEncoder> setting, int[] buffer)
        {
            using (var encoder = new StreamEncoder())
            {
                var writes = Start(encoder, 1);
                setting(encoder);
                encoder.Process(buffer, buffer.Length);
                encoder.Finish();
                // The length of the joined bytes is the whole file size, header included, which is
                // the figure the comparisons use.
                return Join(writes).Length;
            }
        }

        private static byte[] Join(List<StreamEncoderWriteEventArgs> writes)
        {
            // The bytes are concatenated in event order, which gives the file as a writer would
            // store it.
            return writes.SelectMany(w => w.Buffer).ToArray();
        }

        private static void RefuseFrames(StreamEncoder encoder)
        {
            Start(encoder, 1);
            // The header writes carry 0 samples and pass, while each frame write is refused.
            encoder.Write += (sender, e) => e.FatalError = e.Samples > 0;
        }

        /// <summary>
        /// Interleaved 16-bit sines, one pitch a channel.
        /// </summary>
        private static int[] Sine(int channels, int samples)
        {
            var buffer = new int[channels * samples];
            for (var i = 0; i < buffer.Length; i++)
                buffer[i] = (int)(10000 * Math.Sin(i / channels * 0.05 * (1 + i % channels)));
            return buffer;
        }

        /// <summary>
        /// Sets a 16-bit 44.1 kHz stream of the given channels and collects every Write event.
        /// </summary>
        private static List<StreamEncoderWriteEventArgs> Start(StreamEncoder encoder, int channels)
        {
            encoder.Channels = channels;
            encoder.BitsPerSample = 16;
            encoder.SampleRate = 44100;
            var writes = new List<StreamEncoderWriteEventArgs>();
            // The event args objects themselves are kept, so their Buffer, Samples and
            // CurrentFrame are read after encoding.
            encoder.Write += (sender, e) => writes.Add(e);
            return writes;
        }
    }
}
