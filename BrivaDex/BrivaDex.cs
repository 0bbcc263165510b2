/*
 * Collects table.field=value pairs from a COM caller and posts them, encrypted, to a configured
 * server, together with a machine UUID, a per-object session GUID and a hash of the Windows user
 * name. BrivaDexObj, exposed through the BrivaDex interface, builds the form string. StartSession
 * hands it to a worker thread, which pings the server once per URL, appends the session fields and
 * calls HttpPostRequest.HttpMethodPost. That method encrypts the body with LCPEncryption and, for
 * SEND URLs, fetches a token and wraps the payload again. The expected call order is SetURL, then
 * SetElem repeatedly, then StartSession, and finally CloseSession; every failure lands in one
 * static error string that GetLastError returns.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Management;

namespace BrivaDex
{
	#region LCPEncryption
	/// <summary>
	/// Encrypts with Rijndael in CBC mode, using the fixed Base64 key and, as IV, the MD5 of the
	/// UTF-16 key id, so the same key id and text always give the same hex output.
	/// </summary>
	public class LCPEncryption
	{
		// Private variables		
		private string keyId;
		private string FixKeyData = "iBo32CZeWLppA8/C/rXoxxbjl+zz0/884OjI3cfW+Pg=";

		public LCPEncryption(string key)
		{
	        this.keyId = key;
		}
		
		/// <summary>
		/// Text is encoded as UTF-16 and PKCS7-padded to whole 16-byte blocks; for example "ab" is
		/// 4 bytes, padded to 16, giving 32 hex characters.
		/// </summary>
		public string Encrypt(string original)
        {
			var MD5hash = new System.Security.Cryptography.MD5CryptoServiceProvider();
			// MD5 yields 16 bytes, the size the IV must have for a 128-bit block.
			var IVData = MD5hash.ComputeHash(Encoding.Unicode.GetBytes(keyId));

			using(var service = System.Security.Cryptography.Rijndael.Create())
			{
				service.Mode =System.Security.Cryptography.CipherMode.CBC;
				service.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
				service.Key = Convert.FromBase64String(FixKeyData);
				service.IV = IVData;

                byte[] result = null;
				byte[] data = Encoding.Unicode.GetBytes(original);

				using(var transform = service.CreateEncryptor())
				{
					result = transform.TransformFinalBlock(data, 0, data.Length);
				}
					
				return ToHex(result);
			}
        }

		//Convert an byte array to hexadecimal format
		string ToHex(byte[] data)
		{
			StringBuilder hex = new StringBuilder();
			for (int i = 0; i < data.Length; i++)
			{
				// Each byte becomes two upper-case hex digits, e.g. 10 becomes "0A".
				hex.AppendFormat("{0:X2}", data[i]);
			}
			return hex.ToString();
		}
    }
	#endregion

	#region BrivaDexObj
	/// <summary>
	/// ClassInterfaceType.None means COM clients reach this object only through the BrivaDex
	/// interface members.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
    [Guid("4CF3327B-DE26-443D-B9CA-A5F96CA01F87")]
    public class BrivaDexObj : BrivaDex
    {
		// Private variables		
		private string strElem = string.Empty;		
		private string sUrlServeur = string.Empty;
		private string sGUIDSession = string.Empty;
		/// <summary>
		/// These two flags are static, so one ping result serves every instance until SetURL resets
		/// them.
		/// </summary>
		private static bool IsServerTest = false;
		private static bool IsServerOK = false;
		private static object ServerTestLock = new object();

		// Constructor
		public BrivaDexObj()
		{	
			// Fixed for the object's lifetime; it goes with every StartSession post and is the
			// LOGOUT body.
			sGUIDSession = Guid.NewGuid().ToString();
		}
		
		private void StartSessionAsync(string sElem)
		{
			// The lock lets only the first thread ping. TestServerConnexion sets IsServerTest
			// before pinging, so a failed ping is not retried until SetURL is called again.
			lock(BrivaDexObj.ServerTestLock)
				if(!BrivaDexObj.IsServerTest)
					BrivaDexObj.IsServerOK = TestServerConnexion();
			
			if(BrivaDexObj.IsServerOK)
			{
				// GetUUID returns empty when the WMI query fails, and the field is then sent
				// without a value.
				sElem += "&Session.StationID=" + this.GetUUID();
				sElem += "&Session.SessionID=" + sGUIDSession;
				// Only the hash code of the upper-cased user name is sent, not the name itself.
				sElem += "&Session.WindowsUserID=" + System.Environment.UserName.ToUpper().GetHashCode();
				HttpPostRequest.HttpMethodPost(sUrlServeur + "/SEND", sElem);
			}
		}

		// Interfaces functions.
		public void StartSession()
		{
			try
			{
				// Execute async call
				if(strElem.Trim().Length > 0 && sUrlServeur.Trim().Length > 0)
				{
					Thread t;
					// Copying into a local gives the thread the pairs built so far, so clearing
					// strElem below cannot affect that thread.
					string sElem = strElem;
					t = new Thread(delegate() { StartSessionAsync(sElem); });
			        t.Start();
					Thread.Sleep(1); // Execution asynchrone monothread sur un cpu simple.
				}
				
				// Cleared even when nothing was sent, such as when no URL is set, so those pairs
				// are lost.
				this.strElem = string.Empty;
			}
			catch (System.Exception ex)
			{
				HttpPostRequest.SetHttpErr("Exception caught. " + ex.ToString());
			}
		}

		public void CloseSession()
		{
			try
			{
				// LOGOUT is sent only if a ping has run and succeeded since the last SetURL.
				if(BrivaDexObj.IsServerTest && BrivaDexObj.IsServerOK)
				{
					// Execute async call
					if(sGUIDSession.Length > 0 && sUrlServeur.Length > 0)
					{
						Thread t;
						t = new Thread(delegate() { HttpPostRequest.HttpMethodPost(sUrlServeur + "/LOGOUT", sGUIDSession); });
				        t.Start();
						Thread.Sleep(1); // Execution asynchrone monothread sur un cpu simple.
					}
				}
			}
			catch (System.Exception ex)
			{
				HttpPostRequest.SetHttpErr("Exception caught. " + ex.ToString());
			}
		}

        public bool SetElem(string Table, string Field, string Value)
        {
			try
			{
				// An empty table or field returns false, and a null argument throws and also
				// returns false. An empty Value gives "T.F=".
				if(Table.Trim().Length > 0 && Field.Trim().Length > 0)
				{
					if(strElem.Trim().Length > 0)
					{
						strElem += "&";
					}
					// Example: SetElem("Cli","Nom","A&B") then SetElem("Cli","Age","3") give
					// "Cli.Nom=AB&Cli.Age=3".
					strElem += this.FormatStr(Table) + "." + this.FormatStr(Field) + "=" + (Value.Length > 0 ? this.FormatStr(Value) : "");
					return true;
				}
			}
			catch (System.Exception ex)
			{
				HttpPostRequest.SetHttpErr("Exception caught. " + ex.ToString());
				return false;
			}
			
			return false;
        }

        /// <summary>
        /// Resets the shared test state for all instances, so the next StartSession pings the new
        /// URL.
        /// </summary>
        public void SetURL(string sUrl)
		{
			sUrlServeur = sUrl;
			// Reset test environment.
			BrivaDexObj.IsServerTest = false;
			BrivaDexObj.IsServerOK = false;
		}
		
		public string GetLastError()
		{
			return HttpPostRequest.GetHttpErr();
		}
		
		// Private methods
		private bool TestServerConnexion()
		{
			try
			{
				BrivaDexObj.IsServerTest = true;
				// IsServerTest is set before the request, so a ping that throws still counts as
				// done.
				return HttpPostRequest.HttpTestServer(this.sUrlServeur);
			}
			catch(Exception e)
			{
				return false;
			}
		}
		
		private string GetUUID()
		{
			try
			{
				using System.Management.ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct");
				foreach(ManagementObject mo in query.Get())
				{
				   // Returns the UUID of the first product entry; using(mo) disposes it on return.
				   using(mo) return mo["UUID"].ToString(); 
				}
				return string.Empty;
			}
			catch(Exception e)
			{
				return string.Empty;
			}
		}

		//Format string to prevent data corrupt.
		private string FormatStr(string Value)
		{
			// Security : don't allow '=' character from value (here field/table name are considered as value for prevent field name add in post).
			Value = Value.Replace("&", string.Empty);
			// Only '&' and '=' are removed, so spaces or '%' pass into the form body as they are.
			Value = Value.Replace("=", string.Empty);

			return Value;
		}
    }
	#endregion

	#region HttpPostRequest
	/// <summary>
	/// Holds every HTTP call; sHttpErr is static and shared by all threads, so the last write wins.
	/// </summary>
	public class HttpPostRequest
	{
		// Private variables
		private static string sHttpErr = string.Empty;
		
		public static void SetHttpErr(string sValue)
		{
			HttpPostRequest.sHttpErr = sValue;
		}

		public static string GetHttpErr()
		{
			return HttpPostRequest.sHttpErr;
		}
		
		// HTTP Post
		public static void HttpMethodPost(string postUrl, string postData)
        {
			try
			{
				// Every body is encrypted once here, whatever the URL.
				LCPEncryption LCPenc = new LCPEncryption("KEY_ID_PLACEHOLDER");
				
				postData = LCPenc.Encrypt(postData);
				
				// Send data
				if(postUrl.IndexOf("SEND") >= 0)
				{
					// Get token.
					string sToken = HttpGetToken(postUrl);
					// The token is requested from postUrl + "/token" (".../SEND/token"). If it is
					// empty, nothing is posted; otherwise the body becomes token + encrypted
					// marker + the encrypted data, all encrypted again.
					if(sToken == string.Empty)
					{
						LCPenc = null;
						return;
					}
					
					// Encrypt with Token.
					postData = LCPenc.Encrypt(sToken + LCPenc.Encrypt("*LzP/") + postData);
				}
				
				// Http calls.
				HttpWebRequest WebReq = null;
				Stream RequestStream = null;
				byte[] ByteArray = null;

				// Create the request object.
				WebReq = ((HttpWebRequest)HttpWebRequest.Create(postUrl));
	
				//Set values for the request background
				WebReq.Method = "POST";
				WebReq.ContentType = "application/x-www-form-urlencoded";
				// A fresh proxy is built per URL, carrying the default network credentials.
				WebReq.Proxy = GetWebProxy(postUrl);
				WebReq.Timeout = 60000;
				
				// Convert to byte array
				ByteArray = Encoding.UTF8.GetBytes(postData);
				
				//Set the content length in the request headers
				WebReq.ContentLength = ByteArray.Length;
	
				//Get Request Stream and write data
				RequestStream = WebReq.GetRequestStream();
				RequestStream.Write(ByteArray, 0, ByteArray.Length);
	
				// Get response
				using HttpWebResponse WebResp = ((HttpWebResponse)WebReq.GetResponse());
				using var Reader = new System.IO.StreamReader(WebResp.GetResponseStream());
				var returnvalue = Reader.ReadToEnd();
				
				// Finalize.
				RequestStream.Close();
				RequestStream = null;
				WebReq = null;
				LCPenc = null;
				
				// Reset last error
				HttpPostRequest.SetHttpErr(string.Empty);
			}
	        catch (Exception e)
	        {
				(e as WebException)?.Response?.Close();
				// A success clears the last error. Any failure, including an error status that
				// GetResponse raises as a WebException, stores the exception text instead.
				SetHttpErr("{0} Exception caught. " + e.ToString());
			}
		}

		// Get token.
		private static string HttpGetToken(string postUrl)
        {
			try
			{
				// Http call.
				HttpWebRequest WebReq = null;
				
				string sReturn = string.Empty;

				// Create the request object.
				postUrl = postUrl + "/token";
				WebReq = ((HttpWebRequest)HttpWebRequest.Create(postUrl));
	
				//Set values for the request background
				WebReq.Method = "GET";
				WebReq.ContentType = "application/x-www-form-urlencoded";
				WebReq.Proxy = GetWebProxy(postUrl);
				WebReq.Timeout = 60000;
				
				// Get response
				HttpWebResponse WebResp = ((HttpWebResponse)WebReq.GetResponse());
				// Error statuses already throw in GetResponse, so this check only rejects other
				// success codes, which leave the token empty.
				if(WebResp.StatusCode == HttpStatusCode.OK)
				{
					// Get token data
					System.IO.StreamReader Reader = new System.IO.StreamReader(WebResp.GetResponseStream());
					sReturn = Reader.ReadToEnd();
					
					// Finalize.
					Reader.Close();
					Reader = null;
				}
				
				// Close connection
				WebResp.Close();
				WebResp = null;
				
				// Format string.
				sReturn = sReturn.Replace("\r", "");
				sReturn = sReturn.Replace("\n", "");
				
				return sReturn;
			}
			catch (Exception e)
			{
				(e as WebException)?.Response?.Close();
				SetHttpErr("{0} Exception caught. " + e.ToString());
				return string.Empty;
			}
		}

		// Http test.
		public static bool HttpTestServer(string postUrl)
        {
			try
			{
				// Http call.
				HttpWebRequest WebReq = null;
				
				// Create the request object.
				postUrl = postUrl + "/ping";
				WebReq = ((HttpWebRequest)HttpWebRequest.Create(postUrl));
	
				//Set values for the request background
				WebReq.Method = "GET";
				WebReq.ContentType = "application/x-www-form-urlencoded";
				WebReq.Proxy = GetWebProxy(postUrl);
				// A 1-second timeout makes an unreachable server fail fast, compared with 60
				// seconds for posts and token requests.
				WebReq.Timeout = 1000;
				
				// Get response
				HttpWebResponse WebResp = ((HttpWebResponse)WebReq.GetResponse());
				if(WebResp.StatusCode == HttpStatusCode.OK)
				{
					// Close connection
					WebResp.Close();
					WebResp = null;
					return true;
				}
				
				// Close connection
				WebResp.Close();
				WebResp = null;
				
				return false;
			}
			catch (Exception e)
			{
				(e as WebException)?.Response?.Close();
				HttpPostRequest.SetHttpErr("{0} Exception caught. " + e.ToString());
				return false;
			}
        }
		
		// Add Default credentials.
		private static System.Net.WebProxy GetWebProxy(string sUrl)
		{
			// Uses whatever proxy the system default picks for this URL.
			var Proxy = new System.Net.WebProxy(WebRequest.DefaultWebProxy.GetProxy(new Uri(sUrl)));
			
			Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
			Proxy.UseDefaultCredentials = true;
			
			return Proxy;
		}
	}
	#endregion
	
	#region BrivaDex
	/// <summary>
	/// The DispIds fix the late-bound COM dispatch ids 1 to 5 for these members.
	/// </summary>
	[Guid("1D467518-9B91-4A38-8302-73290559E421")]
    public interface BrivaDex
    {
		[DispId(1)]
		void StartSession();		
        [DispId(2)]
		bool SetElem(string Table, string Field, string Value);
		[DispId(3)]
		void SetURL(string sUrl);
		[DispId(4)]
		void CloseSession();
		[DispId(5)]
		string GetLastError();
    }
	#endregion
}
