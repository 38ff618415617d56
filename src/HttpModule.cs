/*
 * Replaces every HTTP response with a fixed JSON error while the application is not registered.
 * The module hooks the point just before content is sent and reads IsRegister from a lazily
 * created Register singleton. Register asks a TCP server, named by the "ip" app setting, for a
 * registration string, decrypts it with DES and reads one field of it as a boolean. A repeating
 * timer reruns this check, every 15 minutes while registered and every 15 seconds otherwise.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Threading;
using System.Timers;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Configuration;

namespace WebRegister
{
    public class HttpModule : IHttpModule
    {
        #region IHttpModule 成员

        public void Init(HttpApplication context)
        {
            //注册事件
            context.PreSendRequestContent += Context_PreSendRequestContent;
        }

        #endregion

        /// <summary>
        /// When unregistered, this swaps the buffered output for a plain-text JSON body with code
        /// 5001, so no page content reaches the client.
        /// </summary>
        void Context_PreSendRequestContent(object sender, EventArgs e)
        {
            if (!Register.Instence.IsRegister)
            {
                HttpApplication app = (HttpApplication)sender;
                app.Response.Clear();
                app.Response.ContentEncoding = System.Text.Encoding.UTF8;
                app.Response.ContentType = "text/plain";
                app.Response.Write("{\"Msg_code\":\"5001\",\"Msg_info\":\"系统未注册或注册已到期\"}");
            }
        }
        public void Dispose()
        {

        }

    }
    public class Register
    {
        static Register intence;
        /// <summary>
        /// The first access runs the constructor, so the first request through the module starts
        /// the server check.
        /// </summary>
        public static Register Instence
        {
            get
            {
                return intence ?? (intence = new Register());
            }
        }
        System.Timers.Timer timer;
        System.Threading.Thread thread;
        public bool IsRegister { get; private set; }
        /// <summary>
        /// GetRegister runs on a new thread to create the timer, while GetReg runs here so that
        /// IsRegister gets an answer from the server.
        /// </summary>
        public Register()
        {
            if (thread == null || !thread.IsAlive)
            {
                thread = new Thread(GetRegister);
            }
            thread.Start();
            GetReg();
        }

        public void Start()
        {
            GetRegister();
        }
        void GetRegister()
        {
            IsRegister = false;
            timer = new System.Timers.Timer();
            //是否重复执行
            timer.AutoReset = true;
            //委托调用函数
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            // 900000 ms is 15 minutes; GetReg later moves this between 15 minutes and 15 seconds.
            timer.Interval = 900000;
            //开启定时器记时
            timer.Start();
        }

        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            GetReg();


        }
        private void GetReg()
        {
            // The request carries today's date as yyyy-MM-dd. Socket and decryption failures both
            // return an empty string, so they count as unregistered.
            string txt = DesDecrypt(SendSocketClient("GetRegStr|" + DateTime.Now.ToString("yyyy-MM-dd") + "|1.0|PDACS"), "REPLACE_WITH_DES_KEY");
            if (string.IsNullOrEmpty(txt))
            {
                IsRegister = false;
            }
            else
            {
                // The reply is pipe-separated and the seventh field must read true or false;
                // bool.Parse throws on other text or on fewer fields.
                IsRegister = bool.Parse(txt.Split('|')[6]);
            }
            if (timer != null)
            {
                // 15000 ms while unregistered lets a new registration take effect within about 15
                // seconds.
                timer.Interval = IsRegister ? 900000 : 15000;
            }
        }
        /// <summary>
        /// 发送Socket
        /// </summary>
        /// <param name="rData">要发送的数据</param>
        /// <returns>回传数据</returns>
        private static string SendSocketClient(string rData)
        {
            try
            {
                // The setting is "address:port", and the address must be IPv4 because the socket
                // uses InterNetwork.
                string[] ips = WebConfigurationManager.AppSettings["ip"].Split(':');
                IPEndPoint point = new IPEndPoint(IPAddress.Parse(ips[0].ToString()), int.Parse(ips[1]));
                Socket theServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                theServerSocket.Connect(point);
                if (theServerSocket.Connected)
                {
                    // Encoding.Unicode is UTF-16, used for both sending and decoding the reply.
                    byte[] byBuffer = System.Text.Encoding.Unicode.GetBytes(rData);
                    if (theServerSocket != null)
                    {
                        theServerSocket.Send(byBuffer);
                    }
                    // A single Receive reads at most 1024 bytes, which is 512 UTF-16 characters.
                    // Zero bytes left in the buffer decode to '\0' characters, which are then
                    // stripped.
                    byte[] RecvBytes = new byte[1024];
                    theServerSocket.Receive(RecvBytes);
                    string RecvStr = Encoding.Unicode.GetString(RecvBytes).Replace("\0", "");
                    theServerSocket.Close();
                    return RecvStr;
                }
                return "";
            }
            catch
            {
                // Any exception, such as a missing setting or a refused connection, ends here as
                // an empty reply.
                return "";
            }
        }
        /// <summary>
        /// 解密字符串
        /// </summary>
        /// <param name="strText">要解密的字符串</param>
        /// <param name="sDecrKey">密钥</param>
        /// <returns></returns>
        private static string DesDecrypt(string strText, string sDecrKey)
        {
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();


                byte[] inputByteArray = Convert.FromBase64String(strText);
                // DES needs an 8-byte key, so the first 8 characters are taken. A shorter key
                // string throws and gives an empty result.
                byte[] rgbKey = System.Text.Encoding.UTF8.GetBytes(sDecrKey.Substring(0, 8));

                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, des.CreateDecryptor(rgbKey, IV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock decrypts the last block and removes its padding; bad padding
                // throws and returns an empty string.
                cStream.FlushFinalBlock();

                return Encoding.UTF8.GetString(mStream.ToArray(), 0, mStream.ToArray().Length);
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Decryption only succeeds if the reply was encrypted with this same IV and key.
        /// </summary>
        static byte[] IV = new byte[] { 0x13, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xE3 };  //自定义初始化向量

    }
}
