/*
 * Gathers a stored licence record from the current user's registry, from files beside an assembly,
 * from lettered folders on the personal folder and on matching drives, and from the common
 * application data folder, keeping whichever candidate has the largest ob. GetLicense first calls
 * Refresh to fill the static key parts and product code, then compares the record's key with
 * machine-derived keys and, when the request names a server, sends a nonce-bearing byte message
 * before accepting. On acceptance it writes flags to the licence context and starts limit timers,
 * plus a clock check for evaluation requests that ends the process. Refusals go through
 * HandleError or HandleRejection, which may show a message, disable the main window and terminate.
 * Each instance carries xorshift state, and ir draws from one shared static instance.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using Storage;

namespace Licensing
{
	internal partial class ActivationLicenseProvider
	{
		/// <summary>
		/// Fills the buffer from the xorshift state four bytes per step, low byte first. It works
		/// on local copies and writes them back at the end, so the fields advance once per started
		/// group of four, just as NextUInt would. A 6-byte buffer takes one full step for bytes 0–3
		/// and a second step whose low two bytes fill 4 and 5. The state advances twice, and the
		/// top two bytes of the second output are dropped.
		/// </summary>
		internal void FillRandomBytes(byte[] buffer)
		{
			int index = 0;
			uint state0 = randomState0;
			uint state1 = randomState1;
			uint state2 = randomState2;
			uint state3 = randomState3;
			int length = buffer.Length;
			// Runs only while at least four bytes remain. For lengths 0 to 3, length - 3 is at
			// most index, so the loop is skipped and only the tail branch below can write.
			while (index < length - 3)
			{
				// One xorshift step: t = x ^ (x << 11), the four words shift down, and the new
				// last word is w ^ (w >> 19) ^ t ^ (t >> 8).
				uint mixed = state0 ^ (state0 << 11);
				state0 = state1;
				state1 = state2;
				state2 = state3;
				state3 ^= (state3 >> 19) ^ (mixed ^ (mixed >> 8));
				buffer[index++] = (byte)state3;
				buffer[index++] = (byte)(state3 >> 8);
				buffer[index++] = (byte)(state3 >> 16);
				buffer[index++] = (byte)(state3 >> 24);
			}
			// Handles a 1–3 byte tail with one more step, writing only as many low-order bytes as
			// fit.
			if (index < buffer.Length)
			{
				uint mixed = state0 ^ (state0 << 11);
				state0 = state1;
				state1 = state2;
				state2 = state3;
				state3 ^= (state3 >> 19) ^ (mixed ^ (mixed >> 8));
				buffer[index++] = (byte)state3;
				if (index < buffer.Length)
				{
					buffer[index++] = (byte)(state3 >> 8);
					if (index < buffer.Length)
					{
						buffer[index++] = (byte)(state3 >> 16);
						if (index < buffer.Length)
						{
							buffer[index] = (byte)(state3 >> 24);
						}
					}
				}
			}
			// Writing the locals back means the next call, or NextUInt, NextInt or NextBit,
			// continues the same sequence.
			randomState0 = state0;
			randomState1 = state1;
			randomState2 = state2;
			randomState3 = state3;
		}

		/// <summary>
		/// Advances the shared state by one step and returns the new last word unchanged.
		/// </summary>
		internal uint NextUInt()
		{
			uint mixed = randomState0 ^ (randomState0 << 11);
			randomState0 = randomState1;
			randomState1 = randomState2;
			randomState2 = randomState3;
			return randomState3 = (randomState3 ^ (randomState3 >> 19) ^ (mixed ^ (mixed >> 8)));
		}

		/// <summary>
		/// Same step as NextUInt, with bit 31 cleared so the result lies in 0..int.MaxValue. For
		/// example, an output of 0x80000005 returns 5.
		/// </summary>
		internal int NextInt()
		{
			uint mixed = randomState0 ^ (randomState0 << 11);
			randomState0 = randomState1;
			randomState1 = randomState2;
			randomState2 = randomState3;
			return int.MaxValue & (int)(randomState3 = (randomState3 ^ (randomState3 >> 19) ^ (mixed ^ (mixed >> 8))));
		}

		/// <summary>
		/// Hands out the 32 bits of one output word from bit 31 down to bit 0, and draws a new word
		/// only when the mask has reached 1. Because randomMask starts at 1, the first call draws.
		/// The result is true when the selected bit is zero.
		/// </summary>
		internal bool NextBit()
		{
			if (randomMask == 1U)
			{
				uint mixed = randomState0 ^ (randomState0 << 11);
				randomState0 = randomState1;
				randomState1 = randomState2;
				randomState2 = randomState3;
				randomOutput = (randomState3 = (randomState3 ^ (randomState3 >> 19) ^ (mixed ^ (mixed >> 8))));
				randomMask = 2147483648U;
				return (randomOutput & randomMask) == 0U;
			}
			// Shifting the mask before testing walks bits 30..0 after the draw tested bit 31. When
			// bit 0 has been tested the mask is 1 again, so the next call draws.
			return (randomOutput & (randomMask >>= 1)) == 0U;
		}

		/// <summary>
		/// Elapsed handler on the 5000 ms clockTimer that GetLicense starts for evaluation
		/// requests. File times count 100-ns ticks, so 10000000 is one second. The process is ended
		/// when the wall clock shows less than a second between ticks that are five seconds apart,
		/// for example after the clock is set back about five seconds.
		/// </summary>
		private static void CheckClockTamper(object sender, ElapsedEventArgs args)
		{
			if (Math.Abs(DateTime.Now.ToFileTimeUtc() - lastCheck.ToFileTimeUtc()) < 10000000L)
			{
				TerminateProcess(GetCurrentProcess(), 1);
			}
			// Each tick is compared with the previous tick, not with the start time.
			lastCheck = DateTime.Now;
		}

		/// <summary>
		/// Returns false instead of throwing when either range runs past its array. ValidateOffline
		/// compares the 8 nonce bytes with body[1..8], so a body shorter than 9 bytes fails here.
		/// </summary>
		private static bool BytesEqualAt(byte[] first, byte[] second, int firstOffset, int secondOffset, int count)
		{
			if (firstOffset + count > first.Length || secondOffset + count > second.Length)
			{
				return false;
			}
			for (int i = 0; i < count; i++)
			{
				if (first[firstOffset + i] != second[secondOffset + i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Shows the request's rk text only when qy is set, and ends the process whenever qo is
		/// set, after the modal message box has been dismissed. With qo set, the main window is
		/// disabled before the box appears, and the optional ExitTimer starts first.
		/// </summary>
		private static void HandleError(LicenseRequest request)
		{
			if (request.qy)
			{
				string message = request.rk;
				if (request.qo)
				{
					if (ReminderEnabled)
					{
						// First fires after ReminderDelay and then every 30000 ms, while the modal
						// box below blocks this thread.
						ExitTimer.TimeoutTimer = new System.Threading.Timer(new TimerCallback(new ExitTimer().OnTimeout), null, ReminderDelay, 30000);
					}
					try
					{
						EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
					}
					catch (Exception ex)
					{
					}
				}
				// MessageBox is modal, so the termination below waits until the user closes it.
				ShowMessage(message);
			}
			if (request.qo)
			{
				try
				{
					// Exceptions are swallowed; if termination fails, the method simply returns.
					TerminateProcess(GetCurrentProcess(), 1);
				}
				catch (Exception ex2)
				{
				}
			}
		}

		/// <summary>
		/// Mirrors HandleError but is gated by ra and shows rm. The validators use this path when
		/// the server's reply marks a rejection, keeping it apart from transport or format errors.
		/// </summary>
		private static void HandleRejection(LicenseRequest request)
		{
			if (request.ra)
			{
				string message = request.rm;
				if (request.qo)
				{
					if (ReminderEnabled)
					{
						ExitTimer.TimeoutTimer = new System.Threading.Timer(new TimerCallback(new ExitTimer().OnTimeout), null, ReminderDelay, 30000);
					}
					try
					{
						EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
					}
					catch (Exception ex)
					{
					}
				}
				ShowMessage(message);
			}
			if (request.qo)
			{
				try
				{
					TerminateProcess(GetCurrentProcess(), 1);
				}
				catch (Exception ex2)
				{
				}
			}
		}

		/// <summary>
		/// Sends the request to the pa validator and accepts only a reply that decrypts with key
		/// and iv, passes IsValidResponse, has body[0] == 0 and echoes this call's nonce. A first
		/// reply byte of 1, or a nonzero body[0], yields Rejected; anything else that fails,
		/// including any exception, yields Invalid. Unless silent is set, the matching handler
		/// runs.
		/// </summary>
		internal static bool ValidateOffline(byte[] key, byte[] iv, byte[] payload, LicenseRequest serverRequest, LicenseRequest clientRequest, ref ValidationStatus status, bool silent)
		{
			try
			{
				// A fresh 8-byte random nonce per call lets the reply be tied to this request
				// through the echo check below.
				RandomNumberGenerator random = RandomNumberGenerator.Create();
				byte[] nonce = new byte[8];
				random.GetBytes(nonce);
				ulong nonceValue = BitConverter.ToUInt64(nonce, 0);
				// The machine key defaults to ks output with all groups on and the kept suffix. A
				// non-empty productCode from kn replaces it, unless it equals the GetString(748)
				// marker.
				byte[] machineKey = Encoding.Unicode.GetBytes(ks(true, true, true, true, true, true, true));
				string storedMachineKey = kn();
				if (storedMachineKey != null && storedMachineKey.Length > 0 && storedMachineKey != Utilities.GetString(748))
				{
					machineKey = Encoding.Unicode.GetBytes(storedMachineKey);
				}
				byte[] lengthBytes = BitConverter.GetBytes(payload.Length);
				// Layout: byte 0 is 0, bytes 1–8 hold the nonce, byte 9 the machine key length,
				// bytes 10–13 the payload length in BitConverter order, then the key, then the
				// payload. With a 58-byte key and a 100-byte payload this is 172 bytes, the key at
				// 14..71 and the payload at 72..171.
				byte[] message = new byte[14 + machineKey.Length + payload.Length];
				message[0] = 0;
				Array.Copy(nonce, 0, message, 1, 8);
				// Convert.ToByte throws for a key over 255 bytes; the catch below turns that into
				// Invalid.
				message[9] = Convert.ToByte(machineKey.Length);
				Array.Copy(lengthBytes, 0, message, 10, 4);
				Array.Copy(machineKey, 0, message, 14, machineKey.Length);
				Array.Copy(payload, 0, message, 14 + machineKey.Length, payload.Length);
				RemoteValidator validator = new RemoteValidator(serverRequest.pa);
				byte[] reply = validator.Send(message);
				// A leading 1 is read as a rejection before any decryption is attempted.
				if (reply != null && reply.Length > 0 && reply[0] == 1)
				{
					status = ValidationStatus.Rejected;
					if (!silent)
					{
						HandleRejection(clientRequest);
					}
					return false;
				}
				if (reply == null || reply.Length == 0)
				{
					status = ValidationStatus.Invalid;
					if (!silent)
					{
						HandleError(clientRequest);
					}
					return false;
				}
				byte[] decrypted = new byte[0];
				// The whole reply is decrypted in CBC mode. A wrong length or bad padding throws
				// at FlushFinalBlock and ends in the catch as Invalid.
				SymmetricAlgorithm symmetricAlgorithm = Utilities.CreateCipher();
				symmetricAlgorithm.Mode = CipherMode.CBC;
				ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(key, iv);
				MemoryStream memoryStream = new MemoryStream();
				CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
				cryptoStream.Write(reply, 0, reply.Length);
				cryptoStream.FlushFinalBlock();
				decrypted = memoryStream.ToArray();
				memoryStream.Close();
				cryptoStream.Close();
				if (LicenseRequest.IsValidResponse(decrypted))
				{
					MemoryStream replyStream = new MemoryStream(decrypted);
					BinaryReader binaryReader = new BinaryReader(replyStream);
					replyStream.Position = 0L;
					// The decrypted reply is an Int32 signature length, the signature, and then
					// everything else as the body.
					byte[] signature = binaryReader.ReadBytes(binaryReader.ReadInt32());
					byte[] body = binaryReader.ReadBytes((int)(replyStream.Length - 4L - (long)signature.Length));
					binaryReader.Close();
					if (body.Length > 0 && body[0] == 0)
					{
						if (BytesEqualAt(nonce, body, 0, 1, 8))
						{
							// Body layout after the status byte and echoed nonce: a 16-byte GUID
							// at 9..24, an Int32 at 25 and the heartbeat interval in seconds at
							// 29. A body shorter than 33 bytes throws here and becomes Invalid.
							byte[] idBytes = new byte[16];
							Array.Copy(body, 9, idBytes, 0, 16);
							Guid licenseId = new Guid(idBytes);
							int leaseValue = BitConverter.ToInt32(body, 25);
							int intervalSeconds = BitConverter.ToInt32(body, 29);
							// Releases the earlier heartbeat's timer before the static reference
							// is overwritten.
							if (LeaseHeartbeat.Instance != null)
							{
								LeaseHeartbeat.Instance.ReleaseTimer();
							}
							LeaseHeartbeat.Instance = new LeaseHeartbeat(nonceValue, machineKey, licenseId, leaseValue, serverRequest.pa, intervalSeconds, clientRequest);
							// The interval in seconds is converted to milliseconds for both the
							// first delay and the period. An interval of 0 makes the timer fire
							// once, right away.
							LeaseHeartbeat.Instance.HeartbeatTimer = new System.Threading.Timer(new TimerCallback(LeaseHeartbeat.Instance.OnHeartbeatTick), null, intervalSeconds * 1000, intervalSeconds * 1000);
							return true;
						}
						status = ValidationStatus.Invalid;
						if (!silent)
						{
							HandleError(clientRequest);
						}
						return false;
					}
					else
					{
						status = ValidationStatus.Rejected;
						if (!silent)
						{
							HandleRejection(clientRequest);
						}
						return false;
					}
				}
				else
				{
					status = ValidationStatus.Invalid;
					if (!silent)
					{
						HandleError(clientRequest);
					}
					return false;
				}
			}
			catch (Exception ex)
			{
				status = ValidationStatus.Invalid;
				if (!silent)
				{
					HandleError(clientRequest);
				}
				return false;
			}
		}

		/// <summary>
		/// ProcessExit handler, added once by ValidateOnline, that tells every registered
		/// ChannelSession to notify with true. Errors are ignored because the process is already
		/// shutting down.
		/// </summary>
		private static void OnProcessExit(object sender, EventArgs args)
		{
			try
			{
				ChannelSession.NotifyAllSessions(true);
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Online counterpart of ValidateOffline. It sends the nonce, machine key and machine name
		/// over a NetTcp channel to the pb address and registers a ChannelSession with a heartbeat
		/// timer on success. The reply is parsed as received, with no decryption step, and the same
		/// checks and status rules apply. sessionKey stays empty unless the call succeeds.
		/// </summary>
		internal static bool ValidateOnline(byte[] key, byte[] iv, LicenseRequest serverRequest, LicenseRequest clientRequest, ref ValidationStatus status, bool silent, bool replaceSessions, out string sessionKey, SecurityMode securityMode, NetworkCredential credential)
		{
			sessionKey = "";
			try
			{
				// exitHooked ensures OnProcessExit is subscribed only once, however many times
				// this runs.
				if (!exitHooked)
				{
					exitHooked = true;
					AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
				}
				RandomNumberGenerator random = RandomNumberGenerator.Create();
				byte[] nonce = new byte[8];
				random.GetBytes(nonce);
				ulong nonceValue = BitConverter.ToUInt64(nonce, 0);
				byte[] machineKey = Encoding.Unicode.GetBytes(ks(true, true, true, true, true, true, true));
				string storedMachineKey = kn();
				if (storedMachineKey != null && storedMachineKey.Length > 0 && storedMachineKey != Utilities.GetString(748))
				{
					machineKey = Encoding.Unicode.GetBytes(storedMachineKey);
				}
				byte[] machineName = Encoding.Unicode.GetBytes(Environment.MachineName);
				// Layout: byte 0 is 0, bytes 1–8 hold the nonce, byte 9 the key length, then the
				// key, one length byte, then the UTF-16 machine name. A 58-byte key and the name
				// PC01 (8 bytes) give 77 bytes, with the name's length at 68 and the name at
				// 69..76.
				byte[] message = new byte[11 + machineKey.Length + machineName.Length];
				message[0] = 0;
				Array.Copy(nonce, 0, message, 1, 8);
				message[9] = Convert.ToByte(machineKey.Length);
				Array.Copy(machineKey, 0, message, 10, machineKey.Length);
				message[10 + machineKey.Length] = Convert.ToByte(machineName.Length);
				Array.Copy(machineName, 0, message, 11 + machineKey.Length, machineName.Length);
				EndpointAddress endpointAddress = new EndpointAddress(new Uri(serverRequest.pb));
				// The security mode and optional Windows credential come from the caller;
				// GetLicense passes SecurityMode.None and null.
				NetTcpBinding netTcpBinding = new NetTcpBinding(securityMode);
				netTcpBinding.MaxConnections = 4500;
				ChannelFactory<ILicenseService> channelFactory = new ChannelFactory<ILicenseService>(netTcpBinding, endpointAddress);
				if (credential != null)
				{
					channelFactory.Credentials.Windows.ClientCredential = credential;
				}
				ILicenseService service = channelFactory.CreateChannel();
				byte[] reply = service.ProcessLicenseBlob(message);
				if (reply != null && reply.Length > 0 && reply[0] == 1)
				{
					status = ValidationStatus.Rejected;
					if (!silent)
					{
						HandleRejection(clientRequest);
					}
					return false;
				}
				if (reply == null || reply.Length == 0)
				{
					status = ValidationStatus.Invalid;
					if (!silent)
					{
						HandleError(clientRequest);
					}
					return false;
				}
				byte[] signedReply = reply;
				if (LicenseRequest.IsValidResponse(signedReply))
				{
					MemoryStream memoryStream = new MemoryStream(signedReply);
					BinaryReader binaryReader = new BinaryReader(memoryStream);
					memoryStream.Position = 0L;
					byte[] signature = binaryReader.ReadBytes(binaryReader.ReadInt32());
					byte[] body = binaryReader.ReadBytes((int)(memoryStream.Length - 4L - (long)signature.Length));
					binaryReader.Close();
					if (body.Length > 0 && body[0] == 0)
					{
						if (BytesEqualAt(nonce, body, 0, 1, 8))
						{
							byte[] idBytes = new byte[16];
							Array.Copy(body, 9, idBytes, 0, 16);
							Guid licenseId = new Guid(idBytes);
							int leaseValue = BitConverter.ToInt32(body, 25);
							int intervalSeconds = BitConverter.ToInt32(body, 29);
							// GetLicense passes true, so the timers of earlier sessions are
							// disposed before the new session is registered.
							if (replaceSessions)
							{
								ChannelSession.DisposeAllTimers();
							}
							// The session keeps the open channel and its factory.
							ChannelSession session = new ChannelSession(nonceValue, machineKey, licenseId, leaseValue, serverRequest.pb, intervalSeconds, clientRequest, service, channelFactory);
							session.EndpointUrl = serverRequest.pb;
							// The session gets its own binding with the same security mode and
							// connection limit as the one used for this call.
							session.Binding = new NetTcpBinding(securityMode);
							session.Binding.MaxConnections = 4500;
							session.ClientCredential = credential;
							ChannelSession.RegisterSession(session.SessionKey, session);
							// Each session's timer calls SendHeartbeat every intervalSeconds.
							session.IdleTimer = new System.Threading.Timer(new TimerCallback(session.SendHeartbeat), null, intervalSeconds * 1000, intervalSeconds * 1000);
							sessionKey = session.SessionKey;
							return true;
						}
						status = ValidationStatus.Invalid;
						if (!silent)
						{
							HandleError(clientRequest);
						}
						return false;
					}
					else
					{
						status = ValidationStatus.Rejected;
						if (!silent)
						{
							HandleRejection(clientRequest);
						}
						return false;
					}
				}
				else
				{
					status = ValidationStatus.Invalid;
					if (!silent)
					{
						HandleError(clientRequest);
					}
					return false;
				}
			}
			catch (Exception ex)
			{
				status = ValidationStatus.Invalid;
				if (!silent)
				{
					HandleError(clientRequest);
				}
				return false;
			}
		}

		/// <summary>
		/// Background worker entry that forces a full Refresh.
		/// </summary>
		private static void OnBackgroundWork(object sender, DoWorkEventArgs args)
		{
			Refresh(true);
		}

		/// <summary>
		/// Loads or rebuilds the three key parts and productCode. Without force it runs only once,
		/// and initialized is set before the work, so a failed first run still counts. A forced run
		/// always recomputes and saves, and never starts the shutdown timer.
		/// </summary>
		internal static void Refresh(bool force)
		{
			if (!initialized || force)
			{
				initialized = true;
				string storeName = "";
				bool loaded = false;
				LicenseData license = null;
				try
				{
					// storeName is the fixed name ku returns; it is used both for reading and for
					// the SaveLicense below.
					storeName = ku(false);
					ReadRegistryLicense(ref license, null, storeName);
					ReadAssemblyLicense(ref license, Type.GetTypeFromHandle(ResourceTypeLocator.ResolveTypeHandle(33554474)), storeName);
					ReadLicenseFile(ref license, null, storeName);
					if (!force && license != null && license.og != null && license.og.Length > 0)
					{
						// og must split on backslashes into at least three non-empty parts. Fewer
						// parts throw IndexOutOfRangeException into the empty catch, leaving
						// loaded false so the parts are recomputed below.
						string[] parts = license.og.Split(new char[]
						{
							'\\'
						}, StringSplitOptions.RemoveEmptyEntries);
						keyPrefix = parts[0].Trim();
						keyMiddle = parts[1].Trim();
						keySuffix = parts[2].Trim();
						// oh is Base64 of UTF-16 text; decoding it back gives the product code.
						productCode = Encoding.Unicode.GetString(Convert.FromBase64String(license.oh));
						loaded = true;
					}
				}
				catch (Exception ex)
				{
				}
				// When a draw from the shared generator equals this constant, loaded is also
				// cleared and the parts are recomputed.
				if (ir() == 1718264361)
				{
					loaded = false;
				}
				if (!loaded)
				{
					// Recomputed parts come from machine properties, with all six groups on and
					// stored false, under versions 1, 2 and 3.
					keyPrefix = km(true, true, true, true, true, true, false);
					keyMiddle = kq(true, true, true, true, true, true, false);
					keySuffix = ks(true, true, true, true, true, true, false);
					// Precedence is overrideKey, then configuredKey, then fallbackKey. When all
					// are empty, productCode keeps its previous value.
					if (overrideKey != null && overrideKey.Length > 0)
					{
						productCode = overrideKey;
					}
					else
					{
						if (configuredKey != null && configuredKey.Length > 0)
						{
							productCode = configuredKey;
						}
						else
						{
							if (fallbackKey != null && fallbackKey.Length > 0)
							{
								productCode = fallbackKey;
							}
						}
					}
					if (license == null)
					{
						license = new LicenseData();
					}
					// The parts are joined with the GetString(172) separator, the same one
					// ReadRegistryLicense appends to key names.
					license.og = string.Concat(keyPrefix, Utilities.GetString(172), keyMiddle, Utilities.GetString(172), keySuffix);
					license.oh = Convert.ToBase64String(Encoding.Unicode.GetBytes(productCode));
					SaveLicense(ref license, Type.GetTypeFromHandle(ResourceTypeLocator.ResolveTypeHandle(33554474)), false, storeName);
				}
				bool lockTaken = false;
				try
				{
					Monitor.Enter(syncLock, ref lockTaken);
					// The shutdown check starts only from an unforced run that loaded stored
					// parts. Later unforced calls skip this whole body, so if the first run
					// recomputed, no timer starts here.
					if (!force)
					{
						if (loaded && !timerStarted)
						{
							timerStarted = true;
							// Fires every 500 ms. StopMonitoring is hooked to
							// ApplicationEvents.YJm at the same time.
							ShutdownTimerGuard.ShutdownTimer = new System.Threading.Timer(new TimerCallback(ShutdownTimerGuard.OnShutdownCheck), null, 500, 500);
							ApplicationEvents.YJm += new ApplicationEvents.ExitHandler(StopMonitoring);
						}
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(syncLock);
					}
				}
			}
		}

		/// <summary>
		/// Runs once, guarded by exitHandled, and unsubscribes itself. A new delegate to the same
		/// static method compares equal, so the removal matches the earlier subscription.
		/// </summary>
		private static void StopMonitoring()
		{
			if (!exitHandled)
			{
				exitHandled = true;
				try
				{
					ApplicationEvents.YJm -= new ApplicationEvents.ExitHandler(StopMonitoring);
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// Counts the flagged groups of the 29-character key pu that differ from ks's expected key.
		/// While the count exceeds pw, it retries against kq, then km, and finally allows an exact
		/// match with kn. It returns tolerance minus mismatches &gt;= 0. The segment outs reflect
		/// only the ks comparison and ignore the flags.
		/// </summary>
		internal static bool MatchesKey(int tolerance, LicenseRequest request, ref bool segment2Matches, ref bool segment3Matches, ref bool segment4Matches, ref bool segment5Matches, ref bool segment1Matches, ref bool segment6Matches)
		{
			segment2Matches = false;
			segment3Matches = false;
			segment4Matches = false;
			segment5Matches = false;
			segment1Matches = false;
			segment6Matches = false;
			string expected = ks(request.pf, request.pg, request.pn, request.pe, request.ph, request.pi, true);
			// MachineKey always returns six four-character groups with five dashes, so ks output
			// has 29 characters.
			if (expected.Length == 29)
			{
				int mismatches = 0;
				// Group offsets 0, 5, 10, 15, 20 and 25 follow MachineKey's order ph, pf, pg, pn,
				// pe, pi.
				if (request.ph && request.pu.Substring(0, 4) != expected.Substring(0, 4))
				{
					mismatches++;
				}
				if (request.pu.Substring(0, 4) == expected.Substring(0, 4))
				{
					segment1Matches = true;
				}
				if (request.pf && request.pu.Substring(5, 4) != expected.Substring(5, 4))
				{
					mismatches++;
				}
				if (request.pu.Substring(5, 4) == expected.Substring(5, 4))
				{
					segment2Matches = true;
				}
				// The pg group uses the first network adapter in ks, but ln accepts a version-3
				// hash of any adapter. A key made on a machine whose adapters enumerate in another
				// order still matches.
				if (request.pg && request.pu.Substring(10, 4) != expected.Substring(10, 4) && !ln(request.pu.Substring(10, 4)))
				{
					mismatches++;
				}
				if (request.pu.Substring(10, 4) == expected.Substring(10, 4))
				{
					segment3Matches = true;
				}
				else
				{
					if (ln(request.pu.Substring(10, 4)))
					{
						segment3Matches = true;
					}
				}
				if (request.pn && request.pu.Substring(15, 4) != expected.Substring(15, 4))
				{
					mismatches++;
				}
				if (request.pu.Substring(15, 4) == expected.Substring(15, 4))
				{
					segment4Matches = true;
				}
				// The same leniency applies to the pe group, through lv over every fixed drive.
				if (request.pe && request.pu.Substring(20, 4) != expected.Substring(20, 4) && !lv(request.pu.Substring(20, 4)))
				{
					mismatches++;
				}
				if (request.pu.Substring(20, 4) == expected.Substring(20, 4))
				{
					segment5Matches = true;
				}
				else
				{
					if (lv(request.pu.Substring(20, 4)))
					{
						segment5Matches = true;
					}
				}
				if (request.pi && request.pu.Substring(25, 4) != expected.Substring(25, 4))
				{
					mismatches++;
				}
				if (request.pu.Substring(25, 4) == expected.Substring(25, 4))
				{
					segment6Matches = true;
				}
				// For example, with pw = 1 and only the group at 15 differing, 1 - 1 = 0 and no
				// retry happens. Two differing groups go on to the kq comparison.
				if (request.pw - mismatches < 0)
				{
					// The retries compare groups exactly, without the ln and lv leniency.
					expected = kq(request.pf, request.pg, request.pn, request.pe, request.ph, request.pi, true);
					if (expected.Length == 29)
					{
						mismatches = 0;
						if (request.ph && request.pu.Substring(0, 4) != expected.Substring(0, 4))
						{
							mismatches++;
						}
						if (request.pf && request.pu.Substring(5, 4) != expected.Substring(5, 4))
						{
							mismatches++;
						}
						if (request.pg && request.pu.Substring(10, 4) != expected.Substring(10, 4))
						{
							mismatches++;
						}
						if (request.pn && request.pu.Substring(15, 4) != expected.Substring(15, 4))
						{
							mismatches++;
						}
						if (request.pe && request.pu.Substring(20, 4) != expected.Substring(20, 4))
						{
							mismatches++;
						}
						if (request.pi && request.pu.Substring(25, 4) != expected.Substring(25, 4))
						{
							mismatches++;
						}
					}
					if (request.pw - mismatches < 0)
					{
						expected = km(request.pf, request.pg, request.pn, request.pe, request.ph, request.pi, true);
						if (expected.Length == 29)
						{
							mismatches = 0;
							if (request.ph && request.pu.Substring(0, 4) != expected.Substring(0, 4))
							{
								mismatches++;
							}
							if (request.pf && request.pu.Substring(5, 4) != expected.Substring(5, 4))
							{
								mismatches++;
							}
							if (request.pg && request.pu.Substring(10, 4) != expected.Substring(10, 4))
							{
								mismatches++;
							}
							if (request.pn && request.pu.Substring(15, 4) != expected.Substring(15, 4))
							{
								mismatches++;
							}
							if (request.pe && request.pu.Substring(20, 4) != expected.Substring(20, 4))
							{
								mismatches++;
							}
							if (request.pi && request.pu.Substring(25, 4) != expected.Substring(25, 4))
							{
								mismatches++;
							}
						}
						if (request.pw - mismatches < 0)
						{
							// Last resort: the product code from kn, compared with the whole key.
							expected = kn();
							// The stored key counts only on an exact full match that is not the
							// GetString(748) marker.
							if (request.pu == expected && expected != Utilities.GetString(748))
							{
								mismatches = 0;
							}
						}
					}
				}
				// GetLicense passes pw as tolerance too, so the final test matches the retry
				// condition.
				return tolerance - mismatches >= 0;
			}
			return false;
		}

		/// <summary>
		/// Reads the alternate name first. A later candidate replaces an earlier one only on a
		/// strictly larger ob, so the alternate wins ties.
		/// </summary>
		internal static void ReadLicense(ref LicenseData license, string registryPath, bool includeAlternate)
		{
			if (includeAlternate)
			{
				ReadRegistryLicense(ref license, registryPath, AlternateLicenseName);
			}
			ReadRegistryLicense(ref license, registryPath, DefaultLicenseName);
		}

		/// <summary>
		/// Opens the name's key plus the GetString(172) separator under the current user,
		/// read-only. With no registryPath it tries StorePaths.mg, then mj. The GetString(752)
		/// value is decoded by oj with SecretKey and SecretIv. Any failure leaves license
		/// unchanged.
		/// </summary>
		internal static void ReadRegistryLicense(ref LicenseData license, string registryPath, string name)
		{
			try
			{
				string primaryPath = StorePaths.mg;
				string secondaryPath = StorePaths.mj;
				string keyName = name + Utilities.GetString(172);
				RegistryKey root = null;
				root = Registry.CurrentUser;
				RegistryKey registryKey = null;
				if (registryPath == null)
				{
					registryKey = root.OpenSubKey(primaryPath + keyName, false);
					if (registryKey == null)
					{
						registryKey = root.OpenSubKey(secondaryPath + keyName, false);
					}
				}
				else
				{
					registryKey = root.OpenSubKey(registryPath + keyName, false);
				}
				if (registryKey != null)
				{
					LicenseData candidate = new LicenseData();
					candidate.oj((string)registryKey.GetValue(Utilities.GetString(752)), SecretKey, SecretIv);
					// The first candidate found is taken; later ones replace it only when their ob
					// is strictly larger. The same rule holds in every reader below.
					if (license == null)
					{
						license = candidate;
					}
					if (candidate.ob > license.ob)
					{
						license = candidate;
					}
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Looks for the file beside the location eu gives for anchorType's assembly, then scans
		/// the personal folder and every ready drive whose format and type match the GetString(756)
		/// and GetString(760) texts.
		/// </summary>
		internal static void ReadAssemblyLicense(ref LicenseData license, Type anchorType, string name)
		{
			string fileName = DefaultLicenseName;
			if (name != null && name.Length > 0)
			{
				fileName = name;
			}
			try
			{
				if (Utilities.eu(anchorType.Assembly).ToString().Length > 0 && File.Exists(Utilities.eu(anchorType.Assembly).ToString()))
				{
					LicenseData candidate = new LicenseData();
					string content = kx(Path.GetDirectoryName(Utilities.eu(anchorType.Assembly).ToString()), fileName);
					if (content != null && content.Length > 0)
					{
						candidate.oj(content, SecretKey, SecretIv);
						if (license == null)
						{
							license = candidate;
						}
						if (candidate.ob > license.ob)
						{
							license = candidate;
						}
					}
				}
			}
			catch (Exception ex)
			{
			}
			try
			{
				// Derives the scan's starting letter from the file name's first byte. Values above
				// 26 keep their low four bits, and 64 is added. L (76) gives 12 + 64 = 76, so the
				// scan begins at M. Uppercase A to O map to themselves.
				int startLetter = Encoding.UTF8.GetBytes(fileName)[0];
				startLetter &= 255;
				if (startLetter > 26)
				{
					startLetter &= 15;
				}
				startLetter += 64;
				ScanDirectoryLicense(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName, startLetter, ref license);
				DriveInfo[] drives = DriveInfo.GetDrives();
				foreach (DriveInfo driveInfo in drives)
				{
					try
					{
						if (driveInfo.IsReady && driveInfo.DriveFormat == Utilities.GetString(756) && driveInfo.DriveType.ToString().ToUpper() == Utilities.GetString(760))
						{
							ScanDirectoryLicense(driveInfo.Name, fileName, startLetter, ref license);
						}
					}
					catch (Exception ex2)
					{
					}
				}
			}
			catch (Exception ex3)
			{
			}
		}

		/// <summary>
		/// Tries up to 26 letters, starting after startLetter and wrapping from Z to A; from 76 it
		/// visits M..Z and then A..L. It reads only the first folder matching the letter plus the
		/// GetString(764) pattern, and stops at the first letter with any match, even when the file
		/// is missing or unreadable.
		/// </summary>
		private static void ScanDirectoryLicense(string root, string fileName, int startLetter, ref LicenseData license)
		{
			try
			{
				byte letter = (byte)startLetter;
				for (int i = 0; i < 26; i++)
				{
					letter += 1;
					if (letter > 90)
					{
						letter = 65;
					}
					string[] directories = Directory.GetDirectories(root, Encoding.ASCII.GetString(new byte[]
					{
						letter
					}) + Utilities.GetString(764));
					if (directories != null && directories.Length > 0)
					{
						try
						{
							LicenseData candidate = new LicenseData();
							string content = kx(directories[0], fileName);
							if (content != null && content.Length > 0)
							{
								candidate.oj(content, SecretKey, SecretIv);
								if (license == null)
								{
									license = candidate;
								}
								if (candidate.ob > license.ob)
								{
									license = candidate;
								}
							}
							break;
						}
						catch (Exception ex)
						{
							break;
						}
					}
				}
			}
			catch (Exception ex2)
			{
			}
		}

		/// <summary>
		/// Default before alternate, the reverse of ReadLicense, so here the default file wins ties
		/// on ob.
		/// </summary>
		internal static void LoadLicense(ref LicenseData license, string folder, bool includeAlternate)
		{
			ReadLicenseFile(ref license, folder, DefaultLicenseName);
			if (includeAlternate)
			{
				ReadLicenseFile(ref license, folder, AlternateLicenseName);
			}
		}

		/// <summary>
		/// The path is concatenated, not combined, so subFolder, StorePaths.mk or the folder given,
		/// must carry its own separators. The bytes are read as UTF-16 text before oj decodes them.
		/// </summary>
		internal static void ReadLicenseFile(ref LicenseData license, string folder, string fileName)
		{
			try
			{
				string subFolder = StorePaths.mk;
				if (folder != null)
				{
					subFolder = folder;
				}
				if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + subFolder + fileName))
				{
					LicenseData candidate = new LicenseData();
					candidate.oj(Encoding.Unicode.GetString(la(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + subFolder + fileName)), SecretKey, SecretIv);
					if (license == null)
					{
						license = candidate;
					}
					if (candidate.ob > license.ob)
					{
						license = candidate;
					}
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Writes the op-encoded record to every place the readers look. These are the alternate
		/// registry key when asked, the named registry key under mg only, the file beside the
		/// assembly, the first matching lettered folder under the personal folder and on each
		/// matching drive, and the common data file. Each step has its own try, so one failure does
		/// not stop the rest.
		/// </summary>
		internal static void SaveLicense(ref LicenseData license, Type anchorType, bool includeAlternate, string name)
		{
			string fileName = DefaultLicenseName;
			if (name != null && name.Length > 0)
			{
				fileName = name;
			}
			if (includeAlternate)
			{
				try
				{
					string basePath = StorePaths.mg;
					string keyName = AlternateLicenseName + Utilities.GetString(172);
					RegistryKey root = Registry.CurrentUser;
					// Opens read-only to test for the key, creates it if absent, then reopens it
					// writable for SetValue.
					RegistryKey registryKey = root.OpenSubKey(basePath + keyName, false);
					if (registryKey == null)
					{
						root = Registry.CurrentUser;
						registryKey = root.CreateSubKey(basePath + keyName);
					}
					root = Registry.CurrentUser;
					registryKey = root.OpenSubKey(basePath + keyName, true);
					if (registryKey != null)
					{
						string encoded = license.op(SecretKey, SecretIv);
						registryKey.SetValue(Utilities.GetString(752), encoded);
						registryKey.Close();
					}
				}
				catch (Exception ex)
				{
				}
			}
			try
			{
				string basePath = StorePaths.mg;
				string keyName = fileName + Utilities.GetString(172);
				RegistryKey root = Registry.CurrentUser;
				RegistryKey registryKey = root.OpenSubKey(basePath + keyName, false);
				if (registryKey == null)
				{
					root = Registry.CurrentUser;
					registryKey = root.CreateSubKey(basePath + keyName);
				}
				root = Registry.CurrentUser;
				registryKey = root.OpenSubKey(basePath + keyName, true);
				if (registryKey != null)
				{
					string encoded = license.op(SecretKey, SecretIv);
					registryKey.SetValue(Utilities.GetString(752), encoded);
					registryKey.Close();
				}
			}
			catch (Exception ex2)
			{
			}
			try
			{
				if (Utilities.eu(anchorType.Assembly).ToString().Length > 0 && File.Exists(Utilities.eu(anchorType.Assembly).ToString()))
				{
					kw(Path.GetDirectoryName(Utilities.eu(anchorType.Assembly).ToString()), fileName, license.op(SecretKey, SecretIv));
				}
			}
			catch (Exception ex3)
			{
			}
			try
			{
				// Same starting-letter rule as ReadAssemblyLicense, so writes land in the folders
				// the scan reads.
				int startLetter = Encoding.UTF8.GetBytes(fileName)[0];
				startLetter &= 255;
				if (startLetter > 26)
				{
					startLetter &= 15;
				}
				startLetter += 64;
				string encoded = license.op(SecretKey, SecretIv);
				WriteLicenseToDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName, encoded, startLetter);
				DriveInfo[] drives = DriveInfo.GetDrives();
				foreach (DriveInfo driveInfo in drives)
				{
					try
					{
						if (driveInfo.IsReady && driveInfo.DriveFormat == Utilities.GetString(756) && driveInfo.DriveType.ToString().ToUpper() == Utilities.GetString(760))
						{
							WriteLicenseToDirectory(driveInfo.Name, fileName, encoded, startLetter);
						}
					}
					catch (Exception ex4)
					{
					}
				}
			}
			catch (Exception ex5)
			{
			}
			try
			{
				// FileMode.Create truncates any existing file, so an older record is replaced
				// whole.
				FileStream fileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + StorePaths.mk + fileName, FileMode.Create, FileAccess.ReadWrite);
				byte[] bytes = Encoding.Unicode.GetBytes(license.op(SecretKey, SecretIv));
				fileStream.Write(bytes, 0, bytes.Length);
				fileStream.Close();
			}
			catch (Exception ex6)
			{
			}
		}

		/// <summary>
		/// Walks the letters the way ScanDirectoryLicense does, but stops only after a successful
		/// write. A failed write moves on to the next letter instead.
		/// </summary>
		private static void WriteLicenseToDirectory(string root, string fileName, string content, int startLetter)
		{
			try
			{
				byte letter = (byte)startLetter;
				for (int i = 0; i < 26; i++)
				{
					letter += 1;
					if (letter > 90)
					{
						letter = 65;
					}
					string[] directories = Directory.GetDirectories(root, Encoding.ASCII.GetString(new byte[]
					{
						letter
					}) + Utilities.GetString(764));
					if (directories != null && directories.Length > 0)
					{
						try
						{
							kw(directories[0], fileName, content);
							break;
						}
						catch (Exception ex)
						{
						}
					}
				}
			}
			catch (Exception ex2)
			{
			}
		}

		/// <summary>
		/// Xorshift state: the first word is seeded from TickCount with its low bit set, so it is
		/// odd and non-zero; the other three are fixed seeds.
		/// </summary>
		uint randomState0 = (uint)Environment.TickCount | 1U;
		uint randomState1 = 362436069U;
		uint randomState2 = 521288629U;
		uint randomState3 = 88675123U;
		uint randomOutput;
		/// <summary>
		/// Starting at 1 makes the first NextBit call draw a word.
		/// </summary>
		uint randomMask = 1U;
		/// <summary>
		/// Shared instance that ir draws from.
		/// </summary>
		static readonly ActivationLicenseProvider generator = new ActivationLicenseProvider();
		static DateTime lastCheck;
		static bool exitHooked;
		static bool initialized;
		static bool timerStarted;
		static bool exitHandled;
		/// <summary>
		/// syncLock guards timerStarted in Refresh; SyncRoot guards the record reads in GetLicense.
		/// </summary>
		static readonly object syncLock = new object();
		internal static readonly object SyncRoot = new object();
		/// <summary>
		/// Filled by Refresh and passed to km, kq and ks as the kept key for stored lookups.
		/// </summary>
		static string keyPrefix;
		static string keyMiddle;
		static string keySuffix;
		static string productCode = "";
		/// <summary>
		/// Candidates for productCode, in the precedence order Refresh applies.
		/// </summary>
		static string overrideKey;
		static string configuredKey;
		static string fallbackKey;
		static System.Timers.Timer clockTimer;
		internal static string DefaultLicenseName = "License.lic";
		internal static string AlternateLicenseName = "License.bak";
		/// <summary>
		/// Passed to oj and op for every stored record, and by GetLicense to the validators.
		/// </summary>
		internal static byte[] SecretKey = { 0x23, 0xE6, 0x2D, 0x0A, 0x8B, 0x21, 0xF0, 0x0F, 0x13, 0xE2, 0x40, 0x8C, 0xA2, 0x2B, 0xE7, 0x23, 0x03, 0x51, 0xBC, 0x18, 0x28, 0xFB, 0x44, 0x92, 0xEA, 0x75, 0x87, 0x3E, 0x44, 0xD7, 0x52, 0xCB };
		internal static byte[] SecretIv = { 0x89, 0x39, 0x49, 0xE5, 0x50, 0xB7, 0x5A, 0xC1, 0x46, 0xBC, 0x3B, 0x2A, 0xF6, 0x33, 0xC1, 0x1A };
		/// <summary>
		/// Control the ExitTimer that HandleError and HandleRejection start; the delay is in
		/// milliseconds.
		/// </summary>
		internal static bool ReminderEnabled = true;
		internal static int ReminderDelay = 30000;

		/// <summary>
		/// Called with the GetCurrentProcess pseudo-handle, it ends the process at once, without
		/// finally blocks or ProcessExit handlers.
		/// </summary>
		[DllImport("kernel32")]
		internal static extern bool TerminateProcess(IntPtr process, uint exitCode);

		[DllImport("kernel32")]
		internal static extern IntPtr GetCurrentProcess();

		/// <summary>
		/// Passing false blocks mouse and keyboard input to the window.
		/// </summary>
		[DllImport("user32")]
		internal static extern bool EnableWindow(IntPtr window, bool enable);

		[DllImport("user32", CharSet = CharSet.Unicode)]
		static extern int MessageBox(IntPtr window, string text, string caption, uint type);

		/// <summary>
		/// Modal box with only an OK button (type 0), owned by the main window. The calling thread
		/// waits until it is closed.
		/// </summary>
		internal static void ShowMessage(string message)
		{
			MessageBox(Process.GetCurrentProcess().MainWindowHandle, message, "BELTENIA", 0U);
		}

		/// <summary>
		/// Each call advances the shared generator by one step.
		/// </summary>
		static int ir()
		{
			return generator.NextInt();
		}

		/// <summary>
		/// The start that LicenseManager calls: reads the stored licence, checks its signature,
		/// machine key and licence server, and refuses unless all of them pass.
		/// </summary>
		public override License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			// Runs first so the key parts and productCode exist before MatchesKey, ks and kn read
			// them.
			Refresh(false);
			LicenseData record = null;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(SyncRoot, ref lockTaken);
				// All readers merge into one record under SyncRoot. When nothing is found, an
				// empty record is used, and a null result from Parse then leaves accepted false.
				ReadLicense(ref record, null, true);
				ReadAssemblyLicense(ref record, type, null);
				LoadLicense(ref record, null, true);
				if (record == null)
				{
					record = new LicenseData();
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(SyncRoot);
				}
			}
			LicenseRequest request = LicenseRequest.Parse(record.od);
			ValidationStatus status = ValidationStatus.Invalid;
			bool accepted = false;
			bool segment1 = false, segment2 = false, segment3 = false, segment4 = false, segment5 = false, segment6 = false;
			// The key check is skipped when pu is not 29 characters.
			if (request != null && (request.pu.Length != 29 || MatchesKey(request.pw, request, ref segment2, ref segment3, ref segment4, ref segment5, ref segment1, ref segment6)))
			{
				string sessionKey;
				// A non-empty pb selects the online check and a non-empty pa the offline one,
				// which sends od as UTF-16. With neither, the key check alone accepts.
				if (request.pb.Length > 0)
				{
					accepted = ValidateOnline(SecretKey, SecretIv, request, request, ref status, false, true, out sessionKey, SecurityMode.None, null);
				}
				else if (request.pa.Length > 0)
				{
					accepted = ValidateOffline(SecretKey, SecretIv, Encoding.Unicode.GetBytes(record.od), request, request, ref status, false);
				}
				else
				{
					accepted = true;
				}
			}
			LicenseModel.LicenseContext licenseContext = ApplicationEvents.Instance();
			if (!accepted)
			{
				licenseContext.WriteValid(false);
				licenseContext.WriteProductType(status);
				if (allowExceptions)
				{
					// The (type, instance) form reads the instance's type, so a check by type alone
					// (LicenseManager.Validate(Type)) takes the form without it.
					throw instance == null ? new LicenseException(type) : new LicenseException(type, instance);
				}
				return null;
			}
			licenseContext.WriteValid(true);
			licenseContext.WriteNetworked(request.pb.Length > 0);
			licenseContext.WriteStorageKind(StorageKind.HardDisk);
			licenseContext.WriteTrial(request.IsEvaluation);
			TriggerCounter counter = new TriggerCounter();
			bool hasExpirationDate = request.ExpirationDate != default(DateTime);
			// Counts the active limit kinds; for example, an expiration date plus a use limit
			// gives 2. All limit timers share this counter.
			counter.threshold = (hasExpirationDate ? 1 : 0) + (request.DayLimit > 0 ? 1 : 0) + (request.UseLimit > 0 ? 1 : 0);
			if (hasExpirationDate)
			{
				ExpirationDateTimer.Instance = new ExpirationDateTimer(request, record, type, SecretKey, SecretIv);
				ExpirationDateTimer.Instance.counter = counter;
				// The date and day checks fire at once and then every 60 s; the use check fires
				// once.
				ExpirationDateTimer.Instance.CheckTimer = new System.Threading.Timer(new TimerCallback(ExpirationDateTimer.Instance.OnCheckTick), null, 0, 60000);
			}
			if (request.DayLimit > 0)
			{
				ExpirationDayTimer.Instance = new ExpirationDayTimer(request, record, type, SecretKey, SecretIv);
				ExpirationDayTimer.Instance.counter = counter;
				ExpirationDayTimer.Instance.CheckTimer = new System.Threading.Timer(new TimerCallback(ExpirationDayTimer.Instance.OnCheckTick), null, 0, 60000);
			}
			if (request.UseLimit > 0)
			{
				UsageCountTimer.Instance = new UsageCountTimer(request, record, type, SecretKey, SecretIv);
				UsageCountTimer.Instance.counter = counter;
				UsageCountTimer.Instance.CheckTimer = new System.Threading.Timer(new TimerCallback(UsageCountTimer.Instance.OnUseTick), null, 0, Timeout.Infinite);
			}
			if (request.IsEvaluation)
			{
				// lastCheck is set before the 5 s timer starts, so the first tick has a baseline.
				lastCheck = DateTime.Now;
				clockTimer = new System.Timers.Timer(5000);
				clockTimer.Elapsed += CheckClockTamper;
				clockTimer.Start();
			}
			return new ProviderLicense(instance, record.od);
		}

		/// <summary>
		/// Returns the fixed store name, first running an unforced Refresh when asked.
		/// </summary>
		internal static string ku(bool refresh)
		{
			if (refresh)
			{
				Refresh(false);
			}
			return "Machine.key";
		}

		/// <summary>
		/// Returns the product code Refresh chose, "" until one is set.
		/// </summary>
		internal static string kn()
		{
			return productCode;
		}

		/// <summary>
		/// Returns null rather than throwing when the file does not exist.
		/// </summary>
		internal static string kx(string folder, string fileName)
		{
			string path = Path.Combine(folder, fileName);
			if (!File.Exists(path))
			{
				return null;
			}
			return File.ReadAllText(path);
		}

		/// <summary>
		/// Creates or overwrites the file.
		/// </summary>
		internal static void kw(string folder, string fileName, string text)
		{
			File.WriteAllText(Path.Combine(folder, fileName), text);
		}

		internal static byte[] la(string path)
		{
			return File.ReadAllBytes(path);
		}

		/// <summary>
		/// Versions 1, 2 and 3 pair with keyPrefix, keyMiddle and keySuffix, and differ only in the
		/// hash prefix and kept key.
		/// </summary>
		internal static string km(bool pf, bool pg, bool pn, bool pe, bool ph, bool pi, bool stored)
		{
			return MachineKey(1, keyPrefix, pf, pg, pn, pe, ph, pi, stored);
		}

		internal static string kq(bool pf, bool pg, bool pn, bool pe, bool ph, bool pi, bool stored)
		{
			return MachineKey(2, keyMiddle, pf, pg, pn, pe, ph, pi, stored);
		}

		internal static string ks(bool pf, bool pg, bool pn, bool pe, bool ph, bool pi, bool stored)
		{
			return MachineKey(3, keySuffix, pf, pg, pn, pe, ph, pi, stored);
		}

		/// <summary>
		/// Six groups of four hex digits, in the order ph, pf, pg, pn, pe, pi. A group whose flag
		/// is off is 0000; with stored set, the groups come from the key Refresh kept, where it has
		/// the full length.
		/// </summary>
		private static string MachineKey(int version, string kept, bool pf, bool pg, bool pn, bool pe, bool ph, bool pi, bool stored)
		{
			bool[] flags = { ph, pf, pg, pn, pe, pi };
			// The kept key is used only when it is exactly 29 characters; otherwise flagged groups
			// are hashed from the machine.
			bool useKept = stored && kept != null && kept.Length == 29;
			string[] groups = new string[6];
			for (int i = 0; i < 6; i++)
			{
				if (!flags[i])
				{
					groups[i] = "0000";
				}
				else if (useKept)
				{
					// Group i of a kept key starts at i * 5, skipping the dashes.
					groups[i] = kept.Substring(i * 5, 4);
				}
				else
				{
					groups[i] = KeyGroup(version, MachineProperty(i));
				}
			}
			return string.Join("-", groups);
		}

		/// <summary>
		/// MD5 of the UTF-8 text of the version digit followed by the property; version 3 with PC01
		/// hashes 3PC01. The first two hash bytes become four uppercase hex digits, so 0x0A 0xF3
		/// gives 0AF3.
		/// </summary>
		private static string KeyGroup(int version, string property)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(version + property));
				return hash[0].ToString("X2") + hash[1].ToString("X2");
			}
		}

		/// <summary>
		/// Property per group index, in flag order. Group 1 reads like 8/True, and groups 2 and 4
		/// use the first adapter and first fixed drive, or "" when there are none.
		/// </summary>
		private static string MachineProperty(int group)
		{
			switch (group)
			{
				case 0:
					return Environment.MachineName;
				case 1:
					return Environment.ProcessorCount + "/" + Environment.Is64BitOperatingSystem;
				case 2:
					string[] adapters = AdapterAddresses();
					return adapters.Length > 0 ? adapters[0] : "";
				case 3:
					return Environment.OSVersion.VersionString;
				case 4:
					string[] drives = FixedDrives();
					return drives.Length > 0 ? drives[0] : "";
				default:
					return Environment.UserName;
			}
		}

		/// <summary>
		/// Collects non-empty physical addresses of non-loopback adapters in enumeration order. An
		/// exception returns what was gathered so far.
		/// </summary>
		private static string[] AdapterAddresses()
		{
			System.Collections.Generic.List<string> addresses = new System.Collections.Generic.List<string>();
			try
			{
				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				{
					string address = adapter.GetPhysicalAddress().ToString();
					if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && address.Length > 0)
					{
						addresses.Add(address);
					}
				}
			}
			catch (Exception ex)
			{
			}
			return addresses.ToArray();
		}

		/// <summary>
		/// Each entry is the drive name followed by its total size, for example C:\256060514304. A
		/// drive that throws is skipped alone.
		/// </summary>
		private static string[] FixedDrives()
		{
			System.Collections.Generic.List<string> drives = new System.Collections.Generic.List<string>();
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				try
				{
					if (drive.IsReady && drive.DriveType == DriveType.Fixed)
					{
						drives.Add(drive.Name + drive.TotalSize);
					}
				}
				catch (Exception ex)
				{
				}
			}
			return drives.ToArray();
		}

		/// <summary>
		/// Uses version 3, the version ks uses, so any adapter can stand for the pg group.
		/// </summary>
		internal static bool ln(string group)
		{
			return Array.Exists(AdapterAddresses(), address => KeyGroup(3, address) == group);
		}

		/// <summary>
		/// Same idea for the pe group, over all fixed drives.
		/// </summary>
		internal static bool lv(string group)
		{
			return Array.Exists(FixedDrives(), drive => KeyGroup(3, drive) == group);
		}
	}
}
