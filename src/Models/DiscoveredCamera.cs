using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VelroTia.Services.Sadp;

namespace VelroTia.Models
{
    public partial class DiscoveredCamera : ObservableObject
    {
        /// <summary>
        /// Best-guess identity from the layered resolver (SADP/ONVIF/mDNS/HTTP/MAC).
        /// Covers every device type, not only cameras.
        /// </summary>
        public string IdentitySummary => IdentitySource != null ? $"{IdentitySource} ({IdentityConfidence}% confidence)" : "";

        [ObservableProperty]
        private string ipAddress = "";

        [ObservableProperty]
        private string macAddress = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayName), nameof(DisplaySubtitle))]
        private string macVendor = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayName), nameof(DisplaySubtitle))]
        private string manufacturer = "Unknown";

        /// <summary>
        /// Friendly name: the strongest identity we have — the resolved product/vendor name, then a
        /// discovered page title, then a placeholder. (The scan's default "manufacturer" bucket is
        /// "Unknown"/"unregistered LAN" placeholders, so those aren't real names — show the MAC vendor
        /// or the page title instead. Cameras show their brand: "Hikvision", "Dahua", "Reolink", etc.)
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(IdentityName)) return IdentityName;
                // The scan fills Manufacturer and MacVendor with placeholder words when nothing is
                // known, so those are skipped rather than shown as a brand.
                if (!IsPlaceholderName(Manufacturer)) return Manufacturer;
                if (!IsPlaceholderName(MacVendor)) return MacVendor;
                // The page title comes after both vendor fields because it is often a generic
                // login-page string.
                if (!string.IsNullOrWhiteSpace(PageTitle)) return PageTitle;
                return "Unknown device";
            }
        }

        /// <summary>Friendly subtitle: the model (e.g. "DS-2CD27A6G2C/SUV"), falling back to the page title.</summary>
        public string DisplaySubtitle
        {
            get
            {
                // The scan's own Model wins over the resolver's IdentityModel when both are set.
                if (!string.IsNullOrWhiteSpace(Model)) return Model;
                if (!string.IsNullOrWhiteSpace(IdentityModel)) return IdentityModel;
                // If the page title already became the DisplayName, showing it again as the
                // subtitle would duplicate it.
                if (!string.IsNullOrWhiteSpace(PageTitle) && PageTitle != DisplayName) return PageTitle;
                return "";
            }
        }

        /// <summary>
        /// These are exact, case-sensitive matches. Other spellings or casings count as real names.
        /// </summary>
        private static bool IsPlaceholderName(string? name)
            => string.IsNullOrWhiteSpace(name)
               || name == "Unknown" || name == "ONVIF Compliant" || name == "Unregistered" || name == "LAN Segmented";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplaySubtitle))]
        private string model = "";

        [ObservableProperty]
        private string detectionMethod = "";
        
        [ObservableProperty]
        private List<int> ports = new();

        [ObservableProperty]
        private List<string> discoveredServices = new();

        [ObservableProperty]
        private Dictionary<string, string> metadata = new();

        [ObservableProperty]
        private string? sslCertificateInfo;

        /// <summary>
        /// The HTTP Server header value.
        /// </summary>
        [ObservableProperty]
        private string? serverHeader;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayName), nameof(DisplaySubtitle))]
        private string? pageTitle;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ThumbnailImage))]
        private byte[]? faviconData;

        /// <summary>The preview column shows the favicon.</summary>
        public byte[]? ThumbnailImage => FaviconData;

        /// <summary>Reverse DNS name; empty when the address has none.</summary>
        [ObservableProperty]
        private string hostname = "";

        [ObservableProperty]
        private DateTime? lastScannedTime;

        /// <summary>No probe measures a stream yet, so this stays empty.</summary>
        [ObservableProperty]
        private int? bitrateKbps;

        [ObservableProperty]
        private string? faviconUrl;

        [ObservableProperty]
        private DateTime? httpDate;

        [ObservableProperty]
        private string? firmware;

        [ObservableProperty]
        private TimeSpan? uptime;

        [ObservableProperty]
        private int confidenceScore = 0;

        [ObservableProperty]
        private string confidenceReason = "";

        [ObservableProperty]
        private DeviceType deviceType = DeviceType.Unknown;

        // What the layered device-identity resolver figured out for this host.
        // Populated after a scan; null/empty for hosts nothing identified yet.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayName), nameof(DisplaySubtitle), nameof(IdentitySummary))]
        private string? identityName;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplaySubtitle), nameof(IdentitySummary))]
        private string? identityModel;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IdentitySummary))]
        private string? identitySource;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IdentitySummary))]
        private int identityConfidence;

        [ObservableProperty]
        private string? identityEvidence;

        /// <summary>Hikvision SADP details, if a SADP probe answered from this host (null otherwise).</summary>
        [ObservableProperty]
        private SadpDevice? sadp;

        // Computed properties for UI display
        public string OpenPorts => Ports.Any() ? string.Join(", ", Ports.OrderBy(p => p)) : "None";
        /// <summary>
        /// Service names are joined in discovery order, unlike OpenPorts, which sorts a copy and
        /// leaves Ports itself unchanged.
        /// </summary>
        public string Services => DiscoveredServices.Any() ? string.Join(", ", DiscoveredServices) : "None";
        public string StatusIcon
        {
            get
            {
                // Checked in this order, so a host with both ONVIF and RTSP shows the ONVIF icon.
                // These are exact matches, so an entry like "ONVIF WS-Discovery" does not count as
                // "ONVIF" here.
                if (DiscoveredServices.Contains("ONVIF")) return "🎥";
                if (DiscoveredServices.Contains("RTSP")) return "📹";
                if (DiscoveredServices.Contains("HTTP") || DiscoveredServices.Contains("HTTPS")) return "🌐";
                return "📷";
            }
        }

        /// <summary>
        /// Calculate confidence score based on multiple factors
        /// </summary>
        public void CalculateConfidenceScore()
        {
            // Every signal below adds or subtracts independently. Nothing is normalised until the
            // final clamp, so new weights are simply additive.
            int score = 0;
            var reasons = new List<string>();

            // WS-Discovery - ONVIF camera discovery protocol
            // WS-Discovery is a STRONG indicator but we should verify with other signals
            if (DiscoveredServices.Contains("ONVIF WS-Discovery") || 
                DiscoveredServices.Contains("ONVIF") || 
                DetectionMethod == "WS-Discovery")
            {
                score += 95;
                reasons.Add("+95: ONVIF WS-Discovery");
            }

            // RTSP port
            if (DiscoveredServices.Contains("RTSP"))
            {
                if (Ports.Contains(554) || Ports.Contains(8554))
                {
                    // Only 554 and 8554 count as standard here. RTSP found on 10554 still takes
                    // the +70 branch, while an open 10554 without a detected RTSP service gets the
                    // +50 below.
                    score += 85; // Standard RTSP port - extremely high confidence
                    reasons.Add("+85: RTSP on standard port");
                }
                else
                {
                    score += 70; // Non-standard RTSP port
                    reasons.Add("+70: RTSP on non-standard port");
                }
            }
            else if (Ports.Contains(554) || Ports.Contains(8554) || Ports.Contains(10554))
            {
                score += 50; // RTSP port open but service not detected
                reasons.Add("+50: RTSP port open");
            }

            // SADP (Hikvision UDP 37020) — Hikvision's own discovery protocol. Weighted
            // very high: a reply from a host proves it's a Hikvision device (camera, NVR/DVR,
            // switch, or doorbell).
            if (Sadp != null || DiscoveredServices.Contains("SADP"))
            {
                score += 90;
                reasons.Add("+90: SADP reply");
            }

            // Known camera API ports - HIGH CONFIDENCE
            var cameraPorts = new Dictionary<int, string>
            {
                { 37777, "Dahua/Reolink" },
                { 37778, "Dahua/Reolink" },
                { 8000, "Hikvision" },
                { 34567, "XMEye" },
                { 34599, "XMEye" },
                { 9000, "Reolink" },
                { 9001, "Reolink" }
            };
            
            foreach (var (port, brand) in cameraPorts)
            {
                if (Ports.Contains(port))
                {
                    score += 40;
                    reasons.Add($"+40: {brand} API port {port}");
                    // Stop after the first match, so this adds 40 at most once however many camera
                    // API ports are open. Only that one port is named in the reason.
                    break;
                }
            }

            // Camera keywords in title/header
            var cameraKeywords = new[] { "camera", "ipcam", "webcam", "nvr", "dvr", "surveillance",
                                          "hikvision", "dahua", "axis", "vivotek", "uniview", "amcrest",
                                          "reolink", "foscam", "lorex", "swann", "ezviz", "annke" };
            
            // Keyword hits are counted once per field, so a brand in both the title and the header
            // adds 60.
            if (!string.IsNullOrEmpty(PageTitle))
            {
                var lowerTitle = PageTitle.ToLower();
                if (cameraKeywords.Any(keyword => lowerTitle.Contains(keyword)))
                {
                    score += 30;
                    reasons.Add("+30: Camera keywords in title");
                }
            }

            if (!string.IsNullOrEmpty(ServerHeader))
            {
                var lowerHeader = ServerHeader.ToLower();
                if (cameraKeywords.Any(keyword => lowerHeader.Contains(keyword)))
                {
                    score += 30;
                    reasons.Add("+30: Camera keywords in header");
                }
            }

            // Camera vendor in MAC address
            var cameraVendors = new[] { "hikvision", "dahua", "axis", "vivotek", "uniview", 
                                        "amcrest", "hanwha", "pelco", "bosch", "sony", "panasonic",
                                        "qnap", "synology", "ubiquiti", "unifi", "reolink", "foscam",
                                        "lorex", "swann", "ezviz", "annke", "samsung", "honeywell",
                                        "flir", "geovision", "acti" };
            
            if (!string.IsNullOrEmpty(MacVendor))
            {
                var lowerVendor = MacVendor.ToLower();
                if (cameraVendors.Any(vendor => lowerVendor.Contains(vendor)))
                {
                    // MAC vendor matching is a substring test on the lowered vendor string, so a
                    // vendor name containing any listed word counts.
                    score += 15; // Lower weight - MAC can be spoofed
                    reasons.Add($"+15: Camera vendor MAC ({MacVendor})");
                }
            }

            // Web interface
            if (Ports.Any(p => p == 80 || p == 443 || p == 8080 || p == 8443))
            {
                score += 5;
                reasons.Add("+5: Web interface");
            }

            // FALSE POSITIVE COMPENSATIONS
            // Check if this is a server with camera-like ports
            var serverIndicators = new[] { "vmware", "nginx", "apache", "iis", "tomcat", 
                                           "jetty", "express", "django", "flask", "nodejs",
                                           "asp.net" };
            
            // Proxmox detection: port 8006 or 8007 open and a Proxmox page title
            if ((Ports.Contains(8006) || Ports.Contains(8007)) && 
                !string.IsNullOrEmpty(PageTitle) && 
                PageTitle.ToLower().Contains("proxmox"))
            {
                // This and the MAC-vendor check below are independent and can both apply, for a
                // combined -200.
                score -= 100; // Force to very low confidence
                reasons.Add("-100: Proxmox server");
            }
            
            // Proxmox MAC vendor
            if (!string.IsNullOrEmpty(MacVendor) && MacVendor.ToLower().Contains("proxmox"))
            {
                score -= 100;
                reasons.Add("-100: Proxmox MAC vendor");
            }

            if (!string.IsNullOrEmpty(PageTitle))
            {
                var lowerTitle = PageTitle.ToLower();
                if (serverIndicators.Any(keyword => lowerTitle.Contains(keyword)))
                {
                    score -= 50;
                    reasons.Add("-50: Server signature in title");
                }
            }

            if (!string.IsNullOrEmpty(ServerHeader))
            {
                var lowerHeader = ServerHeader.ToLower();
                if (serverIndicators.Any(keyword => lowerHeader.Contains(keyword)))
                {
                    score -= 50;
                    reasons.Add("-50: Server signature in header");
                }
            }

            // Database ports suggest server
            var serverPorts = new Dictionary<int, string>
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

            foreach (var (port, service) in serverPorts)
            {
                // There is no break here, unlike the camera-port loop. Each open server port
                // subtracts 30, so SSH plus RDP costs 60.
                if (Ports.Contains(port))
                {
                    score -= 30;
                    reasons.Add($"-30: {service} port {port}");
                }
            }

            // Raw scores can fall well outside 0..100, so they are clamped. ONVIF (95) plus RTSP
            // on 554 (85) plus SADP (90) gives 270, stored as 100. A Proxmox title and MAC
            // together subtract 200, which drives almost any total down to 0. The reasons list
            // keeps every unclamped step so the stored score can be explained.
            ConfidenceScore = Math.Max(0, Math.Min(100, score));
            ConfidenceReason = string.Join(", ", reasons);
        }

        /// <summary>
        /// Classify device type based on discovered characteristics
        /// Automatically called after port scanning completes
        /// </summary>
        public void ClassifyDeviceType()
        {
            var scores = new Dictionary<DeviceType, int>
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

            // Camera indicators (weighted high)
            if (DiscoveredServices.Contains("ONVIF WS-Discovery") || DiscoveredServices.Contains("ONVIF") || 
                DetectionMethod == "WS-Discovery")
            {
                // ONVIF gets the single largest fixed camera weight, so on its own it beats any
                // one server, printer or storage signal.
                scores[DeviceType.Camera] += 100;
            }
            if (DiscoveredServices.Contains("RTSP"))
            {
                scores[DeviceType.Camera] += 80;
            }
            if (Ports.Contains(554) || Ports.Contains(8554) || Ports.Contains(10554))
            {
                scores[DeviceType.Camera] += 50;
            }

            // Camera keywords
            var cameraKeywords = new[] { "camera", "ipcam", "webcam", "surveillance", "vivotek", 
                                          "hikvision", "dahua", "axis", "reolink", "amcrest", "foscam",
                                          "lorex", "swann", "ezviz", "annke", "ubiquiti", "unifi" };
            // Null fields become empty strings so keyword checks never throw. The three fields are
            // joined with spaces, so one keyword list covers title, header and model together.
            var lowerTitle = (PageTitle ?? "").ToLower();
            var lowerHeader = (ServerHeader ?? "").ToLower();
            var lowerModel = (Model ?? "").ToLower();
            var combinedText = $"{lowerTitle} {lowerHeader} {lowerModel}";
            
            if (cameraKeywords.Any(kw => combinedText.Contains(kw)))
                scores[DeviceType.Camera] += 50;
            
            // Camera-specific API ports
            var cameraApiPorts = new[] { 37777, 37778, 8000, 34567, 34599, 9000, 9001 };
            if (Ports.Any(p => cameraApiPorts.Contains(p)))
                scores[DeviceType.Camera] += 40;
            
            // Camera vendors in MAC
            var cameraVendors = new[] { "hikvision", "dahua", "axis", "vivotek", "uniview", 
                                        "amcrest", "hanwha", "pelco", "bosch", "panasonic", "qnap", "synology",
                                        "ubiquiti", "unifi", "reolink", "foscam", "lorex", "swann", "ezviz", 
                                        "annke", "samsung", "honeywell", "flir", "geovision", "acti" };
            // Null MacVendor becomes an empty string, which contains no vendor word and so adds
            // nothing in any vendor check.
            var lowerVendor = (MacVendor ?? "").ToLower();
            if (cameraVendors.Any(v => lowerVendor.Contains(v)))
                scores[DeviceType.Camera] += 40;

            // Hikvision SADP reply — an NVR/DVR replies with device type "Video*" info
            // (DVR/NVR/hybrid tri-brid), a camera with "IPC". Vendor proof either way.
            if (Sadp != null)
            {
                // A recorder reply outweighs the ONVIF (+100) and RTSP (+80) camera points a
                // recorder may also earn only partly. A SADP camera reply adds the same 100 as
                // ONVIF.
                if (Sadp.LooksLikeRecorder)
                    scores[DeviceType.NvrDvr] += 150;
                else
                    scores[DeviceType.Camera] += 100;
            }

            // NVR/DVR keywords
            var nvrKeywords = new[] { "nvr", "dvr", "recorder", "xvr", "hvr", "video recorder" };
            // The NVR keyword list includes "nvr" and "dvr". The camera keyword list here leaves
            // them out, so recorder words push NvrDvr rather than Camera.
            if (nvrKeywords.Any(kw => combinedText.Contains(kw)))
            {
                scores[DeviceType.NvrDvr] += 80; // High weight - keyword is strong indicator
                // But also boost camera score as fallback (classifier confusion)
                if (scores[DeviceType.Camera] < 50)
                {
                    scores[DeviceType.Camera] += 30; // Fallback for low-scoring devices
                }
            }

            // Multiple RTSP streams suggest recorder
            if (DiscoveredServices.Count(s => s.Contains("RTSP")) > 1)
            {
                scores[DeviceType.NvrDvr] += 40;
            }

            // Server indicators
            var serverPorts = new Dictionary<int, int>
            {
                { 22, 30 }, { 3306, 30 }, { 5432, 30 }, { 3389, 30 },
                { 25, 20 }, { 110, 20 }, { 143, 20 }, { 21, 20 },
                { 8006, 50 }, { 8007, 50 } // Proxmox
            };

            // Proxmox ports 8006 and 8007 weigh 50 each, higher than the database and
            // remote-access ports.
            foreach (var (port, weight) in serverPorts)
            {
                if (Ports.Contains(port))
                    scores[DeviceType.Server] += weight;
            }

            var serverKeywords = new[] { "vmware", "nginx", "apache", "iis", "tomcat", "jetty",
                                         "express", "django", "flask", "nodejs", "asp.net", "proxmox",
                                         "esxi", "vcenter", "veeam" };
            if (serverKeywords.Any(kw => combinedText.Contains(kw)))
                scores[DeviceType.Server] += 50;

            // Network device indicators
            if (Ports.Contains(161) || Ports.Contains(162)) // SNMP
                scores[DeviceType.NetworkDevice] += 40;

            var networkVendors = new[] { "cisco", "juniper", "aruba", "netgear", "tp-link", "d-link",
                                         "linksys", "asus", "mikrotik", "fortinet", "ubiquiti", "unifi", "meraki" };
            // A vendor in both lists earns nothing here. Because "ubiquiti" and "unifi" are also
            // camera vendors, those MACs never add network points.
            if (networkVendors.Any(v => lowerVendor.Contains(v)) && !cameraVendors.Any(cv => lowerVendor.Contains(cv)))
                scores[DeviceType.NetworkDevice] += 40;

            var networkKeywords = new[] { "router", "switch", "gateway", "access point", "firewall" };
            if (networkKeywords.Any(kw => combinedText.Contains(kw)))
                scores[DeviceType.NetworkDevice] += 50;

            // IoT indicators - check the MAC vendor only
            var iotKeywords = new[] { "raspberry", "espressif", "tuya", "sonoff", "shelly", 
                                      "philips hue", "nest", "ring", "wyze", "smartthings" };
            if (iotKeywords.Any(kw => lowerVendor.Contains(kw)))
                scores[DeviceType.IoTDevice] += 40;

            if (DiscoveredServices.Contains("mDNS") || DiscoveredServices.Contains("Bonjour"))
                scores[DeviceType.IoTDevice] += 20;

            // Printer indicators
            var printerPorts = new[] { 9100, 515, 631 };
            // Any one printer port adds 60 once, no matter how many are open.
            if (Ports.Any(p => printerPorts.Contains(p)))
                scores[DeviceType.Printer] += 60;

            if (new[] { "hp", "epson", "brother", "canon", "xerox", "lexmark", "ricoh" }.Any(v => lowerVendor.Contains(v)))
                scores[DeviceType.Printer] += 40;

            var printerKeywords = new[] { "printer", "laserjet", "inkjet", "print server" };
            if (printerKeywords.Any(kw => combinedText.Contains(kw)))
                scores[DeviceType.Printer] += 50;

            // Storage indicators
            var storagePorts = new[] { 5000, 5001, 445, 139, 2049 }; // NAS ports
            // Storage ports include the SMB ports 445 and 139, which many non-NAS hosts also open,
            // so they weigh only 30.
            if (Ports.Any(p => storagePorts.Contains(p)))
                scores[DeviceType.StorageDevice] += 30;

            var storageVendors = new[] { "synology", "qnap", "western digital", "netgear readynas", "asustor" };
            var storageKeywords = new[] { "nas", "diskstation", "storage", "file server" };
            
            if (storageVendors.Any(v => lowerVendor.Contains(v)))
                scores[DeviceType.StorageDevice] += 50;

            if (storageKeywords.Any(kw => combinedText.Contains(kw)))
                scores[DeviceType.StorageDevice] += 50;

            // Find device type with highest score
            var maxScore = scores.Max(kvp => kvp.Value);
            
            // With no indicator at all, the device is Unknown whether or not any ports are open.
            if (maxScore == 0)
            {
                // No strong indicators - check if it's an unknown device
                DeviceType = Ports.Any() ? DeviceType.Unknown : DeviceType.Unknown;
            }
            else
            {
                // Every kind starts at 0 and only gains points, so the top score is at least 1
                // here. When kinds tie, FirstOrDefault takes whichever tied entry the dictionary
                // yields first, so adding kinds or changing their insertion order can change how
                // ties resolve.
                DeviceType = scores.FirstOrDefault(kvp => kvp.Value == maxScore).Key;
                
                // Fallback: if detected as camera but NVR indicators are strong, suggest NVR
                if (DeviceType == DeviceType.Camera && scores[DeviceType.NvrDvr] > 0 && 
                    scores[DeviceType.NvrDvr] >= scores[DeviceType.Camera] - 20 &&
                    nvrKeywords.Any(kw => combinedText.Contains(kw)))
                {
                    // Recorders also carry camera signals, so a Camera win is flipped to NvrDvr
                    // when the recorder score is positive, within 20 points of Camera, and an NVR
                    // keyword appears in the title, header or model. For example, ONVIF alone
                    // gives Camera 100, and "nvr" in the title gives NvrDvr 80. Since 80 >= 100 -
                    // 20, the result is NvrDvr.
                    DeviceType = DeviceType.NvrDvr;
                }
            }
        }

    }
}
