/*
 * Downloads and parses XML version descriptors for the application and for device firmware, and
 * compares versions. Each download method adds an hourly datehour query parameter and loads the
 * XML. It then checks the root element and a fixed set of required elements, each of which must
 * occur exactly once, before it reads the optional ones. A result starts with the error "Version
 * info syntax error" and gets a null ErrorMessage only once every required element has been seen,
 * so callers must treat any non-null ErrorMessage as a failed download. FirmwareVersionInfo orders
 * firmware by main version, then by shared component versions. The static helpers decide whether
 * an update should be announced, pad missing build numbers and rewrite URL paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Domain.Model.CheckForUpdateService
{
    /// <summary>
    /// Result of DownloadApplicationVersionInfo. ErrorMessage is null only after a complete parse,
    /// and LatestVersion is forced to null when an exception was caught.
    /// </summary>
    public class ApplicationVersionInfo
    {
        public string ProductName { get; set; }
        public Version LatestVersion { get; set; }
        public DateTime ReleaseDate { get; set; }
        public Uri InstallerUrl { get; set; }
        public Uri ReleaseNotesUrl { get; set; }
        /// <summary>
        /// Optional. When it is set, IsNewApplicationVersionAvailable stays silent for any current
        /// version at or above it, even if a newer LatestVersion exists.
        /// </summary>
        public Version AnnouncementWatermarkVersion { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Firmware descriptor that can be compared with another one: first by LatestVersion, then by
    /// the component versions that both sides share.
    /// </summary>
    public class FirmwareVersionInfo : IComparable
    {
        public enum ComponentId
        {
            BASE,
            HEADSET,
            DONGLE
        }

        public string ProductName { get; set; }
        public Version LatestVersion { get; set; }
        /// <summary>
        /// Kept as the raw element text, not parsed, unlike ApplicationVersionInfo.ReleaseDate.
        /// </summary>
        public string ReleaseDate { get; set; }
        public Uri FirmwareFileUrl { get; set; }
        public Uri ReleaseNotesUrl { get; set; }
        public Version MinFirmwareUpdaterAppVersion { get; set; }

        // The firmware version for the device must be greater or equal to this.
        // Greater version: compare main version or first component in ComponentVersions map.
        // *Must* be equal for remaining components.
        public Version MinFirmwareForAnnouncement;
        /// <summary>
        /// DownloadFirmwareVersionInfo sets this to true only after all required elements are
        /// present, so a result that ended early on a syntax error keeps the default false.
        /// </summary>
        public bool AnnounceToUser { get; set; }
        /// <summary>
        /// Set only when the download failed with HTTP 404. CheckForUpdateService uses it to
        /// suppress the user-facing error.
        /// </summary>
        public bool FileNotFoundOnServer { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Both constructors start this as an empty dictionary. Only the optional subversions
        /// element in the XML fills it.
        /// </summary>
        public Dictionary<ComponentId, Version> ComponentVersions { get; set; }

        public FirmwareVersionInfo()
        {
            ComponentVersions = new Dictionary<ComponentId, Version>();
        }

        /// <summary>
        /// Used to wrap a device's installed version, with no component versions, so it can be
        /// compared against a downloaded descriptor.
        /// </summary>
        public FirmwareVersionInfo(Version version) : this()
        {
            LatestVersion = version;
        }

        /// <summary>
        /// LatestVersion must be non-null on this instance. A component version counts only when
        /// its key is present on both sides, so {BASE: 1.2} and an empty map are equal when the
        /// main versions match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (GetType() != obj.GetType()) return false;

            FirmwareVersionInfo other = (FirmwareVersionInfo)obj;

            // Check main version
            if (LatestVersion.CompareTo(other.LatestVersion) != 0) return false;

            // Check component versions
            foreach (KeyValuePair<ComponentId, Version> kvp in ComponentVersions)
            {
                Version version;
                if (other.ComponentVersions.TryGetValue(kvp.Key, out version))
                {
                    if (!kvp.Value.Equals(version)) return false;
                }
            }

            return true; 
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns the main-version comparison, with build numbers padded, when the versions
        /// differ. Otherwise it scans the shared component keys and returns only a negative result.
        /// Example: with equal main versions, this BASE 2.0 against other BASE 1.0 gives 1, which
        /// is not returned, and the method ends with 0. This BASE 1.0 against other BASE 2.0
        /// returns -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is FirmwareVersionInfo)
            {
                FirmwareVersionInfo other = (FirmwareVersionInfo)obj;

                Version thisVer = this.LatestVersion;
                Version otherVer = other.LatestVersion;

                // Version.CompareTo ranks an undefined build below any defined one, so 1.2 would
                // sort below 1.2.0. A side is padded to build 0 only when the other side has a
                // build, which makes 1.2 and 1.2.0 compare as equal.
                if ((thisVer.Build < 0) && (otherVer.Build >= 0)) thisVer = new Version(thisVer.Major, thisVer.Minor, 0);
                if ((otherVer.Build < 0) && (thisVer.Build >= 0)) otherVer = new Version(otherVer.Major, otherVer.Minor, 0);

                // Check main version
                int result = thisVer.CompareTo(otherVer);
                if (result != 0) return result;

                // Check component versions
                foreach (KeyValuePair<ComponentId, Version> kvp in ComponentVersions)
                {
                    Version version;
                    if (other.ComponentVersions.TryGetValue(kvp.Key, out version))
                    {
                        result = kvp.Value.CompareTo(version);
                        if (result < 0) return result;
                    }
                }

                return 0;
            }
            else
            {
                // A null argument also lands here, because null is not a FirmwareVersionInfo.
                throw new ArgumentException("object is not a FirmwareVersionInfo");
            }
        }
    }

    public static class CheckForUpdate
    {
        /// <summary>
        /// Required elements, each exactly once, are productName, version, releaseDate and
        /// installerUrl under a versionInfo root. A required element that is present but empty is
        /// accepted and leaves its property unset, yet the result still counts as a success.
        /// </summary>
        public static ApplicationVersionInfo DownloadApplicationVersionInfo(string url)
        {
            ApplicationVersionInfo versionInfo = new ApplicationVersionInfo();
            versionInfo.ErrorMessage = "Version info syntax error";

            // The appended value is the current UTC time as yyyyMMddHH, so the requested URL
            // changes once per hour.
            url = AppendDateHourParameterToUrl(url);

            try
            {
                XmlDocument xmlDocument = new XmlDocument();

                // Using the XmlReader give better exception handling for Internet issues.
                using (XmlReader reader = XmlReader.Create(url))
                {
                    xmlDocument.Load(reader);
                }

                // A different root element returns the result with the preset syntax error still
                // in place.
                if (!xmlDocument.DocumentElement.Name.Equals("versionInfo")) return versionInfo;

                XmlNodeList nodes = xmlDocument.SelectNodes("/versionInfo/productName");
                // Zero matches, or duplicate elements, both abort the parse with the syntax error.
                // The same exact-one rule applies to each required element below.
                if (nodes.Count == 1)
                {
                    if (!String.IsNullOrEmpty(nodes[0].InnerText))
                    {
                        versionInfo.ProductName = nodes[0].InnerText;
                    }
                }
                else
                {
                    return versionInfo;
                }

                nodes = xmlDocument.SelectNodes("/versionInfo/version");
                if (nodes.Count == 1)
                {
                    if (!String.IsNullOrEmpty(nodes[0].InnerText))
                    {
                        versionInfo.LatestVersion = new Version(nodes[0].InnerText);
                    }
                }
                else
                {
                    return versionInfo;
                }

                nodes = xmlDocument.SelectNodes("/versionInfo/releaseDate");
                if (nodes.Count == 1)
                {
                    if (!String.IsNullOrEmpty(nodes[0].InnerText))
                    {
                        // Parsed with the invariant culture, whatever the client's. An unparsable
                        // date, version or URL throws, and the general catch reports the exception
                        // message.
                        versionInfo.ReleaseDate = DateTime.Parse(nodes[0].InnerText, CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    return versionInfo;
                }

                nodes = xmlDocument.SelectNodes("/versionInfo/installerUrl");
                if (nodes.Count == 1)
                {
                    if (!String.IsNullOrEmpty(nodes[0].InnerText))
                    {
                        versionInfo.InstallerUrl = new Uri(nodes[0].InnerText);
                    }
                }
                else
                {
                    return versionInfo;
                }

                nodes = xmlDocument.SelectNodes("/versionInfo/releaseNotesUrl");
                // Optional. A missing or empty element leaves ReleaseNotesUrl null, and the result
                // is still a success.
                if ((nodes.Count == 1) && (!String.IsNullOrEmpty(nodes[0].InnerText)))
                {
                    versionInfo.ReleaseNotesUrl = new Uri(nodes[0].InnerText);
                }

                // The AnnouncementWatermarkVersion is optional. If not present announce when newer version is available
                nodes = xmlDocument.SelectNodes("/versionInfo/announcementWatermarkVersion");
                if ((nodes.Count == 1) && (!String.IsNullOrEmpty(nodes[0].InnerText)))
                {
                    versionInfo.AnnouncementWatermarkVersion = new Version(nodes[0].InnerText);
                }

                // Reached only after every required element parsed, and this is the only place
                // success is marked.
                versionInfo.ErrorMessage = null;
            }
            catch(WebException ex)
            {
                // Network and HTTP failures land here. They get a generic connectivity message,
                // which is narrowed to the not-found text only for an HTTP 404 protocol error.
                Logger.Write("CheckForUpdate.DownloadApplicationVersionInfo WebException: " + ex);

                versionInfo.LatestVersion = null;
                versionInfo.ErrorMessage = "Failed to download version information. Try again later or check your Internet connection.";
                if ((ex.Status == WebExceptionStatus.ProtocolError) && (ex.Response != null))
                {
                    // Use HTTP status to give better exception info
                    HttpWebResponse res = ex.Response as HttpWebResponse;
                    if ((res != null) && (res.StatusCode == System.Net.HttpStatusCode.NotFound))
                    {
                        versionInfo.ErrorMessage = "Failed to download version information.\n(Version info file not found on server).";
                    }
                }
            }
            catch(Exception ex)
            {
                // Covers parse failures such as malformed XML, a bad version string, a bad date or
                // an invalid URI, and reports the exception's own message.
                Logger.Write("CheckForUpdate.DownloadApplicationVersionInfo exception: " + ex);

                versionInfo.LatestVersion = null;
                versionInfo.ErrorMessage = ex.Message;
            }

            return versionInfo;
        }

        /// <summary>
        /// Example: current 2.1 and latest 2.3 with watermark 2.0 gives false, because 2.1 &gt;=
        /// 2.0. With watermark 2.2 it gives true. Any error message, or a null LatestVersion, gives
        /// false.
        /// </summary>
        public static bool IsNewApplicationVersionAvailable(Version currentVersion, ApplicationVersionInfo versionInfo)
        {
            if (versionInfo.ErrorMessage == null)
            {
                if ((versionInfo.LatestVersion != null) && (versionInfo.LatestVersion.CompareTo(currentVersion) > 0 ))
                {
                    // Check min version for announcement
                    if ((versionInfo.AnnouncementWatermarkVersion != null) && (currentVersion.CompareTo(versionInfo.AnnouncementWatermarkVersion) >= 0))
                    {
                        return false;
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same flow as the application download, but it requires the root firmwareVersionInfo plus
        /// productName, version, releaseDate and downloadUrl. It also reads several optional
        /// announcement and component elements, and it logs nothing itself.
        /// </summary>
        public static FirmwareVersionInfo DownloadFirmwareVersionInfo(string url)
        {
            FirmwareVersionInfo versionInfo = new FirmwareVersionInfo();
            versionInfo.ErrorMessage = "Version info syntax error";

            url = AppendDateHourParameterToUrl(url);

            try
            {
                XmlDocument xmlDocument = new XmlDocument();

                // Using the XmlReader give better exception handling for Internet issues.
                using (XmlReader reader = XmlReader.Create(url))
                {
                    xmlDocument.Load(reader);
                }

                if (!xmlDocument.DocumentElement.Name.Equals("firmwareVersionInfo")) return versionInfo;

                XmlNodeList nodes = xmlDocument.SelectNodes("/firmwareVersionInfo/productName");
                if (nodes.Count == 1)
                {
                    if (!String.IsNullOrEmpty(nodes[0].InnerText))
                    {
                        versionInfo.ProductName = nodes[0].InnerText;
                    }
                }
                else
                {
                    return versionInfo;
                }

                nodes = xmlDocument.SelectNodes("/firmwareVersionInfo/version");
                if (nodes.Count == 1)
                {
                    if (!String.IsNullOrEmpty(nodes[0].InnerText))
                    {
                        versionInfo.LatestVersion = new Version(nodes[0].InnerText);
                    }
                }
                else
                {
                    return versionInfo;
                }

                nodes = xmlDocument.SelectNodes("/firmwareVersionInfo/releaseDate");
                if (nodes.Count == 1)
                {
                    if (!String.IsNullOrEmpty(nodes[0].InnerText))
                    {
                        // The date is stored unparsed, so any text is accepted here.
                        versionInfo.ReleaseDate = nodes[0].InnerText;
                    }
                }
                else
                {
                    return versionInfo;
                }

                nodes = xmlDocument.SelectNodes("/firmwareVersionInfo/downloadUrl");
                if (nodes.Count == 1)
                {
                    if (!String.IsNullOrEmpty(nodes[0].InnerText))
                    {
                        versionInfo.FirmwareFileUrl = new Uri(nodes[0].InnerText);
                    }
                }
                else
                {
                    return versionInfo;
                }

                nodes = xmlDocument.SelectNodes("/firmwareVersionInfo/releaseNotesUrl");
                if ((nodes.Count == 1) && (!String.IsNullOrEmpty(nodes[0].InnerText)))
                {
                    versionInfo.ReleaseNotesUrl = new Uri(nodes[0].InnerText);
                }

                // The minFirmwareUpdaterAppVersion is optional. If not present allow upgrade
                nodes = xmlDocument.SelectNodes("/firmwareVersionInfo/minFirmwareUpdaterAppVersion");
                if ((nodes.Count == 1) && (!String.IsNullOrEmpty(nodes[0].InnerText)))
                {
                    // Optional. When it is absent the property stays null.
                    versionInfo.MinFirmwareUpdaterAppVersion = new Version(nodes[0].InnerText);
                }

                // The minFirmwareForAnnouncement is optional. If not present allow announcement
                nodes = xmlDocument.SelectNodes("/firmwareVersionInfo/minFirmwareForAnnouncement");
                if ((nodes.Count == 1) && (!String.IsNullOrEmpty(nodes[0].InnerText)))
                {
                    // Optional. When it is absent the field stays null, and CheckForUpdateService
                    // then applies no minimum.
                    versionInfo.MinFirmwareForAnnouncement = new Version(nodes[0].InnerText);
                }

                // The announceInJpcs is optional. If present and value is "no" or "false" turn of announcement
                versionInfo.AnnounceToUser = true;
                nodes = xmlDocument.SelectNodes("/firmwareVersionInfo/announceInJpcs");
                if ((nodes.Count == 1) && (!String.IsNullOrEmpty(nodes[0].InnerText)))
                {
                    string val = nodes[0].InnerText.ToLower(CultureInfo.InvariantCulture);
                    if (val.Equals("false") || val.Equals("no"))
                    {
                        versionInfo.AnnounceToUser = false;
                    }
                }

                // Subversions are optional. If present add values to dictionary
                nodes = xmlDocument.SelectNodes("/firmwareVersionInfo/subversions");
                // Child elements named base, headset or dongle map to ComponentVersions. Other
                // names are skipped, and a repeated name keeps its first value. A child whose text
                // is not a valid version throws, and the whole result becomes an error.
                if (nodes.Count == 1)
                {
                    foreach (XmlNode item in nodes[0].ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "base":
                                if (!versionInfo.ComponentVersions.ContainsKey(FirmwareVersionInfo.ComponentId.BASE))
                                {
                                    versionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE, new Version(item.InnerText));
                                }
                                break;
                            case "headset":
                                if (!versionInfo.ComponentVersions.ContainsKey(FirmwareVersionInfo.ComponentId.HEADSET))
                                {
                                    versionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.HEADSET, new Version(item.InnerText));
                                }
                                break;
                            case "dongle":
                                if (!versionInfo.ComponentVersions.ContainsKey(FirmwareVersionInfo.ComponentId.DONGLE))
                                {
                                    versionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.DONGLE, new Version(item.InnerText));
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }

                versionInfo.ErrorMessage = null;
            }
            catch (WebException ex)
            {
                // Reached when loading fails on the network side. Only a 404 also marks
                // FileNotFoundOnServer and nulls LatestVersion.
                versionInfo.ErrorMessage = "Failed to download version information. Try again later or check your Internet connection.";

                if ((ex.Status == WebExceptionStatus.ProtocolError) && (ex.Response != null))
                {
                    // Use HTTP status to give better exception info
                    HttpWebResponse res = ex.Response as HttpWebResponse;
                    if ((res != null) && (res.StatusCode == System.Net.HttpStatusCode.NotFound))
                    {
                        versionInfo.LatestVersion = null;
                        versionInfo.FileNotFoundOnServer = true;
                        versionInfo.ErrorMessage = "Failed to download version information.\n(Version info file not found on server).";
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse failures end here, and the exception message becomes the ErrorMessage.
                versionInfo.LatestVersion = null;
                versionInfo.ErrorMessage = ex.Message;
            }

            return versionInfo;
        }

        // Help method to compare versions with missing Build numbers
        public static Version AddBuildNumberIfMissing(Version ver)
        {
            if (ver.Build < 0)
            {
                return new Version(ver.Major, ver.Minor, 0);
            }
            return ver;
        }

        // Help method to change path in a URL
        public static string ReplaceUrlPath(string originalUrl, string newPath)
        {
            string newUrl = originalUrl;

            int indx = originalUrl.LastIndexOf('/');
            if (indx != -1)
            {
                string filePart = originalUrl.Substring(indx + 1);
                if (newPath.EndsWith("/"))
                {
                    newUrl = newPath + filePart;
                }
                else
                {
                    newUrl = newPath + "/" + filePart;
                }
            }

            return newUrl;
        }

        public static string AppendDateHourParameterToUrl(string url)
        {
            // Calls within the same UTC hour produce the same URL.
            return String.Format("{0}?datehour={1}", url, DateTime.UtcNow.ToString("yyyyMMddHH"));
        }

    }
}
