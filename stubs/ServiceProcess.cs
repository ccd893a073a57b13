// Stand-in for the IIS host: its services behind the System.ServiceProcess calls that IISExecutive makes (see README).
using System;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only Stopped and Running exist in this stub; the real enum also has start, stop, continue
    /// and pause pending states and Paused.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    /// <summary>
    /// A service of the metabase file, with its status and the services it depends on.
    /// </summary>
    public class ServiceController
    {
        private string m_serviceName;
        private string m_fileName;

        public ServiceController(string name)
        {
            this.m_serviceName = name;
            this.m_fileName = Metabase.FileName;
        }

        #region Properties

        /// <summary>
        /// Status is read from the metabase file on every get here, whereas the real class caches
        /// it until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)this.Service.Attribute("status"));
            }
        }

        public bool CanStop
        {
            get
            {
                return this.Status == ServiceControllerStatus.Running;
            }
        }

        public ServiceController[] DependentServices
        {
            get
            {
                string serviceName = (string)this.Service.Attribute("name");
                return Metabase.Load(this.m_fileName).Root.Elements("service")
                    .Where(s => ServiceController.DependsOn(s).Contains(serviceName, StringComparer.OrdinalIgnoreCase))
                    .Select(s => new ServiceController((string)s.Attribute("name"))).ToArray();
            }
        }

        /// <summary>
        /// The service's element; InvalidOperationException when the file has none.
        /// </summary>
        private XElement Service
        {
            get
            {
                XElement service = Metabase.Load(this.m_fileName).Root.Elements("service")
                    .FirstOrDefault(s => string.Equals((string)s.Attribute("name"), this.m_serviceName, StringComparison.OrdinalIgnoreCase));
                if (service == null)
                {
                    throw new InvalidOperationException(string.Format("Service {0} was not found.", this.m_serviceName));
                }

                return service;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts the services it depends on, then itself.
        /// </summary>
        public void Start()
        {
            if (this.Status == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException(string.Format("Service {0} is already running.", this.m_serviceName));
            }

            foreach (string dependency in ServiceController.DependsOn(this.Service))
            {
                ServiceController service = new ServiceController(dependency);
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                }
            }

            this.SetStatus(ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Stops the running services that depend on it, then itself.
        /// </summary>
        public void Stop()
        {
            foreach (ServiceController service in this.DependentServices)
            {
                if (service.CanStop)
                {
                    service.Stop();
                }
            }

            this.SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (this.Status != desiredStatus)
            {
                Thread.Sleep(100);
            }
        }

        #endregion

        /// <summary>
        /// The new status is final at once and saved to the file, whereas the real Start and Stop
        /// return while the service may still be pending.
        /// </summary>
        private void SetStatus(ServiceControllerStatus status)
        {
            this.Service.SetAttributeValue("status", status.ToString());
            Metabase.Save(this.m_fileName);
        }

        private static string[] DependsOn(XElement service)
        {
            return ((string)service.Attribute("dependsOn") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
