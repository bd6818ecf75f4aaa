/*
 * Persists named string values per device serial number in one XML file. Each call loads the whole
 * document, and each change saves it back. A null serial number is stored and looked up as an
 * empty SerialNumber attribute. FindValue serves both reads and writes. SetValue adds any Device
 * and Value elements it needs and creates the folder before saving.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Evolve75e_Part.SettingsPersister
{
    /// <summary>
    /// Stores the values in an XML file under the user's roaming application data, one Device
    /// element per serial number holding one Value element per name. The file is read and written
    /// on every call, under a lock shared by all instances.
    /// </summary>
    public class SettingsPersister : global::SettingsPersister.ISettingsPersister
    {
        private static readonly object fileLock = new object();

        private readonly string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenlario", "Direct", "Evolve75e_DeviceSettings.xml");

        public string GetValue(string serialNumber, string name)
        {
            lock (fileLock)
            {
                XElement value = FindValue(Load(), serialNumber, name);
                return value != null ? value.Value : null;
            }
        }

        public void SetValue(string serialNumber, string name, string value)
        {
            lock (fileLock)
            {
                XDocument doc = Load();
                XElement element = FindValue(doc, serialNumber, name);
                if (element == null)
                {
                    // Repeats FindValue's device match, so a new Value joins an existing Device
                    // element instead of creating a second one with the same serial.
                    XElement device = doc.Root.Elements("Device").FirstOrDefault(d => (string)d.Attribute("SerialNumber") == (serialNumber ?? string.Empty));
                    if (device == null)
                    {
                        device = new XElement("Device", new XAttribute("SerialNumber", serialNumber ?? string.Empty));
                        doc.Root.Add(device);
                    }
                    element = new XElement("Value", new XAttribute("Name", name));
                    device.Add(element);
                }
                // A null value is stored as empty text, so a later GetValue returns an empty
                // string, not null.
                element.Value = value ?? string.Empty;

                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                doc.Save(filePath);
            }
        }

        private XDocument Load()
        {
            // A missing file acts as an empty DeviceSettings root, so GetValue returns null and
            // SetValue starts a new file.
            return File.Exists(filePath) ? XDocument.Load(filePath) : new XDocument(new XElement("DeviceSettings"));
        }

        private static XElement FindValue(XDocument doc, string serialNumber, string name)
        {
            return doc.Root.Elements("Device")
                .Where(d => (string)d.Attribute("SerialNumber") == (serialNumber ?? string.Empty))
                .Elements("Value")
                .FirstOrDefault(v => (string)v.Attribute("Name") == name);
        }
    }
}
