using System;
using System.IO;
using System.Runtime.InteropServices;
using MmioNative;
using Conversion;

namespace Dalretro.Audio
{
    /// <summary>
    /// Reads PCM or WAVE data from AVI file.
    /// </summary>
    [CLSCompliant(true)]
    public class AviReader : AudioReader, IAudioReader
    {
        private const int MMIOM_READ = 0;
        private const int MMIOM_SEEK = 2;
        private const int MMIOM_OPEN = 3;
        private const int MMIOM_CLOSE = 4;
        private const int MMSYSERR_NOERROR = 0;

        int _aviFile = 0;
        MmioApi.MMIOProc callBackInstance;
        IntPtr _pAVIStream;
        IntPtr _ptrFormat;
        bool _audioExists = false;
        /// <summary>
        /// Initializes a new instance of the AviReader class.
        /// </summary>
        /// <param name="input">Stream of AVI file.</param>
        public AviReader(Stream input) : base(input)
        {
            //You must keep the reference alive as long as you still need MMIOProc.
            callBackInstance = new MmioApi.MMIOProc(MyCallbackProc);

            MmioApi.MmioInstallIOProc(MmioApi.MmioStringToFourcc("MEY ", 16u), callBackInstance, 0x10000);
            AcmInterop.AVIFileInit();

            string fileName = "test.MEY+";
            int openErr = AcmInterop.AVIFileOpen(ref _aviFile, fileName, 0, 0);

            if (openErr != 0)
            {
                AcmInterop.AVIFileExit();
                MmioApi.MmioInstallIOProc(MmioApi.MmioStringToFourcc("MEY ", 16u), null, 0x20000);
                throw new AviReaderException("Can not open AVI stream");
            }

            openErr = AcmInterop.AVIFileGetStream(_aviFile, out _pAVIStream, AcmInterop.streamtypeAUDIO, 0);

            _audioExists = openErr == 0;

        }
        private int MyCallbackProc(ref MmioApi.MMIOINFO lpMMIOInfo, int uMessage, int lParam1, int lParam2)
        {
            switch (uMessage)
            {
                case MMIOM_OPEN:
                    lpMMIOInfo.lDiskOffset = 0;
                    return MMSYSERR_NOERROR;
                case MMIOM_CLOSE:
                    return MMSYSERR_NOERROR;
                case MMIOM_READ:
                    byte[] buffer = new byte[lParam2];
                    this.BaseStream.Position = lpMMIOInfo.lDiskOffset;
                    int read = this.BaseStream.Read(buffer, 0, lParam2);
                    Marshal.Copy(buffer, 0, new IntPtr(lParam1), read);
                    lpMMIOInfo.lDiskOffset += read;
                    return read;
                case MMIOM_SEEK:
                    switch (lParam2)
                    {
                        case MmioApi.SeekSet:
                            lpMMIOInfo.lDiskOffset = lParam1;
                            break;
                        case MmioApi.SeekCurrent:
                            lpMMIOInfo.lDiskOffset += lParam1;
                            break;
                        case MmioApi.SeekEnd:
                            lpMMIOInfo.lDiskOffset = (int)this.BaseStream.Length + lParam1;
                            break;
                    }
                    return lpMMIOInfo.lDiskOffset;
            }
            return -1;
        }

