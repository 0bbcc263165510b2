// Stand-in for the BrivaDex collection server, which can't be had here: it listens on the
// loopback URL given as its argument and prints what BrivaDex posts to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BrivaDex;

namespace BrivaDexServer
{
	public static class Program
	{
		// The key and key id that LCPEncryption encrypts with.
		const string Key = "iBo32CZeWLppA8/C/rXoxxbjl+zz0/884OjI3cfW+Pg=";
		const string KeyId = "KEY_ID_PLACEHOLDER";

		public static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(args[0].TrimEnd('/') + "/");
			listener.Start();
			Serve(listener, Console.Out);
		}

		// Answers requests until the listener stops, writing to output what was posted.
		public static void Serve(HttpListener listener, TextWriter output)
		{
			HashSet<string> tokens = new HashSet<string>();
			string separator = new LCPEncryption(KeyId).Encrypt("*LzP/");
			while (listener.IsListening)
			{
				try
				{
					Answer(listener.GetContext(), tokens, separator, output);
				}
				catch (HttpListenerException)
				{
					// The listener stopped, or the client went away.
				}
			}
		}

		static void Answer(HttpListenerContext context, HashSet<string> tokens, string separator, TextWriter output)
		{
			string path = context.Request.Url.AbsolutePath, answer = string.Empty;
			string body = new StreamReader(context.Request.InputStream).ReadToEnd();
			try
			{
				if (path == "/SEND/token")
				{
					answer = Guid.NewGuid().ToString("N");
					tokens.Add(answer);
				}
				else if (path == "/SEND")
				{
					// The body holds token, separator and the encrypted elements, encrypted again.
					string[] parts = Decrypt(body).Split(separator);
					if (parts.Length != 2 || !tokens.Remove(parts[0]))
						context.Response.StatusCode = 403;
					else
						foreach (string elem in Decrypt(parts[1]).Split('&'))
							output.WriteLine(elem);
				}
				else if (path == "/LOGOUT")
					output.WriteLine("LOGOUT " + Decrypt(body));
				else if (path != "/ping")
					context.Response.StatusCode = 404;
			}
			catch (Exception e) when (e is FormatException || e is CryptographicException)
			{
				context.Response.StatusCode = 400;
			}
			byte[] data = Encoding.UTF8.GetBytes(answer);
			context.Response.OutputStream.Write(data, 0, data.Length);
			context.Response.Close();
		}

		// Turns LCPEncryption's hex back into the text it encrypted.
		public static string Decrypt(string hex)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = Convert.FromBase64String(Key);
				byte[] iv = MD5.HashData(Encoding.Unicode.GetBytes(KeyId));
				return Encoding.Unicode.GetString(aes.DecryptCbc(Convert.FromHexString(hex), iv));
			}
		}
	}
}
