/*
 * Tests a BrivaDexObj client against a local HttpListener that BrivaDexServer.Program.Serve
 * answers on a background thread, printing each posted element as one line. Each test starts a
 * session or post and then polls the printed lines, or the static last HTTP error, until the
 * expected result appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using BrivaDex;
using Xunit;

// BrivaDexObj's server flags and HttpPostRequest's last error are static: these tests stay in one class.
public class BrivaDexTests : IDisposable
{
	readonly HttpListener mListener = new HttpListener();
	readonly StringWriter mPosted = new StringWriter();
	readonly TextWriter mServerOutput;
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own port, listener and
	/// server thread.
	/// </summary>
	readonly string mUrl = "http://127.0.0.1:" + FreePort();

	public BrivaDexTests()
	{
		// The server thread writes through this wrapper while Posted reads the underlying
		// StringWriter, so writes and reads are serialized.
		mServerOutput = TextWriter.Synchronized(mPosted);
		mListener.Prefixes.Add(mUrl + "/");
		mListener.Start();
		new Thread(() => BrivaDexServer.Program.Serve(mListener, mServerOutput)).Start();
	}

	public void Dispose()
	{
		mListener.Stop();
	}

	/// <summary>
	/// Binding port 0 lets the OS pick a free port, which is released at once; a port can be picked
	/// this way with nothing listening on it.
	/// </summary>
	static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	static void WaitFor(Func<bool> done)
	{
		// Polls up to 100 times at 100 ms, about ten seconds, then fails with the last HTTP error
		// as the message.
		for (int i = 0; i < 100 && !done(); i++)
			Thread.Sleep(100);
		Assert.True(done(), HttpPostRequest.GetHttpErr());
	}

	void WaitForLine(string start)
	{
		WaitFor(() => Array.Exists(Posted(), line => line.StartsWith(start)));
	}

	// What the server printed, a line a posted element.
	string[] Posted()
	{
		lock (mServerOutput)
			return mPosted.ToString().Split(Environment.NewLine);
	}

	BrivaDexObj Session(string url)
	{
		BrivaDexObj dex = new BrivaDexObj();
		dex.SetURL(url);
		dex.SetElem("Patient", "Name", "Smith");
		dex.StartSession();
		return dex;
	}

	[Fact]
	public void StartSession_PostsTheElementsWithTheSessionFields()
	{
		Session(mUrl);
		// WindowsUserID is the last session line, so once it shows, indexes 0 to 2 are already
		// filled.
		WaitForLine("Session.WindowsUserID=");
		Assert.Equal("Patient.Name=Smith", Posted()[0]);
		Assert.StartsWith("Session.StationID=", Posted()[1]);
		// The session id is a 36-character GUID such as 8-4-4-4-12 lowercase hex digits with
		// hyphens.
		Assert.Matches("^Session.SessionID=[0-9a-f-]{36}$", Posted()[2]);
	}

	[Fact]
	public void CloseSession_PostsTheSessionIdToLogout()
	{
		BrivaDexObj dex = Session(mUrl);
		WaitForLine("Session.SessionID=");
		dex.CloseSession();
		WaitForLine("LOGOUT ");
		Assert.Equal(Posted()[2].Replace("Session.SessionID=", "LOGOUT "), Posted()[4]);
	}

	[Fact]
	public void GetLastError_TellsWhyAPostFailed_AndIsEmptyOnceOneWentThrough()
	{
		HttpPostRequest.SetHttpErr(string.Empty);
		// Nothing listens on a freshly released port, so the post is refused and the error is set.
		BrivaDexObj dex = Session("http://127.0.0.1:" + FreePort());
		WaitFor(() => dex.GetLastError().Length > 0);
		Assert.Contains("Connection refused", dex.GetLastError());
		// Answers that refuse the ping, the token or the post leave no connection open.
		Assert.False(HttpPostRequest.HttpTestServer(mUrl + "/v2"));
		HttpPostRequest.HttpMethodPost(mUrl + "/v2/SEND", "Patient.Name=Smith");
		HttpPostRequest.HttpMethodPost(mUrl + "/v2/LOGOUT", "Patient.Name=Smith");
		Assert.Contains("(404) Not Found", dex.GetLastError());
		Assert.Equal(0, IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
			.Count(c => c.RemoteEndPoint.Port == new Uri(mUrl).Port && c.State == TcpState.Established));
		Session(mUrl);
		// The last error is static, so the first session's object sees it clear once the new
		// session posts.
		WaitFor(() => dex.GetLastError().Length == 0);
		Assert.Equal("Patient.Name=Smith", Posted()[0]);
	}

	[Fact]
	public void SetElem_RefusesEmptyNames_AndStripsAmpersandsAndEquals()
	{
		BrivaDexObj dex = new BrivaDexObj();
		dex.SetURL(mUrl);
		Assert.False(dex.SetElem("", "Name", "Smith"));
		Assert.False(dex.SetElem("Patient", " ", "Smith"));
		// Ampersands and equals signs are removed from group, name and value, giving
		// Patient.Name=Smith.
		Assert.True(dex.SetElem("Pat&ient", "Na=me", "Sm&i=th"));
		dex.StartSession();
		WaitForLine("Session.");
		Assert.Equal("Patient.Name=Smith", Posted()[0]);
	}

	[Fact]
	public void Encrypt_ReturnsTheHexOfTheEncryptedText()
	{
		string hex = new LCPEncryption("KEY_ID_PLACEHOLDER").Encrypt("Patient.Name=Smith");
		// The hex is uppercase, in groups of 32 digits, so the encrypted text is a whole number of
		// 16-byte blocks.
		Assert.Matches("^([0-9A-F]{32})+$", hex);
		Assert.Equal("Patient.Name=Smith", BrivaDexServer.Program.Decrypt(hex));
	}
}
