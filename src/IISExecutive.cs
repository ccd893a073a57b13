using System;
using System.Security.Permissions;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Diagnostics;
using System.DirectoryServices;
using System.Windows.Forms;

namespace IISExec
{
    /// <summary>
    /// Under code access security, any caller that links to this class must itself be granted the
    /// FullTrust permission set.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    public sealed class IISExecutive
    {
        /// <summary>
        /// This is the service name that IISStop and IISStart pass to ServiceController;
        /// IsIISAvailable checks the metabase instead of this service.
        /// </summary>
        static readonly string IIS_SERVICE = "IISAdmin";
        /// <summary>
        /// This schema class marks a child of the W3SVC node as a web site. GetIISDirectoryPath and
        /// GetIISPort close children of any other class without inspecting them.
        /// </summary>
        static readonly string IIsWebServerName = "IIsWebServer";
        /// <summary>
        /// This schema class is used when new virtual directories are added and as the class
        /// argument of the metabase Delete call.
        /// </summary>
        static readonly string IIsWebVirtualDir = "IIsWebVirtualDir";
        /// <summary>
        /// This is the backing field of RemoteWebsitePath only, and no other member of the class
        /// reads it.
        /// </summary>
        private string m_RemoteWebsitePath;
        /// <summary>
        /// GetIISDirectoryPath sets this to true as soon as any web-site entry is seen, even one
        /// whose port does not match. GetIISPort only ever clears it. WWWRootDirLocation returns a
        /// path only while it is true.
        /// </summary>
        private bool m_IISExist = false;
        /// <summary>
        /// Holds the HTTP port. After a scan it holds the port of the last binding that was read,
        /// or "0" when no site matched the requested port.
        /// </summary>
        private string m_port = "0";
        /// <summary>
        /// Holds the SSL port, where "0" means that none is known. GetIISPort only fills it while
        /// it is still "0".
        /// </summary>
        private string m_portSSL = "0";
        private string m_host = "localhost";
        /// <summary>
        /// Holds the numeric key of the site under W3SVC. The scan overwrites it with each site's
        /// name and clears it when no site matches.
        /// </summary>
        private string m_siteID = "1";
        /// <summary>
        /// These defaults point at site 1 on localhost until a constructor or a scan replaces them.
        /// The root is always the site path plus "/Root", or empty after a failed lookup.
        /// </summary>
        private string m_IISDirectoryPath = "IIS://localhost/W3SVC/1";
        private string m_IISDirectoryRoot = "IIS://localhost/W3SVC/1/Root";
        /// <summary>
        /// Holds the disk folder of the matched site's Root entry. GetPhysicalPath fills it through
        /// an out parameter and sets it to null when that lookup fails.
        /// </summary>
        private string m_IISPhysicalPath = "";
        /// <summary>
        /// Holds a comma-separated list of every port read during the last scan, with HTTP and SSL
        /// ports mixed, for example "80,443". WebsiteExist treats an empty list as meaning there is
        /// no site.
        /// </summary>
        private string m_allPorts = "";
        /// <summary>
        /// The leading backslash lets SetLogFilename prepend a directory by plain concatenation. If
        /// that step fails, the name stays in this form.
        /// </summary>
        private string m_LogFile = "\\IISExec.log";

        #region Constructor

        /// <summary>
        /// Targets port 80 on localhost. Finding the site bound to port 80 sets the root path, and
        /// if no such site exists the root path is left empty.
        /// </summary>
        public IISExecutive()
        {
            // The log path must be set first, because GetIISRoot and everything it calls write log
            // lines.
            this.SetLogFilename();
            m_port = "80";
            string iisDirectory = string.Format("IIS://{0}/W3SVC", m_host);
            GetIISRoot(iisDirectory, m_port);
        }

        public IISExecutive(string host, string port, string siteID)
        {
            this.SetLogFilename();
            this.m_host = host;
            this.m_port = port;
            this.m_siteID = siteID;
            this.m_IISDirectoryPath = string.Format("IIS://{0}/W3SVC/{1}", host, siteID);
            this.m_IISDirectoryRoot = string.Format("{0}/Root", this.m_IISDirectoryPath);
        }

        /// <summary>
        /// Resolves the site by port instead of by ID. The port is trimmed first, so " 8080 "
        /// matches a ":8080:" binding, while m_port keeps the untrimmed value until the scan
        /// overwrites it.
        /// </summary>
        public IISExecutive(string host, string port)
        {
            this.SetLogFilename();
            this.m_host = host;
            this.m_port = port;
            string iisDirectory = string.Format("IIS://{0}/W3SVC", host);
            GetIISRoot(iisDirectory, port.Trim());
        }

        #endregion

        #region Properties

        public string Host
        {
            get
            {
                return this.m_host;
            }
            set
            {
                // Changing the host does not rebuild any path computed earlier. Only later scans,
                // and methods that format the host themselves, see the new value.
                this.m_host = value;
            }
        }

        public string Port
        {
            get
            {
                return this.m_port;
            }

            set
            {
                if (this.m_port != value)
                {
                    this.m_port = value;
                    GetIISRoot("", this.m_port.Trim());
                }
            }
        }

        public string PortSSL
        {
            get
            {
                return this.m_portSSL;
            }

            set
            {
                // The stored SSL port is first set to "0" and then the scan looks for the new
                // value. The scan compares that value against both HTTP and SSL bindings, so
                // afterwards m_portSSL holds whatever secure port the scan last read, or "0" when
                // nothing matched. An incoming "0" or an empty value makes the scan fall back to
                // m_port.
                if (this.m_portSSL != value)
                {
                    this.m_portSSL = "0";
                    GetIISRoot("", value.Trim());
                }
            }
        }

        public string AllPorts
        {
            get
            {
                return this.m_allPorts;
            }

            set
            {
                // Lets a caller replace the port list directly. This changes the empty-list check
                // in WebsiteExist without any scan taking place.
                this.m_allPorts = value;
            }
        }

        public string IISDirectoryPath
        {
            get
            {
                return this.m_IISDirectoryPath;
            }

            set
            {
                // Holds the site path without "/Root". Setting it does not update
                // IISDirectoryRoot, and the next scan overwrites it.
                this.m_IISDirectoryPath = value;
            }
        }

        public string IISDirectoryRoot
        {
            get
            {
                return this.m_IISDirectoryRoot;
            }

            set
            {
                // Replacing the root here does not change IISDirectoryPath.
                this.m_IISDirectoryRoot = value;
            }
        }

        public string GetIISRoot(string iisDirectory, string port)
        {
            WriteToLogFile("-------------------------------");
            WriteToLogFile("Date: " + System.DateTime.Now.ToString());
            this.m_IISDirectoryRoot = this.GetIISDirectoryPath(iisDirectory, port);
            // "/Root" is appended only when a site was found, so a failed lookup yields an empty
            // string rather than the bare text "/Root".
            if (!string.IsNullOrEmpty(this.m_IISDirectoryRoot))
            {
                this.m_IISDirectoryRoot += "/Root";
            }

            return this.m_IISDirectoryRoot;
        }

        /// <summary>
        /// the IIS location that is local if the site is local, or the remote path if it is remote,
        /// default is local root IIS directory 
        /// </summary>
        public string RemoteWebsitePath
        {
            // Nothing in the class sets this apart from the setter, so it stays null unless a
            // caller assigns it.
            get { return m_RemoteWebsitePath; }
            set { m_RemoteWebsitePath = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true only when the service ends up in the Stopped state, which includes a
        /// service that was already stopped. It returns false without touching the service when the
        /// metabase on Host cannot be read. The ServiceController is built without a machine name,
        /// so it addresses the service on the local machine.
        /// </summary>
        public bool IISStop()
        {
            bool rtn = false;

            WriteToLogFile("Stop IIS.");

            if (this.IsIISAvailable)
            {
                ServiceController myService = new ServiceController(IIS_SERVICE);

                // Stop is skipped when the service is already stopped or reports that it cannot
                // stop. The status read below still decides the result.
                if (myService.CanStop && myService.Status != ServiceControllerStatus.Stopped)
                {
                    try
                    {
                        myService.Stop();
                        // WaitForStatus has no timeout here, so the call blocks until the service
                        // reports Stopped. An exception from Stop or from the wait is logged and
                        // the status is read anyway.
                        myService.WaitForStatus(ServiceControllerStatus.Stopped);
                        WriteToLogFile("IIS stopped.");
                    }
                    catch (Exception ex)
                    {
                        WriteToLogFile(ex.Message);
                    }
                }

                // The result comes from the final status rather than from whether Stop ran, so a
                // service that was already stopped gives true.
                rtn = myService.Status == ServiceControllerStatus.Stopped;
            }

            return rtn;
        }

        /// <summary>
        /// IISAdmin itself is not started here; each service that depends on it is started instead.
        /// Starting a dependent service makes the service control manager start IISAdmin first. The
        /// method returns true if at least one dependent started, so with three dependents where
        /// the second fails, the result is still true. With no dependents, the result is false.
        /// </summary>
        public bool IISStart()
        {
            bool rtn = false;

            WriteToLogFile("Start IIS.");

            if (IsIISAvailable)
            {
                ServiceController myService = new ServiceController(IIS_SERVICE);

                ServiceController[] svcs = myService.DependentServices;

                foreach (ServiceController svc in svcs)
                {
                    try
                    {
                        // A failure on one dependent is logged and the loop moves on to the next
                        // dependent. A successful start writes the "IIS started." line once for
                        // each dependent.
                        svc.Start();
                        svc.WaitForStatus(ServiceControllerStatus.Running);
                        rtn = true;
                        WriteToLogFile("IIS started.");
                    }
                    catch (Exception ex)
                    {
                        WriteToLogFile(ex.Message);
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Stopping IISAdmin through ServiceController also stops the services that depend on it,
        /// and IISStart then restarts exactly those dependents. The result of the stop is ignored,
        /// so the method reports only whether a restart succeeded.
        /// </summary>
        public bool IISReset()
        {
            bool rtn = false;

            WriteToLogFile("Reset IIS.");

            if (IsIISAvailable)
            {
                this.IISStop();
                rtn = this.IISStart();
                WriteToLogFile("IIS reset.");
            }

            return rtn;
        }

        public string WWWRootDirLocation
        {
            get
            {
                // Returns an empty string unless the last GetIISDirectoryPath scan saw a web site.
                // Even then, the value may be null after a failed GetPhysicalPath, or it may be
                // left from an earlier match when the latest requested port did not match.
                string location = "";

                if (m_IISExist)
                {
                    location = m_IISPhysicalPath;
                }

                return location;
            }

        }

        public bool IsIISAvailable
        {
            get
            {
                // The metabase on the current Host is queried on every read, and nothing is
                // cached.
                return this.IsIISServerAvailable(this.m_host);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Return Site ROOT for given port
        /// Output parameter return IIS ADS site root
        /// </summary>
        /// <param name="iisDirectory"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        private string GetIISDirectoryPath(string iisDirectory, string port)
        {
            // This flag carries a match out of the binding loop so that the outer site loop can
            // also stop.
            bool foundPort = false;
            // An empty directory falls back to the W3SVC node of the current Host. This is what
            // lets the Port and PortSSL setters pass an empty string.
            if (string.IsNullOrEmpty(iisDirectory))
            {
                iisDirectory = string.Format("IIS://{0}/W3SVC", this.m_host);
            }
            // An empty port or "0" falls back to the stored m_port. For example, a PortSSL value
            // of "0" searches for the current HTTP port.
            if (string.IsNullOrEmpty(port) || port.Equals("0"))
            {
                port = this.m_port;
            }
            WriteToLogFile("Get IIS Service: " + iisDirectory + ", Port: " + port);
            // The shared results are cleared so that an earlier scan cannot leak into this one.
            // m_port and m_portSSL are not reset here; they keep their earlier values until a
            // binding overwrites them.
            this.m_IISExist = false;
            this.m_allPorts = string.Empty;
            this.m_IISDirectoryPath = string.Empty;

            try
            {
                // The DirectoryEntry constructor does not contact the server. Binding errors for a
                // bad host or path surface on the first access, such as Children, and are caught
                // by the outer catch.
                DirectoryEntry directory = new DirectoryEntry(iisDirectory);
                if (directory == null || directory.Children == null)
                {
                    WriteToLogFile("Error: IIS ADS directory or Websites does not exist: " + iisDirectory);
                    return string.Empty;
                }

                // Each child of W3SVC is visited in enumeration order. The first binding that
                // matches ends the whole search, so when several sites share a port, the earliest
                // site in that order wins.
                foreach (DirectoryEntry site in directory.Children)
                {
                    if (site.SchemaClassName == IISExecutive.IIsWebServerName)
                    {
                        this.m_IISExist = true;
                        // The site ID and path are overwritten for each site. After a full loop
                        // without a match they describe the last site, and the check after the
                        // loop clears them.
                        this.m_siteID = site.Name;
                        this.m_IISDirectoryPath = site.Path;
                        WriteToLogFile(" ");
                        WriteToLogFile("IIS ADS directory: " + this.m_IISDirectoryPath);
                        PropertyCollection props = site.Properties;
                        if (props != null)
                        {
                            PropertyValueCollection displayName = props["ServerComment"];
                            // ServerComment holds the site's display name. The code expects it to
                            // have a value, and a missing value throws and ends the scan through
                            // the catch below.
                            WriteToLogFile("IIS Website Name: " + displayName.Value.ToString());
                            // Each ServerBindings entry has the form ip:port:hostheader, with the
                            // IP address and host header allowed to be empty, for example ":80:".
                            PropertyValueCollection propBinding = props["ServerBindings"];
                            if (propBinding != null && propBinding.Value != null)
                            {
                                string portString = string.Empty;
                                //Binding http://support.microsoft.com/default.aspx?scid=kb%3Ben-us%3B312895
                                //protocol://[ip_address]:port:[host_header]/path/to/web/root

                                for (int pv = 0; pv < propBinding.Count; pv++)
                                {
                                    // A multi-valued property returns an object array from Value,
                                    // while a single value comes back as a string. This is why the
                                    // loop reads element pv in one case and the whole value in the
                                    // other.
                                    if (propBinding.Count > 1)
                                    {
                                        WriteToLogFile(string.Format("IIS Website has multiple ServerBinding: Binding {0} of {1}", (pv + 1), propBinding.Count.ToString()));
                                        object[] obj = propBinding.Value as object[];
                                        portString = obj.GetValue(pv) as string;
                                    }
                                    else
                                    {
                                        portString = propBinding.Value as string;
                                    }

                                    if (!string.IsNullOrEmpty(portString))
                                    {
                                        WriteToLogFile("IIS Website ServerBinding: " + portString);
                                        string ipAddress = string.Empty;
                                        string headerString = string.Empty;
                                        portString = portString.Trim();
                                        string[] split = portString.Split(":".ToCharArray());
                                        if (split.Length >= 1)
                                        {
                                            ipAddress = split[0];
                                        }
                                        if (split.Length >= 2)
                                        {
                                            // m_port is overwritten by every binding that is read.
                                            // Until a match occurs, it holds the port of the most
                                            // recent binding, which is why the check after the
                                            // loop compares it with port.
                                            this.m_port = split[1];
                                        }
                                        if (split.Length >= 3)
                                        {
                                            headerString = split[2];
                                        }
                                        // A comma is placed only between entries, so two bindings
                                        // give "80" and then "80,8080".
                                        if (this.m_allPorts.Length > 0)
                                        {
                                            this.m_allPorts += ",";
                                        }
                                        this.m_allPorts += this.m_port;
                                        WriteToLogFile("IIS Website Port: " + this.m_port);
                                        if (!string.IsNullOrEmpty(ipAddress))
                                        {
                                            WriteToLogFile("IIS Website IP Address: " + ipAddress);
                                        }
                                        if (!string.IsNullOrEmpty(headerString))
                                        {
                                            WriteToLogFile("IIS Website Port Header: " + headerString);
                                        }

                                        // This is an exact string comparison, so "080" does not
                                        // match "80". On a match, m_siteID and m_IISDirectoryPath
                                        // are left pointing at this site.
                                        if (this.m_port.Equals(port))
                                        {
                                            site.Close();
                                            foundPort = true;
                                            WriteToLogFile("Found Website Port: " + this.m_port);
                                            break;
                                        }
                                    }
                                }

                                // A match on an HTTP binding leaves the site loop before
                                // SecureBindings are read. m_portSSL therefore keeps whatever
                                // value it had before.
                                if (foundPort)
                                {
                                    break;
                                }
                            }

                            // Secure bindings use the same ip:port:header format, and their port
                            // goes into m_portSSL and also into AllPorts. A match here also ends
                            // the search.
                            PropertyValueCollection propSecureBinding = props["SecureBindings"];
                            if (propSecureBinding != null && propSecureBinding.Value != null)
                            {
                                string portString = string.Empty;
                                for (int pv = 0; pv < propSecureBinding.Count; pv++)
                                {
                                    if (propSecureBinding.Count > 1)
                                    {
                                        object[] obj = propSecureBinding.Value as object[];
                                        portString = obj.GetValue(pv) as string;
                                    }
                                    else
                                    {
                                        portString = propSecureBinding.Value as string;
                                    }

                                    if (!string.IsNullOrEmpty(portString))
                                    {
                                        WriteToLogFile("IIS Website SSL ServerBinding: " + portString);
                                        string ipAddress = string.Empty;
                                        string headerString = string.Empty;
                                        portString = portString.Trim();
                                        string[] split = portString.Split(":".ToCharArray());
                                        if (split.Length >= 1)
                                        {
                                            ipAddress = split[0];
                                        }
                                        if (split.Length >= 2)
                                        {
                                            this.m_portSSL = split[1];
                                        }
                                        if (split.Length >= 3)
                                        {
                                            headerString = split[2];
                                        }
                                        if (this.m_allPorts.Length > 0)
                                        {
                                            this.m_allPorts += ",";
                                        }
                                        this.m_allPorts += this.m_portSSL;
                                        WriteToLogFile("IIS Website SSL Port: " + this.m_portSSL);
                                        if (!string.IsNullOrEmpty(ipAddress))
                                        {
                                            WriteToLogFile("IIS Website SSL IP Address: " + ipAddress);
                                        }
                                        if (!string.IsNullOrEmpty(headerString))
                                        {
                                            WriteToLogFile("IIS Website SSL Port Header: " + headerString);
                                        }

                                        // A request for a site's SSL port, such as "443", is
                                        // matched here. m_port then still holds the last HTTP port
                                        // read for that site.
                                        if (this.m_portSSL.Equals(port))
                                        {
                                            site.Close();
                                            foundPort = true;
                                            WriteToLogFile("Found Website SSL Port: " + this.m_portSSL);
                                            break;
                                        }
                                    }
                                }

                                if (foundPort)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    //dispose the entry
                    site.Close();
                }

                //dispose the Root entry
                directory.Close();

                // If neither stored port equals the requested port, the site ID, the path and both
                // ports are reset, while AllPorts and m_IISExist keep the values from the scan.
                // For example, requesting "81" when the only binding is ":80:" leaves m_port as
                // "80", which differs from "81", so everything is cleared and an empty string is
                // returned.
                if (!this.m_port.Equals(port) && !this.m_portSSL.Equals(port))
                {
                    this.m_siteID = string.Empty;
                    this.m_IISDirectoryPath = string.Empty;
                    this.m_port = "0";
                    this.m_portSSL = "0";
                    WriteToLogFile("Website does not exist on port " + port);
                }
                else if (!string.IsNullOrEmpty(this.m_IISDirectoryPath))
                {
                    string status = "";
                    // The physical folder is read from the site's Root entry rather than from the
                    // site node itself.
                    string siteRoot = string.Format("{0}/Root", this.m_IISDirectoryPath);
                    WriteToLogFile("IIS Location: " + siteRoot);
                    if (this.GetPhysicalPath(siteRoot, out this.m_IISPhysicalPath, out status))
                    {
                        WriteToLogFile("IIS Path on Disk: " + this.m_IISPhysicalPath);
                    }
                    else
                    {
                        WriteToLogFile("Error: " + status);
                    }
                }
                WriteToLogFile(" ");
            }
            catch (Exception ex)
            {
                // An exception leaves the fields at whatever point the scan had reached, and the
                // method still returns the current m_IISDirectoryPath.
                WriteToLogFile(ex.Message);
            }

            // The path is returned without "/Root"; GetIISRoot appends that suffix.
            return this.m_IISDirectoryPath;
        }

        /// <summary>
        /// Get IIS Port number for current web site
        /// </summary>
        /// <returns>
        ///     0 or error default
        ///     997 if no service or access is denied.
        /// </returns>
        public int GetIISPort(string host)
        {
            // Reports its findings through fields, and the return value is only a status: 0 after
            // the sites were enumerated, or 997 on failure. m_port receives the first non-empty
            // HTTP port across all sites, and m_portSSL receives the first SSL port while it is
            // still "0". m_portSSL is not reset first, so an earlier value stays. m_IISExist is
            // cleared and never set, so WWWRootDirLocation is empty after this call.
            string iisDirectory = string.Format("IIS://{0}/W3SVC", host);
            string portString = string.Empty;
            this.m_IISExist = false;
            this.m_port = "0";
            this.m_allPorts = string.Empty;
            // The status starts at 997 so that an unreadable W3SVC node returns it, and it becomes
            // 0 once the children can be enumerated. An exception after that point sets it back to
            // 997.
            int error = 997;
            WriteToLogFile("Get IIS Port: " + iisDirectory);

            try
            {
                DirectoryEntry directory = new DirectoryEntry(iisDirectory);
                if (directory == null || directory.Children == null)
                {
                    return error;
                }

                error = 0;

                foreach (DirectoryEntry site in directory.Children)
                {
                    if (site.SchemaClassName == IISExecutive.IIsWebServerName)
                    {
                        string siteID = site.Name;
                        // Unlike GetIISDirectoryPath, no port is matched here. The path therefore
                        // ends as that of the last web site enumerated.
                        this.m_IISDirectoryPath = site.Path;
                        WriteToLogFile(" ");
                        WriteToLogFile("IIS ADS directory: " + this.m_IISDirectoryPath);
                        WriteToLogFile("IIS Website Id: " + siteID);
                        PropertyCollection props = site.Properties;
                        if (props != null)
                        {
                            PropertyValueCollection displayName = props["ServerComment"];
                            WriteToLogFile("IIS Website Name: " + displayName.Value.ToString());
                            PropertyValueCollection propBinding = props["ServerBindings"];
                            if (propBinding != null && propBinding.Value != null)
                            {
                                // Returns the port of the site's last binding, and as a side
                                // effect appends every one of its ports to AllPorts.
                                portString = this.GetBindingPortNumber(propBinding);
                            }

                            // Only the first site that has an HTTP port sets m_port. For example,
                            // sites bound to ":80:" and then ":8080:" leave m_port as "80" and
                            // AllPorts as "80,8080".
                            if (this.m_port.Equals("0") && !string.IsNullOrEmpty(portString))
                            {
                                this.m_port = portString;
                            }

                            PropertyValueCollection propSecureBinding = props["SecureBindings"];
                            // The port is cleared before the secure bindings are read, so a site
                            // without SecureBindings cannot pass its HTTP port on as an SSL port.
                            portString = string.Empty;
                            if (propSecureBinding != null && propSecureBinding.Value != null)
                            {
                                portString = this.GetBindingPortNumber(propSecureBinding);
                            }

                            if (this.m_portSSL.Equals("0") && !string.IsNullOrEmpty(portString))
                            {
                                this.m_portSSL = portString;
                            }

                            WriteToLogFile(" ");
                        }
                    }

                    site.Close();
                }

                directory.Close();
            }
            catch (Exception ex)
            {
                WriteToLogFile(ex.Message);
                error = 997;
            }

            return error;
        }

        private string GetBindingPortNumber(PropertyValueCollection propBinding)
        {
            // Visits every value of the binding property, appends each port to AllPorts and
            // returns the port of the last non-empty binding. portNumber is not reset between
            // entries, so a binding without a port segment returns the previous one. For example,
            // [":80:", ":8080:"] returns "8080" and adds "80,8080".
            string portString = string.Empty;
            string ipAddress = string.Empty;
            string portNumber = string.Empty;
            string headerString = string.Empty;

            if (propBinding != null && propBinding.Value != null)
            {
                for (int pv = 0; pv < propBinding.Count; pv++)
                {
                    if (propBinding.Count > 1)
                    {
                        // The log text says ServerBinding even when the collection passed in is
                        // SecureBindings.
                        WriteToLogFile(string.Format("IIS Website has multiple ServerBinding: Binding {0} of {1}", (pv + 1), propBinding.Count.ToString()));
                        object[] obj = propBinding.Value as object[];
                        portString = obj.GetValue(pv) as string;
                    }
                    else
                    {
                        portString = propBinding.Value as string;
                    }

                    if (!string.IsNullOrEmpty(portString))
                    {
                        //Website binding looks like this: 
                        //Ex: 203.0.113.10:8080:
                        //Ex: :8080:support
                        //Ex: :8080:
                        WriteToLogFile("IIS Website ServerBinding: " + portString);
                        portString = portString.Trim();
                        string[] split = portString.Split(":".ToCharArray());
                        if (split.Length >= 1)
                        {
                            ipAddress = split[0];
                        }
                        if (split.Length >= 2)
                        {
                            portNumber = split[1];
                        }
                        if (split.Length >= 3)
                        {
                            headerString = split[2];
                        }
                        if (this.m_allPorts.Length > 0)
                        {
                            this.m_allPorts += ",";
                        }
                        this.m_allPorts += portNumber;
                        WriteToLogFile("IIS Website Port: " + portNumber);
                        if (!string.IsNullOrEmpty(ipAddress))
                        {
                            WriteToLogFile("IIS Website IP Address: " + ipAddress);
                        }
                        if (!string.IsNullOrEmpty(headerString))
                        {
                            WriteToLogFile("IIS Website Port Header: " + headerString);
                        }
                    }
                }
            }
            return portNumber;
        }

        /// <summary>
        /// Checks to verify the server has working IIS.
        /// </summary>
        /// <param name="server">Server URL or name</param>
        /// <returns>True if the server has working IIS</returns>
        private bool IsIISServerAvailable(string server)
        {
            // Reading AppRoot forces the bind to the W3SVC node, and the value itself is not used.
            // Any exception, whether from an unreachable host, denied access or a missing
            // property, gives false.
            string iisDirectory = string.Format("IIS://{0}/W3SVC", server);

            try
            {
                DirectoryEntry directory = new DirectoryEntry(iisDirectory);
                if (directory == null)
                {
                    return false;
                }

                string appRoots = (string)directory.Properties["AppRoot"][0];
                directory.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Use ADS to get the local work path for this IIS site setting.
        /// </summary>
        /// <param name="iisPath">The IIS location to find path</param>
        /// <param name="physicalPath">This parameter returns the path</param>
        /// <param name="status">This parameter returns the error message when there is an error</param>
        /// <returns>
        /// False means something failed, e.g. invalid ADS path
        /// True means path has been found.
        /// </returns>
        private bool GetPhysicalPath(string iisPath, out string physicalPath, out string status)
        {
            // The disk folder is taken from the entry's Path property. A missing property makes
            // Value null, ToString throws, and the catch returns false with a status that starts
            // with "Error: ".
            try
            {
                //iisPath value is "IIS://localhost/W3Svc/1/Root"
                DirectoryEntry vd = new DirectoryEntry(iisPath);
                physicalPath = vd.Properties["Path"].Value.ToString();
                vd.Close();
                status = null;
            }
            catch (Exception e)
            {
                status = "Error: " + e.Message;
                physicalPath = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Use ADS to query if the virtual directory exists
        /// </summary>
        /// <param name="iisLocation"></param>
        /// <param name="virtualDirectoryName"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private bool VirtualDirectoryExists(string iisLocation, string virtualDirectoryName, out string status)
        {
            status = null;
            DirectoryEntry vd = null;
            string tmpPath = System.IO.Path.Combine(iisLocation, virtualDirectoryName);
            tmpPath = tmpPath.Replace("\\", "/");

            try
            {
                vd = new DirectoryEntry(tmpPath);
                string appRoot = (string)vd.Properties["AppRoot"][0];
            }
            catch (Exception e)
            {
                // status receives text only on this failure path; on success it remains null.
                status = e.Message;
                if (vd != null)
                {
                    vd.Close();
                }
                return false;
            }

            if (vd == null)
            {
                return false;
            }

            vd.Close();
            
            return true;
        }

        /// <summary>
        /// Use ADS to create a virtual IIS directory 
        /// status returns a message.  On errors status is not null.
        /// </summary>
        /// <param name="iisLocation"></param>
        /// <param name="virtualDirectoryName"></param>
        /// <param name="physicalPath"></param>
        /// <param name="status">Error message if there is an error</param>
        /// <returns>False means operation failed</returns>
        private bool CreateVirtualDirectory(string iisLocation, string virtualDirectoryName, string physicalPath, out string status)
        {
            // The parent's AppRoot is read first. This confirms that the parent exists and
            // supplies the prefix for the new directory's AppRoot, and any failure returns false
            // with a message naming iisLocation.
            DirectoryEntry parent = null;
            DirectoryEntry vdir = null;
            string appPath = "";

            status = null;

            //Add a new virtual directory
            //"IIS://Localhost/W3SVC/1/Root"
            try
            {
                parent = new DirectoryEntry(iisLocation);
                appPath = (string)parent.Properties["AppRoot"][0];
            }
            catch (Exception e)
            {
                status = string.Format("Error accessing web site on {0}: {1}", iisLocation, e.Message);
                return false;
            }

            try
            {
                // The property cache is reloaded before the children are enumerated and the entry
                // is written.
                parent.RefreshCache();
                //Check if there is sub-directory
                const string DELIMITER = "/";
                char[] separator = DELIMITER.ToCharArray();
                // Splitting at slashes turns "app/sub" into "app" and "sub" for the nested search
                // below.
                string[] tempPaths = virtualDirectoryName.Split(separator);

                //Check if one of path already exist
                bool pathExists = false;
                DirectoryEntries children = parent.Children;
                // Looks for an existing entry with the same name, comparing case-insensitively,
                // for names of up to three segments. The first segment is matched among the
                // children, the next among that child's children, and so on. A match is reused
                // instead of being added again. For "a/b", a child "a" is found, then a child "b"
                // beneath it, and that entry becomes vdir.
                for (int i = 0; i < tempPaths.Length; i++)
                {
                    foreach (DirectoryEntry child in children)
                    {
                        if (child.Name.ToLower().Equals(tempPaths[i].ToLower()))
                        {
                            if (tempPaths.Length <= 1)
                            {
                                pathExists = true;
                                vdir = child;
                                break;
                            }

                            foreach (DirectoryEntry childChild in child.Children)
                            {
                                if (childChild.Name.ToLower().Equals(tempPaths[i + 1].ToLower()))
                                {
                                    if (tempPaths.Length <= 2)
                                    {
                                        pathExists = true;
                                        vdir = childChild;
                                        break;
                                    }

                                    foreach (DirectoryEntry childChildChild in childChild.Children)
                                    {
                                        if (childChildChild.Name.ToLower().Equals(tempPaths[i + 2].ToLower()))
                                        {
                                            pathExists = true;
                                            vdir = childChildChild;
                                            break;
                                        }
                                    }
                                }

                                if (pathExists)
                                {
                                    break;
                                }
                            }
                        }

                        if (pathExists)
                        {
                            break;
                        }
                    }
                }

                // When no existing entry was found, the full name, slashes included, is added as a
                // new IIsWebVirtualDir under the parent.
                if (vdir == null)
                {
                    vdir = parent.Children.Add(virtualDirectoryName, IIsWebVirtualDir);
                }

                // The new AppRoot is the parent's AppRoot plus the name. For example,
                // "/LM/W3SVC/1/Root" and "app" give "/LM/W3SVC/1/Root/app".
                string appRoot = string.Format("{0}/{1}", appPath, virtualDirectoryName);
                vdir.Properties["AppRoot"].Insert(0, appRoot);
                vdir.Properties["AppFriendlyName"].Insert(0, virtualDirectoryName);

                //IIS 5.0
                //AccessFlags = 512 : Script Only
                //              513 : Script & Run
                //IIS 6.0
                //              512
                //              513

                vdir.Properties["AccessFlags"][0] = 513;
                // The AppIsolated Property determines if the directory is to be in shared or isolated memory
                // 0 == low (IIS Process), 1 == medium (Pooled Process), 2 == high (Isolated Process)
                
                vdir.Properties["AppIsolated"].Insert(0, 2);

                // Path is overwritten in place when it already holds a value, and is inserted as
                // the first value otherwise.
                if (vdir.Properties["Path"].Value != null)
                {
                    vdir.Properties["Path"][0] = physicalPath;
                }
                else
                {
                    vdir.Properties["Path"].Insert(0, physicalPath);
                }
                
                // The directory and then its parent are committed before AppCreate runs against
                // the stored entry. AppCreate registers the directory as an application, and both
                // entries are then committed again.
                vdir.CommitChanges();
                parent.CommitChanges();

                vdir.Invoke("AppCreate", new object[] { true });
                
                vdir.CommitChanges();
                parent.CommitChanges();
                vdir.Close();
                parent.Close();
            }
            catch (Exception e)
            {
                // A failure after the parent is bound returns false with the exception text as
                // status. The entries opened so far are not closed on this path.
                status = e.Message;
                return false;
            }

            status = null;
            return true;
        }

        /// <summary>
        /// Use ADS to delete a virtual IIS directory 
        /// status returns a message.  On errors status is not null.
        /// </summary>
        /// <param name="iisLocation"></param>
        /// <param name="virtualDirectoryName"></param>
        /// <param name="status">Error message if there is an error</param>
        /// <returns>False means operation failed</returns>
        private bool DeleteVirtualDirectory(string iisLocation, string virtualDirectoryName, out string status)
        {
            // The directory is deleted only if the existence check finds it. A missing directory
            // is logged and still returns true, so true means the directory is absent afterwards,
            // not that it was deleted.
            if (VirtualDirectoryExists(iisLocation, virtualDirectoryName, out status))
            {
                // The metabase Delete method takes the child's class name and its name. The change
                // is persisted by committing the parent.
                object[] strParams = new object[2] { IIsWebVirtualDir, virtualDirectoryName };

                try
                {
                    //Delete virtualDirectoryName
                    DirectoryEntry parent = new DirectoryEntry(iisLocation);
                    parent.Invoke("Delete", strParams);
                    parent.CommitChanges();
                }
                catch (Exception ex)
                {
                    // The status from the existence check is replaced by the exception text here.
                    // On both success paths, status is reset to null below.
                    status = ex.Message;
                    return false;
                }
            }
            else
            {
                WriteToLogFile("Virtual directory does not exist: " + virtualDirectoryName);
            }

            status = null;
            return true;
        }
        #endregion

        #region Website
        /// <summary>
        /// Check webSite virtual directory on server IISDirectoryPath (IIS://{server}/W3SVC/1/Root)
        /// Webserver is accessed with this url: http://{server}/{webSite} or http://{server}/{webSite}:{port}
        /// </summary>
        /// <param name="webSite"></param>
        /// <param name="IISDirectoryPath">IIS://{server}/W3SVC/1/Root</param>
        /// <returns>
        /// 0 = Ok No Error (should never get this code on this function call)
        /// 999 = Already exist
        /// 998 = IIS Virtual directory does not exist.
        /// 997 = General error from function call or AllPorts is null.
        /// </returns>
        public int WebsiteExist(string webSite, string IISDirectoryPath)
        {
            // Returns 999 when the directory is found, and 0 when it is not found or the check
            // throws. It returns 997 when AllPorts is empty, which means the last scan read no
            // bindings, and 998 when no metabase path is given. The AllPorts test runs before the
            // path test. The IISDirectoryPath parameter shadows the property of the same name, and
            // only the parameter is used.
            WriteToLogFile("Does web site exist: " + webSite);
            int rtn = 0; //("Ok: No Error", 0)
            string status = string.Empty;

            if (string.IsNullOrEmpty(webSite))
            {
                WriteToLogFile("You must specify a url of the web site");
                // Only an empty web-site name is thrown back to the caller; every later failure
                // becomes a return code.
                throw new ArgumentException("You must specify a url of the web site");
            }

            if (string.IsNullOrEmpty(this.AllPorts))
            {
                WriteToLogFile("No ports, so no web site: " + webSite);
                rtn = 997; //("General Error", 997)
                return rtn;
            }

            if (string.IsNullOrEmpty(IISDirectoryPath))
            {
                WriteToLogFile("Web site does not exist: " + webSite);
                rtn = 998;  //("IIS Virtual directory does not exist.", 998) 
                return rtn;
            }

            try
            {
                //Use slash instead of backslash
                webSite = webSite.Replace("\\", "/");
                // Backslashes were turned into slashes just before this call, so "app\\sub" is
                // checked as "app/sub".
                bool exist = this.VirtualDirectoryExists(IISDirectoryPath, webSite, out status);
                if (exist)
                {
                    rtn = 999;  //("999", "Already Exist", 16)
                }
                WriteToLogFile("Web site exist is " + exist.ToString());
            }
            catch (Exception ex)
            {
                WriteToLogFile(ex.Message);
            }

            return rtn;
        }

        public int CreateWebsite(string webSite, string realPath, string IISDirectoryPath)
        {
            // Returns 0 after a successful creation and 999 when the directory exists, when
            // creation fails or when anything throws. Empty arguments throw ArgumentException
            // before the metabase is touched.
            WriteToLogFile("Create Website: " + webSite);
            WriteToLogFile("Create Website (Path on disk): " + realPath);
            string status = string.Empty;
            bool ok = false;
            int rtn = 0; //("Ok: No Error", 0)

            if (webSite == null || webSite.Length == 0)
            {
                throw new ArgumentException("You must specify a url for the web site");
            }

            if (realPath == null || realPath.Length == 0)
            {
                throw new ArgumentException("You must specify a physcial directory to the web site");
            }

            try
            {
                //Use slash instead of backslash
                webSite = webSite.Replace("\\", "/");
                bool exist = this.VirtualDirectoryExists(IISDirectoryPath, webSite, out status);

                if (exist)
                {
                    rtn = 999;  //("999", "Already Exist", 16)
                    WriteToLogFile("Website already exit.");
                }
                else
                {
                    ok = this.CreateVirtualDirectory(IISDirectoryPath, webSite, realPath, out status);

                    if (ok)
                    {
                        DirectoryEntry vdir = new DirectoryEntry(IISDirectoryPath + "/" + webSite);
                        // AppCreate has already run inside CreateVirtualDirectory, and it runs
                        // again here on a fresh entry for the same path.
                        this.CreateApplicationFromVirtualDirectory(vdir);
                        vdir.Close();
                        WriteToLogFile("Website Created. " + webSite);
                        WriteToLogFile(status);
                        // Default.aspx is added to the DefaultDoc list of IISDirectoryPath itself,
                        // because the web-site argument is empty, not to the new directory. The
                        // result of this call is ignored.
                        SetDefaultDocument("Default.aspx", "", IISDirectoryPath);
                    }
                    else
                    {
                        rtn = 999;  //("999", "Already Exist", 16)
                        WriteToLogFile("Failed to Create Website. " + webSite);
                        WriteToLogFile(status);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLogFile(ex.Message);
                rtn = 999;  //("999", "Already Exist", 16)
            }

            return rtn;
        }

        /// <summary>
        /// Runs AppCreate, commits and then closes the entry that was passed in. The caller must
        /// not use that entry for further changes afterwards.
        /// </summary>
        private void CreateApplicationFromVirtualDirectory(DirectoryEntry vdir)
        {
            vdir.Invoke("AppCreate", new object[] { true });
            vdir.CommitChanges();
            vdir.Close();
        }

        public bool DeleteWebsite(string webSite, string IISDirectoryPath)
        {
            // This method either returns true or throws ApplicationException; it never returns
            // false. A missing directory counts as success.
            string status = string.Empty;
            bool rtn = false;
            WriteToLogFile("Delete Website: " + webSite);

            if (webSite == null || webSite.Length == 0)
            {
                throw new ArgumentException("You must specify a url for the web site");
            }

            try
            {
                //Use slash instead of backslash
                webSite = webSite.Replace("\\", "/");
                // The existence check runs here and again inside DeleteVirtualDirectory. Only a
                // directory found by this first check leads to a delete.
                bool exist = this.VirtualDirectoryExists(IISDirectoryPath, webSite, out status);

                if (exist)
                {
                    if (!this.DeleteVirtualDirectory(IISDirectoryPath, webSite, out status))
                    {
                        // This exception is caught by the handler below and wrapped again, so the
                        // caller receives one ApplicationException that carries the status text.
                        throw new ApplicationException(status);
                    }
                }
                WriteToLogFile("Deleted Website. " + webSite);
                rtn = true;
            }
            catch (Exception ex)
            {
                WriteToLogFile(ex.Message);
                throw new ApplicationException(ex.Message);
            }

            return rtn;
        }
        #endregion

        #region VirtualDirectory
        public bool CreateIISVirtualDirectory(string virtualDirName, string virtualDirPath, string IISDirectoryRoot)
        {
            // Replaces rather than reuses: a child whose name equals virtualDirName exactly, with
            // case-sensitive comparison, is deleted under its own schema class before a fresh
            // IIsWebVirtualDir is added. Unlike CreateVirtualDirectory, no AppRoot is set and no
            // AppCreate is called. The method returns true only after the commit, and false after
            // any logged exception.
            try
            {
                DirectoryEntry iisRoot = new DirectoryEntry(IISDirectoryRoot);
                foreach (DirectoryEntry entry in iisRoot.Children)
                {
                    if (entry.Name == virtualDirName)
                    {
                        //delete the virtual directory if it already exists
                        iisRoot.Invoke("Delete", new string[] { entry.SchemaClassName, virtualDirName });
                        iisRoot.CommitChanges();
                        WriteToLogFile("Existing virtual directory deleted. " + virtualDirName);
                        break;
                    }
                }

                // The new child exists only in memory until the CommitChanges call below persists
                // it.
                DirectoryEntry vdir = iisRoot.Children.Add(virtualDirName, IIsWebVirtualDir);

                //when creating a virtual directory assign the last portion of the directory name to the friendly name
                string virtualDirFriendlyName = virtualDirName;
                // Break down virtuaDirPath by "/" or "\" and get last node
                virtualDirName = virtualDirName.Replace("\\", "/");
                // The friendly name is the text after the last slash or backslash, so
                // "apps\\reports" gives "reports". The entry itself was added under the original
                // name; only the logged name uses the slash form.
                int pathDelimiterPos = virtualDirName.LastIndexOf("/");
                if (pathDelimiterPos >= 0)
                {
                    virtualDirFriendlyName = virtualDirFriendlyName.Substring(pathDelimiterPos + 1);
                }

                // The disk path and friendly name are written, and the access settings allow read,
                // execute, script and parent paths while leaving write access and directory
                // browsing off.
                vdir.Properties["Path"][0] = virtualDirPath;
                vdir.Properties["AppFriendlyName"][0] = virtualDirFriendlyName;
                vdir.Properties["EnableDirBrowsing"][0] = false;
                vdir.Properties["AccessRead"][0] = true;
                vdir.Properties["AccessExecute"][0] = true;
                vdir.Properties["AccessWrite"][0] = false;
                vdir.Properties["AccessScript"][0] = true;
                vdir.Properties["AspEnableParentPaths"][0] = true;

                vdir.CommitChanges();
                WriteToLogFile("Virtual directory created. " + virtualDirName);
                return true;
            }
            catch (Exception e)
            {
                if (e != null)
                {
                    WriteToLogFile(e.Message);
                }

            }
            // This line is reached only after an exception has been caught and logged.
            return false;
        }

        public bool DeleteIISVirtualDirectory(string virtualDirName, string IISDirectoryRoot)
        {
            try
            {
                string status = string.Empty;
                // DeleteVirtualDirectory returns true even when the directory did not exist.
                // virtualDirName is combined with Path.Combine there, so a leading slash would
                // replace the whole root path.
                bool result = this.DeleteVirtualDirectory(IISDirectoryRoot, virtualDirName, out status);
                if (result)
                {
                    WriteToLogFile("Virtual directory deleted. " + virtualDirName);
                }
                else
                {
                    WriteToLogFile(status);
                }
                return result;
            }
            catch (Exception e)
            {
                if (e != null)
                {
                    WriteToLogFile(e.Message);
                }

            }
            return false;

        }

        #endregion

        /// <summary>
        /// This method sets the default document for a web site.
        /// </summary>
        /// <param name="documentName">Document name to mark as default</param>
        /// <param name="webSite">Virtual Path of web site</param>
        /// <param name="IISDirectoryPath">IIS://{server}/W3SVC/1/Root</param>
        /// <returns>
        /// 0 = Ok No Error
        /// 999 = Error
        /// </returns>
        public int SetDefaultDocument(string documentName, string webSite, string IISDirectoryPath)
        {
            // The result starts as 999 and becomes 0 only when DefaultDoc is actually changed. An
            // already-listed name, an unset DefaultDoc and an exception all give 999. documentName
            // and webSite are trimmed before the try block, so a null argument throws to the
            // caller.
            int rtn = 999;  //("Error", 16)
            documentName = documentName.Trim();
            webSite = webSite.Trim();
            WriteToLogFile("Set default document: " + documentName + ", Web site: " + webSite);

            if (!string.IsNullOrEmpty(webSite))
            {
                //Use slash instead of backslash
                webSite = webSite.Replace("\\", "/");
                if (!webSite.StartsWith("/"))
                {
                    //Must begin with a "/"
                    webSite = "/" + webSite;
                }
            }

            try
            {
                //'IIS://{server}/W3SVC/1/Root/{webSite}'
                DirectoryEntry oVirt = new DirectoryEntry(IISDirectoryPath + webSite);

                //and set Default Documents to include a custom one you've created, for example "clients.htm;videoview.aspx;login.aspx;default.htm;index.asp"
                //(Note: The "defaultdoc" property can be modified for ".../W3SVC/1/ROOT" or for individual websites.)
                PropertyValueCollection propDefaultDoc = oVirt.Properties["DefaultDoc"];
                //get the name
                string strMetabaseDefaultDoc = propDefaultDoc.Value as string;

                // Presence is tested with a case-sensitive substring match, so an entry such as
                // "MyDefault.aspx" already counts as containing "Default.aspx". The new name is
                // put in front, so "Default.htm,index.asp" becomes
                // "Default.aspx,Default.htm,index.asp". An empty list becomes just the name.
                if (strMetabaseDefaultDoc != null && strMetabaseDefaultDoc.IndexOf(documentName) < 0)
                {
                    //only add "documentName" if "strMetabaseDefaultDoc" doesn't have "documentName"

                    if (strMetabaseDefaultDoc.Length > 0)
                    {
                        //only add "," to "strMetabaseDefaultDoc" if it there is value,
                        //so we don't have ",DocumentName" 
                        documentName = documentName + "," + strMetabaseDefaultDoc;
                    }
                    oVirt.Properties["DefaultDoc"].Value = documentName;
                    oVirt.CommitChanges();
                    rtn = 0;  //("Ok: No Error", 0)
                    WriteToLogFile("Document name set. " + documentName);
                }
            }
            catch (Exception ex)
            {
                WriteToLogFile(ex.Message);
            }

            return rtn;
        }

        /// <summary>
        /// Add/Modify IIsWebDirecory virtual directories
        /// </summary>
        /// <param name="IIsWebDirectoryObject">Metabase path. Root "IIS://{server}/W3SVC/1/Root</param>
        private void RecursiveSetIIsWebDirectory(DirectoryEntry IIsWebDirectoryObject)
        {
            // Makes sure the entry's metabase node exists, creating any missing nodes as
            // IIsWebDirectory from the top down. The path is split at its last slash into a parent
            // path and a name, the parent is handled first by recursion, and then the child is
            // added and committed. Existing nodes are left untouched, and errors are only logged.
            try
            {
                bool IIsWebDirectoryObjectExists = DirectoryEntry.Exists(IIsWebDirectoryObject.Path);

                if (!IIsWebDirectoryObjectExists)
                {//create it
                    string IIsWebDirectoryObjectName = "";
                    string IIsWebDirectoryObjectPath = IIsWebDirectoryObject.Path;
                    string IIsWebDirectoryObjectParentPath = "";

                    IIsWebDirectoryObjectName = IIsWebDirectoryObjectPath.Substring(
                        IIsWebDirectoryObjectPath.LastIndexOf("/") + 1);

                    IIsWebDirectoryObjectParentPath = IIsWebDirectoryObjectPath.Substring(
                        0,
                        (IIsWebDirectoryObjectPath.Length
                        - (IIsWebDirectoryObjectName.Length + 1)));

                    DirectoryEntry IIsWebDirectoryObjectParent
                        = new DirectoryEntry(IIsWebDirectoryObjectParentPath);

                    // Recursion climbs until an existing ancestor is found. For ".../Root/a/b"
                    // with "a" missing, "a" is created under Root first, then "b" under "a".
                    RecursiveSetIIsWebDirectory(IIsWebDirectoryObjectParent);
                    DirectoryEntry childDirectoryEntry = IIsWebDirectoryObjectParent.Children.Add(
                        IIsWebDirectoryObjectName, "IIsWebDirectory");
                    childDirectoryEntry.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                WriteToLogFile(ex.Message);
            }
        }

        public bool SetPermissionScript(string webPath, string IISDirectoryPath)
        {
            // The web path is normalised in the same way as in SetDefaultDocument, and then the
            // node is created if needed. AccessFlags is set to the same value that
            // CreateVirtualDirectory writes. True is returned only when that write and the commit
            // succeed; errors while creating the node were only logged by
            // RecursiveSetIIsWebDirectory.
            bool rtn = false;
            webPath = webPath.Trim();
            WriteToLogFile("Set script permission: " + webPath);

            if (!string.IsNullOrEmpty(webPath))
            {
                //Use slash instead of backslash
                webPath = webPath.Replace("\\", "/");
                if (!webPath.StartsWith("/"))
                {
                    //Must begin with a "/"
                    webPath = "/" + webPath;
                }
            }

            try
            {
                //AccessFlags - Allow Script
                DirectoryEntry dEnt = new DirectoryEntry(IISDirectoryPath + webPath);

                this.RecursiveSetIIsWebDirectory(dEnt);
                dEnt.Properties["AccessFlags"].Value = 513;
                dEnt.CommitChanges();
                rtn = true;
                WriteToLogFile("Script permission set. " + webPath);
            }
            catch (Exception ex)
            {
                WriteToLogFile(ex.Message);
            }

            return rtn;
        }

        /// <summary>
        /// Allows extension to execute on web server.
        /// </summary>
        /// <param name="allow"></param>
        /// <param name="filename"></param>
        /// <param name="filenameDeletable"></param>
        /// <param name="filenameDescription"></param>
        /// <returns></returns>
        public bool RestrictionList(string allow, string filename, string filenameDeletable, string filenameDescription)
        {
            // Edits the multi-valued WebSvcExtRestrictionList on the host's W3SVC node. An entry
            // that contains both filename and description, compared case-insensitively as
            // substrings, has its first character replaced by allow. Otherwise a new entry is
            // appended. When the property holds no value or a single value, Value is not an object
            // array, nothing is written and the result is false.
            bool rtn = false;
            bool continueProcess = true;

            try
            {
                WriteToLogFile("Enable extension (RestrictionList):");
                WriteToLogFile(allow + "," + filename + "," + filenameDeletable + "," + filenameDescription);

                //IIS://{server}/W3SVC
                DirectoryEntry iis6 = new DirectoryEntry(string.Format("IIS://{0}/W3SVC", this.m_host));
                //Get property
                PropertyValueCollection propvalcol = iis6.Properties["WebSvcExtRestrictionList"];

                if (propvalcol != null)
                {
                    string tempString = string.Empty;
                    //Get Value
                    object[] obj = propvalcol.Value as object[];

                    string strRestrictionListWeb = null;

                    if (obj != null)
                    {
                        //These are all the items
                        for (int i = 0; i < obj.Length; i++)
                        {
                            strRestrictionListWeb = obj[i] as string;

                            // IndexOf with an empty string returns 0, so an empty description
                            // matches any entry that contains filename. A null filename or
                            // description throws here and is caught, giving false.
                            int pos1 = strRestrictionListWeb.ToLower().IndexOf(filename.ToLower());
                            int pos2 = strRestrictionListWeb.ToLower().IndexOf(filenameDescription.ToLower());
                            if (pos1 >= 0 && pos2 >= 0)
                            {
                                //file is on the list, so update it
                                WriteToLogFile("filename and alias already exist");
                                // Only the first character is dropped, so allow is expected to be
                                // the single flag character. For example, with allow "1", the
                                // entry "0,x.dll,0,Ext,Ext" becomes "1,x.dll,0,Ext,Ext".
                                tempString = allow + strRestrictionListWeb.Substring(1);
                                obj[i] = tempString;
                                // The whole array is written back with the one changed element and
                                // committed immediately, and the search stops at this first match.
                                iis6.Properties["WebSvcExtRestrictionList"].Value = obj;
                                iis6.CommitChanges();
                                rtn = true;
                                continueProcess = false;
                                WriteToLogFile("updated.");
                                break;
                            }
                        }

                        if (continueProcess)
                        {
                            WriteToLogFile("filename and alias does not exist");
                            //insert new item
                            string strAdd = string.Empty;
                            //Template: allow = 1 or 0
                            //          filename = file name
                            //          filenameDeletable = warn the admin if value is disable = 1
                            //          filenameDesciption = an alias
                            //1/0,filename,filenameDeletable,filenameDesciption,filenameDesciption
                            strAdd = string.Format("{0},{1},{2},{3},{3}", allow, filename, filenameDeletable, filenameDescription);
                            // The description fills the last two fields. For example, allow "1",
                            // file "x.dll", deletable "1" and description "Ext" give
                            // "1,x.dll,1,Ext,Ext". Without a description, only "1,x.dll" is
                            // written.
                            if (string.IsNullOrEmpty(filenameDescription))
                            {
                                strAdd = string.Format("{0},{1}", allow, filename);
                            }
                            
                            //Add to existing value
                            string[] newVal = new string[obj.Length + 1];
                            // The entries are copied into an array one element longer, with the
                            // new entry in the last slot. Any element that is not a string becomes
                            // null in the copy.
                            for (int i = 0; i < obj.Length; i++)
                            {
                                newVal[i] = obj[i] as string;
                            }
                            newVal[obj.Length] = strAdd;
                            iis6.Properties["WebSvcExtRestrictionList"].Value = newVal;
                            iis6.CommitChanges();

                            rtn = true;
                            WriteToLogFile("updated.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLogFile(ex.Message);
            }

            return rtn;
        }

        #region Log File

        public bool WriteToLogFile(string Msg)
        {
            // The file is opened, appended to and closed for each message; File.AppendText creates
            // it when it is missing. Any I/O error is swallowed and reported only as false, so
            // logging never throws to the callers.
            bool rslt = false;

            try
            {
                using (StreamWriter sw = File.AppendText(this.m_LogFile))
                {
                    sw.WriteLine(Msg);
                }
                rslt = true;
            }
            catch { }

            return rslt;
        }

        private void SetLogFilename()
        {
            try
            {
                // The log file is placed in a sibling support folder when one exists, and
                // otherwise in the assembly's own folder. For example, C:\\app\\bin\\IISExec.dll
                // gives C:\\app\\support\\IISExec.log when C:\\app\\bin\\..\\support exists, and
                // C:\\app\\bin\\IISExec.log otherwise. Each constructor calls this once, and a
                // second call would prefix the path again.
                string assemfile = Assembly.GetExecutingAssembly().Location;
                // Only a backslash is treated as the separator. If the location has none, pos is
                // -1, Substring throws, and the catch leaves the log name unchanged.
                int pos = assemfile.LastIndexOf("\\");
                string assemblyDirectory = assemfile.Substring(0, pos);
                string supportDirectory = assemblyDirectory + "\\..\\support";
                if (Directory.Exists(supportDirectory))
                {
                    this.m_LogFile = supportDirectory + this.m_LogFile;
                }
                else
                {
                    this.m_LogFile = assemblyDirectory + this.m_LogFile;
                }
            }
            catch { }
        }

        #endregion

    }
}
