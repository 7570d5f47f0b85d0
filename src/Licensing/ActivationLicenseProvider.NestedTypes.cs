using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Xml.Serialization;
using System.Threading;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Management;
using System.Collections.Generic;

namespace Licensing
{
    internal partial class ActivationLicenseProvider : System.ComponentModel.LicenseProvider
    {
        [System.Web.Services.WebServiceBindingAttribute(Namespace = "http://tempuri.org/")]
        internal partial class ActivationServiceClient : System.Web.Services.Protocols.SoapHttpClientProtocol
        {
            private StatusChangedHandler completedDelegate;
            private System.Threading.SendOrPostCallback invokeCompletedCallback;
            public event StatusChangedHandler ActivateCompleted
            {
                add
                {
                    completedDelegate = (StatusChangedHandler)System.Delegate.Combine(completedDelegate, value);
                }
                remove
                {
                    completedDelegate = (StatusChangedHandler)System.Delegate.Remove(completedDelegate, value);
                }
            }
            [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Activate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
            [return: System.Xml.Serialization.XmlElementAttribute(DataType = "base64Binary")]
            public byte[] Activate([System.Xml.Serialization.XmlElementAttribute(DataType = "base64Binary")] byte[] license)
            {
                object[] results = this.Invoke(Utilities.GetString(1524), new object[] { license });
                return ((byte[])(results[0]));
            }
            public System.IAsyncResult BeginActivate(byte[] license, System.AsyncCallback callback, object asyncState)
            {
                return this.BeginInvoke(Utilities.GetString(1524), new object[] { license }, callback, asyncState);
            }
            public byte[] EndActivate(System.IAsyncResult asyncResult)
            {
                object[] results = this.EndInvoke(asyncResult);
                return ((byte[])(results[0]));
            }
            public void ActivateAsync(byte[] license)
            {
                this.ActivateAsyncWithState(license, null);
            }
            public void ActivateAsyncWithState(byte[] license, object userState)
            {
                if ((this.invokeCompletedCallback == null))
                {
                    this.invokeCompletedCallback = new System.Threading.SendOrPostCallback(this.OnActivateCompleted);
                }
                this.InvokeAsync(Utilities.GetString(1524), new object[] { license }, this.invokeCompletedCallback, userState);
            }
            private void OnActivateCompleted(object arg)
            {
                if ((this.completedDelegate != null))
                {
                    System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                    this.completedDelegate(this, new ActivateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
                }
            }

            public void CancelActivateAsync(object userState)
            {
                base.CancelAsync(userState);
            }
        }

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
        internal class ActivateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
        {
            private object[] results;
            internal ActivateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState)
            {
                this.results = results;
            }
            public byte[] GetResult()
            {
                this.RaiseExceptionIfNecessary();
                return ((byte[])(this.results[0]));
            }
        }

        class ShutdownTimerGuard
        {
            internal static System.Threading.Timer ShutdownTimer;
            static bool shutdownStarted;
            static object lockObject;
            static ShutdownTimerGuard()
            {
                shutdownStarted = false;
                lockObject = new object();
            }
            internal static void OnShutdownCheck(object state)
            {
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(lockObject, ref lockTaken);
                    if (((shutdownStarted == (false)) && ActivationLicenseProvider.exitHandled))
                    {
                        shutdownStarted = true;
                        ActivationLicenseProvider.Refresh(true);
                        DisposeShutdownTimer();
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(lockObject);
                    }
                }
            }
            public static void DisposeShutdownTimer()
            {
                if ((ShutdownTimer != null))
                {
                    ShutdownTimer.Dispose();
                }
                ShutdownTimer = null;
            }

