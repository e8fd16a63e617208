/*
 * Holds UI colors keyed by name in a string dictionary.
 */
using System.Collections.Generic;

namespace Garvorio.Models
{
    // UI Client Configs
    public class Config
    {
        public Dictionary<string, string> Colors { get; set; }
    }
}
