/*
 * Parses a text firmware image into HexRecords. The first line is a header that gives the silicon
 * ID, the silicon revision and the checksum type. Each line that starts with a colon is one flash
 * row written as pairs of hex digits. ParseData must run before HexRecords or the header fields
 * are read. It checks each row's line checksum and throws on the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MideVik.Utils;

namespace MideVik.Firmware
{
    public class HexParser
    {
        #region Properties
        public List<HexRecord> HexRecords;
        /// <summary>
        /// Counts data bytes across all rows; ParseData adds to it without resetting it.
        /// </summary>
        public int TotalByteCount;

        public UInt32 SiliconID;

        public byte SiliconRev;

        public ChecksumTypeEnum ChecksumType;
        #endregion

        #region Fields
        private readonly string[] lines;
        #endregion

        public HexParser(String[] lines)
        {
            this.lines = lines;
        }

        public enum ChecksumTypeEnum
        {
            Sum,
            CRC16
        };

        /// <summary>
        /// Parses the data.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Error parsing firmware: failed checksum</exception>
        public void ParseData()
        {
            HexRecords = new List<HexRecord>();

            // The header needs at least 12 hex characters: 8 for the ID, then 2 for the revision
            // and 2 for the checksum type, where 0 selects Sum and any other value selects CRC16.
            // An empty array throws here.
            string firstLine = lines[0];
            
            SiliconID = UInt32AtIndex(firstLine, 0);
            SiliconRev = ByteAtIndex(firstLine, 8);
            if (ByteAtIndex(firstLine, 10) == 0)
            {
                ChecksumType = ChecksumTypeEnum.Sum;
            }
            else
            {
                ChecksumType = ChecksumTypeEnum.CRC16;
            }
            
            foreach (string line in lines)
            {
                // Lines without a leading colon, including empty ones, are skipped.
                if (line.Length != 0 && line.Substring(0, 1).Equals(":"))
                {
                    HexRecord record = new HexRecord();

                    record.ArrayID = ByteAtIndex(line, 1);
                    
                    // Convert 2 bytes (Big Endian) to 16-bit short in platform agnostic way
                    byte rowNumMsb = ByteAtIndex(line, 3);
                    byte rowNumLsb = ByteAtIndex(line, 5);
                    // Example: the pairs 01 and 2C give row 0x012C, which is 300.
                    record.RowNumber = (ushort) ((rowNumMsb << 8) | rowNumLsb);
                    
                    // Record data from index 11 to length - 2
                    for (int i = 11; i < line.Length - 2; i += 2)
                    {
                        // Data runs from character 11 up to the last two characters, which hold
                        // the line checksum; characters 7 to 10 are not read.
                        record.Data.Add(ByteAtIndex(line, i));
                        TotalByteCount += 1;
                    }

                    // This checksum covers the data bytes only, while RecordIsValid also covers
                    // the header bytes of the line.
                    record.Checksum = CalcChecksum(record.Data);

                    // If the checksum doesn't match, throw exception
                    if (!RecordIsValid(line))
                    {
                        throw new InvalidOperationException("Error parsing firmware: failed checksum");
                    }

                    HexRecords.Add(record);
                }
            }

            Logger.Debug("Processed lines");
        }

        private byte ByteAtIndex(string lineDataString, int index)
        {
            // Reads the two hex characters starting at index, so index is a character offset, not
            // a byte index.
            return Byte.Parse(lineDataString.Substring(index, 2), NumberStyles.HexNumber);
        }

        private UInt32 UInt32AtIndex(string lineDataString, int index)
        {
            return UInt32.Parse(lineDataString.Substring(index, 8), NumberStyles.HexNumber);
        }

        /// <summary>
        /// Two's complement of the byte sum, wrapping mod 256. Example: bytes 0x10 and 0x20 sum to
        /// 0x30, which inverts to 0xCF, and adding 1 gives 0xD0, so 0x30 + 0xD0 wraps to 0.
        /// </summary>
        private byte CalcChecksum(List<byte> bytes)
        {
            byte checksum = 0;
            foreach (byte b in bytes)
            {
                checksum += b;
            }
            checksum = (byte) ~checksum;
            checksum += 1;

            return checksum;
        }

        /// <summary>
        /// Sums every byte pair from character 1 up to the final pair, takes the same two's
        /// complement and compares the result with that final pair. Byte.Parse throws on non-hex
        /// digits.
        /// </summary>
        public bool RecordIsValid(string line)
        {
            byte checksum = 0;
            for (int i = 1; i < line.Length - 2; i += 2)
            {
                checksum += ByteAtIndex(line, i);
            }
            checksum = (byte) ~checksum;
            checksum += 1;

            return checksum == ByteAtIndex(line, line.Length - 2);
        }
    }
}
