using System.Collections.Generic;
using System.Linq;

namespace Intel.DSA.CommonCore.Models.Network
{
    /// <summary>
    /// The parts of the User-Agent header sent with telemetry requests.
    /// </summary>
    public class UserAgent
    {
        public string ProgramName { get; set; }

        public string ProgramVersion { get; set; }

        public string InvokedProgram { get; set; }

        public string RequestInitiator { get; set; }

        public string InstalledDsaVersion { get; set; }

        public string InstallationId { get; set; }

        /// <summary>
        /// "ProgramName/ProgramVersion", then the other parts that are set, in brackets and
        /// separated by "; ".
        /// </summary>
        public override string ToString()
        {
            var details = new List<string> { InvokedProgram, RequestInitiator, InstalledDsaVersion, InstallationId }
                .Where(part => !string.IsNullOrEmpty(part))
                .ToList();
            var userAgent = $"{ProgramName}/{ProgramVersion}";
            if (details.Any())
            {
                userAgent += $" ({string.Join("; ", details)})";
            }

            return userAgent;
        }
    }
}
