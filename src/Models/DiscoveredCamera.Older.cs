/*
 * Holds what a network scan learned about one device and turns it into two judgements: a 0-100
 * likelihood that the device is a camera, with a trail of the points that built it, and a
 * best-guess device category. Scan code fills the observable fields first.
 * CalculateConfidenceScore and ClassifyDeviceType each read only those fields and never each
 * other's results, so they can run in either order, but both must run again after the fields
 * change. Both work by adding or subtracting fixed weights for port numbers and for keywords
 * matched as lowercase substrings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace VelroTia.Models
{
    public partial class DiscoveredCamera : ObservableObject
    {
        /// <summary>
        /// Each field generates a public property that raises change notifications. The string
        /// fields set here start empty, but the HTTP-derived ones below start null until something
        /// is learned, which is why the scoring methods guard them with IsNullOrEmpty or ?? "".
        /// </summary>
        [ObservableProperty] private string ipAddress = "";
        [ObservableProperty] private string macAddress = "";
        [ObservableProperty] private string macVendor = "";
        [ObservableProperty] private string manufacturer = "Unknown";
        [ObservableProperty] private string model = "";
        [ObservableProperty] private string detectionMethod = "";
        /// <summary>
        /// Assigning a new list raises a change notification, but adding to the existing list in
        /// place does not. The computed strings below read the current contents on every access.
        /// </summary>
        [ObservableProperty] private List<int> ports = new List<int>();
        [ObservableProperty] private List<string> discoveredServices = new List<string>();
        [ObservableProperty] private Dictionary<string, string> metadata = new Dictionary<string, string>();
        [ObservableProperty] private string sslCertificateInfo;
        [ObservableProperty] private string serverHeader;
        [ObservableProperty] private string pageTitle;
        [ObservableProperty] private byte[] faviconData;
        [ObservableProperty] private string faviconUrl;
        [ObservableProperty] private DateTime? httpDate;
        [ObservableProperty] private string firmware;
        [ObservableProperty] private TimeSpan? uptime;
        /// <summary>
        /// Written only by CalculateConfidenceScore, always already clamped to 0..100.
        /// </summary>
        [ObservableProperty] private int confidenceScore = 0;
        [ObservableProperty] private string confidenceReason = "";
        /// <summary>
        /// Written only by ClassifyDeviceType, so it stays Unknown until that method runs.
        /// </summary>
        [ObservableProperty] private DeviceType deviceType = DeviceType.Unknown;

        /// <summary>
        /// Sorts a copy for display and leaves the stored order alone. For example, [8080, 80, 554]
        /// shows as "80, 554, 8080", and an empty list shows "None".
        /// </summary>
        public string OpenPorts => Ports.Any() ? string.Join(", ", Ports.OrderBy(p => p)) : "None";
        public string Services => DiscoveredServices.Any() ? string.Join(", ", DiscoveredServices) : "None";
        
        /// <summary>
        /// Picks one icon by fixed priority, and the first match wins: ONVIF beats RTSP, which
        /// beats HTTP/HTTPS. Entries must equal these strings exactly, so a list holding only
        /// "ONVIF WS-Discovery" falls through to the default icon.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                if (DiscoveredServices.Contains("ONVIF")) return "🎥";
                if (DiscoveredServices.Contains("RTSP")) return "📹";
                if (DiscoveredServices.Contains("HTTP") || DiscoveredServices.Contains("HTTPS")) return "🌐";
                return "📷";
            }
        }

        /// <summary>
        /// Calculate confidence score based on all detection indicators (0-100)
        /// </summary>
        public void CalculateConfidenceScore()
        {
            // The raw score may climb far above 100 or drop below zero while signals accumulate,
            // because it is clamped only at the end. reasons records each signed contribution in
            // the order it was applied.
            int score = 0;
            var reasons = new List<string>();

            // === CAMERA INDICATORS (positive) ===
            
            // ONVIF (very strong indicator)
            if (DiscoveredServices.Contains("ONVIF WS-Discovery") || 
                DiscoveredServices.Contains("ONVIF") || 
                DetectionMethod == "WS-Discovery")
            {
                // Any one of the three ONVIF signals adds 95, but only once, so a WS-Discovery hit
                // alone nearly reaches the cap.
                score += 95;
                reasons.Add("+95: ONVIF WS-Discovery");
            }

            // RTSP (very strong indicator)
            if (DiscoveredServices.Contains("RTSP"))
            {
                // A recognised RTSP service earns 85 on 554 or 8554 and 70 on other ports. The
                // else-if gives only 50 for an open RTSP port with no recognised service, and port
                // 10554 counts only in that branch.
                if (Ports.Contains(554) || Ports.Contains(8554))
                {
                    score += 85;
                    reasons.Add("+85: RTSP on standard port");
                }
                else
                {
                    score += 70;
                    reasons.Add("+70: RTSP on non-standard port");
                }
            }
            else if (Ports.Contains(554) || Ports.Contains(8554) || Ports.Contains(10554))
            {
                // RTSP ports but service not detected
                score += 50;
                reasons.Add("+50: RTSP port open");
            }

            // Camera API ports
            var cameraApiPorts = new Dictionary<int, string>
            {
                { 37777, "Dahua/Reolink" },
                { 37778, "Dahua/Reolink" },
                { 8000, "Hikvision" },
                { 34567, "XMEye" },
                { 34599, "XMEye" },
                { 9000, "Reolink" },
                { 9001, "Reolink" }
            };

            // The break stops at the first listed port found, so several API ports together still
            // add only 40.
            foreach (var (port, vendor) in cameraApiPorts)
            {
                if (Ports.Contains(port))
                {
                    score += 40;
                    reasons.Add($"+40: {vendor} API port {port}");
                    break;
                }
            }

            // Camera keywords in PageTitle (+30)
            var cameraKeywords = new[] { "camera", "ipcam", "webcam", "nvr", "dvr", "surveillance", 
                                        "hikvision", "dahua", "axis", "vivotek", "uniview", "amcrest",
                                        "reolink", "foscam", "lorex", "swann", "ezviz", "annke" };
            
            // The title and header checks are independent, so a keyword in both adds 60. Text
            // matching both the camera and server lists further down receives both the +30 and the
            // -50.
            if (!string.IsNullOrEmpty(PageTitle))
            {
                string lowerTitle = PageTitle.ToLower();
                if (cameraKeywords.Any(keyword => lowerTitle.Contains(keyword)))
                {
                    score += 30;
                    reasons.Add("+30: Camera keywords in title");
                }
            }

            // Camera keywords in ServerHeader (+30)
            if (!string.IsNullOrEmpty(ServerHeader))
            {
                string lowerHeader = ServerHeader.ToLower();
                if (cameraKeywords.Any(keyword => lowerHeader.Contains(keyword)))
                {
                    score += 30;
                    reasons.Add("+30: Camera keywords in header");
                }
            }

            // Camera vendor MAC addresses (+15)
            var cameraVendors = new[] { "hikvision", "dahua", "axis", "vivotek", "uniview", "amcrest",
                                       "hanwha", "pelco", "bosch", "sony", "panasonic", "qnap", "synology",
                                       "ubiquiti", "unifi", "reolink", "foscam", "lorex", "swann",
                                       "ezviz", "annke", "samsung", "honeywell", "flir", "geovision", "acti" };
            
            // MAC vendor evidence is weighted well below service or banner evidence, and it counts
            // only when the vendor text contains one of the listed names.
            if (!string.IsNullOrEmpty(MacVendor))
            {
                string lowerVendor = MacVendor.ToLower();
                if (cameraVendors.Any(vendor => lowerVendor.Contains(vendor)))
                {
                    score += 15;
                    reasons.Add($"+15: Camera vendor MAC ({MacVendor})");
                }
            }

            // Web interface (+5)
            if (Ports.Any(p => p == 80 || p == 443 || p == 8080 || p == 8443))
            {
                // Any of the four web ports adds 5, and only once however many are open.
                score += 5;
                reasons.Add("+5: Web interface");
            }

            // === PENALTY INDICATORS ===

            // Strong indicators it's NOT a camera (-100)
            if (Ports.Any(p => p == 8006 || p == 8007))
            {
                // Ports 8006/8007 alone cost nothing, because the title must also contain the
                // keyword. The MAC-vendor check below can subtract another 100 independently,
                // giving -200 in total.
                if (!string.IsNullOrEmpty(PageTitle) && PageTitle.ToLower().Contains("proxmox"))
                {
                    score -= 100;
                    reasons.Add("-100: Proxmox server");
                }
            }

            if (!string.IsNullOrEmpty(MacVendor) && MacVendor.ToLower().Contains("proxmox"))
            {
                score -= 100;
                reasons.Add("-100: Proxmox MAC vendor");
            }

            // Server/VM signatures (-50)
            var serverKeywords = new[] { "vmware", "nginx", "apache", "iis", "tomcat", "jetty",
                                        "express", "django", "flask", "nodejs", "asp.net" };

            if (!string.IsNullOrEmpty(PageTitle))
            {
                string lowerTitle = PageTitle.ToLower();
                if (serverKeywords.Any(keyword => lowerTitle.Contains(keyword)))
                {
                    score -= 50;
                    reasons.Add("-50: Server signature in title");
                }
            }

            if (!string.IsNullOrEmpty(ServerHeader))
            {
                string lowerHeader = ServerHeader.ToLower();
                if (serverKeywords.Any(keyword => lowerHeader.Contains(keyword)))
                {
                    score -= 50;
                    reasons.Add("-50: Server signature in header");
                }
            }

            // Other server/computer ports (-30)
            var computerPorts = new Dictionary<int, string>
            {
                { 3306, "MySQL" },
                { 5432, "PostgreSQL" },
                { 3389, "RDP" },
                { 22, "SSH" },
                { 21, "FTP" },
                { 25, "SMTP" },
                { 110, "POP3" },
                { 143, "IMAP" }
            };

            // Unlike the API-port loop, this loop has no break: every listed port present
            // subtracts 30, so SSH plus MySQL costs 60.
            foreach (var (port, service) in computerPorts)
            {
                if (Ports.Contains(port))
                {
                    score -= 30;
                    reasons.Add($"-30: {service} port {port}");
                }
            }

            // Apply score (clamp between 0-100)
            ConfidenceScore = Math.Max(0, Math.Min(100, score));
            // The reason text keeps the unclamped trail. ONVIF, RTSP on 554 and port 80 give
            // 95+85+5=185, stored as 100 with all three entries. A host with only 22, 3306 and 80
            // gives 5-30-30=-55, stored as 0.
            ConfidenceReason = string.Join(", ", reasons);
        }

        /// <summary>
        /// Classify device type based on all detection indicators
        /// Score each device type and pick the highest
        /// </summary>
        public void ClassifyDeviceType()
        {
            // Every category starts at zero. Unknown is never scored, so it is set only by the
            // zero-score branch below. When two categories tie for the top score, FirstOrDefault
            // takes whichever tied entry the dictionary enumerates first.
            var typeScores = new Dictionary<DeviceType, int>
            {
                { DeviceType.Camera, 0 },
                { DeviceType.NvrDvr, 0 },
                { DeviceType.Server, 0 },
                { DeviceType.NetworkDevice, 0 },
                { DeviceType.IoTDevice, 0 },
                { DeviceType.Printer, 0 },
                { DeviceType.StorageDevice, 0 },
                { DeviceType.Unknown, 0 }
            };

            // === CAMERA indicators ===
            // ONVIF
            if (DiscoveredServices.Contains("ONVIF WS-Discovery") || 
                DiscoveredServices.Contains("ONVIF") || 
                DetectionMethod == "WS-Discovery")
            {
                typeScores[DeviceType.Camera] += 100;
            }

            // RTSP
            if (DiscoveredServices.Contains("RTSP"))
            {
                // Unlike the confidence score, a recognised RTSP service (+80) and an open RTSP
                // port (+50) both count here, giving 130 together.
                typeScores[DeviceType.Camera] += 80;
            }
            if (Ports.Contains(554) || Ports.Contains(8554) || Ports.Contains(10554))
            {
                typeScores[DeviceType.Camera] += 50;
            }

            // Camera keywords
            var cameraKeywords = new[] { "camera", "ipcam", "webcam", "surveillance", "vivotek",
                                        "hikvision", "dahua", "axis", "reolink", "amcrest", "foscam",
                                        "lorex", "swann", "ezviz", "annke", "ubiquiti", "unifi" };
            
            // Title, server header and model are lowercased and joined with spaces, so each
            // keyword list below is tested once against all three. Null fields become empty text
            // rather than throwing.
            string combinedText = $"{(PageTitle ?? "").ToLower()} {(ServerHeader ?? "").ToLower()} {(Model ?? "").ToLower()}";
            
            if (cameraKeywords.Any(kw => combinedText.Contains(kw)))
            {
                typeScores[DeviceType.Camera] += 50;
            }

            // Camera API ports
            var cameraApiPorts = new[] { 37777, 37778, 8000, 34567, 34599, 9000, 9001 };
            if (Ports.Any(p => cameraApiPorts.Contains(p)))
            {
                typeScores[DeviceType.Camera] += 40;
            }

            // Camera vendor MAC
            var cameraVendors = new[] { "hikvision", "dahua", "axis", "vivotek", "uniview", "amcrest",
                                       "hanwha", "pelco", "bosch", "panasonic", "qnap", "synology",
                                       "ubiquiti", "unifi", "reolink", "foscam", "lorex", "swann",
                                       "ezviz", "annke", "samsung", "honeywell", "flir", "geovision", "acti" };
            
            // Lowercased once here and reused by every vendor-list check below.
            string lowerVendor = (MacVendor ?? "").ToLower();
            if (cameraVendors.Any(v => lowerVendor.Contains(v)))
            {
                typeScores[DeviceType.Camera] += 40;
            }

            // === NVR/DVR indicators ===
            // NVR/DVR keywords
            var nvrKeywords = new[] { "nvr", "dvr", "recorder", "xvr", "hvr", "video recorder" };
            // An NVR keyword adds 80 to NVR/DVR. It also lifts Camera by 30, but only while
            // earlier camera signals total under 50.
            if (nvrKeywords.Any(kw => combinedText.Contains(kw)))
            {
                typeScores[DeviceType.NvrDvr] += 80;
                // Also boost camera score since NVR/DVR are often confused with cameras
                if (typeScores[DeviceType.Camera] < 50)
                    typeScores[DeviceType.Camera] += 30;
            }

            // Multiple RTSP streams (often indicates NVR/DVR)
            int rtspCount = DiscoveredServices.Count(s => s.Contains("RTSP"));
            // rtspCount counts entries that contain "RTSP" anywhere, unlike the exact-match
            // Contains checks. Two or more such entries add 40 to NVR/DVR.
            if (rtspCount > 1)
            {
                typeScores[DeviceType.NvrDvr] += 40;
            }

            // === SERVER indicators ===
            // Server ports
            var serverPorts = new Dictionary<int, int>
            {
                { 22, 30 },    // SSH
                { 3306, 30 },  // MySQL
                { 5432, 30 },  // PostgreSQL
                { 3389, 30 },  // RDP
                { 25, 20 },    // SMTP
                { 110, 20 },   // POP3
                { 143, 20 },   // IMAP
                { 21, 20 },    // FTP
                { 8006, 50 },  // Proxmox
                { 8007, 50 }   // Proxmox
            };

            foreach (var (port, score) in serverPorts)
            {
                if (Ports.Contains(port))
                {
                    // Each listed port present adds its own weight, so the weights accumulate: SSH
                    // plus RDP gives 60, and both hypervisor ports give 100.
                    typeScores[DeviceType.Server] += score;
                }
            }

            // Server keywords
            var serverKeywords = new[] { "vmware", "nginx", "apache", "iis", "tomcat", "jetty",
                                        "express", "django", "flask", "nodejs", "asp.net", "proxmox",
                                        "esxi", "vcenter", "veeam" };
            if (serverKeywords.Any(kw => combinedText.Contains(kw)))
            {
                typeScores[DeviceType.Server] += 50;
            }

            // === NETWORK DEVICE indicators ===
            // SNMP
            if (Ports.Contains(161) || Ports.Contains(162))
            {
                typeScores[DeviceType.NetworkDevice] += 40;
            }

            // Network vendors
            var networkVendors = new[] { "cisco", "juniper", "aruba", "netgear", "tp-link", "d-link",
                                        "linksys", "asus", "mikrotik", "fortinet", "ubiquiti", "unifi", "meraki" };
            // A vendor string that also appears in the camera list can never earn this bonus,
            // because any camera-vendor match blocks it.
            if (networkVendors.Any(v => lowerVendor.Contains(v)) && 
                !cameraVendors.Any(cv => lowerVendor.Contains(cv)))
            {
                typeScores[DeviceType.NetworkDevice] += 40;
            }

            // Router/switch keywords
            var routerKeywords = new[] { "router", "switch", "gateway", "access point", "firewall" };
            if (routerKeywords.Any(kw => combinedText.Contains(kw)))
            {
                typeScores[DeviceType.NetworkDevice] += 50;
            }

            // === IOT DEVICE indicators ===
            // IoT vendors
            var iotVendors = new[] { "raspberry", "espressif", "tuya", "sonoff", "shelly",
                                    "philips hue", "nest", "ring", "wyze", "smartthings" };
            if (iotVendors.Any(v => lowerVendor.Contains(v)))
            {
                typeScores[DeviceType.IoTDevice] += 40;
            }

            // Discovery protocols (IoT often uses these)
            if (DiscoveredServices.Contains("mDNS") || DiscoveredServices.Contains("Bonjour"))
            {
                // The service names must match exactly; other spellings add nothing.
                typeScores[DeviceType.IoTDevice] += 20;
            }

            // === PRINTER indicators ===
            // Printer ports
            var printerPorts = new[] { 9100, 515, 631 };
            if (Ports.Any(p => printerPorts.Contains(p)))
            {
                // Any one printer port adds 60, however many are open.
                typeScores[DeviceType.Printer] += 60;
            }

            // Printer vendors
            var printerVendors = new[] { "hp", "epson", "brother", "canon", "xerox", "lexmark", "ricoh" };
            // Vendor names are matched as substrings of the MAC vendor text, so a two-letter entry
            // matches wherever those letters appear in it.
            if (printerVendors.Any(v => lowerVendor.Contains(v)))
            {
                typeScores[DeviceType.Printer] += 40;
            }

            // Printer keywords
            var printerKeywords = new[] { "printer", "laserjet", "inkjet", "print server" };
            if (printerKeywords.Any(kw => combinedText.Contains(kw)))
            {
                typeScores[DeviceType.Printer] += 50;
            }

            // === STORAGE DEVICE indicators ===
            // NAS ports
            var storagePorts = new[] { 5000, 5001, 445, 139, 2049 };
            if (Ports.Any(p => storagePorts.Contains(p)))
            {
                // Any one of the file-sharing ports adds 30. Vendor and keyword evidence, at 50
                // each, weighs more.
                typeScores[DeviceType.StorageDevice] += 30;
            }

            // Storage vendors
            var storageVendors = new[] { "synology", "qnap", "western digital", "netgear readynas", "asustor" };
            if (storageVendors.Any(v => lowerVendor.Contains(v)))
            {
                typeScores[DeviceType.StorageDevice] += 50;
            }

            // Storage keywords
            var storageKeywords = new[] { "nas", "diskstation", "storage", "file server" };
            if (storageKeywords.Any(kw => combinedText.Contains(kw)))
            {
                typeScores[DeviceType.StorageDevice] += 50;
            }

            // Determine highest score
            int maxScore = typeScores.Max(kvp => kvp.Value);
            
            // If no clear indication, default to Unknown
            if (maxScore == 0)
            {
                // With no signal for any category, the type is Unknown and the method returns
                // before the tie-break.
                DeviceType = Ports.Any() ? DeviceType.Unknown : DeviceType.Unknown;
                return;
            }

            // Get device type with highest score
            DeviceType = typeScores.FirstOrDefault(kvp => kvp.Value == maxScore).Key;

            // Special case: if scores are close between Camera and NVR/DVR,
            // and NVR/DVR has any indication, prefer NVR/DVR
            if (DeviceType == DeviceType.Camera && 
                typeScores[DeviceType.NvrDvr] > 0 && 
                typeScores[DeviceType.NvrDvr] >= typeScores[DeviceType.Camera] - 20)
            {
                // If NVR/DVR keywords present, it's likely an NVR/DVR
                if (nvrKeywords.Any(kw => combinedText.Contains(kw)))
                {
                    // Only an NVR keyword can flip the result; NVR/DVR points that come only from
                    // several RTSP entries never do. Example: title "dvr camera" with port 554
                    // gives Camera 50+50=100 and NVR/DVR 80, and 80 >= 100-20, so the result
                    // becomes NVR/DVR. Adding an RTSP service raises Camera to 180, and since 80 <
                    // 160 the result stays Camera.
                    DeviceType = DeviceType.NvrDvr;
                }
            }
        }
    }
}
