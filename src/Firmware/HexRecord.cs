/*
 * Holds one parsed flash row: its array ID, its row number, its data bytes and the checksum
 * HexParser computes over the data.
 */
using System.Collections.Generic;

namespace MideVik.Firmware
{
    public class HexRecord
    {
        public byte ArrayID;
        public ushort RowNumber;
        public List<byte> Data;
        public byte Checksum;

        public HexRecord()
        {
            Data = new List<byte>();
        }
    }
}
