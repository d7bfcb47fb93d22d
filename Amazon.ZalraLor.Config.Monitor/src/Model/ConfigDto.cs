/*
 * Root of the JSON config: the watched services and the start-attempt limit.
 */
using System.Collections.Generic;

namespace Amazon.ZalraLor.Config.Monitor.Model
{
    public class ConfigDto
    {
        public IEnumerable<ServiceDto> Services { get; set; }

        public int StartMaxLimit { get; set; }
    }
}
