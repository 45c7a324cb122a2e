/*
 * Plain settings and data classes with only auto-properties and no logic. APIConfiguration nests
 * the port, the security tokens, the TimeCard10 connection values and a list of fingerprint
 * readers, and each reader carries a location and door entries. BiometricPersonInfo ties a name
 * and a biometric hash to a TimeCard10 person id.
 */
using System.Collections.Generic;

namespace BrataBex.FingerprintAPI.Models
{
    public class APIConfiguration
    {
        public int Port { get; set; }
        public SecurityInfo Security { get; set; }
        /// <summary>
        /// Matches the three WebApi:TimeCard10 values (BaseUrl, Username, Password) that Startup
        /// reads straight from configuration to build its TimeCard10API client.
        /// </summary>
        public TimeCardInfo TimeCard10 { get; set; }
        public List<FingerprintReaderInfo> FingerprintReaders { get; set; }
    }

    public class SecurityInfo
    {
        public TokensInfo Tokens { get; set; }
    }

    public class TokensInfo
    {
        public string CreateBooking { get; set; }
        public string UpdatePersons { get; set; }
    }

    public class TimeCardInfo
    {
        public string BaseUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class FingerprintReaderInfo
    {
        public string Name { get; set; }
        public string IPAddresses { get; set; }
        public LocationInfo Location { get; set; }
        public DoorInfo[] Doors { get; set; }
        public string BookingComment { get; set; }
        
    }

    public class LocationInfo
    {
        public string Latitude { get; set; }
        public string Longitude { get; set; }
    }

    public class DoorInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool OpenOnEntry { get; set; }
        public bool OpenOnExit { get; set; }
    }

    public class BiometricPersonInfo
    {
        public string Name { get; set; }
        public string BiometricHash { get; set; }
        public int TimeCard10PersonId { get; set; }
    }
}
