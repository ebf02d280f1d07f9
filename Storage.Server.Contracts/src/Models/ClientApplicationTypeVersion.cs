/*
 * Holds a version string with its deploy date and a distribution server URL, under an integer Id.
 */
using System;

namespace Storage.Server.Contracts.Models
{
    public class ClientApplicationTypeVersion
    {
        public int Id { get; set; }

        public string Version { get; set; }

        public string DistributiveServerUrl { get; set; }

        public DateTime DeployDate { get; set; }
    }
}
