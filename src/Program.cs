/*
 * Wraps one serial port for a measuring device. openCOM sets 8-N-1 framing, subscribes the receive
 * handler and opens the port, then stores the caller's callback. comWrite sends bytes and closes
 * everything if the write fails. Each receive event reads the bytes waiting at that moment, prints
 * them as hex and passes them to the stored callback. closeCOM unsubscribes the handler and clears
 * the callback before closing.
 */
using System;
using System.Linq;
using System.IO.Ports;

namespace USB
{
    /// <summary>
    /// 串口数据类
    /// </summary>
    public class SerialPortHY
    {
        /// <summary>
        /// 有新数据返回委托
        /// </summary>
        /// <param name="revBuf">数据包</param>
        /// <param name="length">数据包长度</param>
        public delegate void CallbackDataReceivedDelegate(byte[] revBuf, int length);

        private SerialPort com = new SerialPort();
        private CallbackDataReceivedDelegate callbackDataReceived = null;

        /// <summary>
        /// 打开测量设备
        /// </summary>
        /// <param name="comName"></param>
        /// <param name="baudrate"></param>
        /// <param name="callback"></param>
        /// <returns>true:打开成功 false:打开失败</returns>
        public bool openCOM(string comName, int baudrate, CallbackDataReceivedDelegate callback)
        {
            com.PortName = comName;
            com.BaudRate = baudrate;
            com.DataBits = 8;
            com.StopBits = StopBits.One;
            com.Parity = Parity.None;
            // The handler is attached before Open; a failed Open and closeCOM detach it again.
            com.DataReceived += (COM_DataReceived);
            // The timeout only limits Read calls, and the handler asks Read only for bytes already
            // buffered.
            com.ReadTimeout = 1000;  //毫秒
            try
            {
                com.Open();
            }
            catch (Exception)
            {
                com.DataReceived -= (COM_DataReceived);
                Console.WriteLine("测量设备打开失败!");                               
                return false;
            }
            // The callback is stored only after Open succeeds, so a failed open leaves the
            // previous value in place.
            callbackDataReceived = callback;
            return true;
        }
        /// <summary>
        /// 关闭测量设备
        /// </summary>
        public void closeCOM()
        {
            com.DataReceived -= (COM_DataReceived);
            callbackDataReceived = null;
            com.Close();
        }

        /// <summary>
        /// 写入测量设备
        /// </summary>
        /// <param name="sendBuf">写入数据包</param>
        /// <param name="length">写入数据包长度</param>
        public bool comWrite(byte[] sendBuf, int length)
        {
            try
            {
                com.Write(sendBuf, 0, length);
            }
            catch (Exception)
            {
                // After any write failure the port is closed and the callback cleared, so openCOM
                // must be called again before further writes or reads.
                closeCOM();
                Console.WriteLine("测量设备写入失败!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 返回数据时执行回调
        /// </summary>
        private void COM_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises this event on a secondary thread, so the callback runs off the
            // caller's thread.
            if (com.IsOpen)
            {
                try
                {
                    if (com.BytesToRead > 0)
                    {
                        // The buffer matches the bytes pending right now; for example, 5 waiting
                        // bytes give a 5-byte array, and later bytes raise another event.
                        byte[] buf = new byte[com.BytesToRead];
                        // 读取串口接收的数据
                        int bytesRead = com.Read(buf, 0, buf.Length);
                        // 显示接收到的数据

                        Console.WriteLine("Received:" + string.Join(" ", buf.Select(x => x.ToString("X2"))));

                        // 调用回调函数
                        if (callbackDataReceived != null)
                        {
                            // The handler gets the count Read actually returned.
                            callbackDataReceived(buf, bytesRead);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message, "串口接收数据出错");
                }
            }
            else
            {
                Console.WriteLine("请打开某个串口", "错误提示");
            }
        }
    }

    class Program
    {
        /// <summary>
        /// 打开 args[0] 串口(波特率 args[1]),把每行十六进制字节写入测量设备
        /// </summary>
        static void Main(string[] args)
        {
            SerialPortHY serialPort = new SerialPortHY();
            if (!serialPort.openCOM(args[0], int.Parse(args[1]), (revBuf, length) => Console.WriteLine("数据包长度:" + length)))
            {
                return;
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                byte[] sendBuf = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToByte(x, 16)).ToArray();
                if (!serialPort.comWrite(sendBuf, sendBuf.Length))
                {
                    return;
                }
            }
            serialPort.closeCOM();
        }
    }
}
