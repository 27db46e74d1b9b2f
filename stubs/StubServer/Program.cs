// Stand-in for the three services XeroSync calls and that are not on this machine: the caltaNo
// (melbeNix) REST API under /caltano/, the MELBENIX Xero token service under /melbenix/ and the Xero
// accounting API under /xero/. One process on http://localhost:5080/ (loopback only); its state is
// loaded from a data file into memory, GET /state returns it and POST /reset replaces it.
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace StubServer
{
    public static class Program
    {
        public const string Address = "http://localhost:5080/";

        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine("stubs", "data", "seed.json");
            var state = new State(File.ReadAllText(dataFile));

            var listener = new HttpListener();
            listener.Prefixes.Add(Address);
            listener.Start();
            Console.WriteLine("Stand-in services listening on {0} with {1}", Address, dataFile);

            // One request at a time, so no two requests ever change the state together.
            while (true)
            {
                var exchange = new Exchange(listener.GetContext());
                try
                {
                    Handle(state, exchange);
                }
                catch (Exception ex)
                {
                    exchange.Send(500, ex.Message);
                }
            }
        }

        private static void Handle(State state, Exchange exchange)
        {
            string service = exchange.Path.Length > 0 ? exchange.Path[0] : "";
            exchange.Path = exchange.Path.Skip(1).ToArray();

            if (service == "state" && exchange.Method == "GET")
                exchange.Send(200, state.Root);
            else if (service == "reset" && exchange.Method == "POST")
            {
                state.Load(exchange.Text);
                exchange.Send(200, "State replaced");
            }
            else if (service == "caltano")
                CaltaNo.Handle(state, exchange);
            else if (service == "melbenix")
                Melbenix.Handle(state, exchange);
            else if (service == "xero")
                Xero.Handle(state, exchange);
            else
                exchange.Send(404, "No such service");
        }
    }
}
