/*
 * Runs one service message through the client library from the command line. It checks for exactly
 * three arguments, gets the shared client for the endpoint and opens a connection. It then sends
 * the message as a string command and tries to read the reply's "result" field, and finally sends
 * the same text as UTF-8 bytes through a pooled RpcClientODF. Report prints each call's status and
 * gates only that call's follow-up output, so a failed call does not stop the later ones. The exit
 * code is 2 for bad usage or a null client, and 0 once the calls have run, whatever their
 * statuses.
 */
using System;
using System.Text;
using Ixvevo.Bridge.Client.Error;
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.Utils;
using Ixvevo.Bridge.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixvevo.Bridge.Client.Example
{
    /// <summary>
    /// Example caller: opens an endpoint, sends a JSON message to a service as a string command,
    /// then sends the same message as bytes through RpcClientODF.
    /// Usage: ENDPOINT SERVICE JSON
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- ENDPOINT SERVICE JSON");
                // Exit code 2 marks a usage problem, kept apart from the 0 returned after the
                // calls run.
                return 2;
            }
            string service = args[1], message = args[2];

            // A null client ends the run with code 2 before any call is made.
            RpcClient client = RpcClient.GetClientForEndpoint(args[0]);
            if (client == null)
            {
                Console.Error.WriteLine("no client is given for an empty endpoint name");
                return 2;
            }
            // ServerInfo is printed only on success, and ?. still guards against a null info.
            if (Report("OpenConnection", client.OpenConnection(out ServerInfo info)))
            {
                Console.WriteLine($"  server version: {info?.ServerVersion}");
            }

            // This runs even if OpenConnection failed. The status is kept because
            // GetResultFromResponse is given it together with the reply text.
            int status = client.ExecuteCommand(service, 1, message, out string reply);
            if (Report("ExecuteCommand", status))
            {
                Console.WriteLine($"  reply: {reply}");
                try
                {
                    // GetResultFromResponse throws HsaClientException for an empty or non-JSON
                    // reply (as UtilsTests shows). Catching it prints that message in place of the
                    // result instead of ending the program.
                    JToken result = JsonUtils.GetResultFromResponse<JToken>(SystemInformationEventSource.Log, nameof(Main),
                        new RpcClientResult { Status = status, Message = reply });
                    Console.WriteLine($"  result: {result?.ToString(Formatting.None)}");
                }
                catch (HsaClientException ex)
                {
                    Console.WriteLine($"  result: {ex.Message}");
                }
            }

            // Disposing the pooled client at the end of the using block frees its slot, so a later
            // GetNewClient can hand one out again.
            using (RpcClientODF odf = RpcClientODF.GetNewClient())
            {
                if (Report("ExecuteCommandBinary", odf.ExecuteCommandBinary(service, 1, Encoding.UTF8.GetBytes(message), out byte[] bytes)))
                {
                    Console.WriteLine($"  reply bytes: {Encoding.UTF8.GetString(bytes)}");
                }
            }
            return 0;
        }

        /// <summary>
        /// Prints a call's status; a failure is shown in hex with its origin and message.
        /// </summary>
        /// <returns>True when the call succeeded.</returns>
        private static bool Report(string call, int status)
        {
            if (status == ClientErrors.NoError)
            {
                Console.WriteLine($"{call}: status 0");
                return true;
            }
            // X8 pads to eight hex digits, so status 1722 prints as 0x000006BA with origin System.
            // A status of 0x60000005 shows origin ServiceHost and the invalid module name text.
            Console.WriteLine($"{call}: status 0x{status:X8} ({ErrorParser.GetErrorOrigin(status)}: {new RpcErrorHelper().GetMessageForStatus(status)})");
            return false;
        }
    }
}
