/*
 * Wraps the native libFLAC stream encoder so managed callers can feed it interleaved integer
 * samples and receive encoded FLAC bytes through an event. StreamEncoder owns one native encoder
 * handle for its whole life. Setting properties configures that handle. The first Process call
 * initializes it with a write callback. Process then pushes samples, and Finish flushes it and
 * returns it to the configurable state. libFLAC calls OnWrite for each chunk of output; OnWrite
 * raises Write, and a handler can set FatalError to stop encoding. Failures reported by the native
 * side as bool, init status or encoder state become InvalidOperationException.
 */
using System;
using System.Runtime.InteropServices;

namespace FlacSharp
{
    /// <summary>
    /// The native handle is created in the constructor and deleted exactly once by Dispose(bool),
    /// whether that runs from Dispose or from the finalizer.
    /// </summary>
    public class StreamEncoder : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Handle returned by FLAC__stream_encoder_new; every NativeMethods call here passes it as
        /// the first argument.
        /// </summary>
        private IntPtr _encoder;
        /// <summary>
        /// Set by Initialize and cleared by Finish, so Process knows whether init_stream still has
        /// to run before samples can be accepted.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// A delegate handed to native code must stay reachable for as long as libFLAC may call it,
        /// so it is kept in a field instead of being created inline in Initialize.
        /// </summary>
        private StreamEncoderInternal.NativeMethods.WriteCallback _writeCallback;

        /// <summary>
        /// The delegate is built once here, so every init_stream call passes the same instance.
        /// </summary>
        public StreamEncoder()
        {
            _encoder = StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_new();
            _writeCallback = OnWrite;
        }

        /// <summary>
        /// Runs only if Dispose was never called, and still frees the native encoder because that
        /// memory is invisible to the garbage collector.
        /// </summary>
        ~StreamEncoder()
        {
            Dispose(false);
        }

        /// <summary>
        /// Raised once per block of encoded output, including header writes, in the order libFLAC
        /// produces them.
        /// </summary>
        public event EventHandler<StreamEncoderWriteEventArgs> Write;

