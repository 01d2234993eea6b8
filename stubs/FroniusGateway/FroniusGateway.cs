/*
 * Stand-in for a Fronius inverter gateway (a device, which is not here): it answers Solar API
 * requests on 127.0.0.1 from a readings file, a JSON object whose keys are request paths and whose
 * values are the replies. The file is read again on every request, and a path it lacks gets 404.
 * Usage: FroniusGateway <port> <readings.json>
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Stubs
{
    public class FroniusGateway : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string       readings;

        public FroniusGateway(int port, string readings)
        {
            this.readings = readings;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try   { context = listener.GetContext(); }
                catch { return; }

                string path  = context.Request.Url.PathAndQuery.TrimStart('/');
                int    status;
                string reply;
                try
                {
                    JToken answer = JObject.Parse(File.ReadAllText(readings))[path];
                    status        = answer == null ? 404 : 200;
                    reply         = answer?.ToString() ?? "Not found: " + path;
                }
                catch (Exception ex) { status = 500; reply = ex.Message; }

                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode  = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            using (new FroniusGateway(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine($"Fronius gateway stand-in on http://127.0.0.1:{args[0]}/ answering from {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
