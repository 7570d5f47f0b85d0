/*
 * Tests how licence checks fail. They cover a ConfigFile with no licence record, an unsigned
 * licence text, a server that refuses and a server that is absent. They also cover heartbeat
 * sessions whose timeout has passed, and the notice sent to every session at exit.
 * RefusingLicenseService answers each request with a first byte of 1. The constructor and Dispose
 * both clear the stored records, so each test starts without a licence on disk or in the registry.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Xunit;
using Provider = Licensing.ActivationLicenseProvider;

namespace BELTENIA.Tests
{
    /// <summary>A licence service that refuses every request: a reply whose first byte is 1.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class RefusingLicenseService : ILicenseService
    {
        /// <summary>
        /// The first byte of the most recent request, so a test can check which kind of message
        /// reached the server.
        /// </summary>
        internal byte LastKind;

        public byte[] ProcessLicenseBlob(byte[] data) { LastKind = data[0]; return new byte[] { 1 }; }
    }

    public class LicenseCheckTests : IDisposable
    {
        public LicenseCheckTests() { Stores.Clear(); }

        public void Dispose() { Stores.Clear(); }

        [Fact]
        public void ConfigFileIsRefusedWithoutALicence()
        {
            // With no record in the stores, the licence check in ConfigFile's type initializer
            // fails, so the LicenseException arrives wrapped in a TypeInitializationException.
            TypeInitializationException refusal = Assert.Throws<TypeInitializationException>(() => new ConfigFile(System.IO.Path.GetTempFileName()));
            Assert.IsType<LicenseException>(refusal.InnerException);
        }

        [Fact]
        public void AnUnsignedLicenceTextIsRefusedAndTheContextReadsInvalid()
        {
            LicenseModel.LicenseContext context = ApplicationEvents.Instance();
            // The record uses the signed layout with a 256-byte all-zero signature, so nothing can
            // verify it. Valid and z5Q are set first, so the asserts show that Validate resets
            // them.
            context.SaveLicenseData(Convert.ToBase64String(Stores.Signed(new byte[256], Encoding.UTF8.GetBytes("pw=6"))));
            context.WriteValid(true);
            context.WriteProductType(ValidationStatus.z5Q);

            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ConfigFile)));
            Assert.False(context.ReadValid());
            Assert.Equal(ValidationStatus.Invalid, context.ReadEffectiveType());
        }

        [Fact]
        public void TheLicenceServersRefusalAndAbsenceBothFail()
        {
            string url = "net.tcp://127.0.0.1:" + FreePort() + "/license";
            ServiceHost host = RefusingHost(url);
            try
            {
                Provider.LicenseRequest request = new Provider.LicenseRequest();
                request.pb = url;
                ValidationStatus status = ValidationStatus.z5Q;
                string sessionKey;
                // The host answers with a first byte of 1. ValidateOnline therefore returns false,
                // records Rejected and gives an empty session key.
                Assert.False(Provider.ValidateOnline(Provider.SecretKey, Provider.SecretIv, request, request, ref status, true, false, out sessionKey, SecurityMode.None, null));
                Assert.Equal(ValidationStatus.Rejected, status);
                Assert.Equal("", sessionKey);
            }
            finally
            {
                host.Close();
            }

            // Nothing listens on these fresh ports. The online and the offline check both fail
            // with Invalid rather than Rejected, because no reply arrives at all.
            Provider.LicenseRequest absent = new Provider.LicenseRequest();
            absent.pb = "net.tcp://127.0.0.1:" + FreePort() + "/license";
            absent.pa = "http://127.0.0.1:" + FreePort() + "/activation.asmx";
            ValidationStatus onlineStatus = ValidationStatus.z5Q, offlineStatus = ValidationStatus.z5Q;
            string noKey;
            Assert.False(Provider.ValidateOnline(Provider.SecretKey, Provider.SecretIv, absent, absent, ref onlineStatus, true, false, out noKey, SecurityMode.None, null));
            Assert.Equal(ValidationStatus.Invalid, onlineStatus);
            Assert.False(Provider.ValidateOffline(Provider.SecretKey, Provider.SecretIv, new byte[16], absent, absent, ref offlineStatus, true));
            Assert.Equal(ValidationStatus.Invalid, offlineStatus);
        }

        [Fact]
        public void AHeartbeatSessionWhoseServerHasNotSignedAReplyWithinItsTimeoutIsLost()
        {
            string url = "net.tcp://127.0.0.1:" + FreePort() + "/license";
            ServiceHost host = RefusingHost(url);
            ChannelFactory<ILicenseService> factory = new ChannelFactory<ILicenseService>(new NetTcpBinding(SecurityMode.None), url);
            LicenseModel.LicenseContext context = ApplicationEvents.Instance();
            int lost = 0;
            EventHandler onLost = (sender, args) => lost++;
            ApplicationEvents.LicenseLost += onLost;
            try
            {
                // Networked mode is set and the secondary type starts at z5Q, so a lost session
                // shows as a change of that type.
                context.WriteNetworked(true);
                context.WriteSecondaryType(ValidationStatus.z5Q);
                Provider.ChannelSession.ClearSessions();
                // The two sessions differ only in key, timeout (60 against 0) and channel, so the
                // outcomes below depend on the timeout alone.
                Provider.ChannelSession kept = new Provider.ChannelSession(1, new byte[16], Guid.NewGuid(), 60, "", 0, new Provider.LicenseRequest(), factory.CreateChannel(), factory);
                Provider.ChannelSession timedOut = new Provider.ChannelSession(2, new byte[16], Guid.NewGuid(), 0, "", 0, new Provider.LicenseRequest(), factory.CreateChannel(), factory);
                Provider.ChannelSession.RegisterSession(kept.SessionKey, kept);
                Provider.ChannelSession.RegisterSession(timedOut.SessionKey, timedOut);
                // The 20 ms pause makes sure the zero-timeout session is past its limit before any
                // heartbeat is sent.
                Thread.Sleep(20);

                // A session still within its timeout leaves the type unchanged, raises no
                // LicenseLost and stays registered, so both sessions remain.
                kept.SendHeartbeat(null);
                Assert.Equal(ValidationStatus.z5Q, context.ReadSecondaryType());
                Assert.Equal(0, lost);
                Assert.Equal(2, Provider.ChannelSession.SessionCount());

                // The timed-out session sets ServerTimeout, raises LicenseLost once and is removed
                // from the registry, which leaves one session.
                timedOut.SendHeartbeat(null);
                Assert.Equal(ValidationStatus.ServerTimeout, context.ReadSecondaryType());
                Assert.Equal(1, lost);
                Assert.Equal(1, Provider.ChannelSession.SessionCount());
            }
            finally
            {
                // The finally removes the handler, turns networked mode off and closes every
                // channel, so no session or subscriber outlives the test.
                ApplicationEvents.LicenseLost -= onLost;
                context.WriteNetworked(false);
                Provider.ChannelSession.CloseAllChannels();
                host.Close();
            }
        }

        [Fact]
        public void AtExitEverySessionIsToldEvenWhenAnEarlierOneTimesOut()
        {
            RefusingLicenseService timedOutServer = new RefusingLicenseService(), keptServer = new RefusingLicenseService();
            try
            {
                Provider.ChannelSession.ClearSessions();
                // The service objects are passed in directly as channels with no factory, so each
                // call reaches the object and its LastKind can be read.
                Provider.ChannelSession timedOut = new Provider.ChannelSession(1, new byte[16], Guid.NewGuid(), 0, "", 0, new Provider.LicenseRequest(), timedOutServer, null);
                Provider.ChannelSession kept = new Provider.ChannelSession(2, new byte[16], Guid.NewGuid(), 60, "", 0, new Provider.LicenseRequest(), keptServer, null);
                Provider.ChannelSession.RegisterSession(timedOut.SessionKey, timedOut);
                Provider.ChannelSession.RegisterSession(kept.SessionKey, kept);
                Thread.Sleep(20);

                // Both servers get a message of kind 2 even though the first session has timed
                // out, so notification carries on past it. Only the session still within its
                // timeout stays registered.
                Provider.ChannelSession.NotifyAllSessions(true);
                Assert.Equal(2, timedOutServer.LastKind);
                Assert.Equal(2, keptServer.LastKind);
                Assert.Equal(1, Provider.ChannelSession.SessionCount());
            }
            finally
            {
                Provider.ChannelSession.ClearSessions();
            }
        }

        /// <summary>
        /// Opens a refusing service at the given net.tcp address with security off, matching the
        /// binding the client side uses.
        /// </summary>
        private static ServiceHost RefusingHost(string url)
        {
            ServiceHost host = new ServiceHost(new RefusingLicenseService());
            host.AddServiceEndpoint(typeof(ILicenseService), new NetTcpBinding(SecurityMode.None), url);
            host.Open();
            return host;
        }

        /// <summary>
        /// Binds port 0 so the system picks an unused loopback port, then reads that number and
        /// releases the port.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
