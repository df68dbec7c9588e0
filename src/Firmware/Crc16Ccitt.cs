/*
 * Computes a 16-bit CRC over a byte list, bit by bit and least significant bit first, with the
 * reflected CCITT polynomial 0x8408. It starts from 0xFFFF and complements the result, so an empty
 * list yields 0x0000.
 */
namespace MideVik.Firmware
{
    public static class Crc16Ccitt
    {
        public static UInt16 ComputeChecksum(List<byte> bytes)
        {
            UInt16 crc = 0xffff;
            const UInt16 poly = 0x8408;

            foreach (byte b in bytes)
            {
                int cb = b;
                for (int i = 0; i < 8; i++)
                {
                    if (((crc & 1) ^ (cb & 0x0001)) != 0)
                        crc = (UInt16)((crc >> 1) ^ poly);
                    else
                        crc >>= 1;
                    cb >>= 1;
                }
            }

            crc = (UInt16)~crc;

            return crc;
        }
    }
}
