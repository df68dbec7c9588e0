/*
 * Frames a payload in this order: two STX bytes, then the payload with each STX, ETX or DLE byte
 * preceded by DLE, then an escaped checksum, then ETX. An empty payload gives an empty packet.
 */
using System.Collections.Generic;
namespace MideVik.Models;

public class DataPacket
{
    private const byte STX = 0x0F;
    private const byte ETX = 0x04;
    private const byte DLE = 0x05;
    public List<byte> packet;

    public DataPacket(byte[] data)
    {
        packet = new List<byte>();
        if (data.Length == 0)
        {
            return;
        }
        packet.Add(STX);
        packet.Add(STX);
        var dataSum = 0;
        var dataPositionIndex = 2;
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i] == ETX || data[i] == DLE || data[i] == STX)
            {
                packet.Add(DLE);
                dataPositionIndex++;
            }
            packet.Add(data[i]);
            // dataPositionIndex points at the data byte itself, past any inserted DLE, so the
            // escape bytes are never summed.
            dataSum += packet[dataPositionIndex];
            dataPositionIndex++;
        }
        // This is the two's complement of the sum's low byte. For example, payload 01 02 sums to
        // 3, giving checksum FD and packet 0F 0F 01 02 FD 04.
        var checksum = (byte)(~dataSum + 0x01);
        if (checksum == ETX || checksum == DLE || checksum == STX)
        {
            packet.Add(DLE);
            dataPositionIndex++;
        }
        packet.Add(checksum);
        dataPositionIndex++;
        packet.Add(ETX);
    }
}
