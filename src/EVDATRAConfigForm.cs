/*
 * The constructor loads the settings file once and keeps the parsed document and its EVDATRAConfig
 * element. OnSave sets attributes on that same in-memory tree and writes the whole document back,
 * so other nodes stay as they were loaded. Each text box is named after its attribute, which is
 * how OnSave finds it again.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using LogisticsPlatformConfig;
using LogisticsPlatformTools;

namespace PlatformPlugin
{
    /// <summary>
    /// The settings window: one text box per setting that EVDATRAComponent.Start reads from
    /// ./Cfg/AppSetting.xml, and Save, which writes them back there for the next Start.
    /// </summary>
    public class EVDATRAConfigForm : Form
    {
        private const string ConfigPath = "./Cfg/AppSetting.xml";
        private const string NodePath = "//CustomConfig/EVDATRAConfig";
        private static readonly string[] Settings =
        {
            "ClientPLCIP", "clientPLCPort", "ServerIP", "ServerPort", "LineCode", "DeviceCode",
            "DeviceType", "LineName", "DeviceId", "DeviceName", "Floor"
        };

        private readonly XmlDocument document = new XmlDocument();
        private readonly XmlElement node;

        public EVDATRAConfigForm(SolutionConfig cfg)
        {
            document.Load(ConfigPath);
            // If the file has no such node, node is null and reading the first attribute below
            // throws.
            node = (XmlElement)document.SelectSingleNode(NodePath);
            Text = "EVDATRA";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            foreach (var setting in Settings)
            {
                table.Controls.Add(new Label { Text = setting, AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(new TextBox { Name = setting, Text = node.GetAttribute(setting), Width = 220 });
            }
            var save = new Button { Name = "Save", Text = "Save", AutoSize = true };
            save.Click += OnSave;
            table.Controls.Add(save);
            Controls.Add(table);
            AcceptButton = save;
        }

        private void OnSave(object sender, EventArgs e)
        {
            foreach (var setting in Settings)
            {
                // Find must search all children because the text boxes sit inside the table, not
                // directly on the form.
                node.SetAttribute(setting, Controls.Find(setting, true)[0].Text.Trim());
            }
            document.Save(ConfigPath);
            LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAConfigForm][OnSave] Settings saved to {0}.", ConfigPath);
            // ShowDialog returns this OK result to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
