/*
 * Runs UpdateClient end to end against the HTTP service from Server.Start, in a fresh temporary
 * tree. srv holds the server files and srv/7 the files of app 7; app is the client's target
 * folder. Tests give server files fixed write times and call Check, then assert on the target
 * folder, the count from OnFinishFiles, and logs written by a compiled helper program.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Services.Protocols;
using Dalmemex.Tools.de.dalmemex.soap1;
using Dalmemex.Tools.UpdateService;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.CSharp;
using Xunit;

namespace Dalmemex.Tools.Tests
{
	// Each test runs the library against its own update service stand-in on a free port.
	public class UpdateClientTests : IDisposable
	{
		/// <summary>
		/// Uses whole seconds because the server drops fractions of a second from write times, and
		/// the tests compare client file times with it exactly.
		/// </summary>
		static readonly DateTime ServerTime = new DateTime(2020,1,1,12,0,0);
		string _Root = Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
		string _ServerDir;
		string _AppDir;
		string _SourceDir;
		string _Url;
		List<HttpListener> _Listeners = new List<HttpListener>();
		/// <summary>
		/// -1 means OnFinishFiles has not fired since Check reset it, so asserting 0 also proves
		/// the event came.
		/// </summary>
		int _Updated = -1;

		public UpdateClientTests()
		{
			_ServerDir = Path.Combine(_Root,"srv");
			_AppDir = Path.Combine(_ServerDir,"7");
			_SourceDir = Path.Combine(_Root,"app");
			Directory.CreateDirectory(_AppDir);
			_Url = StartService() + "/updateservice";
		}

		public void Dispose()
		{
			foreach(HttpListener l in _Listeners)
				l.Close();
			Directory.Delete(_Root,true);
		}

		/// <summary>
		/// Finds a free port by binding port 0 on loopback and releasing it, then starts a service
		/// there. Two extra arguments (user, password) make it demand Basic proxy login. Returns
		/// the base URL without a path.
		/// </summary>
		string StartService(params string[] proxyLogin)
		{
			TcpListener free = new TcpListener(IPAddress.Loopback,0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			List<string> args = new List<string> {_ServerDir,port.ToString()};
			args.AddRange(proxyLogin);
			_Listeners.Add(Server.Start(args.ToArray()));
			return "http://127.0.0.1:" + port;
		}

		/// <summary>
		/// Any parameter makes Check start programs. Each call adds one more OnFinishFiles handler
		/// to the given client.
		/// </summary>
		bool Check(UpdateClient uc,params string[] parameters)
		{
			_Updated = -1;
			uc.OnFinishFiles += delegate(int UpdatedFiles) { _Updated = UpdatedFiles; };
			// a dialog would block the check for good: run it on a thread of its own and fail after 30 s
			bool rc = false;
			Exception error = null;
			Thread t = new Thread(delegate()
			{
				try
				{
					rc = uc.Check(7,"",_SourceDir,parameters.Length > 0,parameters);
				}
				catch(Exception ex)
				{
					error = ex;
				}
			});
			t.IsBackground = true;
			t.Start();
			Assert.True(t.Join(30000),"Check is blocked, by a dialog or otherwise");
			// An exception from the worker thread is rethrown here, so Assert.Throws sees it.
			if(error != null)
				throw error;
			return rc;
		}

		static void WriteFile(string path,string content,DateTime time)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path,content);
			File.SetLastWriteTime(path,time);
		}

		/// <summary>
		/// The root needs the service namespace, because the server's XmlSerializer expects cUpdate
		/// in it.
		/// </summary>
		void DataFile(string entries)
		{
			File.WriteAllText(Path.Combine(_AppDir,Server.DataFile),"<cUpdate xmlns='http://soap.dalmemex.de/updateservice/Main.asmx'>" + entries + "</cUpdate>");
		}

		// a program that writes its arguments to <first argument>.log beside itself
		static void CompileTool(string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			CompilerParameters p = new CompilerParameters();
			p.GenerateExecutable = true;
			p.OutputAssembly = path;
			// The tool joins its arguments with spaces into a log named by the first one: tool.exe
			// run p1 x y writes run.log containing run p1 x y.
			CompilerResults r = new CSharpCodeProvider().CompileAssemblyFromSource(p,"using System.IO; class Tool { static void Main(string[] a) { "
				+ "File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Tool).Assembly.Location),a[0] + \".log\"),string.Join(\" \",a)); } }");
			Assert.Empty(r.Errors);
		}

		/// <summary>
		/// Polls up to 100 times at 100 ms intervals, then waits 100 ms more so the writer can
		/// finish; a log that never appears makes ReadAllText throw.
		/// </summary>
		string WaitForLog(string name)
		{
			string path = Path.Combine(_SourceDir,name + ".log");
			for(int i = 0;i < 100 && !File.Exists(path);i++)
				Thread.Sleep(100);
			Thread.Sleep(100);
			return File.ReadAllText(path);
		}

		[Fact]
		public void Check_UpdatesMissingChangedAndStaleFilesOnly()
		{
			// missing.txt is absent on the client, changed.txt differs in content, stale.txt only
			// in being a day older, and current.txt is identical, so three updates are expected.
			foreach(string name in new string[] {"missing.txt","changed.txt","stale.txt","current.txt"})
				WriteFile(Path.Combine(_AppDir,name),"new " + name,ServerTime);
			WriteFile(Path.Combine(_SourceDir,"changed.txt"),"old",ServerTime);
			WriteFile(Path.Combine(_SourceDir,"stale.txt"),"new stale.txt",ServerTime.AddDays(-1));
			WriteFile(Path.Combine(_SourceDir,"current.txt"),"new current.txt",ServerTime);

			Assert.True(Check(new UpdateClient(_Url)));
			Assert.Equal(3,_Updated);
			foreach(string name in new string[] {"missing.txt","changed.txt","stale.txt"})
			{
				Assert.Equal("new " + name,File.ReadAllText(Path.Combine(_SourceDir,name)));
				Assert.Equal(ServerTime,File.GetLastWriteTime(Path.Combine(_SourceDir,name)));
			}

			// A second run on the updated folder must find nothing to do.
			Check(new UpdateClient(_Url));
			Assert.Equal(0,_Updated);
		}

		[Fact]
		public void Check_CreatesSourceDirAndSkipsFilesNotToDownload()
		{
			WriteFile(Path.Combine(_AppDir,"app.txt"),"app",ServerTime);
			WriteFile(Path.Combine(_AppDir,"Local.INI"),"server settings",ServerTime);
			UpdateClient uc = new UpdateClient(_Url);
			// Given in lower case while the server has Local.INI, so the exclusion must ignore
			// case.
			uc.AddNotToDownload("local.ini");

			Check(uc);
			Assert.True(File.Exists(Path.Combine(_SourceDir,"app.txt")));
			Assert.False(File.Exists(Path.Combine(_SourceDir,"Local.INI")));
		}

		[Fact]
		public void Check_MovesReplacedFilesToDatedFolder()
		{
			// The first pass expects a folder named by today's date as yyMMdd; the second pass on
			// the same day expects that name with 01 appended.
			string dated = Path.Combine(_SourceDir,DateTime.Now.ToString("yyMMdd"));
			foreach(string expected in new string[] {dated,dated + "01"})
			{
				string old = File.Exists(Path.Combine(_SourceDir,"app.txt")) ? File.ReadAllText(Path.Combine(_SourceDir,"app.txt")) : "first";
				WriteFile(Path.Combine(_SourceDir,"app.txt"),old,ServerTime);
				WriteFile(Path.Combine(_AppDir,"app.txt"),expected,ServerTime);
				UpdateClient uc = new UpdateClient(_Url);
				uc._MakeCopyOfUpdatesFiles = true;
				string created = null;
				uc.OnUpdateDirCreated += delegate(string Dir) { created = Dir; };

				Check(uc);
				Assert.Equal(expected,created);
				Assert.Equal(old,File.ReadAllText(Path.Combine(expected,"app.txt")));
				Assert.Equal(expected,File.ReadAllText(Path.Combine(_SourceDir,"app.txt")));
			}
		}

		[Fact]
		public void Check_StartsRunEntriesAfterUpdate()
		{
			CompileTool(Path.Combine(_AppDir,"tool.exe"));
			// The File entry is expected to get Check's parameters appended (run p1 x y); the
			// Assembly entry gets only its own (asm p1).
			DataFile("<Run><cRun><Typ>File</Typ><Name>tool.exe</Name><Parameter>run p1</Parameter></cRun>"
				+ "<cRun><Typ>Assembly</Typ><Name>tool.exe</Name><Parameter>asm p1</Parameter></cRun></Run>");

			Assert.True(Check(new UpdateClient(_Url),"x","y"));
			Assert.Equal("asm p1",WaitForLog("asm"));
			Assert.Equal("run p1 x y",WaitForLog("run"));
		}

		[Fact]
		public void Check_InstallsMissingPluginsOnly()
		{
			// Installers sit in srv/plugins, outside app 7, and are served by plain GET under
			// /updateservice/plugins/.
			CompileTool(Path.Combine(_ServerDir,"plugins","tool.exe"));
			Environment.SetEnvironmentVariable("UPDATE_TEST_DIR",_Root);
			File.WriteAllText(Path.Combine(_Root,"installed.marker"),"");
			string plugin = "<cPlugin><Name>{0}</Name><DownloadPfad>" + _Url + "/plugins/{1}</DownloadPfad><Parameter>{0}</Parameter>"
				+ "<IsInstalled><cIsInstalled><Type>{2}</Type><Pfad>{3}</Pfad></cIsInstalled></IsInstalled></cPlugin>";
			// Only installedplugin's marker exists, so only the other two are expected to be
			// fetched and run with their name as parameter; none.exe must never be fetched.
			DataFile("<Plugin>" + string.Format(plugin,"fileplugin","tool.exe","File","%UPDATE_TEST_DIR%/missing.marker")
				+ string.Format(plugin,"regplugin","tool.exe","Reg","HKEY_CURRENT_USER\\Software\\DalmemexUpdateTest\\Missing")
				+ string.Format(plugin,"installedplugin","none.exe","File","%UPDATE_TEST_DIR%/installed.marker") + "</Plugin>");
			// an older, larger installer of the same name
			Directory.CreateDirectory(_SourceDir);
			// 100000 zero bytes under the installer's name; the server's bytes are expected to
			// replace them.
			File.WriteAllBytes(Path.Combine(_SourceDir,"tool.exe"),new byte[100000]);

			Check(new UpdateClient(_Url));
			Assert.Equal(File.ReadAllBytes(Path.Combine(_ServerDir,"plugins","tool.exe")),File.ReadAllBytes(Path.Combine(_SourceDir,"tool.exe")));
			Assert.Equal("fileplugin",WaitForLog("fileplugin"));
			Assert.Equal("regplugin",WaitForLog("regplugin"));
			Assert.False(File.Exists(Path.Combine(_SourceDir,"none.exe")));
		}

		[Fact]
		public void Check_ThroughProxy_UsesBuiltInUrlAndStopsWithoutProxyLogin()
		{
			WriteFile(Path.Combine(_AppDir,"app.txt"),"app",ServerTime);
			IWebProxy oldProxy = GlobalProxySelection.Select;
			try
			{
				// Requests to the built-in URL reach this listener as a proxy, with absolute URLs;
				// the listener accepts any host on its port.
				GlobalProxySelection.Select = new WebProxy(_Url.Replace("/updateservice",""));
				Check(new UpdateClient(true));
				Assert.True(File.Exists(Path.Combine(_SourceDir,"app.txt")));

				// a file that can't be replaced (immutable, as a file in use on Windows) stops the update without a dialog
				WriteFile(Path.Combine(_AppDir,"app.txt"),"app 2",ServerTime);
				// chattr +i makes the file immutable on Linux; the nogui client must give up with
				// 0 updates and the old content.
				Process.Start("chattr","+i " + Path.Combine(_SourceDir,"app.txt")).WaitForExit();
				try
				{
					Check(new UpdateClient(true));
					Assert.Equal(0,_Updated);
					Assert.Equal("app",File.ReadAllText(Path.Combine(_SourceDir,"app.txt")));
				}
				finally
				{
					// The flag must be cleared, or neither the later Directory.Delete nor Dispose
					// can remove the file.
					Process.Start("chattr","-i " + Path.Combine(_SourceDir,"app.txt")).WaitForExit();
				}

				Directory.Delete(_SourceDir,true);
				// A second service demands login user:secret, which default credentials can't
				// satisfy; the client is expected to finish with nothing downloaded and its folder
				// recreated but empty.
				GlobalProxySelection.Select = new WebProxy(StartService("user","secret"));
				bool finished = false;
				UpdateClient uc = new UpdateClient(true);
				uc.OnFinish += delegate { finished = true; };
				Check(uc);
				Assert.True(finished);
				Assert.Equal(0,_Updated);
				Assert.Empty(Directory.GetFiles(_SourceDir));
			}
			finally
			{
				// GlobalProxySelection is process-wide, so it is restored for later tests.
				GlobalProxySelection.Select = oldProxy;
			}
		}

		[Fact]
		public void UploadFile_ArrivesAsZipOfTheSameBytes()
		{
			// 250000 random bytes from seed 1, enough to need several upload parts.
			byte[] large = new byte[250000];
			new Random(1).NextBytes(large);
			File.WriteAllBytes(Path.Combine(_Root,"large.bin"),large);
			File.WriteAllText(Path.Combine(_Root,"a.txt"),"first");
			File.WriteAllText(Path.Combine(_Root,"b.txt"),"second");
			UpdateClient uc = new UpdateClient(_Url);
			List<double> progress = new List<double>();
			// The throw on the second report must not fail the upload. The server keys parts by
			// iPartId in a SortedDictionary, so a resent part overwrites its slot and the file is
			// joined in number order.
			uc.OnUploadFile += delegate(double dPercent)
			{
				progress.Add(dPercent);
				// the second part is sent again: it must keep its number
				if(progress.Count == 2)
					throw new IOException("progress display failed");
			};

			// The server names the zip CUSTID_APPID.zip, so app 7 and customer 42 give 42_7.zip.
			Assert.True(uc.UploadFile("7","42",Path.Combine(_Root,"large.bin"),false));
			Assert.True(progress.Count > 1);
			Assert.Equal(100,progress[progress.Count - 1]);
			Assert.True(uc.UploadFile("7","43",new string[] {Path.Combine(_Root,"a.txt"),Path.Combine(_Root,"b.txt")},true));

			Assert.Equal(large,Unzip("42_7.zip")["large.bin"]);
			Dictionary<string,byte[]> shadow = Unzip("43_7.zip");
			Assert.Equal("first",System.Text.Encoding.ASCII.GetString(shadow["a.txt"]));
			Assert.Equal("second",System.Text.Encoding.ASCII.GetString(shadow["b.txt"]));
		}

		Dictionary<string,byte[]> Unzip(string name)
		{
			Dictionary<string,byte[]> entries = new Dictionary<string,byte[]>();
			using(ZipFile zip = new ZipFile(Path.Combine(_ServerDir,"uploads",name)))
				foreach(ZipEntry entry in zip)
				{
					MemoryStream ms = new MemoryStream();
					zip.GetInputStream(entry).CopyTo(ms);
					entries[entry.Name] = ms.ToArray();
				}
			return entries;
		}

		[Fact]
		public void Check_ThrowsWhenFileOrServiceIsMissing()
		{
			string serverFile = Path.Combine(_AppDir,"gone.txt");
			WriteFile(serverFile,"gone",ServerTime);
			UpdateClient uc = new UpdateClient(_Url);
			// Deleting the server file once the client reports get files makes GetFile fail on the
			// server, which answers with a SOAP fault; the client is expected to throw
			// SoapException.
			uc.OnUpdate += delegate(string Message)
			{
				if(Message == "get files")
					File.Delete(serverFile);
			};
			Assert.Throws<SoapException>(() => Check(uc));

			// With the listener closed the connection fails, which is expected to surface as
			// WebException.
			_Listeners[0].Close();
			Assert.Throws<WebException>(() => Check(new UpdateClient(_Url)));
		}

		[Fact]
		public void BeginGetUpdate_ReturnsTheSameListAsGetUpdate()
		{
			WriteFile(Path.Combine(_AppDir,"app.txt"),"app",ServerTime);
			UpService soap = new UpService();
			soap.Url = _Url + "/Main.asmx";

			cUpdate async = soap.EndGetUpdate(soap.BeginGetUpdate(7,"",null,null));
			cUpdate sync = soap.GetUpdate(7,"");
			Assert.Equal("app.txt",async.Files[0].Name);
			Assert.Equal(sync.Files[0].MD5HASH,async.Files[0].MD5HASH);
			Assert.Equal(sync.Files.Length,async.Files.Length);
		}

		[Fact]
		public void CheckInstance_StopsCheckWhileProcessOfTheSameNameRuns()
		{
			WriteFile(Path.Combine(_AppDir,"app.txt"),"app",ServerTime);
			// A copy of sleep under this test process's name runs for 60 s, so CheckInstance
			// should report another instance and Check should return false without creating the
			// folder.
			string sleep = Path.Combine(_Root,Process.GetCurrentProcess().ProcessName);
			File.Copy("/bin/sleep",sleep);
			Process other = Process.Start(sleep,"60");
			try
			{
				UpdateClient uc = new UpdateClient(_Url);
				Assert.True(uc.CheckInstance());
				bool finished = false;
				uc.OnFinish += delegate { finished = true; };
				Assert.False(Check(uc,"x"));
				Assert.True(finished);
				Assert.False(Directory.Exists(_SourceDir));
			}
			finally
			{
				other.Kill();
				other.WaitForExit();
			}
			// The test process has this name too, so only the extra process counts.
			Assert.False(new UpdateClient(_Url).CheckInstance());
		}
	}
}
