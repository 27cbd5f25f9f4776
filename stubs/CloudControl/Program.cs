// Stand-in for the maker's cloud control server: listens on 127.0.0.1 at the port given on the command line.
using System;
using System.Net;
using System.Threading;

namespace CloudControl
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono CloudControl.exe <port>");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("cloud control stand-in listening on http://127.0.0.1:{0}/", port);

            var dispatcher = new Dispatcher(new Store());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        dispatcher.Serve(context);
                    }
                    catch (Exception e) // the response is gone (client away, or answered by HttpListener itself, e.g. 411)
                    {
                        Console.Error.WriteLine("{0} {1}: no answer sent: {2}", context.Request.HttpMethod, context.Request.RawUrl, e.Message);
                    }
                });
            }
        }
    }
}
