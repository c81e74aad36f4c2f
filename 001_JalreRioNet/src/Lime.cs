using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace JalreRio.Net
{
	/// <summary>
	/// Licence client. Requests are LimeMessage JSON texts for the licence server; a licence is
	/// stored only from a server answer, as licenseRoot/activationId.lime, and LicenseCheck reads
	/// those files.
	/// </summary>
	public class Lime
	{
		const string LicenseExtension = ".lime";
		const string ActiveStatus = "A";
		internal const string ErrorResponse = "errorResponse";

		static string currentUserId;
		static string currentLicenseRoot;
		static string computerKey;

		string userId;
		string licenseRoot;

		public static event EventHandler<LimeLog> OnLogMessage;

		/// <summary>
		/// Identity of this computer: a 6-character hash of each machine identity, joined by "-".
		/// </summary>
		public static string ComputerKey
		{
			get
			{
				if (computerKey == null)
					computerKey = string.Join("-", MachineIdentity().Select(id => Hash.Alpha6(id) ?? "000000"));
				return computerKey;
			}
		}

		/// <summary>
		/// The static LicenseCheck uses the user and folder of the latest instance.
		/// </summary>
		public Lime(string userId, string licenseRoot)
		{
			this.licenseRoot = licenseRoot;
			currentLicenseRoot = licenseRoot;
			setUserId(userId);
		}

		public void setUserId(string userId)
		{
			this.userId = userId;
			currentUserId = userId;
			Log("User set to '{0}'", userId);
		}

		/// <summary>
		/// Succeeds only for a stored active licence of the current user on this computer that
		/// holds the feature of the product and is within its dates and its days.
		/// </summary>
		public static LimeReturnCode LicenseCheck(string productId, string featureId)
		{
			if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(featureId))
				return LimeReturnCode.INVALID_ARG;

			if (string.IsNullOrEmpty(currentUserId))
			{
				Log("License check without a user");
				return LimeReturnCode.COMMAND_FAILED;
			}

			DateTime now = DateTime.UtcNow;
			foreach (LicenseInfo license in ReadLicenses(currentLicenseRoot))
			{
				LicenseActivationKey key = license.activationKey;
				if (key.status != ActiveStatus || !SameId(key.userId, currentUserId) || key.computerKey != ComputerKey || key.features == null)
					continue;

				foreach (LicenseFeature feature in key.features)
				{
					if (SameId(feature.productId, productId) && SameId(feature.featureId, featureId)
						&& now >= feature.startDateUTC && now <= feature.endDateUTC
						&& key.activatedDateUTC.AddDays(feature.length - key.daysUsed) > now)
					{
						Log("License {0} holds product {1} feature {2}", key.licenseActivationId, productId, featureId);
						return LimeReturnCode.SUCCESS;
					}
				}
			}

			Log("No license for product {0} feature {1}", productId, featureId);
			return LimeReturnCode.COMMAND_FAILED;
		}

		public LimeReturnCode ActivateLicenseRequest(string productId, string licenseId, out string request)
		{
			request = null;
			if (userId == null || (string.IsNullOrEmpty(productId) && string.IsNullOrEmpty(licenseId)))
				return LimeReturnCode.INVALID_ARG;

			request = MakeRequest("activateLicenseRequest", new LimeRequest() { userId = userId, productId = Value(productId), licenseGroupId = Value(licenseId) });
			return LimeReturnCode.SUCCESS;
		}

		/// <summary>
		/// Stores the licence of the server's answer; resp is its activation ID.
		/// </summary>
		public LimeReturnCode ActivateLicense(string serverResponse, out string resp, out LimeServerError error)
		{
			return StoreAnswer(ParseMessage(serverResponse), "activateLicenseResponse", out resp, out error);
		}

		/// <summary>
		/// The request names the licence's own user when it is stored here, so it also works after
		/// the user is cleared at logout.
		/// </summary>
		public LimeReturnCode DeactivateLicenseRequest(string activationId, out string request)
		{
			request = null;
			Guid guid;
			if (!Guid.TryParse(activationId, out guid))
				return LimeReturnCode.INVALID_ARG;

			LicenseInfo license = ReadLicense(LicensePath(licenseRoot, activationId));
			string user = license != null ? license.activationKey.userId : userId;
			request = MakeRequest("deactivateLicenseRequest", new LimeRequest() { userId = Value(user), licenseGroupId = license?.activationKey.licenseGroupId, licenseActivationId = activationId });
			return LimeReturnCode.SUCCESS;
		}

		public LimeReturnCode DeactivateLicense(string serverResponse, out string activationId, out LimeServerError error)
		{
			return StoreAnswer(ParseMessage(serverResponse), "deactivateLicenseResponse", out activationId, out error);
		}

		/// <summary>
		/// One request for each stored active licence.
		/// </summary>
		public LimeReturnCode VerifyLicenseRequests(out List<string> requests)
		{
			requests = ReadLicenses(licenseRoot).Where(l => l.activationKey.status == ActiveStatus)
				.Select(l => MakeRequest("verifyLicenseRequest", new LimeRequest() { userId = Value(l.activationKey.userId), licenseGroupId = l.activationKey.licenseGroupId, licenseActivationId = l.activationKey.licenseActivationId }))
				.ToList();
			return LimeReturnCode.SUCCESS;
		}

		public LimeReturnCode VerifyLicense(string serverResponse, out string resp, out LimeServerError error)
		{
			return StoreAnswer(ParseMessage(serverResponse), "verifyLicenseResponse", out resp, out error);
		}

		/// <summary>
		/// Asks for every licence of the user on this computer, naming those already stored.
		/// </summary>
		public LimeReturnCode RecoverLicenseRequest(out string request)
		{
			request = null;
			if (userId == null)
				return LimeReturnCode.INVALID_ARG;

			List<string> known = ReadLicenses(licenseRoot).Where(l => SameId(l.activationKey.userId, userId)).Select(l => l.activationKey.licenseActivationId).ToList();
			request = MakeRequest("recoverLicenseRequest", new LimeRequest() { userId = userId, licenseActivationIds = known.Count > 0 ? known : null });
			return LimeReturnCode.SUCCESS;
		}

		public LimeReturnCode RecoverLicense(LimeMessage msg, out string activationId, out LimeServerError error)
		{
			return StoreAnswer(msg, "recoverLicenseResponse", out activationId, out error);
		}

		/// <summary>
		/// All stored licences, or only those of the current user; a missing folder gives none.
		/// </summary>
		public LimeReturnCode GetLicenses(out List<LicenseInfo> licenses, bool all)
		{
			licenses = ReadLicenses(licenseRoot).Where(l => all || SameId(l.activationKey.userId, userId)).ToList();
			return LimeReturnCode.SUCCESS;
		}

		public LimeReturnCode GetLicense(string activationId, out LicenseInfo license)
		{
			license = null;
			Guid guid;
			if (!Guid.TryParse(activationId, out guid))
				return LimeReturnCode.INVALID_ARG;

			license = ReadLicense(LicensePath(licenseRoot, activationId));
			return license != null ? LimeReturnCode.SUCCESS : LimeReturnCode.ERROR;
		}

		/// <summary>
		/// The message's data is the request's JSON; its header names this computer and carries
		/// two hashes of the data, salted with the time of the request.
		/// </summary>
		string MakeRequest(string messageType, LimeRequest request)
		{
			request.computerKey = ComputerKey;
			request.clientDateUTC = DateTime.UtcNow;
			LimeMessage message = new LimeMessage() { messageType = messageType, messagePayload = Sign(LimeUtil.ToJson(request)) };
			Log("{0} for user '{1}'", messageType, request.userId);
			return LimeUtil.ToJson(message);
		}

		static LimePayload Sign(string data)
		{
			LimeHeader header = new LimeHeader() { key = ComputerKey, iv = Hash.Alpha6(LimeUtil.ToUnixTime(DateTime.UtcNow)) };
			header.signature = Hash.Alpha6(header.iv + data);
			header.signature2 = Hash.Alpha6(header.iv + data, true);
			return new LimePayload() { data = data, header = LimeUtil.ToJson(header) };
		}

		static bool IsSigned(LimePayload payload)
		{
			try
			{
				LimeHeader header = LimeUtil.FromJson<LimeHeader>(payload.header);
				return header.signature == Hash.Alpha6(header.iv + payload.data) && header.signature2 == Hash.Alpha6(header.iv + payload.data, true);
			}
			catch
			{
				return false;
			}
		}

		LimeMessage ParseMessage(string answer)
		{
			try
			{
				return LimeUtil.FromJson<LimeMessage>(answer);
			}
			catch (Exception ex)
			{
				Log("Malformed server answer: {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// An errorResponse is a refusal: COMMAND_FAILED with the server's error. An answer of
		/// another type, unsigned, or not for this computer is an ERROR. Neither stores anything.
		/// </summary>
		LimeReturnCode StoreAnswer(LimeMessage message, string messageType, out string activationId, out LimeServerError error)
		{
			activationId = null;
			error = null;
			if (message?.messagePayload?.data == null)
				return LimeReturnCode.ERROR;

			try
			{
				if (message.messageType == ErrorResponse)
				{
					error = LimeUtil.FromJson<LimeServerError>(message.messagePayload.data);
					Log("Server refused: {0} {1}", error.errorCode, error.errorMessage);
					return LimeReturnCode.COMMAND_FAILED;
				}

				if (message.messageType != messageType || !IsSigned(message.messagePayload))
				{
					Log("Unexpected server answer {0}", message.messageType);
					return LimeReturnCode.ERROR;
				}

				LicenseInfo license = ToLicense(message.messagePayload.data);
				if (license == null || license.activationKey.computerKey != ComputerKey)
				{
					Log("Server answer holds no license for this computer");
					return LimeReturnCode.ERROR;
				}

				Directory.CreateDirectory(licenseRoot);
				File.WriteAllText(LicensePath(licenseRoot, license.activationKey.licenseActivationId), LimeUtil.ToJson(message));
				activationId = license.activationKey.licenseActivationId;
				Log("Stored license {0}", activationId);
				return LimeReturnCode.SUCCESS;
			}
			catch (Exception ex)
			{
				Log("Failed to process server answer: {0}", ex.Message);
				return LimeReturnCode.ERROR;
			}
		}

		/// <summary>
		/// Null unless the data holds an activation with a GUID activation ID.
		/// </summary>
		static LicenseInfo ToLicense(string data)
		{
			LicenseInfo license = LimeUtil.FromJson<LicenseInfo>(data);
			Guid guid;
			if (license?.activationKey == null || !Guid.TryParse(license.activationKey.licenseActivationId, out guid))
				return null;
			return license;
		}

		/// <summary>
		/// A stored licence counts only when its answer is intact and its file is named by its
		/// activation ID; anything else gives null.
		/// </summary>
		static LicenseInfo ReadLicense(string path)
		{
			try
			{
				if (!File.Exists(path))
					return null;

				LimeMessage message = LimeUtil.FromJson<LimeMessage>(File.ReadAllText(path));
				if (message?.messagePayload?.data == null || !IsSigned(message.messagePayload))
					return null;

				LicenseInfo license = ToLicense(message.messagePayload.data);
				if (license == null || !SameId(Path.GetFileNameWithoutExtension(path), license.activationKey.licenseActivationId))
					return null;
				return license;
			}
			catch (Exception ex)
			{
				Log("Unreadable license {0}: {1}", path, ex.Message);
				return null;
			}
		}

		static List<LicenseInfo> ReadLicenses(string root)
		{
			if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
				return new List<LicenseInfo>();

			return Directory.GetFiles(root, "*" + LicenseExtension).Select(ReadLicense).Where(l => l != null).ToList();
		}

		static string LicensePath(string root, string activationId)
		{
			return Path.Combine(root, activationId + LicenseExtension);
		}

		static IEnumerable<string> MachineIdentity()
		{
			if (OperatingSystem.IsMacOS())
				return new string[] { MacOS.GetSerialNumber(), MacOS.GetDiskSignature(), MacOS.GetCPUModel() + MacOS.GetCPUSignature() };

			if (OperatingSystem.IsWindows())
				return new string[] { Execute("reg", @"query HKLM\SOFTWARE\Microsoft\Cryptography /v MachineGuid"), Environment.MachineName };

			string machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Execute("hostid", "");
			return new string[] { machineId, Environment.MachineName };
		}

		static string Execute(string command, string arguments)
		{
			string output;
			int exitcode;
			return Shell.Execute(command, arguments, out output, out exitcode) && exitcode == 0 ? output.Trim() : null;
		}

		static bool SameId(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		static string Value(string text)
		{
			return string.IsNullOrEmpty(text) ? null : text;
		}

		static void Log(string format, params object[] args)
		{
			OnLogMessage?.Invoke(null, new LimeLog(string.Format(format, args)));
		}
	}
}
