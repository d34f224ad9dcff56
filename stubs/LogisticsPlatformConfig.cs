// Stand-in for the host platform's LogisticsPlatformConfig namespace: the plug-in base classes and
// the runtime configuration, with plain values in code, and only the members the plug-in calls.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LogisticsBaseCSharp;

namespace LogisticsPlatformConfig
{
    public abstract class Platform
    {
        protected List<PlatformComponent> m_components = new List<PlatformComponent>();

        public abstract string Name { get; }

        public List<PlatformComponent> Components
        {
            get { return m_components; }
        }

        /// <summary>
        /// What the host calls once it has created the plug-in.
        /// </summary>
        public int Init()
        {
            return InitNoneUiComponents();
        }

        protected virtual int InitNoneUiComponents()
        {
            return 0;
        }

        public virtual Form GetConfigWidget(SolutionConfig cfg)
        {
            return null;
        }
    }

    public abstract class PlatformComponent
    {
        public abstract int Init();
        public abstract void Uninit();
        public abstract int Start();
        public abstract void Stop();
        public abstract void OnPacketResultReached(object o, BaseCodeData arg);
    }

    public class ComponentBase : PlatformComponent
    {
        public override int Init()
        {
            return 0;
        }

        public override void Uninit()
        {
        }

        public override int Start()
        {
            return 0;
        }

        public override void Stop()
        {
        }

        public override void OnPacketResultReached(object o, BaseCodeData arg)
        {
        }
    }

    public class SolutionConfig
    {
    }

    public class ImageStorageConfig
    {
        public enum FileFormat { Bmp, Jpg, Png }

        [System.Flags]
        public enum ImageSource { CodeCamera = 1, OriginCamera = 2, AllCamera = 4 }

        [System.Flags]
        public enum StoragePolicy { Normal = 1, CodeNoRead = 2, MultiCode = 4 }

        public FileFormat Format = FileFormat.Jpg;
        public string Dir = "./Images";
        public string NamePatternFormat = "{Result}_{Code}_{CameraName}_{Time}";
        public StoragePolicy AllCameraStoragePolicy = StoragePolicy.CodeNoRead;
        public ImageSource SingleCameraPolicy = ImageSource.AllCamera;
    }

    public static class ConstVar
    {
        public static readonly Dictionary<ImageStorageConfig.ImageSource, string> ImageSourceDirDict =
            new Dictionary<ImageStorageConfig.ImageSource, string>
            {
                { ImageStorageConfig.ImageSource.CodeCamera, "CodeCamera" },
                { ImageStorageConfig.ImageSource.OriginCamera, "OriginCamera" },
                { ImageStorageConfig.ImageSource.AllCamera, "AllCamera" },
            };
    }

    public class RuntimeConfig
    {
        public class Camera
        {
            public string Key;
            public string ID;
            public string Name;
            public bool IsOnline = true;
        }

        public class BindingConfig
        {
            public int BindIntervalMin = -100;
            public int BindIntervalMax = 100;
        }

        public class PackageIDPLCConfig
        {
            public BindingConfig BindingCfg = new BindingConfig();
        }

        public class PLCConfig
        {
            public PackageIDPLCConfig PackageIDPLCCfg = new PackageIDPLCConfig();
        }

        public class DataformatConfig
        {
            public string barcodeSegmentation = ",";
        }

        public class ImageUploadConfig
        {
            public string UploadFolder = "{yyyy}/{MM}/{dd}/{hh}";
        }

        public class FtpConfig
        {
            public string Url = "ftp://127.0.0.1/images/";
        }

        public class OutputConfig
        {
            public DataformatConfig Dataformat = new DataformatConfig();
            public ImageUploadConfig ImageUploadconfig = new ImageUploadConfig();
            public FtpConfig Ftpconfig = new FtpConfig();
        }

        public class DeviceInfoConfig
        {
            public string DeviceName = "DWS";
            public string Pipeline = "1";
        }

        public static readonly RuntimeConfig Instance = new RuntimeConfig();

        public ImageStorageConfig ImageStorage = new ImageStorageConfig();
        public PLCConfig PLCCfg = new PLCConfig();
        public OutputConfig OutputCfg = new OutputConfig();
        public DeviceInfoConfig DeviceInfoCfg = new DeviceInfoConfig();
        public List<Camera> CodeCameras = new[] { "up", "front", "back", "left", "right", "down" }
            .Select((s, i) => new Camera { Key = (i + 1).ToString(), ID = (i + 1).ToString(), Name = "cam_" + s })
            .ToList();
        public List<Camera> NonCodeCameras = new List<Camera>();

        public List<Camera> AllCameras
        {
            get { return CodeCameras.Concat(NonCodeCameras).ToList(); }
        }
    }
}
