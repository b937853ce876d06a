/*
 * Runs a Windows service that does its startup in the background and, only for company or
 * LAN-company registrations, starts a socket listener and a Firebase listener that share one
 * CommandsReceiver, then watches for network address changes. Each listener is started by a
 * background retry loop, and a volatile flag is true while that loop runs. On an address change, a
 * listener is rebuilt only if its loop is idle. Stop, shutdown and session end all call
 * Disconnect. The activation product key serves as the Firebase user name.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Net.NetworkInformation;

using ZENMETOR.Util;
using POPsAPI;
using POPsMiddleEast_Certify.Helper;
using POPsAPI.Common;
using POPsServiceClient;
using RegistrationHelpers;
using System.ComponentModel;
using Iphlpapi;

namespace POPsService
{
    public class POPsService : ServiceBase
    {
        private FirebaseManager firebaseManager;
        private SocketManager socketManager;
        /// <summary>
        /// A single receiver instance is passed to both managers, so socket and Firebase requests
        /// reach the same receiver.
        /// </summary>
        private readonly CommandsReceiver commandsReceiver = new CommandsReceiver();
        private CNotifyAddrChange m_oNotifyAddrChange;
        /// <summary>
        /// Set and cleared on thread-pool tasks and read by the address-change handler, hence
        /// volatile.
        /// </summary>
        private volatile bool firebaseTaskRun;
        private volatile bool socketTaskRun;
        private IContainer components;

        public POPsService()
        {
            InitializeComponent();
            SystemEvents.SessionEnded += SystemEvents_SessionEnded;
        }

        /// <summary>
        /// Runs the start path without the service controller; OnStart never reads args, so null is
        /// fine.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        /// <summary>
        /// The work runs as a task so OnStart returns at once. The activation helper must be
        /// initialised with its database callbacks before GetInfo is read.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Task.Run(() =>
            {
                try
                {
                    clsUtil.SetDomainCulture();
                    clsUtil.setempno("100000");

                    Initializer.Init(new Initializer.ApiConfig { DpTimeout = 300}, false, new OrdCommon(), null);
                    POPsMiddleEast_Certify.Helper.ActiviationHelper.Init(clsConfig.GetPostype(), s => clsDBProcess.DBSelect(s, true), n => clsDBProcess.DBExec(n, true));

                    var act = POPsMiddleEast_Certify.Helper.ActiviationHelper.GetInfo();
                    // Null activation info or any other registration type leaves the service
                    // running with no listeners.
                    if (act != null && (act.Type == RegType.Company || act.Type == RegType.LANCompany))
                    {
                        InitSocket();
                        InitFirebase();

                        StartNetworkChangeListener();
                    }
                }
                catch (Exception ex)
                {
                    WriteLog(ex.Message);
                    Stop();
                }
            });
        }

        private void InitSocket()
        {
            // The existing manager is shut down before it is replaced.
            if (socketManager != null)
            {
                socketManager.ShutdownListener();
            }
            socketManager = new SocketManager(TimeSpan.FromSeconds(30), commandsReceiver);
            Task.Run(async () =>
            {
                socketTaskRun = true;
                // Retries StartReceiving every 10 seconds until IsListening. The delay follows
                // each attempt, so if the second attempt succeeds, the flag clears after about 20
                // seconds.
                while (!socketManager.IsListening)
                {
                    socketManager.StartReceiving();
                    await Task.Delay(10000);
                }
                socketTaskRun = false;
            });
        }

        private void InitFirebase()
        {
            // Read and decrypted on every call, so a rebuild picks up the current configured
            // values.
            var firebaseUrl = RegistrationHelpers.EncryptDecrypt.Decrypt(clsUtil.getPOPsDatValue("FBASE", "URL"));
            var firebaseSecret = RegistrationHelpers.EncryptDecrypt.Decrypt(clsUtil.getPOPsDatValue("FBASE", "STOKEN"));
            if (firebaseManager != null)
            {
                firebaseManager.DisposeResponseListener(GetUsername());
            }
            firebaseManager = new FirebaseManager(firebaseUrl, firebaseSecret, TimeSpan.FromSeconds(30), commandsReceiver);
            Task.Run(async () =>
            {
                this.firebaseTaskRun = true;
                bool failed = false;
                // A failure anywhere restarts the whole sequence from ClearAll after 5 seconds, so
                // the loop ends only once all three steps succeed in one pass.
                do
                {
                    try
                    {
                        await firebaseManager.ClearAll(GetUsername());
                        await firebaseManager.SetConnectedUser(GetUsername(), true);
                        firebaseManager.StartReceiveRequestFrom(GetUsername());
                        failed = false;
                    }
                    catch
                    {
                        failed = true;
                        await Task.Delay(TimeSpan.FromSeconds(5));
                    }
                } while (failed);
                this.firebaseTaskRun = false;
            });
        }

        protected override void OnStop()
        {
            this.Disconnect();
            base.OnStop();
        }

        protected override void OnShutdown()
        {
            this.Disconnect();
            base.OnShutdown();
        }

        private void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e) => this.Disconnect();

        /// <summary>
        /// Runs in the background and swallows every exception, so stop, shutdown and session-end
        /// handling return immediately. Does nothing when there is no activation info.
        /// </summary>
        private void Disconnect() => Task.Run(async () =>
        {
            try
            {
                if (GetUsername() != null)
                {
                    this.socketManager?.ShutdownListener();
                    await this.firebaseManager?.SetConnectedUser(GetUsername(), false);
                }
            }
            catch { }
        });

        public static void WriteLog(string log)
        {
            clsUtil.writeerrlog($"[POPs Service]\t{log}");
        }

        /// <summary>
        /// Returns null when there is no activation record, and callers use null to mean that no
        /// user is registered.
        /// </summary>
        public static string GetUsername()
        {
            var reg = ActiviationHelper.GetInfo();
            if (reg == null) 
                return null;
            return reg.Product_Key;
        }

        public static void WriteWindowsLog(string message)
        {
            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = "POPs Service";
                eventLog.WriteEntry(message);
            }
        }

        /// <summary>
        /// The first call creates the notifier and subscribes to its event. Later calls only call
        /// Start on the existing instance.
        /// </summary>
        private void StartNetworkChangeListener()
        {
            if (m_oNotifyAddrChange == null)
            {
                m_oNotifyAddrChange = new CNotifyAddrChange();
                m_oNotifyAddrChange.AddrChangedEvent += OnAddrChangedEvent;
            }
            else
            {
                m_oNotifyAddrChange.Start();
            }
        }

        /// <summary>
        /// A listener is rebuilt only when its retry loop is not running, so two loops never drive
        /// the same kind of listener at once. Exceptions are swallowed so the event handler never
        /// throws.
        /// </summary>
        private void OnAddrChangedEvent(object sender, EventArgs e)
        {
            try
            {
                if (!this.socketTaskRun)
                {
                    InitSocket();
                }
                if (!this.firebaseTaskRun)
                {
                    InitFirebase();
                }
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "POPsService";
        }
    }

}
