/*
 * Unpacks a firmware package zip into a folder and turns its manifest into a FirmwareBuildVector.
 * Load first extracts every entry, then reads content_info.xml from the extraction folder. Each
 * File element becomes a FirmwareFileInfo whose extracted file is checked on disk, and each
 * TargetUsbProductId element becomes a product id. Required, OptionalNumber and ParseNumber hold
 * the attribute and number rules that both readings share.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace FwBuildVectorReader
{
    /// <summary>
    /// Reads a firmware package: a zip holding the firmware files and their manifest,
    /// content_info.xml, of this form:
    /// <code>
    /// &lt;ContentInfo MainVersion="2.1.0"&gt;
    ///   &lt;TargetUsbProductId&gt;0x0A10&lt;/TargetUsbProductId&gt;
    ///   &lt;File Name="headset.dfu" ContentId="Firmware" TargetId="Headset" Version="2.1.0"
    ///         SubtargetId="..." Partition="0" LanguageId="2057" RegionId="1" /&gt;
    /// &lt;/ContentInfo&gt;
    /// </code>
    /// SubtargetId, Partition, LanguageId and RegionId are optional; numbers may be written in
    /// hex with a 0x prefix.
    /// </summary>
    public static class BuildVectorReader
    {
        private const string MANIFEST_FILE_NAME = "content_info.xml";

        /// <summary>
        /// Extracts the package into unzipFolder (replacing files of the same name) and reads its
        /// manifest. Throws when the package, its manifest or a listed file is missing or invalid.
        /// </summary>
        public static FirmwareBuildVector Load(string zipFile, string unzipFolder)
        {
            // A full path makes every Filename built from it absolute.
            string folder = Path.GetFullPath(unzipFolder);
            Directory.CreateDirectory(folder);

            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.Combine(folder, entry.FullName);
                    // An entry with an empty Name is a folder entry (its FullName ends in a
                    // separator), so only the folder is created.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }

                    // ExtractToFile does not create missing folders, so the parent is created
                    // first; true overwrites an existing file.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                }
            }

            XElement root = XDocument.Load(Path.Combine(folder, MANIFEST_FILE_NAME)).Root;

            // Select is lazy; the ToList below runs it inside Load. Enum.Parse is case-sensitive
            // here, so ContentId="firmware" throws ArgumentException.
            var files = root.Elements("File").Select(element =>
            {
                var fileInfo = new FirmwareBuildVector.FirmwareFileInfo
                {
                    Filename = Path.Combine(folder, Required(element, "Name")),
                    ContentId = (FirmwareBuildVector.ContentID)Enum.Parse(typeof(FirmwareBuildVector.ContentID), Required(element, "ContentId")),
                    TargetId = (FirmwareBuildVector.TargetID)Enum.Parse(typeof(FirmwareBuildVector.TargetID), Required(element, "TargetId")),
                    Partition = OptionalNumber(element, "Partition"),
                    LanguageId = OptionalNumber(element, "LanguageId"),
                    RegionId = OptionalNumber(element, "RegionId"),
                    Version = new Version(Required(element, "Version"))
                };
                // Without the attribute, SubtargetId keeps the enum default, Bluecore.
                if (element.Attribute("SubtargetId") != null)
                {
                    fileInfo.SubtargetId = (FirmwareBuildVector.SubtargetID)Enum.Parse(typeof(FirmwareBuildVector.SubtargetID), (string)element.Attribute("SubtargetId"));
                }

                // Runs after extraction, so a Name listed in the manifest but absent from the zip
                // fails here.
                if (!File.Exists(fileInfo.Filename))
                {
                    throw new FileNotFoundException("File listed in " + MANIFEST_FILE_NAME + " is missing from the firmware package", fileInfo.Filename);
                }

                return fileInfo;
            }).ToList();

            // For example "0x0A10" gives 2576. With no such element the list is empty and
            // IsUsbPidSupported is false for every pid.
            var productIds = root.Elements("TargetUsbProductId").Select(element => ParseNumber(element.Value)).ToList();

            return new FirmwareBuildVector(new Version(Required(root, "MainVersion")), productIds, files);
        }

        private static string Required(XElement element, string attributeName)
        {
            XAttribute attribute = element.Attribute(attributeName);
            if (attribute == null)
            {
                throw new InvalidDataException(string.Format("{0} lacks the attribute {1} in {2}", element.Name, attributeName, MANIFEST_FILE_NAME));
            }

            return attribute.Value;
        }

        private static int? OptionalNumber(XElement element, string attributeName)
        {
            XAttribute attribute = element.Attribute(attributeName);
            // Only a missing attribute gives null; a present but non-numeric one throws
            // FormatException.
            return attribute == null ? (int?)null : ParseNumber(attribute.Value);
        }

        private static int ParseNumber(string text)
        {
            text = text.Trim();
            // The prefix is matched in any case, so " 0X1f " trims to "0X1f" and parses as hex 1f
            // = 31, while "2057" parses as decimal 2057.
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
