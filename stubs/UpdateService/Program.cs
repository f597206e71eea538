// Stand-in for the update server that UpService (src/de/dalmemex/soap1/Reference.cs) calls, which is
// not to be had: a SOAP 1.1 service on HttpListener that serves the files of a folder.
// Usage: mono UpdateService.exe FOLDER PORT [PROXYUSER PROXYPASSWORD]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Dalmemex.Tools.de.dalmemex.soap1;

namespace Dalmemex.Tools.UpdateService
{
	public class Server
	{
		const string NS = "http://soap.dalmemex.de/updateservice/Main.asmx";
		const string SoapNS = "http://schemas.xmlsoap.org/soap/envelope/";
		// Run- und Plugin-Einträge eines Programms; wird nicht als Datei angeboten
		public const string DataFile = "update.xml";

		class Upload
		{
			public string File;
			public SortedDictionary<int,byte[]> Parts = new SortedDictionary<int,byte[]>();
		}

		string _Folder;
		string _ProxyAuthorization;
		HttpListener _Listener = new HttpListener();
		Dictionary<string,Upload> _Uploads = new Dictionary<string,Upload>();

		public static void Main(string[] args)
		{
			Start(args);
			Console.WriteLine("Update service on http://*:" + args[1] + "/updateservice/ serving " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		// Startet den Dienst auf einem eigenen Thread; Stop() am Listener beendet ihn
		public static HttpListener Start(string[] args)
		{
			Server s = new Server();
			s._Folder = args[0];
			if(args.Length > 3)
				s._ProxyAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3]));
			s._Listener.Prefixes.Add("http://*:" + args[1] + "/updateservice/");
			s._Listener.Start();
			Thread t = new Thread(s.Serve);
			t.IsBackground = true;
			t.Start();
			return s._Listener;
		}

