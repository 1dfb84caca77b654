/*
 * Calls Tunnel Manager for one gateway to get its SSH tunnel, remove its tunnel data, list the
 * application instances behind it, or ping the service. Every public method goes through Call,
 * which builds a new channel factory for each call, aborts it afterwards and turns transport
 * failures into IPPExceptions. Credentials must be set before any call that reads OPGID;
 * PingTunnelManager needs none.
 */
using System;
using System.ServiceModel;
using Galbemex.Services.MGOPGCommon.Shared;
using Galbemex.Services.MGOPGCommon.Shared.Exceptions;
using Galbemex.Services.OPGateway.Utils;

namespace Galbemex.Services.CloudLink.Library.Installer
{
    /// <summary>
    /// Tunnel Manager client for one gateway (Credentials' OPGID). A fault carrying an IPPException is
    /// thrown as that IPPException; no connection is 117, a timeout 119.
    /// </summary>
    public class TunnelManagerUtility
    {
        public TunnelManagerUtility(ProxyClientContext proxyClientContext)
        {
            ProxyClientContext = proxyClientContext;
        }

        public TunnelManagerUtility(ProxyClientContext proxyClientContext, OpgCredentials credentials)
            : this(proxyClientContext)
        {
            Credentials = credentials;
        }

        public ILibLogger Logger { get; set; }
        public OpgCredentials Credentials { get; set; }
        public ProxyClientContext ProxyClientContext { get; private set; }
        /// <summary>
        /// Changed only by GetOPApplicationInstancesBehindOPG; false until that method has run.
        /// </summary>
        public bool HasOPApplicationInstancesBehind { get; private set; }

        private string OPGID
        {
            get { return Credentials.OPGCertKeyPair.OPGID; }
        }

        public TunnelDetails GetTunnelDetails(string instName, string serviceName)
        {
            Logger?.Log(" Tunnel Manager: get tunnel for " + OPGID + " " + instName + " " + serviceName);
            return Call(tm => tm.GetTunnelDetails(OPGID, instName, serviceName));
        }

        public void RemoveOPGTunnelData(bool keepData)
        {
            Logger?.Log(" Tunnel Manager: remove tunnel data for " + OPGID + ", keep data " + keepData);
            Call(tm =>
            {
                tm.RemoveTunnelData(OPGID, keepData);
                return 0;
            });
        }

        public string[] GetOPApplicationInstancesBehindOPG()
        {
            // A null reply counts as no instances, so the flag becomes false.
            string[] instances = Call(tm => tm.GetApplicationInstances(OPGID)) ?? new string[0];
            HasOPApplicationInstancesBehind = instances.Length > 0;
            Logger?.Log(" Tunnel Manager: " + instances.Length + " application instances behind " + OPGID);
            return instances;
        }

        public void PingTunnelManager()
        {
            Call(tm =>
            {
                tm.Ping();
                return 0;
            });
        }

        private T Call<T>(Func<ITunnelManagerService, T> call)
        {
            // A new factory per call, aborted in finally whether the call succeeds or throws, so
            // no channel outlives the call.
            ChannelFactory<ITunnelManagerService> factory = ProxyClientContext.CreateChannelFactory<ITunnelManagerService>();
            try
            {
                return call(factory.CreateChannel());
            }
            catch (FaultException e) when (CertificateUtility.IPPExceptionOf(e) is IPPException exception)
            {
                throw exception;
            }
            catch (TimeoutException e)
            {
                // TimeoutException does not derive from CommunicationException, so it needs a
                // catch of its own.
                throw new IPPException("119", "Connection to Tunnel Manager timed out.", e.ToString());
            }
            catch (CommunicationException e) when (!(e is FaultException))
            {
                throw new IPPException("117", "Could not connect to Tunnel Manager.", e.ToString());
            }
            finally
            {
                factory.Abort();
            }
        }
    }
}
