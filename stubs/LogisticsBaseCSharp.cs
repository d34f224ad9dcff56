// Stand-in for the host platform's LogisticsBaseCSharp namespace: the parcel result that the host
// hands its components, and the records the plug-in builds from it. Only the members the plug-in uses.
using System.Collections.Generic;
using System.Drawing;
using LogisticsPlatformConfig;

namespace LogisticsBaseCSharp
{
    public class SingleCodeInfo
    {
        public enum CodeType { BarCode, QRCode }

        public string Code;
        public CodeType CodeTypeP;
    }

    public class VolumeData
    {
        public double Length;
        public double Width;
        public double Height;
        public double Volume;
    }

    public class BaseCodeData
    {
        public int OutputResult;
        public List<string> CodeList = new List<string>();
        public List<SingleCodeInfo> CodesInfo = new List<SingleCodeInfo>();
        public Image OriImage;
        public long CodeTimeStamp;
        public string CameraID;
        public Dictionary<string, object> ExtraDict = new Dictionary<string, object>();
        public double Weight;
        public VolumeData VolumeInfo = new VolumeData();
    }

    public class CodeData
    {
        public string CodeList;
        public long CodeTimeStamp;
    }

    public class ImageStorageInfo
    {
        public List<string> CodeList;
        public ImageStorageConfig.ImageSource Source;
        public Image Image;
        public long Timestamp;
        public string CameraID;

        public int CodeCount
        {
            get { return CodeList == null ? 0 : CodeList.Count; }
        }
    }

    public class PackageIDMatch
    {
        public string PackageID;
        public long TimeStamp;
    }

    public class CameraStatusArgs
    {
        public string CameraKey;
        public bool IsOnline;
    }
}