        /// <summary>
        /// Each configuration property reads or writes the native setting directly. The uint
        /// results are cast to int, and the int values are cast to uint.
        /// </summary>
        public int BitsPerSample
        {
            get { return (int)StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_bits_per_sample(_encoder); }
            // libFLAC setters return false once the encoder is initialized. Range checks happen
            // later in init_stream. For example, -1 becomes 4294967295 here and surfaces as an
            // InitStatus error when Initialize runs.
            set { CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_set_bits_per_sample(_encoder, (uint)value)); }
        }

        public int BlockSize
        {
            get { return (int)StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_blocksize(_encoder); }
            set { CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_set_blocksize(_encoder, (uint)value)); }
        }

        public int Channels
        {
            get { return (int)StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_channels(_encoder); }
            set { CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_set_channels(_encoder, (uint)value)); }
        }

        public bool DoExhaustiveModelSearch
        {
            get { return StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_do_exhaustive_model_search(_encoder); }
            set { CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_set_do_exhaustive_model_search(_encoder, value)); }
        }

        public int MaxLpcOrder
        {
            get { return (int)StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_max_lpc_order(_encoder); }
            set { CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_set_max_lpc_order(_encoder, (uint)value)); }
        }

        public int MaxResidualPartitionOrder
        {
            get { return (int)StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_max_residual_partition_order(_encoder); }
            set { CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_set_max_residual_partition_order(_encoder, (uint)value)); }
        }

        public int MinResidualPartitionOrder
        {
            get { return (int)StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_min_residual_partition_order(_encoder); }
            set { CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_set_min_residual_partition_order(_encoder, (uint)value)); }
        }

        public int SampleRate
        {
            get { return (int)StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_sample_rate(_encoder); }
            set { CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_set_sample_rate(_encoder, (uint)value)); }
        }

        public bool Verify
        {
            get { return StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_verify(_encoder); }
            set { CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_set_verify(_encoder, value)); }
        }

        /// <summary>
        /// Standard dispose pattern: the native encoder is released now and the finalizer is
        /// skipped.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Flushes any buffered samples through the write callback. After it, the encoder can be
        /// reconfigured and a later Process starts a new stream.
        /// </summary>
        public void Finish()
        {
            if (_disposed)
                throw new ObjectDisposedException("StreamEncoder");

            // Only a false result consults the encoder state, and the exception is thrown only
            // when that state is not OK.
            if (!StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_finish(_encoder))
                CheckState();

            // Cleared even when CheckState did not throw, so the next Process always re-runs
            // init_stream.
            _initialized = false;
        }

        /// <summary>
        /// Can be called directly to surface configuration errors before any samples are sent.
        /// Otherwise Process calls it lazily.
        /// </summary>
        public void Initialize()
        {
            // Only the write callback is supplied, so the encoded stream is produced strictly
            // forward through the Write event. Seek, tell and metadata callbacks are null and no
            // client data is passed.
            StreamEncoderInternal.InitStatus result = StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_init_stream(
                _encoder,
                _writeCallback,
                null,
                null,
                null,
                IntPtr.Zero);

            // The enum name becomes the exception message, e.g. "InvalidSampleRate".
            if (result != StreamEncoderInternal.InitStatus.OK)
                throw new InvalidOperationException(result.ToString());

            _initialized = true;
        }

        /// <summary>
        /// samples counts samples per channel, as libFLAC's interleaved call expects. With 2
        /// channels and 1024 samples, buffer must hold at least 2048 values ordered L,R,L,R.
        /// </summary>
        public void Process(int[] buffer, int samples)
        {
            if (_disposed)
                throw new ObjectDisposedException("StreamEncoder");

            if (buffer == null)
                throw new ArgumentNullException("buffer");

            // Lazy initialization means property setters only succeed before the first Process or
            // after Finish.
            if (!_initialized)
                Initialize();

            // Encoding can run synchronously inside this call, so Write handlers may fire before
            // it returns.
            if (!StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_process_interleaved(_encoder, buffer, (uint)samples))
                CheckState();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Managed references are dropped only on an explicit Dispose. On the finalizer
                    // path other managed objects may already be finalized.
                    _writeCallback = null;
                }

                StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_delete(_encoder);
                // Set after the native delete so a repeated Dispose does not free the handle
                // twice.
                _disposed = true;
            }
        }

        /// <summary>
        /// The three Disable methods switch off a subframe type the encoder may choose. Like the
        /// property setters, they are rejected after initialization.
        /// </summary>
        public void DisableConstantSubframes(bool value)
        {
            CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_disable_constant_subframes(_encoder, value));
        }

        public void DisableFixedSubframes(bool value)
        {
            CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_disable_fixed_subframes(_encoder, value));
        }

        public void DisableVerbatimSubframes(bool value)
        {
            CheckPreInit(StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_disable_verbatim_subframes(_encoder, value));
        }

        /// <summary>
        /// Converts a rejected native setter into an exception. The message assumes initialization
        /// is the only reason for rejection.
        /// </summary>
        private void CheckPreInit(bool accepted)
        {
            if (!accepted)
                throw new InvalidOperationException("Stream encoder is already initialized.");
        }

        /// <summary>
        /// Turns a failed native call into an exception named after the current encoder state, such
        /// as "ClientError".
        /// </summary>
        private void CheckState()
        {
            StreamEncoderInternal.EncoderState state = StreamEncoderInternal.NativeMethods.FLAC__stream_encoder_get_state(_encoder);
            if (state != StreamEncoderInternal.EncoderState.OK)
                throw new InvalidOperationException(state.ToString());
        }

        /// <summary>
        /// Called by libFLAC with size bytes of output. samples is 0 when the bytes are stream
        /// header or metadata rather than an audio frame.
        /// </summary>
        private StreamEncoderInternal.WriteStatus OnWrite(IntPtr encoder, byte[] buffer, uint size, uint samples, uint currentFrame, IntPtr clientData)
        {
            var eventArgs = new StreamEncoderWriteEventArgs(buffer, (int)samples, (int)currentFrame);
            // Copying the event to a local avoids a race with a handler being removed between the
            // null check and the call.
            var handler = Write;
            if (handler != null)
            {
                handler(this, eventArgs);
            }

            // With no subscribers the output is discarded and OK is returned. A FatalError result
            // makes libFLAC stop, and the pending native call then reports failure.
            return eventArgs.FatalError ? StreamEncoderInternal.WriteStatus.FatalError : StreamEncoderInternal.WriteStatus.OK;
        }
    }

    /// <summary>
    /// Carries one native write to handlers. FatalError is the only settable member and is the
    /// channel back to the encoder.
    /// </summary>
    public class StreamEncoderWriteEventArgs : EventArgs
    {
        public StreamEncoderWriteEventArgs(byte[] buffer, int samples, int currentFrame)
        {
            Buffer = buffer;
            Samples = samples;
            CurrentFrame = currentFrame;
        }

        public byte[] Buffer { get; private set; }

        public int CurrentFrame { get; private set; }

        /// <summary>
        /// Any handler setting this to true aborts encoding. Later handlers see the same instance
        /// and can read or reset it.
        /// </summary>
        public bool FatalError { get; set; }

        public int Samples { get; private set; }
    }
}

