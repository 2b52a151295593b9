// Stand-in for the maker's campaign data web service: hosts DataTransfer.asmx in-process
// (ASP.NET's ApplicationHost) behind an HttpListener on 127.0.0.1.
// Usage: mono DataTransfer.exe [data.xml] [port] [records file]
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace DataTransfer
{
	public class Program
	{
		public static void Main(string[] args)
		{
			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			string dataFile = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(baseDir, "data.xml"));
			int port = args.Length > 1 ? int.Parse(args[1]) : 8089;
			string records = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(Path.GetDirectoryName(dataFile), "records.log"));

			// The web root: the .asmx, and this assembly in its bin folder for ASP.NET to load.
			string webRoot = Path.Combine(baseDir, "web");
			Directory.CreateDirectory(Path.Combine(webRoot, "bin"));
			File.Copy(Path.Combine(baseDir, "DataTransfer.asmx"), Path.Combine(webRoot, "DataTransfer.asmx"), true);
			string self = typeof(Program).Assembly.Location;
			File.Copy(self, Path.Combine(webRoot, "bin", Path.GetFileName(self)), true);

			Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", webRoot);
			host.Configure(dataFile, records);

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("Listening on http://127.0.0.1:" + port + "/DataTransfer.asmx (data " + dataFile + ", records " + records + ")");
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(delegate { Serve(host, context); });
			}
		}

		private static void Serve(Host host, HttpListenerContext context)
		{
			try
			{
				HttpListenerRequest request = context.Request;
				MemoryStream body = new MemoryStream();
				request.InputStream.CopyTo(body);
				string[] reply = host.Process(request.HttpMethod, request.Url.AbsolutePath.TrimStart('/'), request.Url.Query.TrimStart('?'),
					body.ToArray(), request.ContentType, request.Headers["SOAPAction"]);
				context.Response.StatusCode = int.Parse(reply[0]);
				context.Response.ContentType = reply[1];
				byte[] output = System.Text.Encoding.UTF8.GetBytes(reply[2]);
				context.Response.OutputStream.Write(output, 0, output.Length);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				context.Response.StatusCode = 500;
			}
			context.Response.Close();
		}
	}

	/// <summary>Runs in the ASP.NET application domain and hands each request to ASP.NET.</summary>
	public class Host : MarshalByRefObject
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void Configure(string dataFile, string records)
		{
			DataTransferService.DataFile = dataFile;
			DataTransferService.Records = records;
		}

		/// <summary>Returns the status code, the content type and the body.</summary>
		public string[] Process(string verb, string page, string query, byte[] body, string contentType, string soapAction)
		{
			StringWriter output = new StringWriter();
			Request request = new Request(page, query, output, verb, body, contentType, soapAction);
			HttpRuntime.ProcessRequest(request);
			request.Done.WaitOne(TimeSpan.FromMinutes(2));
			return new string[] { request.Status.ToString(), request.ContentType ?? "text/plain", output.ToString() };
		}
	}

	internal class Request : SimpleWorkerRequest
	{
		private readonly string verb, contentType, soapAction;
		private readonly byte[] body;
		internal readonly ManualResetEvent Done = new ManualResetEvent(false);
		internal int Status = 200;
		internal string ContentType;

		internal Request(string page, string query, TextWriter output, string verb, byte[] body, string contentType, string soapAction)
			: base(page, query, output)
		{
			this.verb = verb;
			this.body = body;
			this.contentType = contentType;
			this.soapAction = soapAction;
		}

		public override string GetHttpVerbName() { return verb; }
		public override byte[] GetPreloadedEntityBody() { return body; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }

		public override string GetKnownRequestHeader(int index)
		{
			if (index == HeaderContentType) return contentType;
			if (index == HeaderContentLength) return body.Length.ToString();
			return base.GetKnownRequestHeader(index);
		}

		public override string GetUnknownRequestHeader(string name)
		{
			return string.Compare(name, "SOAPAction", true) == 0 ? soapAction : base.GetUnknownRequestHeader(name);
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			return soapAction == null ? null : new string[][] { new string[] { "SOAPAction", soapAction } };
		}

		public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }

		public override void SendKnownResponseHeader(int index, string value)
		{
			if (index == HeaderContentType) ContentType = value;
		}

		public override void EndOfRequest()
		{
			base.EndOfRequest();
			Done.Set();
		}
	}
}
