/*
 * Points the default web proxy at a local listener, so the update check's request arrives there.
 * The test then checks the request line and replies with the running version.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Office365AdUtil.Tests
{
	public class UpdateUtilTests
	{
		[Fact]
		public async Task CheckForUpdate_AsksTheSiteForThisProgramsVersionFile()
		{
			// Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
			TcpListener site = new TcpListener(IPAddress.Loopback, 0);
			site.Start();
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			// Requests sent through a proxy carry the full URL on the request line, so the test
			// sees both host and path.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)site.LocalEndpoint).Port);
			try
			{
				new UpdateUtil().CheckForUpdateAsync();
				Task<TcpClient> accept = site.AcceptTcpClientAsync();
				// The test fails if no connection arrives within ten seconds, instead of waiting
				// forever.
				Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(10000)));
				using (TcpClient client = await accept)
				{
					NetworkStream stream = client.GetStream();
					string request = new StreamReader(stream).ReadLine();
					Assert.Equal("GET http://updates.example/static/freeware/" + Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".txt HTTP/1.1", request);
					// The running version itself, so no prompt is shown.
					string body = "[" + Application.ProductVersion + "]";
					byte[] response = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
					stream.Write(response, 0, response.Length);
				}
			}
			finally
			{
				// The proxy setting is process-wide, so it is restored before the listener stops.
				WebRequest.DefaultWebProxy = proxy;
				site.Stop();
			}
		}
	}
}
