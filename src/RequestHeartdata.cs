namespace PlatformPlugin
{
    /// <summary>
    /// The JSON body of the heartbeat frame (message type 1930) sent to the sorting server.
    /// </summary>
    public class RequestHeartdata
    {
        public string lineCode { get; set; }
        public string deviceCode { get; set; }
        public string deviceType { get; set; }
        public bool isReady { get; set; }
    }
}