		void Serve()
		{
			while(true)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = _Listener.GetContext();
				}
				catch
				{
					return;
				}
				try
				{
					Handle(ctx.Request,ctx.Response);
				}
				catch(Exception ex)
				{
					ctx.Response.StatusCode = 500;
					Write(ctx.Response,"Fault",SoapNS,delegate(XmlWriter w)
					{
						w.WriteElementString("faultcode","soap:Server");
						w.WriteElementString("faultstring",ex.Message);
						w.WriteElementString("detail","");
					});
				}
				ctx.Response.Close();
			}
		}

		void Handle(HttpListenerRequest req,HttpListenerResponse rs)
		{
			// als Proxy angesprochen (absolute URL): Anmeldung verlangen, wenn gesetzt
			if(_ProxyAuthorization != null && req.RawUrl.StartsWith("http") && req.Headers["Proxy-Authorization"] != _ProxyAuthorization)
			{
				rs.StatusCode = 407;
				rs.AddHeader("Proxy-Authenticate","Basic realm=\"UpdateService\"");
				return;
			}
			if(req.HttpMethod == "GET")
			{
				byte[] b = File.ReadAllBytes(Path.Combine(_Folder,Uri.UnescapeDataString(req.Url.AbsolutePath.Substring("/updateservice/".Length))));
				rs.OutputStream.Write(b,0,b.Length);
				return;
			}
			XmlDocument doc = new XmlDocument();
			doc.Load(req.InputStream);
			XmlElement call = (XmlElement)doc.DocumentElement["Body",SoapNS].FirstChild;
			string op = call.LocalName;
			object result = Call(op,call,req,rs);
			Write(rs,op + "Response",NS,delegate(XmlWriter w)
			{
				Serializer(result.GetType(),op + "Result").Serialize(w,result);
			});
		}

		object Call(string op,XmlElement call,HttpListenerRequest req,HttpListenerResponse rs)
		{
			string dir = Path.Combine(_Folder,Arg(call,"AppId"),Arg(call,"DebugPfad"));
			Upload upload;
			switch(op)
			{
				case "GetUpdate":
					return GetUpdate(dir);
				case "GetFile":
					byte[] b = File.ReadAllBytes(Path.Combine(dir,Arg(call,"FileName")));
					MemoryStream ms = new MemoryStream();
					using(GZipStream gz = new GZipStream(ms,CompressionMode.Compress))
						gz.Write(b,0,b.Length);
					return ms.ToArray();
				case "UploadStart":
					string id = Guid.NewGuid().ToString("N");
					upload = new Upload();
					upload.File = Path.Combine(_Folder,"uploads",Arg(call,"strCustId") + "_" + Arg(call,"strAppId") + ".zip");
					_Uploads[id] = upload;
					rs.AppendCookie(new Cookie("UploadSession",id,"/"));
					return true;
				case "UploadData":
					StartedUpload(req).Parts[int.Parse(Arg(call,"iPartId"))] = Convert.FromBase64String(Arg(call,"bData"));
					return true;
				case "UploadEnd":
					upload = StartedUpload(req);
					Directory.CreateDirectory(Path.GetDirectoryName(upload.File));
					using(FileStream fs = File.Create(upload.File))
						foreach(byte[] part in upload.Parts.Values)
							fs.Write(part,0,part.Length);
					_Uploads.Remove(req.Cookies["UploadSession"].Value);
					return true;
			}
			throw new NotSupportedException("Unknown operation " + op);
		}

		cUpdate GetUpdate(string dir)
		{
			cUpdate up = new cUpdate();
			string data = Path.Combine(dir,DataFile);
			if(File.Exists(data))
				using(Stream s = File.OpenRead(data))
					up = (cUpdate)Serializer(typeof(cUpdate),"cUpdate").Deserialize(s);
			List<cFiles> files = new List<cFiles>();
			foreach(string f in Directory.GetFiles(dir))
			{
				if(Path.GetFileName(f) == DataFile)
					continue;
				cFiles cf = new cFiles();
				cf.Name = Path.GetFileName(f);
				byte[] b = File.ReadAllBytes(f);
				cf.MD5HASH = BitConverter.ToString(MD5.Create().ComputeHash(b)).Replace("-","");
				cf.Size = b.Length;
				// nur ganze Sekunden: Mono setzt die Zeit einer Datei nur auf Mikrosekunden genau
				DateTime t = File.GetLastWriteTime(f);
				cf.LastWriteTime = t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond));
				files.Add(cf);
			}
			up.Files = files.ToArray();
			// der Client durchläuft diese Arrays ohne Prüfung auf null
			if(up.Plugin != null)
				foreach(cPlugin p in up.Plugin)
				{
					if(p.Run == null)
						p.Run = new cRun[0];
					if(p.IsInstalled == null)
						p.IsInstalled = new cIsInstalled[0];
				}
			return up;
		}

		Upload StartedUpload(HttpListenerRequest req)
		{
			Cookie c = req.Cookies["UploadSession"];
			if(c == null || !_Uploads.ContainsKey(c.Value))
				throw new InvalidOperationException("No upload started");
			return _Uploads[c.Value];
		}

		static string Arg(XmlElement call,string name)
		{
			XmlElement e = call[name,NS];
			return e == null ? "" : e.InnerText;
		}

		static XmlSerializer Serializer(Type type,string root)
		{
			XmlRootAttribute attr = new XmlRootAttribute(root);
			attr.Namespace = NS;
			return new XmlSerializer(type,attr);
		}

		static void Write(HttpListenerResponse rs,string element,string ns,Action<XmlWriter> body)
		{
			rs.ContentType = "text/xml; charset=utf-8";
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			using(XmlWriter w = XmlWriter.Create(rs.OutputStream,settings))
			{
				w.WriteStartElement("soap","Envelope",SoapNS);
				w.WriteStartElement("soap","Body",SoapNS);
				w.WriteStartElement(element,ns);
				body(w);
				w.WriteEndDocument();
			}
		}
	}
}
