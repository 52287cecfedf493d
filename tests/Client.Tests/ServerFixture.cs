using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Application;
using DalmeTro;
using Database;
using DataControllers;
using DataObjects.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests
{
    /// <summary>
    /// A company set up as the first run does it: SystemInfo points at the folder App.config names, the server
    /// (EvviTia) is hosted in the test on a free localhost port, and the manager account is added.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Manager = "manager";
        public const string ManagerPassword = "Correct-Horse-42";
        public readonly string Folder = SystemInfo.SystemInfo.Instance.ApplicationDirName;
        private readonly ServiceHost _host;

        public ServerFixture()
        {
            var info = SystemInfo.SystemInfo.Instance;
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            info.DatabaseDirName = Path.Combine(Folder, "Server");
            Directory.CreateDirectory(info.DatabaseDirName);
            Directory.CreateDirectory(info.ClientDatabaseFolder);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            info.ServerName = "localhost";
            info.ServerPort = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();

            _host = new ServiceHost(typeof(EvviTia.EvviTia));
            var binding = new NetTcpBinding(SecurityMode.None) { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = int.MaxValue };
            _host.AddServiceEndpoint(typeof(IEvviTia), binding, $"net.tcp://localhost:{info.ServerPort}/EvviTia");
            _host.Open();

            ClientDatabase.Instance.Create();
            Assert.Equal(RequestStatus.OK, Proxy().CreateServerDatabase());
            var proxy = Proxy();
            Context.Instance.SetApplicationInfo(ref proxy);
            var manager = new User
            {
                Name = Manager,
                Password = ManagerPassword,
                Email = "manager@localhost",
                MasterKey = "company-master-key",
                UserRole = (int)User.EUserRoles.Manager,
                OnBoarded = true,
                LastPasswordChangeTimestamp = DateTime.Now.ToFileTimeUtc()
            };
            Assert.Equal(RequestStatus.OK, Context.Instance.UserContext.AddUser(ref manager));
        }

        /// <summary>
        /// A fresh channel per call, as Mono's streamed net.tcp answers only a channel's first call.
        /// </summary>
        public static IEvviTia Proxy()
        {
            return EvviTia.EvviTia.GetServerChannelFactory().CreateChannel();
        }

        public void Dispose()
        {
            _host.Abort();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
