// Stand-in for the error log web service (WCF, DCRMErrorLogIService) that TorviNex calls:
// it records each entry it is sent, prints it, and keeps it where a test in the same process can read it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Stubs
{
    public class ErrorLogService : DCRMErrorLogIService
    {
        public static readonly List<string[]> Entries = new List<string[]>();

        public void AddErrorLog(string client_ip, string facility, string full_message, string level, string line_no, string trace, string request_url, string short_message, string file)
        {
            string[] entry = { client_ip, facility, full_message, level, line_no, trace, request_url, short_message, file };
            lock (Entries)
                Entries.Add(entry);
            Console.WriteLine("error log: " + string.Join(" | ", entry));
        }

        public Task AddErrorLogAsync(string client_ip, string facility, string full_message, string level, string line_no, string trace, string request_url, string short_message, string file)
        {
            AddErrorLog(client_ip, facility, full_message, level, line_no, trace, request_url, short_message, file);
            return Task.FromResult(0);
        }
    }
}