        /// <summary>
        /// Gets a value indicating whether the opened AVI stream has audio.
        /// </summary>
        public bool HasAudio
        {
            get { return _audioExists; }
        }
        /// <summary>
        /// Reads the hData of the audio format.
        /// </summary>
        /// <returns>The hData that points to the audio format or IntPtr.Zero. The value must be released by the GlobalFree.</returns>
        public override IntPtr ReadFormat()
        {
            if (!_audioExists) return IntPtr.Zero;

            if (_ptrFormat != IntPtr.Zero) return _ptrFormat;
            //Get format from stream
            int cb = ConversionConstants.InitialSize;
            _ptrFormat = Marshal.AllocHGlobal(cb);
            AcmInterop.AVIStreamReadFormat(_pAVIStream, 0, _ptrFormat, ref cb);

            return _ptrFormat;
        }
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the stream by the number of bytes read.
        /// </summary>
        /// <returns>A byte[] containing the audio data.</returns>
        public override byte[] ReadData()
        {
            int len = GetLengthInBytes();

            return this.ReadDataInBytes(0, len);
        }
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the audio stream by the number of seconds read.
        /// </summary>
        /// <param name="skipSeconds">The number of seconds to skip from starting reading audio.</param>
        /// <returns>The audio data.</returns>
        public override byte[] ReadData(int skipSeconds)
        {
            int len = this.GetLengthInBytes();

            int skip = AcmInterop.AVIStreamTimeToSample(_pAVIStream, skipSeconds * 1000) * this.GetSampleSize();

            return this.ReadDataInBytes(skip, len);
        }
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the audio stream byte the number of seconds read.
        /// </summary>
        /// <param name="skipSeconds">The number of seconds to skip from starting reading audio data.</param>
        /// <param name="readSeconds">The number of seconds to read audio.</param>
        /// <returns>The audio data.</returns>
        public override byte[] ReadData(int skipSeconds,int readSeconds)
        {
            int skip = AcmInterop.AVIStreamTimeToSample(_pAVIStream, skipSeconds * 1000) * this.GetSampleSize();
            int read = AcmInterop.AVIStreamTimeToSample(_pAVIStream, readSeconds * 1000) * this.GetSampleSize();

            return this.ReadDataInBytes(skip, read);
        }
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the audio stream by the number of bytes read.
        /// </summary>
        /// <param name="skipBytes">The number of bytes to skip from starting reading audio.</param>
        /// <returns>The audio data.</returns>
        public override byte[] ReadDataInBytes(int skipBytes)
        {
            int len = this.GetLengthInBytes();

            return this.ReadDataInBytes(skipBytes, len);
        }
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the audio stream by the number of bytes read.
        /// </summary>
        /// <param name="skipBytes">The number of bytes to skip from starting reading audio data.</param>
        /// <param name="readBytes">The number of bytes to read.</param>
        /// <returns>The audio data.</returns>
        public override byte[] ReadDataInBytes(int skipBytes,int readBytes)
        {
            if (!_audioExists) return new byte[0];

            int sampleSize = this.GetSampleSize();
            int samplesToSkip = skipBytes / sampleSize;
            int samplesToRead = readBytes / sampleSize;

            IntPtr buf = Marshal.AllocHGlobal(readBytes);

            try
            {
                int ret = ReadNextSample(samplesToSkip, samplesToRead, buf, readBytes);

                byte[] data = new byte[ret];
                Marshal.Copy(buf, data, 0, data.Length);

                return data;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        private int ReadNextSample(int start,int lenSamples,IntPtr mem, int len)
        {
            int bytesRead=0;
            int samplesRead=0;

            int err = AcmInterop.AVIStreamRead(_pAVIStream, start, lenSamples, mem, len, ref bytesRead, ref samplesRead);

            if (err!=0)
            {
                throw new AviReaderException("Can not read");
            }
            return bytesRead;

        }
        private int GetSampleSize()
        {
           return  ReadNextSample(0, 1, IntPtr.Zero, 0);
        }
        /// <summary>
        /// Gets the length of the audio data in milliseconds.
        /// </summary>
        /// <returns>The length of the audio data in milliseconds.</returns>
        public override int GetDurationInMS()
        {
            if (!_audioExists) return 0;

            int len = this.GetLength();
            return AcmInterop.AVIStreamSampleToTime(_pAVIStream, len);
        }
        /// <summary>
        /// Gets the length of the audio data in bytes.
        /// </summary>
        /// <returns>The length of the audio data in bytes.</returns>
        public override int GetLengthInBytes()
        {
            if (!_audioExists) return 0;

            return this.GetSampleSize()*this.GetLength();
        }
        private int GetLength()
        {
            if (!_audioExists) return 0;

            return AcmInterop.AVIStreamLength(_pAVIStream);
        }
        public override void Close()
        {
            if (_audioExists)
                AcmInterop.AVIStreamRelease(_pAVIStream);
            AcmInterop.AVIFileRelease(_aviFile);
            AcmInterop.AVIFileExit();
            //You must uninstall the IoProc by calling the mmioInstallIOProc function with the IoProc and NULL specified as the parameters
            MmioApi.MmioInstallIOProc(MmioApi.MmioStringToFourcc("MEY ", 16u), null, 0x20000);
            base.Close();
        }
    }

    /// <summary>
    /// The exception that is thrown when an audio error occurs while reads AVI.
    /// </summary>
    [Serializable]
    public class AviReaderException : AudioException
    {
        private String message = "";
        /// <summary>
        /// Create new <code>AviReaderException</code> instance.
        /// </summary>
        /// <param name="message">String that describes why the exception occurred.</param>
        public AviReaderException(string message)
        {
            this.message = message;
        }
        /// <summary>
        /// Create new <code>AvaiReaderException</code> instance.
        /// </summary>
        public AviReaderException() : this("")
        {
        }
        /// <summary>
        /// Gets a message that describes the current exception.
        /// </summary>
        public override string Message
        {
            get
            {
                return message;
            }
        }
    }
}
