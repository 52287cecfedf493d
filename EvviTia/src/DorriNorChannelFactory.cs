/*
 * Builds one lazily created, process-wide WCF ChannelFactory for the IEvviTia contract. It targets
 * a net.tcp endpoint built from the server name and port in SystemInfo, and clients take
 * Instance.ChannelFactory to open channels. If construction throws, the error is logged and
 * ChannelFactory stays null. Because Lazy caches the instance, every later call sees that same
 * null factory unless something assigns it through the public setter.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using DalmeTro;
using Utils;
using DataObjects;
using System.Xml;

namespace EvviTia
{
    public class DorriNorChannelFactory
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode is thread-safe, so the constructor runs at most once
        /// even when several threads reach Instance at the same time.
        /// </summary>
        private static readonly Lazy<DorriNorChannelFactory> lazy = new Lazy<DorriNorChannelFactory>(() => new DorriNorChannelFactory());
        public static DorriNorChannelFactory Instance => lazy.Value;

        private DorriNorChannelFactory()
        {
            try
            {
                EndpointIdentity identity = EndpointIdentity.CreateDnsIdentity("DorriNorCert");
                string serverName = SystemInfo.SystemInfo.Instance.ServerName;
                string serverPort = SystemInfo.SystemInfo.Instance.ServerPort;
                EndpointAddress endpointAddress = new EndpointAddress(new Uri($"net.tcp://{serverName}:{serverPort}/EvviTia"), identity);

                // Security is off and transfers are streamed, so large file bodies are not
                // buffered whole. The five-second open timeout makes an unreachable server fail
                // fast, while the thirty-minute receive timeout allows long transfers.
                // MaxReceivedMessageSize is the largest unsigned 32-bit value.
                var remoteBind = new NetTcpBinding(SecurityMode.None)
                {
                    TransferMode = TransferMode.Streamed,
                    CloseTimeout = TimeSpan.Parse("00:01:00"),
                    OpenTimeout = TimeSpan.Parse("00:00:05"),
                    ReceiveTimeout = TimeSpan.Parse("00:30:00"),
                    SendTimeout = TimeSpan.Parse("00:01:00"),
                    TransactionFlow = false,
                    TransactionProtocol = TransactionProtocol.OleTransactions,
                    HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                    ListenBacklog = 10,
                    MaxBufferPoolSize = 524288,
                    MaxConnections = 10,
                    MaxReceivedMessageSize = 4294967295
                };

                remoteBind.ReaderQuotas = new XmlDictionaryReaderQuotas()
                {
                    MaxDepth = 32,
                    // Mono reads a streamed file body as one string, so this bounds the size of a file.
                    MaxStringContentLength = int.MaxValue,
                    MaxBytesPerRead = 4096,
                    MaxNameTableCharCount = 16384
                };

                // Reliable sessions stay at their defaults (off): Mono's NetTcpBinding has none to set.

                ChannelFactory = new ChannelFactory<IEvviTia>(
                    remoteBind,
                    endpointAddress);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
            }
        }

        /// <summary>
        /// Null when construction failed, in which case creating a channel from it throws a
        /// NullReferenceException.
        /// </summary>
        public ChannelFactory<IEvviTia> ChannelFactory { get; set; }
    }
}
