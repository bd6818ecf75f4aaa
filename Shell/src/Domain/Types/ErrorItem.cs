using System;

namespace Shell.Domain.Types
{
    /// <summary>
    /// One error as the views show it. Exception may be null, for example for "no network".
    /// </summary>
    [Serializable]
    public class ErrorItem
    {
        public bool Critical { get; set; }
        public DateTime DateTime { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public Exception Exception { get; set; }
    }
}
