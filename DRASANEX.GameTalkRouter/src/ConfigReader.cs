using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkRouter
{
    /// <summary>
    /// Settings the server reads while it runs, so a change made by the monitor takes effect at once.
    /// </summary>
    internal class ConfigReader
    {
        public static readonly ConfigReader Instance = new ConfigReader();

        private ConfigReader() {}

        public LoggingLevel LogLevel
        {
            get { return Configuration.Instance.GetLoggingLevel(); }
        }
    }
}
