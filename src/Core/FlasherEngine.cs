/*
 * Checks, corrects and moves 512 KiB flash images to and from the unit over the connection it is
 * given. The firmware check compares six ASCII bytes of an image with the identification it holds.
 * Correction goes through PerformSectionCorrection, which sums each section into its last two
 * bytes in place. Read and Write first reopen the port at the chosen baud rate, then hand the
 * range to InBlocks, which cuts it into blocks for the connection and reports progress.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using System.Threading;
using Flasher.UI.Avalon.Models;

namespace Flasher.Core
{
    /// <summary>
    /// The identified unit's flash: a 512 KiB image of a program section 0x00000-0x6FFFF and a
    /// calibration section 0x70000-0x7FFFF, each ending with the big-endian 16-bit sum of its
    /// other bytes.
    /// </summary>
    internal class FlasherEngine
    {
        internal const int ImageSize = 0x80000;
        internal const int CalibrationStart = 0x70000;
        internal const int FirmwareAddress = 0x100;
        internal const int FirmwareLength = 6;
        /// <summary>
        /// Measured from the calibration section's start, not from the image's start.
        /// </summary>
        private const int SoftwareOffset = 0x10;
        private const int SoftwareLength = 8;

        private readonly EcuConnection _connection;
        private readonly EcuIdentification _identification;

        internal FlasherEngine(EcuConnection connection, EcuIdentification identification)
        {
            _connection = connection;
            _identification = identification;
        }

        internal int BaudRate => _connection.BaudRate;

        /// <summary>
        /// Plain string equality on the six bytes at 0x100, so any difference in case or padding
        /// counts as a mismatch.
        /// </summary>
        internal bool CheckFirmwareVersionMatch(byte[] image) => GetFirmwareVersionS(image) == _identification.FirmwareVersion;

        internal string GetFirmwareVersionS(byte[] image) => Encoding.ASCII.GetString(image, FirmwareAddress, FirmwareLength);

        /// <summary>
        /// The software version of a full dump or of a calibration-only dump.
        /// </summary>
        internal string GetSoftwareVersion(byte[] dump)
        {
            // Only an exact 512 KiB dump is taken as full; any other length is read as a
            // calibration-only dump. For a 64 KiB calibration read, the version comes from bytes
            // 0x10 to 0x17.
            int calibration = dump.Length == ImageSize ? CalibrationStart : 0;
            return Encoding.ASCII.GetString(dump, calibration + SoftwareOffset, SoftwareLength);
        }

        internal void PrepareBinaryStructure(ref byte[] image, IProgress<string> status) => PerformSectionCorrection(ref image, status);

        /// <summary>
        /// Stores each section's checksum, reporting per section whether it was corrected.
        /// </summary>
        internal void PerformSectionCorrection(ref byte[] image, IProgress<string> progress)
        {
            // Checked first so that both sections, with their checksum bytes at 0x6FFFE and
            // 0x7FFFE, lie inside the array.
            if (image.Length != ImageSize)
            {
                throw new ArgumentException($"The image has {image.Length} bytes, not {ImageSize}");
            }

            CorrectSection(image, "Program", 0, CalibrationStart, progress);
            CorrectSection(image, "Calibration", CalibrationStart, ImageSize, progress);
        }

        internal byte[] Read(int baudRate, int start, int length, IProgress<string> status, IProgress<int> progress, CancellationToken token)
        {
            _connection.Open(baudRate);
            // Integer division: 0x80000 bytes shows as 512 KB and 0x10000 bytes as 64 KB.
            status.Report($"Reading {length / 1024} KB from 0x{start:X5}...");
            var data = new byte[length];
            // Each answer is copied to its own offset, so data ends up in address order.
            InBlocks(length, progress, token, (offset, count) => _connection.ReadMemory(start + offset, count).CopyTo(data, offset));

            status.Report("Read complete");
            return data;
        }

        /// <summary>
        /// Erases length bytes from start and writes the image's bytes there.
        /// </summary>
        internal void Write(int baudRate, byte[] image, int start, int length, IProgress<string> status, IProgress<int> progress, CancellationToken token)
        {
            _connection.Open(baudRate);
            status.Report($"Erasing {length / 1024} KB from 0x{start:X5}...");
            // The whole range is erased before the first block is written. A cancel during writing
            // leaves the rest of the range erased.
            _connection.EraseMemory(start, length);
            status.Report("Writing...");
            // The image is indexed by absolute address, so a write from 0x70000 takes
            // image[0x70000..]. The image must therefore be full size even for a calibration
            // write.
            InBlocks(length, progress, token, (offset, count) => _connection.WriteMemory(start + offset, image[(start + offset)..(start + offset + count)]));

            status.Report("Write complete");
        }

        internal void CloseComPort() => _connection.Close();

        /// <summary>
        /// Walks length bytes in the unit's largest blocks, reporting 0-100 progress and stopping on
        /// the token.
        /// </summary>
        private static void InBlocks(int length, IProgress<int> progress, CancellationToken token, Action<int, int> block)
        {
            // With 128-byte blocks, 0x10000 bytes take 512 requests and 0x80000 bytes take 4096.
            for (int offset = 0; offset < length; offset += EcuConnection.MaxBlock)
            {
                // Checked only between blocks, so a block already sent always finishes.
                token.ThrowIfCancellationRequested();
                int count = Math.Min(EcuConnection.MaxBlock, length - offset);
                block(offset, count);
                // Integer percent: the first 128 of 65536 bytes gives 0, and the last block gives
                // 100. 0x80000 * 100 still fits in an int.
                progress.Report((offset + count) * 100 / length);
            }
        }

        private static void CorrectSection(byte[] image, string name, int start, int end, IProgress<string> progress)
        {
            // The sum wraps modulo 65536. The loop stops at end - 2 so that the checksum bytes are
            // left out of their own sum.
            ushort sum = 0;
            for (int i = start; i < end - 2; i++)
            {
                sum += image[i];
            }

            ushort stored = BinaryPrimitives.ReadUInt16BigEndian(image.AsSpan(end - 2));
            if (stored == sum)
            {
                progress?.Report($"{name} checksum right: {sum:X4}");
            }
            else
            {
                // Overwrites the stored value in the caller's array, which is why the section is
                // reported as corrected.
                BinaryPrimitives.WriteUInt16BigEndian(image.AsSpan(end - 2), sum);
                progress?.Report($"{name} checksum corrected: {stored:X4} to {sum:X4}");
            }
        }
    }
}
