/*
 * Tests the Lime client against server answers written as JSON strings. The instance is made for
 * user alice with its own folder under the temp path, and that folder may never be created.
 * Refused or malformed activation answers must leave no files in the folder. The activation
 * request must carry the user, the license group and the computer key. The last test runs a child
 * shell through Shell.Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using JalreRio.Net;
using Xunit;

namespace Tests.Lime
{
	// One class: Lime.LicenseCheck reads the user and folder of the latest instance.
	public class LimeTests : IDisposable
	{
		/// <summary>
		/// A new GUID per test instance gives each test its own folder. The folder is not created
		/// here, so some tests run with it absent.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), "lime-" + Guid.NewGuid());
		readonly JalreRio.Net.Lime lime;

		public LimeTests()
		{
			lime = new JalreRio.Net.Lime("alice", root);
		}

		public void Dispose()
		{
			if (Directory.Exists(root))
				Directory.Delete(root, true);
		}

		/// <summary>
		/// True when the folder was never created or has no files at its top level; subfolders are
		/// not counted.
		/// </summary>
		bool NothingStored => !Directory.Exists(root) || Directory.GetFiles(root).Length == 0;

		[Fact]
		public void LicenseCheckRefusesWithoutLicense()
		{
			Directory.CreateDirectory(root);
			// Root exists but is empty, so random product and license ids find nothing. Any result
			// other than SUCCESS passes.
			Assert.NotEqual(LimeReturnCode.SUCCESS, JalreRio.Net.Lime.LicenseCheck(Guid.NewGuid().ToString(), Guid.NewGuid().ToString()));
		}

		[Fact]
		public void RefusedAnswerStoresNothing()
		{
			// An errorResponse whose data field is itself a JSON string, escaped a second time
			// inside the outer JSON. It carries code 403 and the message refused.
			string answer = "{\"messageType\":\"errorResponse\",\"messagePayload\":{\"data\":\"{\\\"errorCode\\\":403,\\\"errorId\\\":7,\\\"errorMessage\\\":\\\"refused\\\"}\"}}";
			string resp;
			LimeServerError error;
			Assert.Equal(LimeReturnCode.COMMAND_FAILED, lime.ActivateLicense(answer, out resp, out error));
			Assert.Equal(403, error.errorCode);
			Assert.Equal("refused", error.errorMessage);
			Assert.Null(resp);
			Assert.True(NothingStored);
		}

		[Theory]
		[InlineData("not json")]
		[InlineData("{}")]
		[InlineData("{\"messageType\":\"activateLicenseResponse\",\"messagePayload\":{\"data\":\"{}\",\"header\":\"{}\"}}")]
		[InlineData("{\"messageType\":\"verifyLicenseResponse\",\"messagePayload\":{\"data\":\"{}\"}}")]
		public void MalformedAnswerStoresNothing(string answer)
		{
			string resp;
			LimeServerError error;
			Assert.Equal(LimeReturnCode.ERROR, lime.ActivateLicense(answer, out resp, out error));
			Assert.Null(error);
			Assert.True(NothingStored);
		}

		[Fact]
		public void RequestNamesUserAndComputerKey()
		{
			string request;
			Assert.Equal(LimeReturnCode.SUCCESS, lime.ActivateLicenseRequest("", "group-1", out request));
			LimeMessage message = LimeUtil.FromJson<LimeMessage>(request);
			Assert.Equal("activateLicenseRequest", message.messageType);
			LimeRequest body = LimeUtil.FromJson<LimeRequest>(message.messagePayload.data);
			Assert.Equal("alice", body.userId);
			Assert.Equal("group-1", body.licenseGroupId);
			Assert.Equal(JalreRio.Net.Lime.ComputerKey, body.computerKey);
			// The key is two groups of six digits or capital letters joined by a hyphen.
			Assert.Matches("^[0-9A-Z]{6}-[0-9A-Z]{6}$", body.computerKey);

			// Clearing the user id makes the request INVALID_ARG and leaves the out value null.
			lime.setUserId(null);
			Assert.Equal(LimeReturnCode.INVALID_ARG, lime.ActivateLicenseRequest("", "group-1", out request));
			Assert.Null(request);
		}

		[Fact]
		public void GetLicensesOnEmptyFolderIsEmpty()
		{
			// Root is created empty, so GetLicenses has a folder with nothing in it to read.
			Directory.CreateDirectory(root);
			List<LicenseInfo> licenses;
			Assert.Equal(LimeReturnCode.SUCCESS, lime.GetLicenses(out licenses, true));
			Assert.Empty(licenses);
		}

		[Fact]
		public async Task ShellReadsStdoutWhileChildFillsStderr()
		{
			string output = null;
			int exitcode = -1;
			// The child writes 100000 bytes to stderr before its single stdout line. The run is
			// raced against a ten-second delay, so a child left blocked on an unread stderr pipe
			// fails the test instead of hanging it.
			Task<bool> run = Task.Run(() => Shell.Execute("sh", "-c \"head -c 100000 /dev/zero >&2; echo done\"", out output, out exitcode));
			Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(10))));
			Assert.True(await run);
			Assert.Equal(0, exitcode);
			Assert.Equal("done", output.Trim());
		}
	}
}
