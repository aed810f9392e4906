// Stand-in for the vendor's licence server, which can't be had here. It listens on the address
// given on its command line (a loopback one, such as http://127.0.0.1:8123/), reads each
// activation request and always refuses it. It makes no licence and no key.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ActivationServer
{
    public static class LicenceServer
    {
        // The licence server's answer to every request: its code for an activation that is refused.
        public const int Refused = 1;

        static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("Refusing every activation at " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    Console.WriteLine("Refused: " + reader.ReadToEnd());
                }
                byte[] answer = Encoding.ASCII.GetBytes(Refused.ToString());
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
