// Stand-in for the client library of a door-opener server, which can't be had here.
// It holds only the constructor that Startup calls and connects nowhere.
using System;

namespace DoorOpenerLib
{
    public class Interface
    {
        public Interface(Uri baseUrl, string username, string password)
        {
        }
    }
}