namespace FlacSharp.StreamEncoderInternal
{
    /// <summary>
    /// Values are read from native code as plain integers, so members must stay in the same order
    /// as libFLAC's state codes, starting at 0 for OK.
    /// </summary>
    enum EncoderState
    {
        OK,
        Unitialized,
        OggError,
        VerifyDecoderError,
        VerifiyMismatchInAudioData,
        ClientError,
        IOError,
        FramingError,
        MemoryAllocationError
    }

    /// <summary>
    /// Same ordering rule as EncoderState: the position of each member is the native init status
    /// code.
    /// </summary>
    enum InitStatus
    {
        OK,
        EncoderError,
        UnsupportedContainer,
        InvalidCallbacks,
        InvalidNumberOfChannels,
        InvalidBitsPerSample,
        InvalidSampleRate,
        InvalidBlockSize,
        InvalidMaxLpcOrder,
        InvalidQlpCoeffPrecision,
        BlockSizeTooSmallForLpcOrder,
        NotStreamable,
        InvalidMetada,
        AlreadyInitialized
    }

    /// <summary>
    /// P/Invoke declarations for libFLAC's stream encoder. All use the cdecl convention and take
    /// the handle from FLAC__stream_encoder_new.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Resolved by the runtime's native library search at the first call, so a missing file
        /// shows up as DllNotFoundException there.
        /// </summary>
        private const string FlacDll = "libFLAC_dynamic.dll";

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FLAC__stream_encoder_delete(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_finish(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint FLAC__stream_encoder_get_bits_per_sample(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint FLAC__stream_encoder_get_blocksize(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint FLAC__stream_encoder_get_channels(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_get_do_exhaustive_model_search(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint FLAC__stream_encoder_get_max_lpc_order(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint FLAC__stream_encoder_get_max_residual_partition_order(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint FLAC__stream_encoder_get_min_residual_partition_order(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint FLAC__stream_encoder_get_sample_rate(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern EncoderState FLAC__stream_encoder_get_state(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_get_verify(IntPtr encoder);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern InitStatus FLAC__stream_encoder_init_stream(IntPtr encoder, WriteCallback write_callback, SeekCallback seek_callback, TellCallback tell_callback, MetadataCallback metadata_callback, IntPtr clientData);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr FLAC__stream_encoder_new();

        /// <summary>
        /// The managed int array is passed as a pointer to 32-bit samples for the duration of the
        /// call.
        /// </summary>
        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_process_interleaved(IntPtr encoder, int[] buffer, uint samples);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_set_bits_per_sample(IntPtr encoder, uint value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_set_blocksize(IntPtr encoder, uint value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_set_channels(IntPtr encoder, uint channels);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_set_do_exhaustive_model_search(IntPtr encoder, bool value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_set_max_lpc_order(IntPtr encoder, uint value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_set_max_residual_partition_order(IntPtr encoder, uint value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_set_min_residual_partition_order(IntPtr encoder, uint value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_set_sample_rate(IntPtr encoder, uint value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_set_verify(IntPtr encoder, bool value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_disable_constant_subframes(IntPtr encoder, bool value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_disable_fixed_subframes(IntPtr encoder, bool value);

        [DllImport(FlacDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FLAC__stream_encoder_disable_verbatim_subframes(IntPtr encoder, bool value);

        /// <summary>
        /// Several delegate and enum types mirror libFLAC's callback signatures; only WriteCallback
        /// is passed to native code in this document.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void MetadataCallback(IntPtr encoder, IntPtr metadata, IntPtr clientData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ProgressCallback(IntPtr encoder, UInt64 bytesWritten, UInt64 samplesWritten, uint framesWritten, uint totalFramesEstimate, IntPtr clientData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate ReadStatus ReadCallback(IntPtr encoder, byte[] buffer, ref uint bytes, IntPtr clientData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate SeekStatus SeekCallback(IntPtr encoder, UInt64 absoluteByteOffset, IntPtr clientData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate TellStatus TellCallback(IntPtr encoder, UInt64 absoluteByteOffset, IntPtr clientData);

        /// <summary>
        /// SizeParamIndex = 2 tells the marshaller to build a managed array of size bytes from the
        /// native pointer on each call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate WriteStatus WriteCallback(IntPtr encoder, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]byte[] buffer, uint size, uint samples, uint currentFrame, IntPtr clientData);
    }

    /// <summary>
    /// Member order maps to native status codes, as with the other enums here.
    /// </summary>
    enum ReadStatus
    {
        Continue,
        EndOfStream,
        Abort,
        Unsupported
    }

    internal enum SeekStatus
    {
        OK,
        Error,
        Unsupported
    }

    internal enum TellStatus
    {
        OK,
        Error,
        Unsupported
    }

    /// <summary>
    /// 0 lets libFLAC continue and 1 makes it treat the write as fatal.
    /// </summary>
    internal enum WriteStatus
    {
        OK,
        FatalError
    }
}
