/*
 * Drives a serial-port bootloader: it opens the port, forces the device into flash mode, reads or
 * writes an ECU info block, and streams an S-record image to the device as framed, checksummed
 * messages. Every frame starts with an 8-byte header (sync word, checksum, id, total length), and
 * the nested block structs build and read that header. Incoming bytes collect in rxBuffer, and
 * Parse cuts them into frames, one frame per call. A 10 ms timer polls the port in the background,
 * while the synchronous calls pause it and poll on their own in WaitForMessageReply until the
 * expected reply id shows up in lastReceivedFlashId. Flashing is driven by replies: Flash sends
 * the first address, and each echoed FlashAddress frame in Parse triggers the data block or the
 * next address until the parser runs out, with progress and the final result raised through
 * events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Timers;

namespace FlashUart
{

    public partial class Sbf
    {
        /// <summary>
        /// Header layout used by every frame: sync word at offset 0, checksum at 2, message id at 4
        /// and total frame length at 6, each a UInt16 written by BitConverter.
        /// </summary>
        private const Int32 headerSize = 8;
        /// <summary>
        /// The checksum covers bytes from offset 4 to the end of the frame, so the sync word and
        /// the checksum field are left out. Each ToByteArray first writes the header with Crc zero,
        /// computes the checksum over this range, then writes the header again with the result.
        /// </summary>
        private const Int32 crcOffset = 4;
        private const Int32 commandSize = 4;
        /// <summary>
        /// Payload of the info block: 14 UInt32 fields of 4 bytes each, which gives a 64-byte frame
        /// once the header is added.
        /// </summary>
        private const Int32 infoSize = 56;
        private const Int32 flashAddressSize = 4;
        private const Int32 flashDataSize = 4;
        private const Int32 flashAddressResponseSize = 8;
        /// <summary>
        /// Parse reads this word low byte first, so a frame on the wire starts with 0x24 followed
        /// by 0x40.
        /// </summary>
        private const Int32 syncData = 0x4024;

        /// <summary>
        /// Created again by each Flash call; SendMessageAddress takes one data struct from it per
        /// handshake step.
        /// </summary>
        private SrecParser srecParser;

        /// <summary>
        /// Raised once through OnFlashStatusFileSizeIndication so that progress values, which add
        /// up in numberOfBytesSend, can be shown against it.
        /// </summary>
        private UInt32 totalDataSize;
        private UInt32 numberOfBytesSend;

        private readonly SerialPort serialPort;
        /// <summary>
        /// Polls the port every 10 ms through ParseSerialBuffer; the synchronous waits switch it
        /// off and poll directly instead.
        /// </summary>
        private readonly Timer serialPortTimer;
        /// <summary>
        /// Interlocked guard that is 1 while a parse runs, so the timer callback and a waiting
        /// caller never work on rxBuffer at the same time.
        /// </summary>
        private Int32 isParsing;
        /// <summary>
        /// Reentrancy flags: PortConnect and Disconnect return at once while either flag is set.
        /// </summary>
        private Boolean isConnecting;
        private Boolean isDisconnecting;
        /// <summary>
        /// Received bytes not yet used up as whole frames; ParseSerialBuffer appends to it and
        /// Parse trims it.
        /// </summary>
        private Byte[] rxBuffer;
        /// <summary>
        /// Address of the block most recently announced; an echoed FlashAddress frame must carry
        /// this address before the sequence moves on.
        /// </summary>
        private UInt32 sendAddress;
        private UInt32 receivedAddress;
        /// <summary>
        /// False after an address is sent and true after its data block is sent; this decides
        /// whether the next matching echo sends data or the next address.
        /// </summary>
        private Boolean flashDataSend;
        /// <summary>
        /// Set once the parser has no more blocks. Together with flashEcu it decides whether an
        /// incoming FlashAddress frame continues the sequence or only reports success.
        /// </summary>
        private Boolean flashDataFinished;
        private Boolean flashEcu;

        /// <summary>
        /// Id of the last frame that Parse accepted. Callers set it to InvalidResponse before
        /// sending, so WaitForMessageReply cannot be satisfied by an earlier reply.
        /// </summary>
        private SBFid_e lastReceivedFlashId;

        #region Constructor

        public Sbf()
        {
            Port = "COM1";
            Baudrate = 115200;
            Parity = Parity.None;
            serialPort = new SerialPort();
            // Create events.
            serialPort.ErrorReceived += SerialPort_ErrorReceived;
            serialPort.ReadTimeout = 1000;

            // Because this is a System.Timers.Timer, Elapsed runs on a thread-pool thread, so
            // parsing, the flash handshake in Parse and the status events can all run off the
            // caller's thread.
            serialPortTimer = new Timer(10);
            serialPortTimer.Elapsed += SerialPortTimer_Elapsed;

            sendAddress = 0x00;
            receivedAddress = 0xFFFF;
            flashDataSend = false;
            flashEcu = false;
            flashDataFinished = false;
        }

        #endregion

        #region Public member variables

        public String Port { get; set; }

        public Parity Parity { get; set; }
        /// <summary>
        /// Application baud rate, used by Connect and for sending the hard reset; VerifyFlashMode
        /// itself talks to the bootloader at 115200.
        /// </summary>
        public Int32 Baudrate { get; set; }

        /// <summary>
        /// Opens at Baudrate, then relies on VerifyFlashMode, which reopens at 115200 and may reset
        /// the device. On failure it closes the port and throws, so a normal return means the
        /// bootloader answered.
        /// </summary>
        public void Connect()
        {
            PortConnect(Baudrate);
            if (!VerifyFlashMode())
            {
                Disconnect();
                throw new Exception("Unable to switch device to flash mode!");
            }
        }

        /// <summary>
        /// Reopens the port with the given rate. An open port is closed first, because SerialPort
        /// does not accept a new PortName while it is open.
        /// </summary>
        private void PortConnect(Int32 baudRate)
        {
            if (isConnecting)
            {
                return;
            }

            if (isDisconnecting)
            {
                return;
            }

            if (IsConnected)
            {
                Disconnect();
            }

            serialPort.PortName = Port;
            serialPort.BaudRate = baudRate;
            serialPort.Parity = Parity;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Handshake = Handshake.None;

            // The name is checked against the ports the system reports, so a missing port gives a
            // readable message instead of an open failure.
            String[] portNames = SerialPort.GetPortNames();
            List<String> lstrPortNames = new List<String>();
            lstrPortNames.AddRange(portNames);

            if (!lstrPortNames.Contains(Port))
            {
                String message = String.Format("{0} does not exist.", Port);
                throw new Exception(message);
            }

            try
            {
                isConnecting = true;
                serialPort.Open();
            }
            catch (Exception ex)
            {
                // Any open failure is rethrown as a plain Exception carrying only the message; the
                // finally block clears isConnecting in both cases.
                throw new Exception(ex.Message);
            }
            finally
            {
                isConnecting = false;
            }

            // A fresh session: the parse flag is reset, rxBuffer is emptied and the driver's input
            // is discarded, so bytes from before the reopen cannot be read as replies. Then
            // polling starts.
            if (IsConnected)
            {
                isParsing = 0;
                rxBuffer = new Byte[0];
                serialPort.DiscardInBuffer();
                serialPortTimer.Enabled = true;
            }
        }

        #endregion

        #region Disconnect en Dispose

        /// <summary>
        /// Does nothing while a connect or disconnect is running or when the port is closed.
        /// Polling stops before Close so the timer does not read a closing port. A close failure
        /// goes through ReportStatus, which also disposes the flash watchdog.
        /// </summary>
        public void Disconnect()
        {
            if (isConnecting) return;
            if (isDisconnecting) return;

            if (IsConnected == false) return;

            isDisconnecting = true;

            serialPortTimer.Enabled = false;
            try
            {
                try
                {
                    serialPort.Close();
                }
                catch (Exception)
                {
                    ReportStatus(false, "Unable to close the serial port");
                }
            }
            finally
            {
                isDisconnecting = false;
            }
        }

        /// <summary>
        /// Disconnect runs first so the polling timer is stopped before it and the port are
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            serialPortTimer.Dispose();
            serialPort.Dispose();
        }

        #endregion

        #region Get Parameters

        /// <summary>
        /// Returns a copy of infoEcuBlock; Parse fills it when an InfoEcu frame with a valid
        /// checksum arrives within 100 ms. If flash mode cannot be verified, the previous contents
        /// come back with DataValid false. On a checksum failure Parse withdraws the id, so the
        /// wait fails.
        /// </summary>
        public InfoEcuBlock_t GetParameters()
        {
            if (!VerifyFlashMode())
            {
                infoEcuBlock.DataValid = false;
                return infoEcuBlock;
            }

            // Polling is paused so the reply is picked up by the wait loop below instead of the
            // timer.
            serialPortTimer.Enabled = false;
            lastReceivedFlashId = SBFid_e.InvalidResponse;

            SendMessageCmd(SbfFlashCommands_e.RequestHardwareSpecsC1);

            // wait for result
            if (!WaitForMessageReply(SBFid_e.InfoEcu, 100))
            {
                infoEcuBlock.DataValid = false;
                ReportStatus(false, "Error while getting parameters");
            }
            else
            {
                infoEcuBlock.DataValid = true;
            }
            serialPortTimer.Enabled = true;

            return infoEcuBlock;
        }

        #endregion

        #region Set Parameters

        /// <summary>
        /// Stores the given block, which GetParameters then returns until a reply overwrites it.
        /// The block is sent as a SetInfoEcu frame, and the call succeeds if a frame with the
        /// SetInfoEcu id comes back within 500 ms; Parse accepts that reply without checking its
        /// checksum.
        /// </summary>
        public Boolean SetParameters(InfoEcuBlock_t setInfoBlock)
        {
            if (!VerifyFlashMode())
            {
                ReportStatus(false, "Unable to enter flashmode?");
                return false;
            }
            serialPortTimer.Enabled = false;

            infoEcuBlock = setInfoBlock;
            SendSetParamsReq();

            if (WaitForMessageReply(SBFid_e.SetInfoEcu, 500))
            {
                serialPortTimer.Enabled = true;
                return true;
            }
            serialPortTimer.Enabled = true;
            ReportStatus(false, "Error while setting parameters");
            return false;
        }

        #endregion

        #region Flash Methods

        /// <summary>
        /// Returns true when the device answers a VerifyFlashModeB1 command with a Command frame
        /// within about one second. After the first failed probe it switches the port to Baudrate,
        /// sends a hard reset and returns to 115200, so a device running its application is
        /// restarted toward the bootloader.
        /// </summary>
        private Boolean VerifyFlashMode()
        {
            Boolean mode = true;
            Stopwatch timer = Stopwatch.StartNew();
            Boolean bootLoaderRunning = false;
            // PortConnect closes and reopens an open port, so this also resets rxBuffer and the
            // parse flag.
            PortConnect(115200);
                        
            do
            {
                serialPortTimer.Enabled = false;
                lastReceivedFlashId = SBFid_e.InvalidResponse;
                // Each probe gets a 20 ms window, and any Command frame counts as the bootloader
                // answering.
                SendMessageCmd(SbfFlashCommands_e.VerifyFlashModeB1);
                if (WaitForMessageReply(SBFid_e.Command, 20))
                {
                    bootLoaderRunning = true;
                }

                // The reset is attempted only once, on the first probe that got no answer; mode
                // blocks later attempts.
                if ((!bootLoaderRunning) && mode)
                {
                    PortConnect(Baudrate);
                    mode = false;

                    SendMessageCmd(SbfFlashCommands_e.SendHardResetH1);
                    // Busy-waits until the driver has sent every byte, so the reset command leaves
                    // before the port is closed and reopened at 115200.
                    while (serialPort.BytesToWrite != 0)
                    {
                    }
                    PortConnect(115200);
                }
                // verify flash mode
            } while ((!bootLoaderRunning) && (timer.Elapsed.Seconds < 1));

            // Late replies are dropped so they are not taken as answers to the next command.
            serialPort.DiscardInBuffer();
            serialPortTimer.Enabled = true;
            return bootLoaderRunning;
        }

        /// <summary>
        /// Returns true as soon as the first address is sent; the rest of the transfer runs inside
        /// Parse on the polling thread and ends with OnFlashStatusIndication. It returns false if
        /// parsing the file fails, flash mode cannot be verified, or no Command reply to the
        /// programming-mode command arrives within 1 s.
        /// </summary>
        public Boolean Flash(String fileName)
        {
            flashDataSend = false;
            flashEcu = true;
            flashDataFinished = false;
            numberOfBytesSend = 0;

            srecParser = new SrecParser(fileName, 512);
            if (srecParser.Parse() != SrecParser.SrecParserErrorType.NoError)
            {
                ReportStatus(false, "Error while parsing srec file");
                return false;
            }

            // The size is raised before the device is touched, so a progress display can set its
            // range first.
            totalDataSize = srecParser.GetDataSize();

            if (OnFlashStatusFileSizeIndication != null)
            {
                OnFlashStatusFileSizeIndication.Invoke(totalDataSize);
            }

            if (!VerifyFlashMode())
            {
                ReportStatus(false, "Unable to enter flashmode?");
                return false;
            }

            lastReceivedFlashId = SBFid_e.InvalidResponse;
            SendMessageCmd(SbfFlashCommands_e.SetProgrammingModeD1);

            if (!WaitForMessageReply(SBFid_e.Command, 1000))
            {
                ReportStatus(false, "Error while trying to switch programming mode");
                return false;
            }

            // Parse restarts this timer on every recognized frame, so it fires only after 5 s
            // without a frame. ReportStatus disposes it on the first status report, success or
            // failure.
            watchDogTimer = new Timer(5000);
            watchDogTimer.Start();
            watchDogTimer.Elapsed += OnWatchDogEvent;

            System.Threading.Thread.Sleep(100);
            // Send first message
            SendMessageAddress();

            return true;
        }

        /// <summary>
        /// Reports a timeout. Because ReportStatus disposes the watchdog, one Flash run produces at
        /// most one such report.
        /// </summary>
        private void OnWatchDogEvent(object source, ElapsedEventArgs eventArgs)
        {
            ReportStatus(false, "Timeout while sending/receiving flash commands");
        }

        #endregion

        public Boolean IsConnected
        {
            get
            {
                return (serialPort != null) && (serialPort.IsOpen);
            }
        }

        #region Events

        public delegate void OnFlashStatusFileSizeEvent(UInt32 flashFileSize);
        public event OnFlashStatusFileSizeEvent OnFlashStatusFileSizeIndication;

        public delegate void OnFlashStatusProgressEvent(UInt32 progressSize);
        public event OnFlashStatusProgressEvent OnFlashStatusProgressIndication;

        public delegate void OnFlashStatusEvent(Boolean passed, String errorMessage);
        public event OnFlashStatusEvent OnFlashStatusIndication;

        #endregion

        #region Private methods

        /// <summary>
        /// Busy-loops on ParseSerialBuffer until lastReceivedFlashId equals the wanted id or
        /// timeOut milliseconds pass. Parse handles one frame per call, so frames queued ahead of
        /// the expected one are used up one per pass. Polling is switched back on in both outcomes,
        /// which restarts the timer for callers that paused it.
        /// </summary>
        private Boolean WaitForMessageReply(SBFid_e command, UInt32 timeOut)
        {
            serialPortTimer.Enabled = false;
            Stopwatch timer = Stopwatch.StartNew();

            do
            {
                ParseSerialBuffer();
                if (lastReceivedFlashId == command)
                {
                    serialPortTimer.Enabled = true;
                    return true;
                }
            } while (timer.Elapsed.TotalMilliseconds < timeOut);

            serialPortTimer.Enabled = true;
            return false;
        }

        /// <summary>
        /// Appends pending port bytes to rxBuffer and runs Parse once. If another thread already
        /// holds the flag, Interlocked.Exchange returns 1 and this call returns at once instead of
        /// waiting.
        /// </summary>
        private void ParseSerialBuffer()
        {
            if ((serialPort == null) || (!serialPort.IsOpen))
                return;
            if (System.Threading.Interlocked.Exchange(ref isParsing, 1) == 1)
            {
                return;
            }

            try
            {
                Int32 rxSize = serialPort.BytesToRead;
                Int32 oldSize = rxBuffer.Length;
                // Example: 5 leftover bytes and 20 new ones give a 25-byte buffer with the old
                // bytes first. If the read throws, the error is swallowed and rxBuffer stays as it
                // was.
                Byte[] newBuffer = new Byte[rxBuffer.Length + rxSize];

                try
                {
                    if (rxSize > 0)
                    {
                        Array.Copy(rxBuffer, 0, newBuffer, 0, rxBuffer.Length);
                        serialPort.Read(newBuffer, rxBuffer.Length, rxSize);
                        rxBuffer = newBuffer;
                    }
                }
                catch (Exception) { }

                // Parse runs even when nothing new arrived, so frames still sitting in the buffer
                // get handled.
                Parse();
            }
            finally
            {
                isParsing = 0;
            }
        }

        /// <summary>
        /// Sends the whole current infoEcuBlock as a 64-byte SetInfoEcu frame.
        /// </summary>
        private void SendSetParamsReq()
        {
            var fieldListByteArray = infoEcuBlock.ToByteArray();
            Write(fieldListByteArray);
        }

        /// <summary>
        /// Takes the next block from the parser, announces its address, records sendAddress and
        /// clears flashDataSend so the echo triggers the data. Bytes are counted when the address
        /// is sent, before the data is acknowledged: blocks of 512, 512 and 100 bytes report 512,
        /// 1024, then 1124. When the parser returns null, the flash run ends.
        /// </summary>
        private void SendMessageAddress()
        {
            currentDataStruct = srecParser.GetNextDataStruct();
            if (currentDataStruct != null)
            {
                flashDataSend = false;
                FlashAddressBlock_t flashAddress = new FlashAddressBlock_t()
                {
                    Address = currentDataStruct.FlashAddress
                };
                Byte[] flashAddressByteArray = flashAddress.ToByteArray();
                Write(flashAddressByteArray);
                sendAddress = currentDataStruct.FlashAddress;
                numberOfBytesSend += (UInt32)currentDataStruct.FlashData.Count;
                if (OnFlashStatusProgressIndication != null)
                {
                    OnFlashStatusProgressIndication.Invoke(numberOfBytesSend);
                }
            }
            else
            {
                // flashDataFinished is set before the reset, so any later FlashAddress frame takes
                // the "done" branch in Parse instead of continuing. The port then reopens at
                // Baudrate, and success is reported.
                serialPortTimer.Enabled = false;
                flashDataFinished = true;

                SendMessageCmd(SbfFlashCommands_e.SendHardResetH1);
                while (serialPort.BytesToWrite > 0)
                {
                }
                PortConnect(Baudrate);
                serialPortTimer.Enabled = true;

                ReportStatus(true, "Flashing done.");
            }
        }

        /// <summary>
        /// Wraps the command id in a 12-byte Command frame with zero padding.
        /// </summary>
        private void SendMessageCmd(SbfFlashCommands_e command)
        {
            CommandBlock_t cmd = new CommandBlock_t() { Cmd = (UInt16)command };
            Byte[] cmdByteArray = cmd.ToByteArray();
            Write(cmdByteArray);
        }

        /// <summary>
        /// Sends the current block's bytes and sets flashDataSend, so the next matching
        /// FlashAddress echo moves on to the next address. The byte count is stored as a UInt16.
        /// </summary>
        private void SendMessageFlashData()
        {
            var flashData = new FlashDataBlock_t()
            {
                BlockSize = (UInt16)currentDataStruct.FlashData.Count,
                Data = currentDataStruct.FlashData.ToArray()
            };
            Byte[] flashDataByteArray = flashData.ToByteArray();
            Write(flashDataByteArray);
            flashDataSend = true;
        }

        #region Tx/Rx

        /// <summary>
        /// A synchronous write of the whole array; SerialPort throws when the port is not open.
        /// </summary>
        public void Write(Byte[] data)
        {
            serialPort.Write(data, 0, data.Length);
        }

        #endregion

        #region port handling

        private static void SerialPort_ErrorReceived(Object sender, SerialErrorReceivedEventArgs e)
        {
            String message = String.Format("Serial port error: {0}", e.EventType);
        }

        /// <summary>
        /// The polling path: every 10 ms while enabled, pending bytes are pulled in and at most one
        /// frame is handled.
        /// </summary>
        private void SerialPortTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            ParseSerialBuffer();
        }

        #endregion

        #region parse

        /// <summary>
        /// The 8-byte header shared by all frames; Id is written as the raw UInt16 value of the
        /// enum.
        /// </summary>
        private struct HeaderBlock_t
        {
            public UInt16 Sync;
            public UInt16 Crc;
            public SBFid_e Id;
            public UInt16 Length;

            public Byte[] ToByteArray()
            {
                Byte[] dataArray = new Byte[headerSize];
                Byte[] tempArray = BitConverter.GetBytes(Sync);
                Array.Copy(tempArray, 0, dataArray, 0, 2);
                tempArray = BitConverter.GetBytes(Crc);
                Array.Copy(tempArray, 0, dataArray, 2, 2);
                tempArray = BitConverter.GetBytes((UInt16)Id);
                Array.Copy(tempArray, 0, dataArray, 4, 2);
                tempArray = BitConverter.GetBytes(Length);
                Array.Copy(tempArray, 0, dataArray, 6, 2);
                return dataArray;
            }

            /// <summary>
            /// Reads from offset 0, so the array must start at the header.
            /// </summary>
            public void FromByteArray(Byte[] data)
            {
                Sync = BitConverter.ToUInt16(data, 0);
                Crc = BitConverter.ToUInt16(data, 2);
                Id = (SBFid_e)BitConverter.ToUInt16(data, 4);
                Length = BitConverter.ToUInt16(data, 6);
            }
        }

        /// <summary>
        /// A 12-byte frame: header, command id at offset 8 and two padding bytes at 10 and 11.
        /// </summary>
        public struct CommandBlock_t
        {
            public UInt16 Cmd;
            public Byte Padding1;
            public Byte Padding2;

            public Byte[] ToByteArray()
            {
                // The checksum input is bytes 4 to 11: id, length, command and padding.
                Byte[] crcArray = new Byte[8];
                Byte[] cmdByteArray = new Byte[headerSize + commandSize];
                HeaderBlock_t header = new HeaderBlock_t() { Sync = syncData, Id = SBFid_e.Command, Length = headerSize + commandSize };

                Array.Copy(header.ToByteArray(), 0, cmdByteArray, 0, headerSize);
                Byte[] tempArray = BitConverter.GetBytes(Cmd);
                Array.Copy(tempArray, 0, cmdByteArray, 8, 2);

                //a padding byte is used to pad the response with 2 bytes so that
                //the 4th byte and 9th bytes are aligned again. 
                cmdByteArray[10] = Padding1;
                cmdByteArray[11] = Padding2;

                Array.Copy(cmdByteArray, crcOffset, crcArray, 0, 8);
                header.Crc = crc.Compute16CCITT(crcArray, 8);
                Array.Copy(header.ToByteArray(), 0, cmdByteArray, 0, headerSize);
                return cmdByteArray;
            }

            /// <summary>
            /// Reads only the payload fields; the header is left to Parse.
            /// </summary>
            public void FromByteArray(Byte[] data)
            {
                Cmd = BitConverter.ToUInt16(data, 8);
                Padding1 = data[10];
                Padding2 = data[11];
            }
        }

        /// <summary>
        /// Wire layout: 14 UInt32 fields at offsets 8, 12 and so on up to 60. DataValid is not
        /// sent; GetParameters sets it to say whether the other fields came from a verified reply.
        /// </summary>
        public struct InfoEcuBlock_t
        {
            public Boolean DataValid;
            public UInt32 SerialNr;
            public UInt32 Manufacturer;
            public UInt32 Function;
            public UInt32 DeviceClass;
            public UInt32 IndustryGroup;
            public UInt32 SelfConfigurableAddress;
            public UInt32 LastSa;
            public UInt32 EcuType;
            public UInt32 BlockSize;
            public UInt32 HwVersion;
            public UInt32 FlashEcu;
            public UInt32 Info;
            public UInt32 StartAddressEcu;
            public UInt32 BootloaderVersion;

            public Byte[] ToByteArray()
            {
                Byte[] tempArray;
                // 60 bytes, covering frame bytes 4 to 63.
                Byte[] CrcArray = new Byte[infoSize + 4];
                Byte[] Response = new Byte[headerSize + infoSize];

                HeaderBlock_t header = new HeaderBlock_t()
                {
                    Sync = syncData,
                    Id = SBFid_e.SetInfoEcu,
                    Length = headerSize + infoSize
                };
      
                Array.Copy(header.ToByteArray(), 0, Response, 0, headerSize);
                tempArray = BitConverter.GetBytes(SerialNr);
                Array.Copy(tempArray, 0, Response, 8, 4);
                tempArray = BitConverter.GetBytes(Manufacturer);
                Array.Copy(tempArray, 0, Response, 12, 4);
                tempArray = BitConverter.GetBytes(Function);
                Array.Copy(tempArray, 0, Response, 16, 4);
                tempArray = BitConverter.GetBytes(DeviceClass);
                Array.Copy(tempArray, 0, Response, 20, 4);
                tempArray = BitConverter.GetBytes(IndustryGroup);
                Array.Copy(tempArray, 0, Response, 24, 4);
                tempArray = BitConverter.GetBytes(SelfConfigurableAddress);
                Array.Copy(tempArray, 0, Response, 28, 4);
                tempArray = BitConverter.GetBytes(LastSa);
                Array.Copy(tempArray, 0, Response, 32, 4);
                tempArray = BitConverter.GetBytes(EcuType);
                Array.Copy(tempArray, 0, Response, 36, 4);
                tempArray = BitConverter.GetBytes(BlockSize);
                Array.Copy(tempArray, 0, Response, 40, 4);
                tempArray = BitConverter.GetBytes(HwVersion);
                Array.Copy(tempArray, 0, Response, 44, 4);
                tempArray = BitConverter.GetBytes(FlashEcu);
                Array.Copy(tempArray, 0, Response, 48, 4);
                tempArray = BitConverter.GetBytes(Info);
                Array.Copy(tempArray, 0, Response, 52, 4);
                tempArray = BitConverter.GetBytes(StartAddressEcu);
                Array.Copy(tempArray, 0, Response, 56, 4);
                tempArray = BitConverter.GetBytes(BootloaderVersion);
                Array.Copy(tempArray, 0, Response, 60, 4);

                Array.Copy(Response, crcOffset, CrcArray, 0, infoSize + 4);
                header.Crc = crc.Compute16CCITT(CrcArray, infoSize + 4);
                Array.Copy(header.ToByteArray(), 0, Response, 0, headerSize);
                return Response;
            }

            /// <summary>
            /// Expects a complete 64-byte frame; a shorter array makes BitConverter throw.
            /// </summary>
            public void FromByteArray(Byte[] data)
            {
                SerialNr = BitConverter.ToUInt32(data, 8);
                Manufacturer = BitConverter.ToUInt32(data, 12);
                Function = BitConverter.ToUInt32(data, 16);
                DeviceClass = BitConverter.ToUInt32(data, 20);
                IndustryGroup = BitConverter.ToUInt32(data, 24);
                SelfConfigurableAddress = BitConverter.ToUInt32(data, 28);
                LastSa = BitConverter.ToUInt32(data, 32);
                EcuType = BitConverter.ToUInt32(data, 36);
                BlockSize = BitConverter.ToUInt32(data, 40);
                HwVersion = BitConverter.ToUInt32(data, 44);
                FlashEcu = BitConverter.ToUInt32(data, 48);
                Info = BitConverter.ToUInt32(data, 52);
                StartAddressEcu = BitConverter.ToUInt32(data, 56);
                BootloaderVersion = BitConverter.ToUInt32(data, 60);
            }
        }

        /// <summary>
        /// A 12-byte frame with the address at offset 8. The same layout is sent and read back from
        /// the device's echo.
        /// </summary>
        public struct FlashAddressBlock_t
        {
            public UInt32 Address;

            public Byte[] ToByteArray()
            {
                Byte[] tempArray;
                Byte[] crcArray = new Byte[flashAddressSize + 4];
                Byte[] response = new Byte[headerSize + flashAddressSize];

                HeaderBlock_t header = new HeaderBlock_t()
                {
                    Sync = syncData,
                    Id = SBFid_e.FlashAddress,
                    Length = headerSize + flashAddressSize
                };

                Array.Copy(header.ToByteArray(), 0, response, 0, headerSize);
                tempArray = BitConverter.GetBytes(Address);
                Array.Copy(tempArray, 0, response, headerSize, flashAddressSize);
                
                Array.Copy(response, crcOffset, crcArray, 0, 4 + flashAddressSize);
                header.Crc = crc.Compute16CCITT(crcArray, 4 + flashAddressSize);
                Array.Copy(header.ToByteArray(), 0, response, 0, headerSize);
                return response;
            }

            public void FromByteArray(Byte[] data)
            {
                Address = BitConverter.ToUInt32(data, 8);
            }
        }

        /// <summary>
        /// A frame of 12 plus BlockSize bytes: header, byte count at 8, data at 10 and two padding
        /// bytes at the end. For BlockSize 512 that is 524 bytes, Length 524 and a checksum over
        /// 520 bytes from offset 4. Data must hold at least BlockSize bytes.
        /// </summary>
        public struct FlashDataBlock_t
        {
            public UInt16 BlockSize;
            public Byte[] Data;
            public Byte Padding1;
            public Byte Padding2;

            public Byte[] ToByteArray()
            {
                Byte[] tempArray;
                Byte[] crcArray = new Byte[8 + BlockSize];
                Byte[] response = new Byte[12 + BlockSize];

                HeaderBlock_t header = new HeaderBlock_t()
                {
                    Sync = syncData,
                    Id = SBFid_e.FlashData,
                    Length = (UInt16)(12 + BlockSize)
                };

                Array.Copy(header.ToByteArray(), 0, response, 0, headerSize);
                tempArray = BitConverter.GetBytes(BlockSize);
                Array.Copy(tempArray, 0, response, 8, 2);
                Array.Copy(Data, 0, response, 10, BlockSize);
                response[10 + BlockSize] = Padding1;
                response[10 + BlockSize + 1] = Padding2;

                Array.Copy(response, crcOffset, crcArray, 0, 8 + BlockSize);
                header.Crc = crc.Compute16CCITT(crcArray, 8 + BlockSize);
                Array.Copy(header.ToByteArray(), 0, response, 0, headerSize);
                return response;
            }

            /// <summary>
            /// Reverses ToByteArray; the array must be at least 12 plus BlockSize bytes long.
            /// </summary>
            public void FromByteArray(Byte[] dataArray)
            {
                BlockSize = BitConverter.ToUInt16(dataArray, 8);
                Data = new Byte[BlockSize];
                Array.Copy(dataArray, 10, Data, 0, BlockSize);
                Padding1 = dataArray[BlockSize + 10];
                Padding2 = dataArray[BlockSize + 11];
            }
        }

        /// <summary>
        /// A 16-byte frame: address at 8, error code at 12 and padding at 14 and 15, with the
        /// checksum over bytes 4 to 15.
        /// </summary>
        public struct FlashDataResponseBlock_t
        {
            public UInt32 Address;
            public ErrorCode_e ErrorCode;
            public byte Padding1;
            public byte Padding2;

            public Byte[] ToByteArray()
            {
                Byte[] tempArray;
                Byte[] crcArray = new Byte[12];
                Byte[] response = new Byte[16];

                HeaderBlock_t header = new HeaderBlock_t()
                {
                    Sync = syncData,
                    Id = SBFid_e.FlashDataResponse,
                    Length = 16
                };

                Array.Copy(header.ToByteArray(), 0, response, 0, headerSize);
                tempArray = BitConverter.GetBytes(Address);
                Array.Copy(tempArray, 0, response, 8, 4);
                tempArray = BitConverter.GetBytes((UInt16)ErrorCode);
                Array.Copy(tempArray, 0, response, 12, 2);
                //a padding byte is used to pad the response with 2 bytes so that
                //the 4th byte and 9th bytes are aligned again. 
                response[14] = Padding1;
                response[15] = Padding2;

                Array.Copy(response, crcOffset, crcArray, 0, 12);
                header.Crc = crc.Compute16CCITT(crcArray, 12);
                Array.Copy(header.ToByteArray(), 0, response, 0, headerSize);
                return response;
            }

            public void FromByteArray(Byte[] data)
            {
                Address = BitConverter.ToUInt32(data, 8);
                ErrorCode = (ErrorCode_e)BitConverter.ToUInt16(data, 12);
                Padding1 = data[14];
                Padding2 = data[15];
            }
        }

        /// <summary>
        /// Parse only checks for DataFlashed; any other code leaves receivedAddress unchanged and
        /// is not reported.
        /// </summary>
        public enum ErrorCode_e : ushort
        {
            DataFlashed = 0,
            NotAllowedToFlashInBootloaderSection = 1,
            NotAllowedToFlashOverResetVector = 2,
            FailedToFlashInExternalMemory = 0xFFF0,
            FailedToEraseSector = 0xFFFC,
            IllegalFlashModeByte = 0xFFFD,
            IllegalAddressSpecified = 0xFFFE,
        }

        /// <summary>
        /// Message ids in the header. Parse uses Enum.IsDefined as its test for a real frame, so
        /// adding a member makes Parse accept frames with that id.
        /// </summary>
        private enum SBFid_e : ushort
        {
            Command = 0xC000,
            InfoEcu = 0xC001,
            SetInfoEcu = 0xC002,
            FlashAddress = 0xC011,
            FlashData = 0xC021,
            FlashDataResponse = 0xC022,
            InvalidResponse = 0xFFFF,
        }

        /// <summary>
        /// Command ids carried in a Command frame; this file sends only B1, C1, D1 and H1.
        /// </summary>
        private enum SbfFlashCommands_e : ushort
        {
            PutFlashModeA1 = 0x0001,
            PutFlashModeA2 = 0x0002,
            VerifyFlashModeB1 = 0x0011,
            VerifyFlashModeB2 = 0x0012,
            RequestHardwareSpecsC1 = 0x0021,
            RequestHardwareSpecsC2 = 0x0022,
            SetProgrammingModeD1 = 0x0031,
            SetProgrammingModeD2 = 0x0032,
            DisableBootloaderProtectionE1 = 0x0041,
            DisableBootloaderProtectionE2 = 0x0042,
            SendHardResetH1 = 0x0051,
            SendHardResetH2 = 0x0052,
        }

        /// <summary>
        /// Scans rxBuffer for the sync word, handles at most one complete frame and then drops
        /// every byte before the resume point. A frame that is still incomplete stays in the
        /// buffer, from its sync word on, for a later call.
        /// </summary>
        private void Parse()
        {
            Int32 startIndex = 0;

            if (rxBuffer.Length == 0)
            {
                return;
            }

            // Check for complete frames                  
            while (startIndex < rxBuffer.Length - headerSize)
            {
                // Check for sync word
                if (((rxBuffer[startIndex + 1] & 0xFF) << 8 | rxBuffer[startIndex]) == syncData)
                {
                    // Check if this is a valid length
                    if (rxBuffer.Length < startIndex + headerSize)
                    {
                        break;
                    }

                    Int16 headerLength;

                    // Check if there is a valid command name
                    SBFid_e commandName = (SBFid_e)BitConverter.ToUInt16(rxBuffer, startIndex + 4);
                    // An unknown id is treated as a false sync match, and the scan skips 8 bytes.
                    if (Enum.IsDefined(typeof(SBFid_e), commandName))
                    {
                        // The length field is the total frame length, header included.
                        headerLength = BitConverter.ToInt16(rxBuffer, startIndex + 6);

                        // A non-positive length clears the first sync byte so this position no
                        // longer matches on the next call, then stops. At index 0 the buffer is
                        // not trimmed, but the cleared byte is passed over next time.
                        if (headerLength <= 0)
                        {
                            rxBuffer[startIndex] = 0x00;
                            break;
                        }

                        // The frame is not complete yet, so scanning stops to wait for more bytes;
                        // bytes before startIndex are still dropped below.
                        if (rxBuffer.Length < startIndex + headerLength)
                        {
                            break;
                        }

                        Byte[] dataToCheck = new Byte[headerLength];
                        Array.Copy(rxBuffer, startIndex, dataToCheck, 0, headerLength);
                        // The id is recorded before any checksum check, so waits for Command or
                        // SetInfoEcu succeed even on a bad checksum; only the InfoEcu branch takes
                        // it back.
                        lastReceivedFlashId = commandName;

                        // Any recognized frame counts as activity and restarts the 5 s watchdog.
                        if (watchDogTimer != null)
                        {
                            watchDogTimer.Stop();
                            watchDogTimer.Start();
                        }
                        
                        switch (commandName)
                        {
                            case SBFid_e.Command:
                                break;

                            case SBFid_e.FlashAddress:
                                if (crc.IsValid(dataToCheck))
                                {
                                    flashAddressBlock.FromByteArray(dataToCheck);
                                    receivedAddress = flashAddressBlock.Address;
                                    
                                    // The handshake: while flashing, an echo of the announced
                                    // address first triggers the data block, then the next
                                    // address.
                                    if ((flashEcu) && !flashDataFinished)
                                    {
                                        if (sendAddress == receivedAddress)
                                        {
                                            if (!flashDataSend)
                                            {
                                                SendMessageFlashData();
                                            }
                                            else
                                            {
                                                SendMessageAddress();
                                            }
                                        }
                                        else
                                        {
                                            // An echo of a different address is reported as a
                                            // failure, and the sequence does not advance.
                                            ReportStatus(false, "Invalid response from bootloader received");
                                        }
                                    }
                                    else
                                    {
                                        // A FlashAddress frame that arrives outside an active
                                        // flash run is reported as success.
                                        ReportStatus(true, "Flashing done.");
                                    }
                                }
                                else
                                {
                                    ReportStatus(false, "Invalid CRC received");
                                }

                                break;

                            case SBFid_e.FlashData:
                                break;

                            case SBFid_e.FlashDataResponse:
                                if (crc.IsValid(dataToCheck))
                                {
                                    flashDataResponseBlock.FromByteArray(dataToCheck);
                                    // Only a successful flash result updates receivedAddress;
                                    // error codes are ignored here.
                                    if (flashDataResponseBlock.ErrorCode == ErrorCode_e.DataFlashed)
                                    {
                                        receivedAddress = flashDataResponseBlock.Address;
                                    }
                                }
                                else
                                {
                                    ReportStatus(false, "Invalid CRC received");
                                }
                                break;
                            case SBFid_e.InfoEcu:
                                if (crc.IsValid(dataToCheck))
                                {
                                    infoEcuBlock.FromByteArray(dataToCheck);
                                }
                                else
                                {
                                    // The id is withdrawn so that the wait in GetParameters fails
                                    // instead of returning unchecked data.
                                    lastReceivedFlashId = SBFid_e.InvalidResponse;
                                    ReportStatus(false, "Invalid CRC received");
                                }
                                break;
                            case SBFid_e.SetInfoEcu:
                                break;

                            default:
                                // Among defined ids, only InvalidResponse has no case of its own
                                // and ends up here.
                                Console.WriteLine(commandName);
                                break;
                        }
                    }
                    else
                    {
                        headerLength = headerSize;
                    }

                    // Only one frame is handled per call: the scan moves past it and stops.
                    startIndex += headerLength;
                    break;
                }

                // No frame at this position, so the scan moves on one byte.
                startIndex++;
            }

            // Nothing was used up, so the buffer stays as it is.
            if (startIndex == 0)
            {
                return;
            }

            if (rxBuffer.Length == 0)
            {
                return;
            }

            // Keeps the bytes from startIndex on. Example: 3 stray bytes, a 12-byte frame and 5
            // bytes of the next frame give startIndex 15, and the 5 bytes remain.
            Int32 temporaryBufferSize = rxBuffer.Length - startIndex;
            Byte[] temporaryBuffer = new Byte[temporaryBufferSize];
            Array.Copy(rxBuffer, startIndex, temporaryBuffer, 0, temporaryBufferSize);
            rxBuffer = temporaryBuffer;
        }

        /// <summary>
        /// Disposes the watchdog before raising the event, so any report, success or error, ends
        /// timeout monitoring. The handler is detached first so a pending Elapsed does not report
        /// again.
        /// </summary>
        private void ReportStatus(Boolean status, String message)
        {
            if (watchDogTimer != null)
            {
                watchDogTimer.Elapsed -= OnWatchDogEvent;
                watchDogTimer.Dispose();
                watchDogTimer = null;
            }

            if (OnFlashStatusIndication != null)
            {
                OnFlashStatusIndication.Invoke(status, message);
            }
        }
        #endregion

        /// <summary>
        /// Scratch structs that Parse fills from received FlashAddress and FlashDataResponse
        /// frames.
        /// </summary>
        private FlashAddressBlock_t flashAddressBlock;
        private FlashDataResponseBlock_t flashDataResponseBlock;
        /// <summary>
        /// Shared by Parse, which fills it from InfoEcu replies, by GetParameters, which returns
        /// it, and by SetParameters, which overwrites it and sends it.
        /// </summary>
        private InfoEcuBlock_t infoEcuBlock;
        /// <summary>
        /// The block being flashed; SendMessageAddress sets it, and SendMessageFlashData sends its
        /// bytes.
        /// </summary>
        private SrecParser.FlashDataStruct currentDataStruct;
        /// <summary>
        /// Null until Flash creates it, and null again after ReportStatus disposes it.
        /// </summary>
        private Timer watchDogTimer;

        #endregion
    }
}
