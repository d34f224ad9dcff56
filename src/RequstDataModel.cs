/*
 * Plain settable properties with no serialization attributes, so a serializer that keeps member
 * names writes each key exactly as spelled here, case included.
 */
namespace PlatformPlugin
{
    /// <summary>
    /// The JSON body of a parcel frame (message type 1980) sent to the sorting server.
    /// </summary>
    public class RequstDataModel
    {
        public string carNum { get; set; }
        public string coordinate { get; set; }
        public string billType { get; set; }
        public string billCode { get; set; }
        public string billId { get; set; }
        public string lineCode { get; set; }
        public string lineName { get; set; }
        public string deviceId { get; set; }
        public string deviceType { get; set; }
        public string deviceCode { get; set; }
        public string deviceName { get; set; }
        public string imageName { get; set; }
        public string imagePath { get; set; }
        /// <summary>
        /// The time stamp is carried as text here, so whoever fills this has to format a numeric
        /// stamp.
        /// </summary>
        public string timeStamp { get; set; }
        /// <summary>
        /// Weight keeps its fraction, but length, width and height are whole numbers, so whoever
        /// fills this must round or cut a size such as 300.6 itself.
        /// </summary>
        public double weight { get; set; }
        public int length { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public string packageType { get; set; }
        public string stageCode { get; set; }
        public string upperType { get; set; }
        public string taskType { get; set; }
        public string vertexOne { get; set; }
        public string vertexTwo { get; set; }
        public string vertexThree { get; set; }
        public string vertexFour { get; set; }
        public string floor { get; set; }
        public string equipmentCode { get; set; }
        public string equipmentType { get; set; }
    }
}
