using System;
namespace MideVik.Firmware;

/// <summary>
/// CRC-16 with polynomial 0x1021, initial value zero, most significant bit first, matching the C
/// routine quoted below.
/// </summary>
public static class HexCrc
{
    ///
    /// https://elixir.bootlin.com/u-boot/latest/source/tools/kwboot.c#L106
    /// static int
    /// kwboot_crc16(unsigned char *p, int i)
    /// {
    ///     unsigned short crc = 0;
    ///
    ///     while (--i >= 0) {
    ///			crc = crc ^ (unsigned int)*p++ << 8;
    ///
    ///			for (int j = 0; j < 8; j++) {
    ///				if (crc & 0x8000) {
    ///					crc = crc << 1 ^ 0x1021;
    ///				} else {
    ///					crc = crc << 1;
    ///				}
    ///			}
    ///		}
    ///
    ///		return crc;
    /// }
    ///

    #region Methods
    public static UInt16 genCrc16(byte[] bytes, int length)
    {
        UInt16 crc = 0;
        var ptr = 0;

        while (--length >= 0)
        {
            // Each byte is folded into the high byte before its eight shifts.
            crc = (ushort)(crc ^ (uint)bytes[ptr++] << 8);

            for (var j = 0; j < 8; j++)
            {
                if ((crc & 0x8000) > 0)
                {
                    crc = (ushort)(crc << 1 ^ 0x1021);
                }
                else
                {
                    crc = (ushort)(crc << 1);
                }
            }
        }

        return crc;
    }

    #endregion Methods
}
