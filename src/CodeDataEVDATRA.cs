using System.Collections.Generic;
using LogisticsBaseCSharp;

namespace PlatformPlugin
{
    /// <summary>
    /// One parcel waiting in the upload queue: its codes, weight and sizes, and the trolley it is
    /// bound to.
    /// </summary>
    public class CodeDataEVDATRA
    {
        public string CameraID { get; set; }
        public List<string> CodeList { get; set; }
        public double Weight { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Volume { get; set; }
        public long CodeTimeStamp { get; set; }
        public PackageIDMatch carData { get; set; }
        public ImageStorageInfo ImageInfo { get; set; }
    }
}
