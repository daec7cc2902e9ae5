using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib;

namespace Example
{
    public class Program
    {
        /// <summary>
        /// Sends one event at once, then queues it and sends the queue
        /// </summary>
        /// <param name="args">trackingId category action [label] [value]</param>
        public static void Main(string[] args)
        {
            // Missing arguments come through as null; with no tracking id an empty one is passed
            // on.
            GAInsights ga = GAInsights.GetGAInsights(args.ElementAtOrDefault(0) ?? "", "Example", "1.0");

            IDictionary<string, string> datapoints = ga.GetEventDictionary(args.ElementAtOrDefault(1), args.ElementAtOrDefault(2), args.ElementAtOrDefault(3), args.ElementAtOrDefault(4));

            // GetEventDictionary gives null when the category or action is null or blank.
            if (datapoints == null)
            {
                Console.WriteLine("A category and an action are required: trackingId category action [label] [value]");
                Environment.Exit(1);
            }

            PrintResult(ga.SendDataPoint(datapoints));

            ga.PushEvent(datapoints);
            PrintResult(ga.SendPushedEvent());

            // Environment.Exit rather than a return from Main: after a return, Mono 6.8 sometimes aborts at shutdown in its thread pool's I/O thread
            Environment.Exit(0);
        }

        private static void PrintResult(string message)
        {
            // An empty message means the send succeeded; anything else is the error text.
            Console.WriteLine(message.Length == 0 ? "sent" : message);
        }
    }
}