            public ShutdownTimerGuard()
            {
            }
        }
        internal class LeaseHeartbeat
        {
            internal static LeaseHeartbeat Instance;
            internal System.Threading.Timer HeartbeatTimer;
            ulong licenseId;
            byte[] payloadBytes;
            int timeoutSeconds;
            string signingKey;
            System.DateTime lastBeat;
            System.Guid machineId;
            int sequenceNumber;
            LicenseRequest settings;
            internal static void HandleExpiry(LicenseRequest request) {
                if (request.ShowLeaseExpiredMessage)
                {
                    string message = request.LeaseExpiredMessage;
                    if (request.ExitOnExpiry)
                    {
                        if (ActivationLicenseProvider.ReminderEnabled) ActivationLicenseProvider.ExitTimer.TimeoutTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new ActivationLicenseProvider.ExitTimer().OnTimeout), null, ActivationLicenseProvider.ReminderDelay, 30000);
                        try { ActivationLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); } catch { }
                    }
                    ActivationLicenseProvider.ShowMessage(message);
                }
                if (request.ExitOnExpiry) { try { ActivationLicenseProvider.TerminateProcess(ActivationLicenseProvider.GetCurrentProcess(), 1); } catch { } }
            }
            public LeaseHeartbeat(ulong licenseId, byte[] payloadBytes, System.Guid machineId, int timeoutSeconds, string signingKey, int sequenceNumber, LicenseRequest settings) { this.licenseId = licenseId; this.payloadBytes = payloadBytes; this.machineId = machineId; this.timeoutSeconds = timeoutSeconds; this.signingKey = signingKey; this.sequenceNumber = sequenceNumber; this.settings = settings; this.lastBeat = System.DateTime.Now; }
            public void ReleaseTimer()
            {
                if (HeartbeatTimer != null)
                {
                    try
                    {
                        HeartbeatTimer.Change(-1, -1);
                        HeartbeatTimer.Dispose(); HeartbeatTimer = null;
                    }
                    catch { }
                }
                LeaseHeartbeat.Instance = null;
            }
            internal void OnHeartbeatTick(object state)
            {
                if ((System.DateTime.Now.Subtract(lastBeat).TotalSeconds > timeoutSeconds))
                {
                    if (ApplicationEvents.Instance().ReadNetworked()) ApplicationEvents.Instance().WriteSecondaryType(ValidationStatus.ServerTimeout);
                    else
                    {
                        if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.HardDisk) ApplicationEvents.Instance().WriteTertiaryType(ValidationStatus.ServerTimeout);
                        if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.ExternalAssembly) ApplicationEvents.Instance().WriteTertiaryType(ValidationStatus.ServerTimeout);
                    }
                    ReleaseTimer();
                    ApplicationEvents.RaiseLicenseLost();
                    HandleExpiry(settings);
                    return;
                }
                SymmetricAlgorithm cipher;
                try
                {
                    byte[] idBytes = System.BitConverter.GetBytes(licenseId);
                    RandomNumberGenerator random = RandomNumberGenerator.Create();
                    byte[] nonce = new byte[8];
                    random.GetBytes(nonce);
                    byte[] request = new byte[33 + payloadBytes.Length];
                    request[0] = 1;
                    System.Array.Copy(idBytes, 0, request, 1, 8);
                    System.Array.Copy(nonce, 0, request, 9, 8);
                    System.Array.Copy(machineId.ToByteArray(), 0, request, 17, 16);
                    System.Array.Copy(payloadBytes, 0, request, 33, payloadBytes.Length);
                    RemoteValidator validator = new RemoteValidator(signingKey);
                    byte[] response = validator.Send(request);
                    if (response != null && response.Length >= 8)
                    {
                        byte[] decrypted = new byte[0];
                        cipher = Utilities.CreateCipher();
                        cipher.Mode = System.Security.Cryptography.CipherMode.CBC;
                        System.Security.Cryptography.ICryptoTransform decryptor = cipher.CreateDecryptor(SecretKey, SecretIv);
                        System.IO.MemoryStream output = new System.IO.MemoryStream();
                        System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(output, decryptor, System.Security.Cryptography.CryptoStreamMode.Write);
                        cryptoStream.Write(response, 0, response.Length);
                        cryptoStream.FlushFinalBlock();
                        decrypted = output.ToArray();
                        output.Close();
                        cryptoStream.Close();
                        if (decrypted != null && decrypted.Length == 8 && ActivationLicenseProvider.BytesEqualAt(decrypted, nonce, 0, 0, 8))
                            lastBeat = System.DateTime.Now;
                    }
                }
                catch { }
            }
        }
        internal class ChannelSession
        {
            private static Dictionary<string, ChannelSession> sessions;
            internal System.Threading.Timer IdleTimer;
            ulong clientId;
            byte[] payloadBytes;
            int timeoutSeconds;
            string signingKey;
            System.DateTime lastActivity;
            System.Guid sessionId;
            int sequenceNumber;
            ILicenseService channel;
            LicenseRequest settings;
            ChannelFactory<ILicenseService> channelFactory;
            internal NetTcpBinding Binding;
            internal NetworkCredential ClientCredential;
            internal string EndpointUrl;
            bool isRecreating;
            internal string SessionKey = System.Guid.NewGuid().ToString();
            private static void ForwardExpiry(LicenseRequest request) { LeaseHeartbeat.HandleExpiry(request); }
            internal static void DisposeAllTimers()
            {
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(sessions, ref lockTaken);
                    foreach (System.Collections.Generic.KeyValuePair<string, ChannelSession> entry in sessions)
                        entry.Value.DisposeTimer();
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(sessions);
                    }
                }
            }
            internal static void DisposeSessionTimer(string key)
            {
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(sessions, ref lockTaken);
                    if ((sessions.ContainsKey(key)))
                        sessions[key].DisposeTimer();
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(sessions);
                    }
                }
            }
            internal static int SessionCount()
            {
                return (sessions.Count);
            }
            internal static void CloseAllChannels()
            {
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(sessions, ref lockTaken);
                    foreach (System.Collections.Generic.KeyValuePair<string, ChannelSession> entry in sessions)
                        entry.Value.CloseChannel();
                    sessions.Clear();
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(sessions);
                    }
                }
            }
            internal static void CloseSession(string key)
            {
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(sessions, ref lockTaken);
                    if ((sessions.ContainsKey(key)))
                    {
                        sessions[key].CloseChannel();
                        sessions.Remove(key);
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(sessions);
                    }
                }
            }
            internal static void ClearSessions()
            {
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(sessions, ref lockTaken);
                    sessions.Clear();
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(sessions);
                    }
                }
            }
            internal static void RegisterSession(string key, ChannelSession session)
            {
                sessions.Add(key, session);
            }
            public ChannelSession(ulong clientId, byte[] payloadBytes, System.Guid sessionId, int timeoutSeconds, string signingKey, int sequenceNumber, LicenseRequest settings, ILicenseService channel, ChannelFactory<ILicenseService> channelFactory)
            {
                this.clientId = clientId; this.payloadBytes = payloadBytes; this.sessionId = sessionId; this.timeoutSeconds = timeoutSeconds; this.signingKey = signingKey; this.sequenceNumber = sequenceNumber; this.settings = settings; this.channel = channel; this.lastActivity = System.DateTime.Now; this.channelFactory = channelFactory;
            }
            public void DisposeTimer()
            {
                if (IdleTimer != null)
                {
                    try
                    {
                        IdleTimer.Change(-1, -1);
                        IdleTimer.Dispose();
                        IdleTimer = null;
                    }
                    catch { }
                }
            }
            internal void CloseChannel()
            {
                System.ServiceModel.Channels.IChannel commChannel = null;
                try
                {
                    if (channel != null)
                    {
                        commChannel = (channel as System.ServiceModel.Channels.IChannel);
                        if (commChannel.State != CommunicationState.Faulted)
                            commChannel.Close();
                        else
                            commChannel.Abort();
                    }
                }
                catch
                {
                    if (commChannel != null)
                        commChannel.Abort();
                }
                finally
                {
                    channel = null;
                }
            }
            internal void RecreateChannel()
            {
                isRecreating = true;
                try
                {
                    channel = channelFactory.CreateChannel();
                }
                catch
                {
                    try
                    {
                        ChannelFactory<ILicenseService> factory = new ChannelFactory<ILicenseService>(Binding, new System.ServiceModel.EndpointAddress(new System.Uri(EndpointUrl)));
                        if (ClientCredential != null)
                            factory.Credentials.Windows.ClientCredential = ClientCredential;
                        channelFactory = factory;
                        channel = channelFactory.CreateChannel();
                    }
                    catch { }
                }
                isRecreating = false;
            }
            internal static void NotifyAllSessions(object state)
            {
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(sessions, ref lockTaken);
                    foreach (System.Collections.Generic.KeyValuePair<string, ChannelSession> entry in new List<KeyValuePair<string, ChannelSession>>(sessions))
                        entry.Value.SendHeartbeat(state);
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(sessions);
                    }
                }
            }
            internal static void NotifySession(object state, string key)
            {
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(sessions, ref lockTaken);
                    if ((sessions.ContainsKey(key)))
                        sessions[key].SendHeartbeat(state);
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(sessions);
                    }
                }
            }
            internal void SendHeartbeat(object state)
            {
                if (isRecreating) return;
                if (channel == null) RecreateChannel();
                if (channel != null)
                {
                    try
                    {
                        byte[] idBytes = System.BitConverter.GetBytes(clientId);
                        RandomNumberGenerator random = RandomNumberGenerator.Create();
                        byte[] nonce = new byte[8];
                        random.GetBytes(nonce);
                        byte[] request = new byte[33 + payloadBytes.Length];
                        if (state is bool && ((bool)state))
                            request[0] = 2;
                        else
                            request[0] = 1;
                        System.Array.Copy(idBytes, 0, request, 1, 8);
                        System.Array.Copy(nonce, 0, request, 9, 8);
                        System.Array.Copy(sessionId.ToByteArray(), 0, request, 17, 16);
                        System.Array.Copy(payloadBytes, 0, request, 33, payloadBytes.Length);
                        byte[] response = channel.ProcessLicenseBlob(request);
                        if (response != null && response.Length >= 8)
                        {
                            if (LicenseRequest.IsValidResponse(response))
                            {
                                byte[] data = response;
                                MemoryStream stream = new MemoryStream(data);
                                BinaryReader reader = new BinaryReader(stream);
                                stream.Position = 0;
                                byte[] signature = reader.ReadBytes(reader.ReadInt32());
                                byte[] body = reader.ReadBytes((int)(stream.Length - 4 - signature.Length));
                                reader.Close();
                                if (ActivationLicenseProvider.BytesEqualAt(nonce, body, 0, 0, 8) && ActivationLicenseProvider.BytesEqualAt(sessionId.ToByteArray(), body, 0, 8, 16))
                                    lastActivity = System.DateTime.Now;
                            }
                        }
                    }
                    catch
                    {
                        try { CloseChannel(); }
                        catch { }
                        try { RecreateChannel(); }
                        catch { }
                    }
                }
                if ((System.DateTime.Now.Subtract(lastActivity).TotalSeconds > timeoutSeconds))
                {
                    if (ApplicationEvents.Instance().ReadNetworked()) ApplicationEvents.Instance().WriteSecondaryType(ValidationStatus.ServerTimeout);
                    else
                    {
                        if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.HardDisk) ApplicationEvents.Instance().WriteTertiaryType(ValidationStatus.ServerTimeout);
                        if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.ExternalAssembly) ApplicationEvents.Instance().WriteTertiaryType(ValidationStatus.ServerTimeout);
                    }
                    DisposeTimer();
                    ApplicationEvents.RemoveSession(SessionKey);
                    ApplicationEvents.RaiseLicenseLost();
                    ForwardExpiry(settings);
                }
            }
            static ChannelSession()
            {
                sessions = new Dictionary<string, ChannelSession>();
            }
        }

        internal static class StorePaths
        {
            internal static string mg = @"Software\BELTENIA\";
            internal static string mj = @"Software\Classes\BELTENIA\";
            internal static string mk = System.IO.Path.DirectorySeparatorChar + "BELTENIA" + System.IO.Path.DirectorySeparatorChar;
            internal static string mu = "";
            internal const string ExpirationDateToken = "%ExpirationDate%";
            internal const string CurrentDateToken = "%CurrentDate%";
            internal const string DaysUsedToken = "%DaysUsed%";
            internal const string DayLimitToken = "%DayLimit%";
            internal const string DaysLeftToken = "%DaysLeft%";
            internal const string UsesToken = "%Uses%";
            internal const string UseLimitToken = "%UseLimit%";
            internal const string UsesLeftToken = "%UsesLeft%";
        }

        /// <summary>
        /// The stored record: ob is its revision, od the licence text, og the machine key parts and
        /// oh the product code in Base64. op stamps and encrypts it; oj reads it back and throws on
        /// text that is no such record.
        /// </summary>
        internal class LicenseData
        {
            internal long ob;
            internal string od = "";
            internal string og = "";
            internal string oh = "";
            internal System.DateTime LastRunDate = System.DateTime.Now;
            internal System.DateTime LastDay = System.DateTime.Today;
            internal int DaysUsed;
            internal int UseCount;
            internal string op(byte[] key, byte[] iv)
            {
                ob = System.DateTime.UtcNow.Ticks;
                MemoryStream plain = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(plain);
                writer.Write(ob);
                writer.Write(od);
                writer.Write(og);
                writer.Write(oh);
                writer.Write(LastRunDate.ToBinary());
                writer.Write(LastDay.ToBinary());
                writer.Write(DaysUsed);
                writer.Write(UseCount);
                writer.Flush();
                byte[] data = plain.ToArray();
                SymmetricAlgorithm cipher = Utilities.CreateCipher();
                cipher.Mode = CipherMode.CBC;
                return System.Convert.ToBase64String(cipher.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length));
            }
            internal void oj(string text, byte[] key, byte[] iv)
            {
                byte[] data = System.Convert.FromBase64String(text);
                SymmetricAlgorithm cipher = Utilities.CreateCipher();
                cipher.Mode = CipherMode.CBC;
                BinaryReader reader = new BinaryReader(new MemoryStream(cipher.CreateDecryptor(key, iv).TransformFinalBlock(data, 0, data.Length)));
                long revision = reader.ReadInt64();
                string licenseText = reader.ReadString();
                string keyParts = reader.ReadString();
                string code = reader.ReadString();
                System.DateTime lastRun = System.DateTime.FromBinary(reader.ReadInt64());
                System.DateTime lastDay = System.DateTime.FromBinary(reader.ReadInt64());
                int daysUsed = reader.ReadInt32();
                int useCount = reader.ReadInt32();
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new System.IO.InvalidDataException();
                ob = revision; od = licenseText; og = keyParts; oh = code; LastRunDate = lastRun; LastDay = lastDay; DaysUsed = daysUsed; UseCount = useCount;
            }
        }

        /// <summary>
        /// The licence's settings. Its text is Base64 of signed data (a 4-byte signature length,
        /// the signature, the body) whose body holds UTF-8 lines of name=value, one per field.
        /// </summary>
        internal class LicenseRequest
        {
            internal string pa = "", pb = "", pu = "", rk = "", rm = "", LeaseExpiredMessage = "", TriggerMessage = "", ExpirationDateMessage = "", DayLimitMessage = "", UseLimitMessage = "";
            internal bool pe, pf, pg, ph, pi, pn, qo, qy, ra, ShowLeaseExpiredMessage, ExitOnExpiry, UseTriggerThreshold, IsEvaluation, ShowTriggerMessage, ShowExpirationDateMessage, ShowDayLimitMessage, ShowUseLimitMessage;
            internal int pw, DayLimit, UseLimit;
            internal System.DateTime ExpirationDate;
            /// <summary>
            /// True only for a PKCS#1 v1.5 SHA-256 signature of the body under DefaultKeyBytes and
            /// exponent 65537; false, never a throw, for anything else.
            /// </summary>
            internal static bool IsValidResponse(byte[] data)
            {
                try
                {
                    int signatureLength = System.BitConverter.ToInt32(data, 0);
                    if (signatureLength < 0 || signatureLength > data.Length - 4) return false;
                    byte[] signature = new byte[signatureLength];
                    System.Array.Copy(data, 4, signature, 0, signatureLength);
                    byte[] hash = SHA256.Create().ComputeHash(data, 4 + signatureLength, data.Length - 4 - signatureLength);
                    RSAParameters parameters = new RSAParameters();
                    parameters.Modulus = CustomRsa.DefaultKeyBytes;
                    parameters.Exponent = new byte[] { 1, 0, 1 };
                    CustomRsa rsa = new CustomRsa();
                    rsa.ImportParameters(parameters);
                    RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                    deformatter.SetHashAlgorithm("SHA256");
                    return deformatter.VerifySignature(hash, signature);
                }
                catch
                {
                    return false;
                }
            }
            internal static LicenseRequest Parse(string text)
            {
                try
                {
                    byte[] data = System.Convert.FromBase64String(text);
                    if (!IsValidResponse(data)) return null;
                    int bodyStart = 4 + System.BitConverter.ToInt32(data, 0);
                    string body = System.Text.Encoding.UTF8.GetString(data, bodyStart, data.Length - bodyStart);
                    LicenseRequest request = new LicenseRequest();
                    foreach (string line in body.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        int separator = line.IndexOf('=');
                        System.Reflection.FieldInfo field = separator > 0 ? typeof(LicenseRequest).GetField(line.Substring(0, separator), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) : null;
                        if (field != null)
                            field.SetValue(request, System.Convert.ChangeType(line.Substring(separator + 1), field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    return request;
                }
                catch
                {
                    return null;
                }
            }
        }

        internal class RemoteValidator
        {
            private string url;
            internal RemoteValidator(string url) { this.url = url; }
            internal byte[] Send(byte[] request)
            {
                ActivationServiceClient client = new ActivationServiceClient();
                client.Url = url;
                return client.Activate(request);
            }
        }

        sealed class TriggerCounter
        {
            internal int threshold;
            internal int count;
        }
        sealed class LicenseCheckTimer
        {
            internal static LicenseCheckTimer Instance;
            internal System.Threading.Timer CheckTimer;
            internal TriggerCounter trigger;
            bool triggerCounted;
            LicenseRequest settings;
            System.Reflection.Assembly ownerAssembly;
            public LicenseCheckTimer(LicenseRequest settings, System.Reflection.Assembly ownerAssembly)
            {
                this.ownerAssembly = ownerAssembly; this.settings = settings;
            }
            public void DisposeTimer()
            {
                if (CheckTimer != null) CheckTimer.Dispose();
                Instance = null;
            }
            internal void OnCheckTick(object state)
            {
                try { CheckTimer.Dispose(); }
                catch { }
                if (!triggerCounted)
                {
                    trigger.count++;
                    triggerCounted = true;
                }
                try
                {
                    if ((((settings.UseTriggerThreshold) && (trigger.threshold <= trigger.count)) || ((!settings.UseTriggerThreshold) && (trigger.count > 0))))
                    {
                        if (settings != null && settings.IsEvaluation) ApplicationEvents.Instance().WriteProductType(ValidationStatus.EvaluationExpired);
                        else ApplicationEvents.Instance().WriteProductType(ValidationStatus.Expired);
                        if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.HardDisk) ApplicationEvents.Instance().WriteTertiaryType(ApplicationEvents.Instance().ReadEffectiveType());
                        if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.ExternalAssembly) ApplicationEvents.Instance().WriteTertiaryType(ApplicationEvents.Instance().ReadEffectiveType());
                        if (settings.ShowTriggerMessage)
                        {
                            if (settings.ExitOnExpiry)
                            {
                                if (ActivationLicenseProvider.ReminderEnabled) ActivationLicenseProvider.ExitTimer.TimeoutTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new ActivationLicenseProvider.ExitTimer().OnTimeout), null, ActivationLicenseProvider.ReminderDelay, 30000);
                                try { ActivationLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); } catch { }
                            }
                            string message = settings.TriggerMessage;
                            ActivationLicenseProvider.ShowMessage(message);
                        }
                        if (settings.ExitOnExpiry) { try { ActivationLicenseProvider.TerminateProcess(ActivationLicenseProvider.GetCurrentProcess(), 1); } catch { } }
                    }
                }
                catch { }
            }
        }

        class ExitTimer
        {
            internal static System.Threading.Timer TimeoutTimer;
            internal void OnTimeout(object state)
            {
                TimeoutTimer.Dispose();
                try { ActivationLicenseProvider.TerminateProcess(ActivationLicenseProvider.GetCurrentProcess(), 1); }
                catch { }
            }
        }
        sealed class ExpirationDateTimer
        {
            internal static ExpirationDateTimer Instance;
            internal System.Threading.Timer CheckTimer;
            internal TriggerCounter counter;
            bool counted;
            LicenseRequest settings;
            LicenseData state;
            System.Type targetType;
            byte[] keyBytes = new byte[0]; byte[] ivBytes = new byte[0];
            public ExpirationDateTimer(LicenseRequest settings, LicenseData state, System.Type targetType, byte[] keyBytes, byte[] ivBytes)
            {
                this.settings = settings; this.state = state; this.targetType = targetType; this.keyBytes = keyBytes; this.ivBytes = ivBytes;
            }
            public void DisposeTimer()
            {
                if (CheckTimer != null) CheckTimer.Dispose();
                Instance = null;
            }
            internal void OnCheckTick(object arg)
            {
                string message;
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(ActivationLicenseProvider.SyncRoot, ref lockTaken);
                    if (( System.DateTime.Compare(System.DateTime.Now, state.LastRunDate) >= 0))
                    {
                        state.LastRunDate = System.DateTime.Now;
                        ActivationLicenseProvider.SaveLicense(ref state, targetType, true, null);
                    }
                    if ((state.LastRunDate >= settings.ExpirationDate))
                    {
                        if ((((counted == (false))) && (counter != null)))
                        {
                            counter.count++;
                            counted = true;
                        }
                        if ((((settings.UseTriggerThreshold) && (counter.threshold <= counter.count)) || ((!settings.UseTriggerThreshold) && (counter.count > 0))))
                        {
                            try
                            {
                                if (settings != null && settings.IsEvaluation)
                                {
                                    ApplicationEvents.Instance().WriteProductType(ValidationStatus.EvaluationExpired);
                                }
                                else
                                    ApplicationEvents.Instance().WriteProductType(ValidationStatus.Expired);
                                if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.HardDisk)
                                    ApplicationEvents.Instance().WriteTertiaryType(((ApplicationEvents.Instance().ReadEffectiveType())));
                                if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.ExternalAssembly)
                                    ApplicationEvents.Instance().WriteTertiaryType(((ApplicationEvents.Instance().ReadEffectiveType())));
                                CheckTimer.Dispose();
                                if (((settings.ShowExpirationDateMessage)))
                                {
                                    message = settings.ExpirationDateMessage;
                                    message = message.Replace(ActivationLicenseProvider.StorePaths.ExpirationDateToken, settings.ExpirationDate.ToString());
                                    message = message.Replace(ActivationLicenseProvider.StorePaths.CurrentDateToken, System.DateTime.Now.ToString());
                                    if ((settings.ExitOnExpiry))
                                    {
                                        if (ActivationLicenseProvider.ReminderEnabled) ActivationLicenseProvider.ExitTimer.TimeoutTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new ActivationLicenseProvider.ExitTimer().OnTimeout), null, ActivationLicenseProvider.ReminderDelay, 30000);
                                        try { ActivationLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); } catch { }
                                    }
                                    ActivationLicenseProvider.ShowMessage(message);
                                }
                                if (((settings.ExitOnExpiry)))
                                {
                                    try { ActivationLicenseProvider.TerminateProcess(ActivationLicenseProvider.GetCurrentProcess(), 1); }
                                    catch { }
                                    return;
                                }
                            }
                            catch { }
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(ActivationLicenseProvider.SyncRoot);
                    }
                }
            }
        }

        sealed class ExpirationDayTimer
        {
            internal static ExpirationDayTimer Instance;
            internal System.Threading.Timer CheckTimer;
            LicenseRequest settings;
            LicenseData state;
            internal TriggerCounter counter;
            bool counted;
            System.Type targetType;
            public void DisposeTimer()
            {
                if (CheckTimer != null) CheckTimer.Dispose();
                Instance = null;
            }
            byte[] keyBytes = new byte[0]; byte[] ivBytes = new byte[0];
            public ExpirationDayTimer(LicenseRequest settings, LicenseData state, System.Type targetType, byte[] keyBytes, byte[] ivBytes) { this.settings = settings; this.state = state; this.targetType = targetType; this.keyBytes = keyBytes; this.ivBytes = ivBytes; }
            internal void OnCheckTick(object arg)
            {
                int previousDays;
                System.DateTime today;
                int daysLeft;
                string message;
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(ActivationLicenseProvider.SyncRoot, ref lockTaken);
                    previousDays = state.DaysUsed;
                    if ((previousDays != (state.DaysUsed + System.Math.Abs(System.DateTime.Now.Subtract(state.LastDay).Days))))
                    {
                        if ((System.DateTime.Now.CompareTo(state.LastDay) > 0))
                            state.DaysUsed += System.Math.Abs(System.DateTime.Now.Subtract(state.LastDay).Days);
                        today = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day);
                        state.LastDay = today;
                        ApplicationEvents.Instance().ExpirationDays = state.DaysUsed;
                        ActivationLicenseProvider.SaveLicense(ref state, targetType, true, null);
                    }
                    if (((state.DaysUsed) > (settings.DayLimit)))
                    {
                        if (counted == (false))
                        {
                            counter.count++;
                            counted = true;
                        }
                        if (((settings.UseTriggerThreshold) && (counter.threshold <= counter.count)) || ((!settings.UseTriggerThreshold) && (counter.count > 0)))
                        {
                            try
                            {
                                if (settings != null && settings.IsEvaluation)
                                {
                                    ApplicationEvents.Instance().WriteProductType(ValidationStatus.EvaluationExpired);
                                }
                                else
                                    ApplicationEvents.Instance().WriteProductType(ValidationStatus.Expired);
                                if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.HardDisk)
                                    ApplicationEvents.Instance().WriteTertiaryType(((ApplicationEvents.Instance().ReadEffectiveType())));
                                if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.ExternalAssembly)
                                    ApplicationEvents.Instance().WriteTertiaryType(((ApplicationEvents.Instance().ReadEffectiveType())));
                                CheckTimer.Dispose();
                                if ((settings.ShowDayLimitMessage))
                                {
                                    daysLeft = (settings.DayLimit - state.DaysUsed);
                                    if ((daysLeft < 0))
                                        daysLeft = 0;
                                    message = settings.DayLimitMessage;
                                    message = message.Replace(ActivationLicenseProvider.StorePaths.DaysUsedToken, state.DaysUsed.ToString());
                                    message = message.Replace(ActivationLicenseProvider.StorePaths.DayLimitToken, settings.DayLimit.ToString());
                                    message = message.Replace(ActivationLicenseProvider.StorePaths.DaysLeftToken, daysLeft.ToString());
                                    if ((settings.ExitOnExpiry))
                                    {
                                        if (ActivationLicenseProvider.ReminderEnabled) ActivationLicenseProvider.ExitTimer.TimeoutTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new ActivationLicenseProvider.ExitTimer().OnTimeout), null, ActivationLicenseProvider.ReminderDelay, 30000);
                                        try { ActivationLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); } catch { }
                                    }
                                    ActivationLicenseProvider.ShowMessage(message);
                                }
                                if (((settings.ExitOnExpiry)))
                                {
                                    try { ActivationLicenseProvider.TerminateProcess(ActivationLicenseProvider.GetCurrentProcess(), 1); }
                                    catch { }
                                    return;
                                }
                            }
                            catch { }
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(ActivationLicenseProvider.SyncRoot);
                    }
                }
            }
        }
        sealed class UsageCountTimer
        {
            internal static UsageCountTimer Instance;
            internal System.Threading.Timer CheckTimer;
            LicenseRequest settings;
            LicenseData state;
            internal TriggerCounter counter;
            bool counted;
            System.Type targetType;
            public void DisposeTimer()
            {
                if (CheckTimer != null) CheckTimer.Dispose();
                Instance = null;
            }
            byte[] keyBytes = new byte[0]; byte[] ivBytes = new byte[0];
            public UsageCountTimer(LicenseRequest settings, LicenseData state, System.Type targetType, byte[] keyBytes, byte[] ivBytes) { this.settings = settings; this.state = state; this.targetType = targetType; this.keyBytes = keyBytes; this.ivBytes = ivBytes; }
            internal void OnUseTick(object arg)
            {
                int usesLeft;
                string message;
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(ActivationLicenseProvider.SyncRoot, ref lockTaken);
                    state.UseCount++;
                    ApplicationEvents.Instance().Executions = state.UseCount;
                    ActivationLicenseProvider.SaveLicense(ref state, targetType, true, null);
                    if ((state.UseCount >= settings.UseLimit))
                    {
                        if (counted == (false))
                        {
                            counter.count++;
                            counted = true;
                        }
                        if (((settings.UseTriggerThreshold) && (counter.threshold <= counter.count)) || ((!settings.UseTriggerThreshold) && (counter.count > 0)))
                        {
                            if (settings != null && settings.IsEvaluation)
                            {
                                ApplicationEvents.Instance().WriteProductType(ValidationStatus.EvaluationExpired);
                            }
                            else
                                ApplicationEvents.Instance().WriteProductType(ValidationStatus.Expired);
                            if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.HardDisk)
                                ApplicationEvents.Instance().WriteTertiaryType(((ApplicationEvents.Instance().ReadEffectiveType())));
                            if (ApplicationEvents.Instance().ReadStorageKind() == Storage.StorageKind.ExternalAssembly)
                                ApplicationEvents.Instance().WriteTertiaryType(((ApplicationEvents.Instance().ReadEffectiveType())));
                            CheckTimer.Dispose();
                            if ((settings.ShowUseLimitMessage))
                            {
                                usesLeft = (settings.UseLimit - state.UseCount);
                                if ((usesLeft < 0))
                                    usesLeft = 0;
                                message = settings.UseLimitMessage;
                                message = message.Replace(ActivationLicenseProvider.StorePaths.UsesToken, state.UseCount.ToString());
                                message = message.Replace(ActivationLicenseProvider.StorePaths.UseLimitToken, settings.UseLimit.ToString());
                                message = message.Replace(ActivationLicenseProvider.StorePaths.UsesLeftToken, usesLeft.ToString());
                                if ((settings.ExitOnExpiry))
                                {
                                    if (ActivationLicenseProvider.ReminderEnabled) ActivationLicenseProvider.ExitTimer.TimeoutTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new ActivationLicenseProvider.ExitTimer().OnTimeout), null, ActivationLicenseProvider.ReminderDelay, 30000);
                                    try { ActivationLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); } catch { }
                                }
                                ActivationLicenseProvider.ShowMessage(message);
                            }
                            if (((settings.ExitOnExpiry)))
                            {
                                try { ActivationLicenseProvider.TerminateProcess(ActivationLicenseProvider.GetCurrentProcess(), 1); }
                                catch { }
                            }
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(ActivationLicenseProvider.SyncRoot);
                    }
                }
            }
        }

        [System.ComponentModel.LicenseProviderAttribute(typeof(ActivationLicenseProvider))]
        private class LicenseValidator
        {
            void ValidateLicense() { System.ComponentModel.LicenseManager.Validate(System.Type.GetTypeFromHandle(ResourceTypeLocator.ResolveTypeHandle(33554474))); }
        }
        sealed class ProviderLicense : System.ComponentModel.License
        {
            object owner;
            string licenseKeyValue;
            public ProviderLicense(object owner, string licenseKey)
            {
                this.owner = owner;
                licenseKeyValue = licenseKey;
            }
            public override string LicenseKey
            {
                get
                {
                    return licenseKeyValue;
                }
            }
            public override void Dispose() { }
        }
        internal partial class CustomRsa : RSA
        {
            private const int KeyTypePublic = 0x01;
            private const int KeyTypePrivate = 0x02;
            internal static byte[] DefaultKeyBytes;
            internal int KeySizeBytes;
            internal BigNumber Modulus;
            internal BigNumber PublicExponent;
            internal BigNumber PrimeP;
            internal BigNumber PrimeQ;
            internal BigNumber CrtExponentP;
            internal BigNumber CrtExponentQ;
            internal BigNumber CrtCoefficient;
            internal BigNumber PrivateExponent;
            static CustomRsa()
            {
                // A placeholder modulus, drawn anew at each start: the vendor's public key is not part
                // of this build, so no key pair matches it and no licence verifies.
                DefaultKeyBytes = new byte[256];
                RandomNumberGenerator.Create().GetBytes(DefaultKeyBytes);
                DefaultKeyBytes[0] |= 0x80;
                DefaultKeyBytes[255] |= 0x01;
            }
            public CustomRsa() { KeySizeBytes = 256; }
            public override int KeySize { get { return KeySizeBytes * 8; } }
            // Mono's PKCS#1 check drops a signature's leading zero bytes before it calls this, so they
            // are put back to give the key's length.
            public override byte[] EncryptValue(byte[] rgb) { return PublicTransform(PadToLength(rgb, KeySizeBytes)); }
            internal static bool ReadParameter(System.Xml.XmlTextReader reader, string elementName, string name, ref BigNumber value)
            {
                if (elementName != name) return false;
                value = new BigNumber(System.Convert.FromBase64String(reader.ReadString()));
                return true;
            }
            internal static byte[] PadToLength(byte[] bytes, int length)
            {
                if (bytes.Length >= length) return bytes;
                byte[] padded = new byte[length];
                System.Array.Copy(bytes, 0, padded, length - bytes.Length, bytes.Length);
                return padded;
            }
            public CustomRsa(int keySizeBits) { KeySizeBytes = (keySizeBits / 8); }
            public override void FromXmlString(string xml)
            {
                System.IO.StringReader stringReader = new System.IO.StringReader(xml);
                System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(stringReader);
                Modulus = PublicExponent = PrimeP = PrimeQ = CrtExponentP = CrtExponentQ = CrtCoefficient = null;
                PrivateExponent = null;
                string elementName;
                bool reading = true;
                while (reading)
                {
                    switch (reader.MoveToContent())
                    {
                        case System.Xml.XmlNodeType.None:
                            reading = false;
                            break;
                        case System.Xml.XmlNodeType.Element:
                            elementName = reader.Name;
                            if (ReadParameter(reader, elementName, Utilities.GetString(1528), ref Modulus)) break;
                            if (ReadParameter(reader, elementName, Utilities.GetString(1532), ref PublicExponent)) break;
                            if (ReadParameter(reader, elementName, Utilities.GetString(1536), ref PrimeP)) break;
                            if (ReadParameter(reader, elementName, Utilities.GetString(1540), ref PrimeQ)) break;
                            if (ReadParameter(reader, elementName, Utilities.GetString(1544), ref CrtExponentP)) break;
                            if (ReadParameter(reader, elementName, Utilities.GetString(1548), ref CrtExponentQ)) break;
                            if (ReadParameter(reader, elementName, Utilities.GetString(1552), ref CrtCoefficient)) break;
                            if (ReadParameter(reader, elementName, Utilities.GetString(1120), ref PrivateExponent)) break;
                            reader.ReadString();
                            break;
                        case System.Xml.XmlNodeType.EndElement:
                            reader.ReadEndElement();
                            break;
                        default:
                            throw new System.ArgumentException();
                    }
                }
            }
            public override void ImportParameters(RSAParameters parameters)
            {
                Modulus = new BigNumber(parameters.Modulus);
                PublicExponent = new BigNumber(parameters.Exponent);
                PrimeP = !object.ReferenceEquals(parameters.P, null) ? new BigNumber(parameters.P) : null;
                PrimeQ = !object.ReferenceEquals(parameters.Q, null) ? new BigNumber(parameters.Q) : null;
                CrtExponentP = !object.ReferenceEquals(parameters.DP, null) ? new BigNumber(parameters.DP) : null;
                CrtExponentQ = !object.ReferenceEquals(parameters.DQ, null) ? new BigNumber(parameters.DQ) : null;
                CrtCoefficient = !object.ReferenceEquals(parameters.InverseQ, null) ? new BigNumber(parameters.InverseQ) : null;
                PrivateExponent = !object.ReferenceEquals(parameters.D, null) ? new BigNumber(parameters.D) : null;
            }
            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                RSAParameters parameters = default(RSAParameters);
                parameters.Modulus = Modulus.ToByteArray();
                parameters.Exponent = PublicExponent.ToByteArray();
                if (includePrivateParameters)
                {
                    parameters.P = PrimeP.ToByteArray();
                    parameters.Q = PrimeQ.ToByteArray();
                    parameters.DP = CrtExponentP.ToByteArray();
                    parameters.DQ = CrtExponentQ.ToByteArray();
                    parameters.InverseQ = CrtCoefficient.ToByteArray();
                    parameters.D = PrivateExponent.ToByteArray();
                }
                return parameters;
            }
            public byte[] PublicTransform(byte[] input)
            {
                if (input.Length != KeySizeBytes)
                    throw new System.ArgumentException(Utilities.GetString(1556));
                if (object.ReferenceEquals(Modulus, null))
                    throw new System.ArgumentException(Utilities.GetString(1560));
                BigNumber value = new BigNumber(input);
                if (value >= Modulus)
                    throw new System.ArgumentException(Utilities.GetString(1564));
                value = value.ModPow(PublicExponent, Modulus);
                byte[] result = value.ToByteArray();
                return PadToLength(result, KeySizeBytes);
            }
            public byte[] PrivateTransform(byte[] input)
            {
                if (input.Length != KeySizeBytes)
                    throw new System.ArgumentException(Utilities.GetString(1556));
                if (object.ReferenceEquals(PrivateExponent, null))
                    throw new System.ArgumentException(Utilities.GetString(1568));
                BigNumber value = new BigNumber(input);
                if (value >= Modulus)
                    throw new System.ArgumentException(Utilities.GetString(1564));
                value = value.ModPow(PrivateExponent, Modulus);
                byte[] result = value.ToByteArray();
                return PadToLength(result, KeySizeBytes);
            }
        }
    }
}
