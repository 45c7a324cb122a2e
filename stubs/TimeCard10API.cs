// Stand-in for the client library of a timeCard 10 time-recording server, which can't be had here.
// It holds only the constructor that Startup calls and connects nowhere.
using System;

namespace TimeCard10Lib
{
    public class TimeCard10API
    {
        public TimeCard10API(Uri baseUrl, string username, string password)
        {
        }
    }
}
