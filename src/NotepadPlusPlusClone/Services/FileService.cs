/*
 * Reads a text file into a string while detecting its encoding and BOM, and writes text back
 * through AtomicFileHelper with an encoder rebuilt from an encoding and BOM flag, such as the pair
 * ReadFile returned. ReadFile rejects files over 1 GB and then hands off to ReadTextNonLocking.
 * That method opens the file with full sharing, shows the detector at most the first 4096 bytes,
 * skips any BOM and decodes the rest. BOM-less UTF-8 is decoded strictly, and if any byte is
 * invalid the whole file is re-read as ANSI. GetWriteEncoding is what lets a reopened and saved
 * file keep its byte format.
 */
using System;
using System.IO;
using System.Text;
using NotepadPlusPlusClone.Helpers;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Services
{
    /// <summary>
    /// File I/O service. Uses AtomicFileHelper for writes.
    /// </summary>
    public class FileService : IFileService
    {
        /// <summary>Maximum file size supported for opening (1 GB).</summary>
        internal const long MAX_FILE_SIZE_BYTES = 1_073_741_824L;

        /// <summary>Files ≥ this size are opened in read-only large-file mode (100 MB).</summary>
        internal const long LARGE_FILE_THRESHOLD_BYTES = 104_857_600L;
        /// <summary>
        /// Length of the prefix given to the detector; also reused as the buffer size of the
        /// FileStream, readers and writer.
        /// </summary>
        private const int ENCODING_PROBE_BYTES = 4096;
        /// <summary>
        /// Throws DecoderFallbackException on invalid bytes instead of substituting replacement
        /// characters, which is what lets ReadTextNonLocking notice non-UTF-8 content and switch to
        /// ANSI.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8NoBom = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        private readonly IEncodingDetectionService _encodingDetection;

        public FileService(IEncodingDetectionService encodingDetection)
        {
            _encodingDetection = encodingDetection ?? throw new ArgumentNullException(nameof(encodingDetection));
        }

        /// <summary>
        /// Example: a 150 MB file returns isLargeFileMode true, a 50 MB file false, and a 1.5 GB
        /// file throws IOException before any byte is read. The size comes from FileInfo, so a
        /// missing file throws FileNotFoundException here.
        /// </summary>
        public (string content, Encoding encoding, bool hasBom, long fileSizeBytes, bool isLargeFileMode) ReadFile(string filePath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath, nameof(filePath));

            var fileInfo = new FileInfo(filePath);
            var fileSizeBytes = fileInfo.Length;

            EnsureSupportedFileSize(fileSizeBytes);

            var (content, encoding, hasBom) = ReadTextNonLocking(filePath);

            var isLargeFileMode = fileSizeBytes >= LARGE_FILE_THRESHOLD_BYTES;

            return (content, encoding, hasBom, fileSizeBytes, isLargeFileMode);
        }

        /// <summary>
        /// Exactly 1 GB is still allowed. The message uses integer division, so 1,500,000,000 bytes
        /// is reported as 1430 MB against a limit of 1024 MB.
        /// </summary>
        internal static void EnsureSupportedFileSize(long fileSizeBytes)
        {
            if (fileSizeBytes > MAX_FILE_SIZE_BYTES)
            {
                throw new IOException(
                    $"File is too large to open ({fileSizeBytes / 1_048_576} MB). " +
                    $"Maximum supported size is {MAX_FILE_SIZE_BYTES / 1_048_576} MB.");
            }
        }

        private (string content, Encoding encoding, bool hasBom) ReadTextNonLocking(string filePath)
        {
            // ReadWrite plus Delete sharing lets the file open while another process is writing
            // it, and does not stop others from writing, renaming or deleting it during the read.
            using var sourceStream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                ENCODING_PROBE_BYTES,
                FileOptions.SequentialScan);

            // An empty file skips detection and is reported as UTF-8 without BOM, so a later save
            // writes BOM-less UTF-8.
            if (sourceStream.Length == 0)
            {
                return (string.Empty, new UTF8Encoding(false), false);
            }

            // Feed detector a fixed prefix instead of whole file.
            var probeBytes = ReadEncodingProbeBytes(sourceStream, ENCODING_PROBE_BYTES);
            // Only the probe prefix decides the encoding; bytes past it matter only through the
            // strict UTF-8 check below.
            var (encoding, hasBom) = _encodingDetection.DetectEncoding(probeBytes);
            // The preamble length is 3 for UTF-8, 2 for UTF-16 and 4 for UTF-32. Math.Min keeps
            // the position inside the file should that length exceed the file size.
            var skipCount = hasBom ? encoding.GetPreamble().Length : 0;

            sourceStream.Position = Math.Min(skipCount, sourceStream.Length);

            // A BOM-less UTF-8 verdict rests only on the probe, so the strict reader checks the
            // whole file.
            if (!hasBom && encoding is UTF8Encoding)
            {
                try
                {
                    using var strictReader = new StreamReader(
                        sourceStream,
                        StrictUtf8NoBom,
                        detectEncodingFromByteOrderMarks: false,
                        bufferSize: ENCODING_PROBE_BYTES,
                        leaveOpen: true);
                    // leaveOpen keeps the stream usable for the catch block; the outer using
                    // disposes it.
                    return (strictReader.ReadToEnd(), encoding, hasBom);
                }
                catch (DecoderFallbackException)
                {
                    // hasBom is false on this path, so restarting at 0 drops no bytes. The ANSI
                    // result is returned with hasBom false, so a save writes ANSI.
                    sourceStream.Position = 0;
                    using var ansiReader = new StreamReader(
                        sourceStream,
                        Models.SupportedEncodings.Ansi,
                        detectEncodingFromByteOrderMarks: false,
                        bufferSize: ENCODING_PROBE_BYTES,
                        leaveOpen: true);
                    return (ansiReader.ReadToEnd(), Models.SupportedEncodings.Ansi, false);
                }
            }

            // The BOM was already skipped by setting Position, so BOM detection stays off and the
            // detected encoding decodes the rest as is.
            using var reader = new StreamReader(
                sourceStream,
                encoding,
                detectEncodingFromByteOrderMarks: false,
                bufferSize: ENCODING_PROBE_BYTES,
                leaveOpen: true);

            return (reader.ReadToEnd(), encoding, hasBom);
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked, and stops at end of stream when
        /// Read returns 0. Example: a 1000-byte file gives a 1000-byte buffer, a 10 MB file 4096
        /// bytes. It rewinds to 0 so the caller sets the start position itself.
        /// </summary>
        private static byte[] ReadEncodingProbeBytes(FileStream stream, int maxProbeBytes)
        {
            var probeLength = (int)Math.Min(stream.Length, maxProbeBytes);
            var buffer = new byte[probeLength];
            var totalRead = 0;

            while (totalRead < probeLength)
            {
                var read = stream.Read(buffer, totalRead, probeLength - totalRead);
                if (read == 0)
                {
                    break;
                }

                totalRead += read;
            }

            if (totalRead < probeLength)
            {
                Array.Resize(ref buffer, totalRead);
            }

            stream.Position = 0;
            return buffer;
        }

        /// <summary>
        /// The content is streamed into the stream that AtomicFileHelper supplies; leaveOpen leaves
        /// that stream to the helper.
        /// </summary>
        public void WriteFile(string filePath, string content, Encoding encoding, bool hasBom)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath, nameof(filePath));
            ArgumentNullException.ThrowIfNull(content, nameof(content));
            ArgumentNullException.ThrowIfNull(encoding, nameof(encoding));

            // Preserve the original encoding family and BOM decision when reopening/saving.
            // For example, UTF-16LE input must round-trip as UTF-16LE, not be reinterpreted with a generic Unicode encoding.
            var effectiveEncoding = GetWriteEncoding(encoding, hasBom);

            AtomicFileHelper.WriteAtomic(filePath, stream =>
            {
                // Disposing the writer at the end of the lambda flushes the buffered text, and the
                // preamble if effectiveEncoding has one, before WriteAtomic continues.
                using var writer = new StreamWriter(stream, effectiveEncoding, bufferSize: ENCODING_PROBE_BYTES, leaveOpen: true);
                writer.Write(content);
            });
        }

        /// <summary>
        /// UTF-8 is matched by type, and UTF-16 LE/BE and UTF-32 LE/BE by code page (1200, 1201,
        /// 12000, 12001). Each is rebuilt so that hasBom alone decides whether a BOM is written.
        /// Any other encoding, ANSI included, is returned unchanged.
        /// </summary>
        private static Encoding GetWriteEncoding(Encoding encoding, bool hasBom)
        {
            if (encoding is UTF8Encoding)
            {
                return new UTF8Encoding(hasBom);
            }

            if (encoding.CodePage == Encoding.Unicode.CodePage)
            {
                return new UnicodeEncoding(bigEndian: false, byteOrderMark: hasBom);
            }

            if (encoding.CodePage == Encoding.BigEndianUnicode.CodePage)
            {
                return new UnicodeEncoding(bigEndian: true, byteOrderMark: hasBom);
            }

            if (encoding.CodePage == Encoding.UTF32.CodePage)
            {
                return new UTF32Encoding(bigEndian: false, byteOrderMark: hasBom);
            }

            // Big-endian UTF-32 has no static property, so a throwaway instance supplies its code
            // page.
            if (encoding.CodePage == new UTF32Encoding(bigEndian: true, byteOrderMark: false).CodePage)
            {
                return new UTF32Encoding(bigEndian: true, byteOrderMark: hasBom);
            }

            return encoding;
        }
    }
}
