/*
 * Runs a window that acts as a TCP server for devices. Clicking listen parses the port, disables
 * the button and starts an accept loop on a long-running task tied to one shared
 * CancellationTokenSource. Each accepted client first receives a UTC time downlink. It then gets
 * its own task that polls the socket about every 100 ms and hands any available bytes to the
 * uplink handler. That handler checks the 0xA0 header and the CRC, logs decoded packets of ID 02
 * and 03 as JSON, and answers with an ACK unless a check fails or an exception is thrown. Every
 * step reports through InputLog, which moves the text onto the UI thread.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace WpfApp
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Listener
        /// </summary>
        TcpListener _tcpListener = null;
        /// <summary>
        /// 管理多執行緒終止
        /// </summary>
        CancellationTokenSource _cancellationTokenSource = null;

        /// <summary>
        /// 建構函式
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            //設備型號
            cbbDeviceType.ItemsSource = new List<string>() { "RD06" };
            cbbDeviceType.SelectedIndex = 0;
        }

        /// <summary>
        /// 監聽
        /// </summary>
        private void btnListen_Click(object sender, RoutedEventArgs e)
        {
            //Port 不是數字時記錄錯誤，按鈕保持可用
            if (!int.TryParse(txtPort.Text, out int port))
            {
                InputLog($"Port is error !\r", false);
                return;
            }
            //Disable 按鈕，避免多次觸發，以免重新初始化時機資源衝突而出錯、當機
            btnListen.IsEnabled = false;
            btnListen.Foreground = new SolidColorBrush(Colors.Gray);
            //啟動 Socket
            StartListener(port);
        }

        /// <summary>
        /// 啟動 Socket
        /// </summary>
        /// <param name="port">port</param>
        private void StartListener(int port)
        {
            try
            {
                // IPAddress.Any binds the port on every local interface; if Start throws, for
                // example because the port is already in use, the catch below logs the message.
                _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));
                _tcpListener.Start();
                InputLog($"Listening port : {port}\r", false);

                // The accept loop and every client loop share this one token source, so a single
                // Cancel from Window_Closing reaches all of them.
                _cancellationTokenSource = new CancellationTokenSource();
                Task.Factory.StartNew(() =>
                {
                    // The token is checked only before each accept, and AcceptTcpClient blocks, so
                    // a new connection must arrive before the loop can notice cancellation.
                    while (!_cancellationTokenSource.IsCancellationRequested)
                    {
                        //允許多連線，故 AcceptTcpClient 裡的方法無須透過 new 的方式實體化
                        //等待並接受一個 client 請求
                        TcpClient tcpClient = _tcpListener.AcceptTcpClient();
                        // The same stream carries the greeting written in OnSessionConnected and
                        // the reads in the client task; tcpClient.Close in that task releases
                        // both.
                        NetworkStream netStream = tcpClient.GetStream();
                        //有 client 新連線進來
                        OnSessionConnected(tcpClient, netStream);

                        //non-blocking I/O：以非同步的方式檢查 client 是否有資料傳送過來
                        Task.Run(() =>
                        {
                            while (tcpClient.Connected)
                            {
                                // Poll with a timeout of -1 blocks until the socket is readable. A
                                // readable socket with zero Available bytes means the peer has
                                // closed, which ends the loop. For example, a device that sends 12
                                // bytes makes Poll return true with Available at 12, so those 12
                                // bytes are read.
                                if (_cancellationTokenSource.IsCancellationRequested) break;
                                //如果斷線就會跳出 while 迴圈：檢查 Client 是否和 Server 保持連線
                                if (tcpClient.Client.Poll(-1, SelectMode.SelectRead) && tcpClient.Client.Available.Equals(0) || !tcpClient.Client.Connected) break;
                                //如果網絡流中的數據可用
                                if (netStream.DataAvailable)
                                {
                                    //創建遠端傳送過來的封包數據緩衝區
                                    //存放當前 client 客戶端下面可讀數據的長度
                                    byte[] bytes = new byte[tcpClient.Available];
                                    //將流中數據寫入 bytes 緩衝區中
                                    netStream.Read(bytes, 0, bytes.Length);
                                    //讀到遠端 Client 傳送過來的封包數據
                                    OnSessionUplinkPacket(tcpClient, netStream, bytes);
                                }
                                // The 100 ms wait sets the polling interval, and the delay is tied
                                // to the same token as the loops.
                                Task.Delay(100, _cancellationTokenSource.Token).Wait();
                            }
                            //有 client 已離線
                            OnSessionClosed(tcpClient);
                            //釋放 client 的 Socket 與 NetworkStream
                            tcpClient.Close();
                        }, _cancellationTokenSource.Token);
                    }
                    // Reached only once cancellation is seen at the top of the loop; it stops
                    // accepting new connections on the port.
                    _tcpListener.Stop();
                }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                #region Write log
                // Only errors from creating or starting the listener land here; the tasks run
                // after StartListener returns, so their exceptions never reach this block.
                InputLog(ex.Message + "\r", false);
                #endregion
            }
        }

        /// <summary>
        /// OnSessionConnected
        /// </summary>
        /// <param name="client"></param>
        private void OnSessionConnected(TcpClient client, NetworkStream netStream)
        {
            try
            {
                #region Write log
                // RemoteEndPoint gives the device's address and port, which identifies the
                // connection in the log.
                InputLog($"A new connected ! [{client.Client.RemoteEndPoint.ToString()}]\r", false);
                #endregion

                #region 發送下行封包
                // Greets each new connection with the server's UTC time in the form
                // @UTC,yyyy-MM-dd HH:mm:ss#, using the same @ and # framing as the ACK reply.
                string downlinkMsg = $"@UTC,{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}#";
                byte[] downlinkBytes = System.Text.Encoding.Default.GetBytes(downlinkMsg);
                netStream.Write(downlinkBytes, 0, downlinkBytes.Length);
                #endregion

                #region Write log
                InputLog($"DownlinkPacket : {downlinkMsg}\r", false);
                #endregion
            }
            catch (Exception ex)
            {
                #region Write log
                InputLog(ex.Message + "\r", false);
                #endregion
            }
        }

        /// <summary>
        /// OnSessionClosed
        /// </summary>
        /// <param name="client"></param>
        private void OnSessionClosed(TcpClient client)
        {
            try
            {
                #region Write log
                // The caller logs this before closing the client, so the socket still holds its
                // remote endpoint.
                InputLog($"The remote device has been disconnected ! [{client.Client.RemoteEndPoint.ToString()}]\r", false);
                #endregion
            }
            catch (Exception ex)
            {
                #region Write log
                InputLog(ex.Message + "\r", false);
                #endregion
            }
        }

        /// <summary>
        /// OnSessionPacket
        /// </summary>
        /// <param name="client"></param>
        private void OnSessionUplinkPacket(TcpClient client, NetworkStream netStream, byte[] bytes)
        {
            try
            {
                #region Write log
                // Logs the raw packet as one hex string without separators; for example, bytes A0
                // 00 05 become "A00005".
                string hex = BitConverter.ToString(bytes, 0, bytes.Length).Replace("-", "");
                InputLog($"UplinkPacket : {hex}\r", false);
                #endregion

                ReadOnlySequence<byte> sequenceBytes = new ReadOnlySequence<byte>(bytes);
                // Only packets whose first byte is 0xA0 go on to CRC, decoding and ACK; any other
                // header is logged as hex above and gets no reply.
                byte Header = bytes[0]; //1

                //160 目前協議未強制 Header 必須 = 0xA0
                if (Header.Equals(0xA0))
                {
                    // Builds a big-endian 16-bit serial from bytes 1 and 2; for example, 0x01 and
                    // 0x02 give 1*256+2 = 258.
                    int packSerialNumber = (bytes[1] * 256) + bytes[2];  //2
                    Byte packIDNum = bytes[3]; //1
                    //CRC：2Byte(CRC 檢驗)
                    byte[] calcCheckCode = sequenceBytes.Slice(0, sequenceBytes.Length - 2).ToArray();
                    // The last two bytes are the recorded CRC and everything before them is
                    // hashed; for a 20-byte packet, bytes 0–17 are hashed and bytes 18–19 are
                    // compared.
                    byte[] recordCheckCode = sequenceBytes.Slice(sequenceBytes.Length - 2, 2).ToArray();
                    //檢查：CRC 的結果等於 recordCheckCode 且 recordCheckCode != 0x0000 才為合法封包
                    if (new byte[][] { new byte[] { 0x00, 0x00 } }.Any(x => x.SequenceEqual(recordCheckCode)) || !CRC.Check(calcCheckCode, recordCheckCode))
                    {
                        // A failed check, including a recorded value of 0x0000, returns here, so
                        // nothing is decoded and no ACK is sent.
                        InputLog($"CRC is error !\r", false);
                        return;
                    }

                    //CompactPacketIDNum
                    string packID = packIDNum.ToString().PadLeft(2, '0').ToUpper();
                    // packIDNum is formatted in decimal and padded to two digits, so 3 gives "03"
                    // and 12 gives "12". Values outside 0–6 match no case and go straight on to
                    // the ACK.
                    switch (packID)
                    {
                        case "00":  // IDNum = 00H，IP2286 等修正補充封包格式，預留。
                            break;
                        case "01":  // IDNum = 01H，專用於數量回報封包。
                            break;
                        case "02":  // IDNum = 02H，RD06 標籤編碼回報封包。
                        case "03":  // IDNum = 03H，包含控制指令的位址碼回覆封包。
                            //處理 Server 端釋出的下行 ID
                            string DeviceHardwareID = "";
                            // Takes the 8 bytes from offset 4 as 16 hex characters, drops the
                            // first character and requires the other 15 to be decimal digits. For
                            // example, 01 23 45 67 89 01 23 45 gives "0123456789012345", then
                            // "123456789012345", which passes. On failure the throw skips the
                            // decoders and the ACK.
                            if (Regex.IsMatch(BitConverter.ToString(bytes, 4, 8).Replace("-", "").Substring(1), "^\\d{15}$"))
                            {
                                DeviceHardwareID = BitConverter.ToString(bytes, 4, 8).Replace("-", "").Substring(1);
                            }
                            else
                                throw new Exception("The hardware ID is error");

                            #region Decode
                            object decodedPacket = null;
                            #region RD06
                            // Each decoder receives the whole packet, CRC bytes included. A null
                            // result from DecodePackage throws, so the catch logs the error and no
                            // ACK is sent.
                            TZONE.Hardware.RD06.DataPacket DPacket_RD06 = new TZONE.Hardware.RD06.TcpUdp.TTP().DecodePackage(bytes);
                            if (DPacket_RD06 == null)
                                throw new Exception($"RD06 device data error");
                            #endregion
                            #region TAG08
                            //TAG08
                            object TAG08List = null;
                            // A non-null TAG08 list is kept even when empty and serializes as an
                            // empty array, while the TAG09 and DTU01 results below need at least
                            // one entry or their fields stay null.
                            List<TZONE.Hardware.TAG08.TagPacket> TPackets_TAG08 = new TZONE.Hardware.RD06.TcpUdp.TTP().DecodePackage_Tag08B(bytes);
                            if (TPackets_TAG08 != null)
                            {
                                TAG08List = TPackets_TAG08;
                                foreach (TZONE.Hardware.TAG08.TagPacket tP in TPackets_TAG08)
                                {
                                    //使用方式，使用tP裡面的屬性即是標籤資訊，如tP.ReaderID即是讀到標籤的卡號。需要的Data可以記錄在實體化tP之後創建的物件
                                }
                            }
                            #endregion
                            #region TAG09
                            //TAG09
                            object TAG09List = null;
                            List<TZONE.Hardware.TAG09.TagPacket> TPackets_TAG09 = new TZONE.Hardware.RD06.TcpUdp.TTP().DecodePackage_TAG09(bytes);
                            if (TPackets_TAG09 != null && TPackets_TAG09.Count > 0)
                            {
                                TAG09List = TPackets_TAG09;
                                foreach (TZONE.Hardware.TAG09.TagPacket tP in TPackets_TAG09)
                                {
                                    //使用方式，使用tP裡面的屬性即是標籤資訊，如tP.ReaderID即是讀到標籤的卡號。需要的Data可以記錄在實體化tP之後創建的物件
                                }
                            }
                            #endregion
                            #region DTU01
                            //DTU01
                            object DTU01List = null;
                            List<TZONE.Hardware.DTU01.TagPacket> TPackets_DTU01 = new TZONE.Hardware.RD06.TcpUdp.TTP().DecodePackage_DTU01(bytes);
                            if (TPackets_DTU01 != null && TPackets_DTU01.Count > 0)
                            {
                                DTU01List = TPackets_DTU01;
                                foreach (TZONE.Hardware.DTU01.TagPacket tP in TPackets_DTU01)
                                {
                                    //使用方式，使用tP裡面的屬性即是標籤資訊，如tP.ReaderID即是讀到標籤的卡號。需要的Data可以記錄在實體化tP之後創建的物件
                                }
                            }
                            #endregion

                            // Bundles the results into an anonymous object whose property names
                            // become the JSON keys DPacket, Tags08, Tags09 and Tags01 in the log
                            // line.
                            decodedPacket = new
                            {
                                DPacket = DPacket_RD06,
                                Tags08 = TAG08List,
                                Tags09 = TAG09List,
                                Tags01 = DTU01List
                            };

                            #region 須訂閱服務，將 DPacket、TPackets 交付
                            if (decodedPacket != null)
                                InputLog($"{Newtonsoft.Json.JsonConvert.SerializeObject(decodedPacket)}\r", false);
                            #endregion
                            #endregion
                            break;
                        case "04":  // IDNum = 04H，反向讀生產資訊封包。
                        case "05":  // IDNum = 05H，反向寫生產資訊封包。
                            break;
                        case "06":  // IDNum = 06H，心跳封包、伺服器時間同步。
                            break;
                    }

                    //Server 封包確認
                    int Ack = Convert.ToInt32(BitConverter.ToString(bytes, bytes.Length - 4, 2).Replace("-", ""), 16);
                    // Ack comes from the two bytes four and three places from the end, read as one
                    // big-endian hex number; for example, 0x01 and 0x2C give "012C", which is 300,
                    // and the reply @ACK,300#.
                    if (Ack >= 0)
                    {
                        //釋出 Server 端封包確認下行封包
                        string downlinkMsg = $"@ACK,{Ack}#";
                        // This reply goes out for every packet that passed the header and CRC
                        // checks without an exception, including IDs that have no decoding branch.
                        byte[] downlinkBytes = System.Text.Encoding.Default.GetBytes(downlinkMsg);
                        netStream.Write(downlinkBytes, 0, downlinkBytes.Length);

                        #region Write log
                        InputLog($"DownlinkPacket : {downlinkMsg}\r", false);
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                #region Write log
                InputLog(ex.Message + "\r", false);
                #endregion
            }
        }

        /// <summary>
        /// InputLog
        /// </summary>
        /// <param name="log">log</param>
        private void InputLog(string log, bool clear)
        {
            try
            {
                // BeginInvoke queues the update on the UI thread without waiting, because session
                // tasks call this from background threads where touching txtLog directly would
                // throw.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Every call shown passes false, so the log only grows.
                    if (clear) txtLog.Document.Blocks.Clear();
                    txtLog.AppendText($"{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")} => {log}");
                    // Scrolling after each append keeps the newest entry visible.
                    txtLog.ScrollToEnd();
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Window Closing
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show(@"Do you want to exit ?", "Tips", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // The null check covers closing before Listen was ever clicked; Cancel signals the
                // accept loop and every client loop through the shared token.
                if (_cancellationTokenSource != null) _cancellationTokenSource.Cancel();
                e.Cancel = false;
            }
            else if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// CRC 檢驗碼
    /// </summary>
    public class CRC
    {
        /// <summary>
        /// 檢查
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="CRC"></param>
        /// <returns></returns>
        static public bool Check(byte[] bytes, byte[] CRC)
        {
            // Compares the computed and recorded CRC bytes by their dash-separated hex text, which
            // matches only when both arrays hold the same bytes in the same order, such as "12-AB"
            // against "12-AB".
            return BitConverter.ToString(CRC16.GetHashByteArray(bytes)).Equals(BitConverter.ToString(CRC));
        }
    }
}
