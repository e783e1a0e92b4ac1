/*
 * Form models for the network settings: lists of TCP, SSL and UDT ports, a discovery flag and an
 * overridden host name. Port and SslPort each carry a port number limited to 1–65535, an optional
 * bind address and an IsDeleted flag. SslPort adds PFX certificate fields. Both report IsLocalhost
 * when the bind address equals the LOCALHOST constant.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class NetworkConfigurationModel
    {
        #region Begin of class content generated from md

        public List<Port> TcpPorts { get; set; }
        public List<SslPort> SslPorts { get; set; }
        public List<Port> UdtPorts { get; set; }

        /// <summary>
        /// IsLocalhost compares exact strings, so only this literal matches; other loopback
        /// spellings, and a null or empty BindTo, give false.
        /// </summary>
        public const string LOCALHOST = "127.0.0.1";

        public bool UdpDiscoveryService { get; set; }

        [Display(Name = "Overridden host name")]
        public string OverriddenHostName { get; set; }

        #endregion End of class content generated from md
    }

    public class Port
    {
        [Required]
        [Display(Name = "Port")]
        [Range(1, 65535, ErrorMessage = "Invalid port number")]
        public int PortNumber { get; set; }

        [Display(Name = "Bind address")]
        public string BindTo { get; set; }

        #region Begin of class content generated from md

        public bool IsDeleted { get; set; }

        public bool IsLocalhost => BindTo == NetworkConfigurationModel.LOCALHOST;

        #endregion End of class content generated from md
    }

    public class SslPort
    {
        [Required]
        [Display(Name = "Port")]
        [Range(1, 65535, ErrorMessage = "Invalid port number")]
        public int PortNumber { get; set; }

        [Display(Name = "Bind address")]
        public string BindTo { get; set; }

        [Display(Name = "Pfx Certificate")]
        public string PfxCertificate { get; set; }

        [Display(Name = "Pfx Password")]
        public string PfxPassword { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// This uses the same exact comparison as Port.IsLocalhost, so changing LOCALHOST affects
        /// both port kinds.
        /// </summary>
        public bool IsLocalhost => BindTo == NetworkConfigurationModel.LOCALHOST;
    }
}
