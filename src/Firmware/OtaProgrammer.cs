/*
 * Flashes firmware to a connected BLE device over the air. UpdateFirmware downloads hex files,
 * parses them with HexParser, and passes the bootloader image (when requested) and then the
 * application image to WriteFirmware. WriteFirmware reboots the device into its bootloader,
 * programs and verifies each row, checks the whole image, exits the bootloader and reconnects.
 * Each command method clears readValue, readChar and readCharUuid, writes a packet built by
 * NewCommandPacket and FinishPacket, then polls readChar, which the characteristic subscription
 * sets when a reply arrives. DeviceReconnected is set the same way on connection, and CleanUp
 * drops both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;
using MideVik.Controllers;
using MideVik.Helpers;
using MideVik.Interfaces;
using MideVik.Models;
using MideVik.Services;
using MideVik.Utils;

namespace MideVik.Firmware
{
    public class OtaProgrammer : Programmer
    {
        private IBleService _bleService;
        
        private MideVikDevice MyDevice;

        private CancellationTokenSource CancellationTokenSource;

        /// <summary>
        /// Set when a pass is cancelled or when the application pass does not end with the device
        /// running outside the bootloader; UpdateFirmware then reports Failed instead of Complete.
        /// </summary>
        private bool FirmwareUpdateFailed;
        
        private bool DeviceReconnected;

        /// <summary>
        /// readChar turns true when a notification from readCharUuid arrives, and readValue holds
        /// that notification's bytes.
        /// </summary>
        private bool readChar;
        private byte[] readValue;

        private bool IncludeBootloader;
        
        /// <summary>
        /// True when flashing the remote rather than the manifold. It chooses the JSON keys and the
        /// status text, and decides whether a reconnect is awaited after the application pass.
        /// </summary>
        private bool IsRemote;
        private string readCharUuid = "";
        
        private const byte StartByte = 0x01;
        private const byte EndByte = 0x17;
        /// <summary>
        /// Largest data count allowed in a row; WriteFirmware throws for any row above it.
        /// </summary>
        private const ushort MaxRowLength = 256;
        
        // DataLength + row number (2) + array ID (1)
        private const ushort ProgramRowDataOverhead = 3;

        /// <summary>
        /// The command byte placed after StartByte in every packet; VerifyImage also uses
        /// VerifyRow, with an empty payload.
        /// </summary>
        private enum CommandCodeEnum : int
        {
            SendData = 0x37,
            EnterBootloader = 0x38,
            ProgramRow = 0x39,
            VerifyRow = 0x3A,
            ExitBootloader = 0x3B
        }

        public OtaProgrammer()
        {
            _bleService = ServiceHelper.GetService<IBleService>();
            MyDevice = BleManager.sharedInstance.ConnectedDevice;

            // Stores the reply only when its upper-cased UUID equals readCharUuid, so a match
            // needs readCharUuid to be in upper case; other notifications are only logged.
            MessagingCenter.Subscribe<BleManager, UpdatedChar>(this, BleManager.MC_UPDATED_CHARACTERISTIC, (sender, updatedChar) =>
            {
                if (readCharUuid.Equals(updatedChar.CharUuid.ToUpper()))
                {
                    // The buffer is sized from the first notification after a reset, and later
                    // notifications before the next reset are copied into the same array.
                    if (readValue == null)
                    {
                        readValue = new byte[updatedChar.Bytes.Length];
                    }
                    updatedChar.Bytes.CopyTo(readValue, 0);
                    readChar = true;
                }
                else
                {
                    Logger.Debug("Unexpected char: " + updatedChar.CharUuid.ToUpper());
                }
            });

            // Any device connection sets the flag that StartBootloader and ResetConnection poll
            // for.
            MessagingCenter.Subscribe<BleManager, BleDeviceModel>(this, BleManager.MC_DEVICE_CONNECTED, (sender, device) =>
            {
                Logger.Debug("MC_DEVICE_CONNECTED");
                DeviceReconnected = true;
            });
        }

        /// <summary>
        /// Removes both subscriptions made in the constructor; call it once the programmer is no
        /// longer needed.
        /// </summary>
        public void CleanUp()
        {
            MessagingCenter.Unsubscribe<BleManager, UpdatedChar>(this, BleManager.MC_UPDATED_CHARACTERISTIC);
            MessagingCenter.Unsubscribe<BleManager, BleDeviceModel>(this, BleManager.MC_DEVICE_CONNECTED);
        }
 
        public async Task UpdateFirmware(JObject firmwareObject, bool includeBootloader, bool isRemote, IProgress<FirmwareProgress> firmwareProgress, CancellationTokenSource cancellationTokenSource)
        {
            if (firmwareObject == null || firmwareProgress == null)
            {
                throw new Exception("Firmware meta data missing.");
            }

            FirmwareUpdateFailed = false;
            MyProgress = firmwareProgress;
            CancellationTokenSource = cancellationTokenSource;
            IncludeBootloader = includeBootloader;
            IsRemote = isRemote;

            isBusy = true;

            Stopwatch watch = new Stopwatch();
            watch.Start();

            MyProgress.Report(new FirmwareProgress
            {
                Status = "Downloading firmware",
                Progress = 0.005f
            });
            
            AwsService awsService = new AwsService();

            string applicationFilePath = "";
            string bootloaderFilePath = "";
            
            if (isRemote)
            {
                // Remote images come from the remote and remoteBootloader objects, and manifold
                // images from manifold and manifoldBootloader. Each object must hold a filename,
                // which is passed to DownloadFile as the key.
                string appKey = firmwareObject.Value<JObject>("remote")
                                              .Value<string>("filename");
                applicationFilePath = await awsService.DownloadFile(appKey, 30);
                
                if (includeBootloader)
                {
                    string bootKey = firmwareObject.Value<JObject>("remoteBootloader")
                                                   .Value<string>("filename");
                    bootloaderFilePath = await awsService.DownloadFile(bootKey, 30);
                }
            }
            else
            {
                string appKey = firmwareObject.Value<JObject>("manifold")
                                              .Value<string>("filename");
                applicationFilePath = await awsService.DownloadFile(appKey, 30);
                
                if (includeBootloader)
                {
                    string bootKey = firmwareObject.Value<JObject>("manifoldBootloader")
                                                  .Value<string>("filename");
                    bootloaderFilePath = await awsService.DownloadFile(bootKey, 30);
                }
            }

            // An empty path means a download failed. isBusy is cleared before throwing because the
            // try/finally below has not been entered yet.
            if (String.IsNullOrEmpty(applicationFilePath))
            {
                isBusy = false;
                throw new Exception("Error downloading application firmware.");
            }
            else if (includeBootloader && String.IsNullOrEmpty(bootloaderFilePath))
            {
                isBusy = false;
                throw new Exception("Error downloading bootloader firmware.");
            }

            MyProgress.Report(new FirmwareProgress
            {
                Status = "Parsing firmware file",
                Progress = 0.02f
            });

            // Cancellation at this point returns without a final progress report.
            if (cancellationTokenSource.IsCancellationRequested)
            {
                isBusy = false;
                return;
            }

            // Both images are parsed before any write, so a bad checksum in either one throws
            // before the device is touched.
            string[] lines = File.ReadAllLines(applicationFilePath);
            HexParser applicationParser = new HexParser(lines);
            applicationParser.ParseData();
             
            HexParser bootloaderParser = null;
            if (includeBootloader)
            {
                lines = File.ReadAllLines(bootloaderFilePath);
                bootloaderParser = new HexParser(lines);
                bootloaderParser.ParseData();
            }

            // The programmer stays busy until the writes end, normally or by an exception.
            try
            {
                if (includeBootloader)
                {
                    Logger.Debug("Flashing bootloader");
                    await WriteFirmware(bootloaderParser, true, MyProgress, cancellationTokenSource);
                }
            
                Logger.Debug("Flashing application");
                await WriteFirmware(applicationParser, false, MyProgress, cancellationTokenSource);
            }
            finally
            {
                isBusy = false;
            }

            watch.Stop();
            Logger.Debug($"Elapsed={watch.Elapsed}");

            // Reached only when no write threw; exceptions from WriteFirmware reach the caller
            // after the finally block runs.
            MyProgress.Report(new FirmwareProgress
            {
                Status = FirmwareUpdateFailed ? "Failed" : "Complete",
                Progress = 1.00
            });
        }

        private async Task WriteFirmware(HexParser hexParser, bool isBootloader, IProgress<FirmwareProgress> firmwareProgress, CancellationTokenSource cancellationTokenSource)
        {
            // The application pass starts at 0.53 when the bootloader was flashed first, and every
            // other pass starts at 0.03.
            MyProgress.Report(new FirmwareProgress
            {
                Status = IsRemote ? "Rebooting remote" : "Rebooting manifold",
                Progress = IncludeBootloader && !isBootloader ? 0.53f : 0.03f
            });

            // A cancelled write leaves the update unfinished, so it is reported as failed.
            if (cancellationTokenSource.IsCancellationRequested)
            {
                // UpdateFirmware still calls the next pass, which also returns here, and then
                // reports Failed at 1.00.
                FirmwareUpdateFailed = true;
                isBusy = false;
                return;
            }

            // A device that is already in its bootloader skips the reset and reconnect.
            if (!BleManager.sharedInstance.IsBootloader())
            {
                await StartBootloader();
            }

            await EnterBootloader();

            int count = 1;
            foreach (HexRecord hexRecord in hexParser.HexRecords)
            {
                if (hexRecord.Data.Count > MaxRowLength)
                {
                    throw new Exception("Flash row is too big to send");
                }

                // Example: a 256-byte row sends its first 3 bytes through SendData, then 253 bytes
                // through ProgramData with a length field of 256. A row of 253 bytes or fewer goes
                // in a single ProgramData.
                if (hexRecord.Data.Count > MaxRowLength - ProgramRowDataOverhead)
                {
                    await SendData(hexRecord.Data.Take(ProgramRowDataOverhead).ToList());
                    await ProgramData(hexRecord, hexRecord.Data.Skip(ProgramRowDataOverhead).ToList());
                }
                else
                {
                    await ProgramData(hexRecord, hexRecord.Data);
                }

                await VerifyRow(hexRecord);

                // count is post-incremented, so record k of n gives k/n. Example with the
                // bootloader included and 100 rows: row 50 of the application pass gives 0.5 / 2 +
                // 0.5 = 0.75. Without a bootloader the last row gives 1.0, which is capped to
                // 0.98.
                double progress = (double)count++ / hexParser.HexRecords.Count;
                // If we are including the bootloader, we want progress bar to only go to 50 percent and second time all the way to 100
                if (IncludeBootloader)
                {
                    progress /= 2;
                }

                // If we are including the bootloader and this is the second time, we want the progress to start at 50%
                if (IncludeBootloader && !isBootloader)
                {
                    progress += 0.5;
                }

                progress = Math.Min(progress, 0.98);

                MyProgress.Report(new FirmwareProgress
                {
                    Status = isBootloader ? "Programming bootloader" : IsRemote ? "Programming remote" : "Programming manifold",
                    Progress = progress
                });
            }

            MyProgress.Report(new FirmwareProgress
            {
                Status = "Verifying",
                Progress = isBootloader ? 0.48 : 0.99
            });
            await VerifyImage();

            MyProgress.Report(new FirmwareProgress
            {
                Status = "Rebooting",
                Progress = isBootloader ? 0.49 : 0.99
            });
            await ExitBootloader();

            // For the remote application pass, ResetConnection does not wait for a reconnect and
            // reports success.
            bool skipReconnect = IsRemote && !isBootloader;
            // After the application is flashed the device must come back running it; after the
            // bootloader it may stay in the bootloader, because the application is sent next.
            if (!await ResetConnection(skipReconnect) && !isBootloader)
            {
                FirmwareUpdateFailed = true;
            }
        }

        private async Task StartBootloader()
        {
            Logger.Debug("StartBootloader");

            // Cleared before the reset write, so only a connection after the reboot ends the wait.
            DeviceReconnected = false;

            byte[] cmd = new byte[] { 0x01 };
            // The device is told to reset by writing 0x01 to the reset characteristic, then the
            // link is dropped, and the loop waits for any reconnection.
            await _bleService.WriteCharacteristic(BleManager.ManifoldControlServiceUuid, BleManager.BootloaderResetUuid, cmd);

            await _bleService.Disconnect(false, 5000);

            int count = 0;
            // count adds up the requested delays, not the elapsed time, so the 45000 ms limit can
            // take longer in real time; the other loops counted this way behave the same.
            while (!DeviceReconnected)
            {
                await Task.Delay(10);
                count += 10;
                if (count >= 45000)
                {
                    throw new Exception("Timeout starting bootloader");
                }
            }
        }

        private async Task EnterBootloader()
        {
            Logger.Debug("EnterBootloader");

            // Resetting the read state before the write means only a reply to this command ends
            // the wait below; the content of that reply is not checked.
            readValue = null;
            readCharUuid = BleManager.BootloaderCommandUuid;
            readChar = false;

            List<byte> enterBootloaderCommand = NewCommandPacket(CommandCodeEnum.EnterBootloader, 0);
            FinishPacket(enterBootloaderCommand);

            if (!await _bleService.WriteCharacteristic(BleManager.BootloaderServiceUuid, BleManager.BootloaderCommandUuid, enterBootloaderCommand.ToArray()))
            {
                throw new Exception("Error entering to bootloader");
            }

            int count = 0;
            while (!readChar)
            {
                await Task.Delay(10);
                count += 10;
                if (count >= 5000)
                {
                    throw new Exception("Timeout entering bootloader");
                }
            }
        }

        private async Task ExitBootloader()
        {
            Logger.Debug("ExitBootloader");

            readValue = null;
            readCharUuid = BleManager.BootloaderCommandUuid;
            readChar = false;

            // 1 + 1 + 2 + crc(2) + eot(1)
            List<byte> exitBootloaderCommand = NewCommandPacket(CommandCodeEnum.ExitBootloader, 0);
            // No reply is awaited after this write.
            FinishPacket(exitBootloaderCommand);

            if (!await _bleService.WriteCharacteristic(BleManager.BootloaderServiceUuid, BleManager.BootloaderCommandUuid, exitBootloaderCommand.ToArray()))
            {
                throw new Exception("Error exiting bootloader");
            }
        }

        private async Task VerifyImage()
        {
            readValue = null;
            readCharUuid = BleManager.BootloaderCommandUuid;
            readChar = false;

            // 1 + 1 + 2 + crc(2) + eot(1)
            List<byte> verifyImageCommand = NewCommandPacket(CommandCodeEnum.VerifyRow, 0);
            FinishPacket(verifyImageCommand);

            if (!await _bleService.WriteCharacteristic(BleManager.BootloaderServiceUuid, BleManager.BootloaderCommandUuid, verifyImageCommand.ToArray()))
            {
                throw new Exception("Error verifying image");
            }

            // Image verification gets up to 20000 ms of delays, longer than the 1000 ms that row
            // commands get.
            int count = 0;
            while (!readChar)
            {
                await Task.Delay(10);
                count += 10;
                if (count >= 20000)
                {
                    throw new Exception("Timeout waiting for image verification");
                }
            }

            // A zero at index 4 of the reply marks the image as failed.
            if (readValue[4] == 0)
            {
                throw new Exception("Flash failed verification");
            }
        }

        private async Task ProgramData(HexRecord hexRecord, List<byte> data)
        {
            Logger.Debug("ProgramData");
            // The length covers the array ID, the two row-number bytes and the data. Example: 253
            // data bytes give 256, which is sent as 0x00, 0x01.
            ushort datalength = (ushort)(ProgramRowDataOverhead + data.Count); // datalength + rowNumber(2) + arrayId(1)
            List<byte> programRowCommand = NewCommandPacket(CommandCodeEnum.ProgramRow, datalength);
            programRowCommand.Add(hexRecord.ArrayID);
            // The row number goes low byte first, although the hex line stores it high byte first.
            programRowCommand.Add((byte)(hexRecord.RowNumber & 0xff));
            programRowCommand.Add((byte)(hexRecord.RowNumber >> 8));
            programRowCommand.AddRange(data);
            FinishPacket(programRowCommand);

            Logger.Debug($"ProgramData length: {programRowCommand.Count}");
            await SendCommand(programRowCommand);
        }

        private async Task SendData(List<byte> data)
        {
            // Only the data bytes are counted, since SendData carries no array ID or row number.
            ushort datalength = (ushort) data.Count; // datalength = data
            List<byte> sendDataCommand = NewCommandPacket(CommandCodeEnum.SendData, datalength);
            sendDataCommand.AddRange(data);
            FinishPacket(sendDataCommand);

            await SendCommand(sendDataCommand);
        }

        private async Task VerifyRow(HexRecord hexRecord)
        {
            // 2 + rowNumber(2) + arrayId(1) + checksum(2) + eot(1)
            List<byte> verifyRowCommand = NewCommandPacket(CommandCodeEnum.VerifyRow, ProgramRowDataOverhead);
            verifyRowCommand.Add(hexRecord.ArrayID);
            verifyRowCommand.Add((byte)(hexRecord.RowNumber & 0xff));
            verifyRowCommand.Add((byte)(hexRecord.RowNumber >> 8));
            FinishPacket(verifyRowCommand);

            await SendCommand(verifyRowCommand);
            // Compares index 4 of the reply with the record's Checksum, which HexParser computes
            // as the two's-complement sum of the row's data bytes.
            if (readValue[4] != hexRecord.Checksum)
            {
                throw new Exception("Row checksum failed. 218");
            }
        }

        private async Task SendCommand(List<byte> bytes)
        {
            // Clearing these before each write keeps an earlier reply from being taken as the
            // answer to this command.
            readValue = null;
            readCharUuid = BleManager.BootloaderCommandUuid;
            readChar = false;

            // An oversized packet is only logged and is still sent.
            if (bytes.Count >= 512)
            {
                Logger.Debug("too big!");
            }
            
            // Send data to programming service
            if (!await _bleService.WriteCharacteristic(BleManager.BootloaderServiceUuid, BleManager.BootloaderCommandUuid, bytes.ToArray()))
            {
                throw new Exception("Error sending command");
            }

            int count = 0;
            while (!readChar)
            {
                await Task.Delay(10);
                count += 10;
                if (count >= 1000)
                {
                    throw new Exception("Timeout sending command");
                }
            }
        }

        /// <summary>
        /// The header is StartByte, the command code, then the 16-bit payload length low byte
        /// first; for example 0x0103 gives 0x03, 0x01. Callers append the payload and then call
        /// FinishPacket.
        /// </summary>
        private List<byte> NewCommandPacket(CommandCodeEnum commandCode, ushort dataLength)
        {
            return new List<byte>
            {
                 StartByte,
                 (byte)commandCode,
                 (byte)(dataLength & 0xff), (byte)(dataLength >> 8)
            };
        }

        private void FinishPacket(List<byte> bytes)
        {
            // The CRC16-CCITT covers every byte so far, from the start byte through the payload.
            // It is appended high byte first, unlike the length field, and EndByte follows it.
            ushort crc = Crc16Ccitt.ComputeChecksum(bytes);
            bytes.Add((byte)(crc >> 8));
            bytes.Add((byte)(crc & 0xff));
            bytes.Add(EndByte);
        }

        private async Task<bool> ResetConnection(bool skipReconnect)
        {
            Stopwatch timeoutWatch = new Stopwatch();
            timeoutWatch.Start();
            Logger.Debug("ResetConnection");
            DeviceReconnected = false;

            // After the disconnect, the loop waits up to 60 seconds of real time, measured by the
            // stopwatch, for the connected message.
            await _bleService.Disconnect(false, 2000);

            // Wait for MainPage to automatically reconnect within 60 seconds if we're not skipping reconnect
            if (!skipReconnect)
            {
                while (!DeviceReconnected)
                {
                    await Task.Delay(10);

                    if (timeoutWatch.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        throw new Exception("Error reconnecting");
                    }
                }
            }
            // True when the reconnect was skipped or the device came back outside the bootloader;
            // WriteFirmware treats false as a failure only for the application pass.
            return skipReconnect || !BleManager.sharedInstance.IsBootloader();
        }
    }
}
