// Stand-in for the registration (licence) server that Register asks: it always refuses.
// It prints each request with the time and closes the connection without an answer;
// it makes no key and never sends a licence reply. Usage: mono RegServer.exe PORT
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebRegister
{
    class RegServer
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                using (Socket client = listener.AcceptSocket())
                {
                    byte[] buffer = new byte[1024];
                    int count = client.Receive(buffer);
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Encoding.Unicode.GetString(buffer, 0, count));
                }
            }
        }
    }
}
