/*
 * Defines a platform plugin with a fixed display name that initializes one non-UI component and
 * returns a configuration form for the current solution config.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using LogisticsPlatformConfig;

namespace PlatformPlugin
{
    public class PluginEVDATRA : Platform
    {
        public PluginEVDATRA()
        {
        }

        /// <summary>
        /// 获取插件名
        /// </summary>
        /// <returns></returns>
        public override string Name
        {
            get { return "velmero_京东_TCS"; }
        }


        /// <summary>
        /// 初始化配置(非UI相关)
        /// </summary>
        /// <returns></returns>
        protected override int InitNoneUiComponents()
        {
            var components = new List<PlatformComponent>() { new EVDATRAComponent() };
            foreach (var e in components)
            {
                // The first nonzero result is returned at once, skipping the registration and base
                // initialization below.
                var ret = e.Init();
                if (ret != 0)
                    return ret;
            }
            // Components reach m_components only after every Init returned 0, and before the base
            // initialization runs.
            m_components.AddRange(components);
            return base.InitNoneUiComponents();
        }

        /// <summary>
        /// 获取配置Widget
        /// </summary>
        /// <param name="cfg">当前使用的配置</param>
        /// <returns></returns>
        public override Form GetConfigWidget(SolutionConfig cfg)
        {
            // Each call builds a new form bound to the given config.
            return new EVDATRAConfigForm(cfg);
        }
    }
}
