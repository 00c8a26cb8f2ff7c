// Stand-in for MobiFlight Connector's main window (MFConnector.dll): shows what it was started with —
// the /cfg project (its pages and each page's ModuleSerial), /autoRun and --Simulator — until closed.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace MFConnector;

public sealed class MainForm : Form
{
    public MainForm(string[] args)
    {
        Text = "MobiFlight Connector";
        ClientSize = new Size(900, 420);
        var sb = new StringBuilder();
        var cfg = ArgAfter(args, "/cfg");
        sb.AppendLine("配置文件（/cfg）：" + (cfg ?? "（无）"));
        if (cfg != null)
        {
            try
            {
                // .mfproj 是 JSON：根 ConfigFiles = 各页，页内 ConfigItems 各带 ModuleSerial
                using var r = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(File.ReadAllText(cfg)), XmlDictionaryReaderQuotas.Max);   // ReadAllText 去掉 BOM
                var pages = XElement.Load(r).Element("ConfigFiles")?.Elements("item").ToList() ?? new();
                for (var i = 0; i < pages.Count; i++)
                {
                    var items = pages[i].Element("ConfigItems")?.Elements("item").ToList() ?? new();
                    var serials = items.Select(x => (string?)x.Element("ModuleSerial")).Where(s => !string.IsNullOrEmpty(s)).Distinct();
                    sb.AppendLine($"  第 {i + 1} 页 · {items.Count} 项 · ModuleSerial：{string.Join("，", serials)}");
                }
            }
            catch (Exception ex) { sb.AppendLine("  读取失败：" + ex.Message); }
        }
        sb.AppendLine("自动运行（/autoRun）：" + (args.Any(a => a.Equals("/autoRun", StringComparison.OrdinalIgnoreCase)) ? "是" : "否"));
        sb.AppendLine("模拟器（--Simulator）：" + (ArgAfter(args, "--Simulator") ?? "（未指定）"));
        Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(12), Font = new Font(FontFamily.GenericSansSerif, 12f), Text = sb.ToString() });
    }

    private static string? ArgAfter(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
