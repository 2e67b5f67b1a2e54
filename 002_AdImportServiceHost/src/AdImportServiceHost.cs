/*
 * Runs as a Windows service that hosts the AdImportService WCF endpoints. The constructor sets the
 * service name and logging, OnStart creates and opens a ServiceHost, and OnStop closes it. The
 * host sits in a static field, so a later start first closes any host still held.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using ADImportServiceLib;

namespace AdImportServiceHost
{
    public class AdImportServiceHost : ServiceBase
    {
        internal static ServiceHost _serviceHost = null;

        private System.ComponentModel.IContainer components = null;
        
        // Log to the log file
        private Logging _log = new Logging();

        public AdImportServiceHost()
        {
            InitializeComponent();

            // Initialize the logging
            Logging.SetLogFileName("AdImportServiceHost.log");
            // A missing TraceLevel setting falls back to "Off". A value that is not a TraceLevel
            // name makes Enum.Parse throw here, and the service is never constructed.
            Logging.SetTraceLevel((TraceLevel)Enum.Parse(typeof(TraceLevel), ConfigurationManager.AppSettings["TraceLevel"] ?? "Off"));
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                _log.Info("OnStart", "Starting");
                
                // Closes a host left from an earlier start before it is replaced.
                if (_serviceHost != null)
                {
                    _serviceHost.Close();
                }

                _log.Info("OnStart", "Creating ServiceHost");
                
                // Create the ServiceHost
                _serviceHost = new ServiceHost(typeof(AdImportService));

                _log.Info("OnStart", "Opening ServiceHost");

                // Open the ServiceHostBase to create listeners and start listening for messages.
                _serviceHost.Open();

                _log.Info("OnStart", "Ready");
            }
            catch (Exception ex)
            {                
                _log.Error("OnStart", "Error: " + ex);
                // The log is flushed before rethrowing so the error is written even though the
                // start fails.
                Logging.Flush();
                throw;
            }
        }

        protected override void OnStop()
        {
            if (_serviceHost != null)
            {
                _serviceHost.Close();
                // Clearing the field lets a later OnStart or OnStop see that no host is open.
                _serviceHost = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "AdImportService";
        }
    }
}
