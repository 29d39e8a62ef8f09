/*
 * Carries the outcome of startup: whether to run, the message text and the loaded value sets.
 */
using obvaRix.Models;

namespace E6Validator.Model
{
    public class StartupResult
    {
        public bool RunEnicqFlag { get; set; }
        public string StartupResultMessage { get; set; }
        public ValueSets ValueSets { get; set; }
    }
}
