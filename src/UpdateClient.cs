using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Net;
using System.Collections;
using System.ServiceProcess;
using System.Web;
using System.Runtime.InteropServices;
using System.Diagnostics ;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using Dalmemex;
using nxSecSetter;
using Dalmemex.Tools.de.dalmemex.soap1;



namespace Dalmemex.Tools
{
	public class UpdateClient
	{
		private const int SW_SHOWNORMAL = 1;
		#region Event-Definitionen

		public delegate void EventUploadFile(double dPercent);
		public delegate void EventUpdate(string Message);
		public delegate void EventDownload(int Max,int Pos);
		public delegate void EventFinsih();
		public delegate void EventFinishFiles(int UpdatedFiles);

		public event EventUploadFile OnUploadFile;
		public event EventUpdate OnUpdate;
		public event EventDownload OnDownload;
		public event EventFinsih OnFinish;
		public event EventFinishFiles OnFinishFiles;
		public event EventUpdate OnUpdateDirCreated;

		#endregion
		
		#region Variabeln

		string _UpdateUrl="http://soap.updateserver.example/updateservice";

		bool _bNoGui=false;
		int _UpdateFiles;

		#endregion
		
		#region Public Elements

		public bool _DontShowDebugLogging=false;
		public bool _MakeCopyOfUpdatesFiles=false;
		public bool _UseSmallTimeOut=false;
		private string _strUpdatePath=null;

		public Hashtable _htNotToDownload=null ; // Files die nicht gedownloadet werden sollen 

		#endregion
		
		#region Constructors

		public UpdateClient ()
		{
			_bNoGui=false;
			InitClass();
			_UseSmallTimeOut=false;
		}
		public UpdateClient(bool NoGui)
		{
			_bNoGui=NoGui;
			// Without a GUI the progress messages are also suppressed.
			_DontShowDebugLogging = NoGui;
			_UseSmallTimeOut=false;
			InitClass();
		}
		// Update-URL als Konstruktor-Parameter
		public UpdateClient(string strUpdateUrl)
		{
			_bNoGui = false;
			_UpdateUrl = strUpdateUrl;
			// Setting this skips the proxy check in Check.
			_UseSmallTimeOut=true;
			InitClass();
		}
		#endregion

		#region Private Variablen
		
		private Dalmemex.Tools.de.dalmemex.soap1.UpService _soapServ;
	

		#endregion

		#region Private-Method
		
		private void InitClass()
		{
			// CertificatePolicy is process-wide, so this applies to every HTTPS request in the
			// process. Each new instance sets it again.
			System.Net.ServicePointManager.CertificatePolicy = new Dalmemex.Tools.trustedCertificatePolicy();
			_UpdateFiles=0;
		}
		
		#region RunningInstance
		
		[DllImport("User32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

		[DllImport("User32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);
		
		#endregion
		#endregion

		#region Public-Method

		#region CheckInstance
		
		public bool CheckInstance ()
		{
			Process instance = RunningInstance();

			if (instance == null)
			{
				return false;
			}

			HandleRunningInstance(instance);

			return true;
		}
		
		public static Process RunningInstance ()
		{
			Process current = Process.GetCurrentProcess();
			// Only the process name is compared. Any other process started from an executable with
			// the same name counts, and the first one found is returned.
			Process [] process = Process.GetProcessesByName(current.ProcessName);
   
			//Loop through the running processes in with the same name 
			foreach (Process process1 in process)
			{
				//Ignore the current process 
				if (process1.Id != current.Id) 
				{  
					//Return the other process instance.  
					return process1;
				}
			}
   
			//No other instance was found, return null.  
			return null;
		}

		public static void HandleRunningInstance (Process instance)
		{
			// SW_SHOWNORMAL restores a minimized window before it is brought to the front.
			ShowWindowAsync(instance.MainWindowHandle, SW_SHOWNORMAL);
			SetForegroundWindow(instance.MainWindowHandle);
		}
		#endregion
		#region SecSetter

		/// <summary>
		/// Returns false on any exception thrown while granting the permission, and true otherwise.
		/// </summary>
		public bool SecSetter(String Name,String Description,String Permission,String Url)
		{
			try
			{
				nxSecSetter.soapSec ss = new nxSecSetter.soapSec();
				ss.SetSecurety(Name,Description, Permission,Url);
				ss = null;
			}
			catch 
			{
				return false;
			}
			return true;
		}
		#endregion
		
		#region Check

		/// <summary>
		/// Returns false only when StartApp is set and another instance is running; in that case
		/// nothing is downloaded. Download failures still return true. OnFinish is raised on both
		/// paths.
		/// </summary>
		public bool Check(int AppId,string debug,string SourceDir,bool StartApp,string [] _OptParameter)
		{
			// keine Updatedaten auf dem Server vorhanden
			_strUpdatePath = string.Empty;
			try
			{
				nxSecSetter.soapSec ss = new nxSecSetter.soapSec();
				// Failure is ignored and the update goes on.
				ss.SetSecurety("Dalmemex (Update Client)","Update Client:", "FullTrust",_UpdateUrl + "*");
				ss = null;
			}
			catch 
			{
			}
			try
			{
				// A process with the same name is brought to the front and no update is done.
				if((true == StartApp) && CheckInstance())
				{
					if(false == _DontShowDebugLogging)
						_OnUpdate("Finish: Find running Instance");
					_OnFinish();
					return false;
				}
			}
			catch
			{
			}
			if(false == _DontShowDebugLogging)
				_OnUpdate("check the destination directory ");
			// The folder must exist before any file in it is opened for writing.
			if(Directory.Exists(SourceDir) == false)
				Directory.CreateDirectory(SourceDir);

			if(false == _DontShowDebugLogging)
				_OnUpdate("check proxy");
			IWebProxy currentProxy = GlobalProxySelection.Select;
			// Testen ob überhaupt Proxy vorhanden ist sonst Error !
			CheckProxyAut chkP=null;
			if(_UseSmallTimeOut==false)
			{
				string urlCheck=_UpdateUrl + "/Main.asmx"  ;
				chkP = new CheckProxyAut(urlCheck,_bNoGui);
			}

			// SOAP starten 
			_soapServ = new Dalmemex.Tools.de.dalmemex.soap1.UpService();
			_soapServ.Url = _UpdateUrl + "/Main.asmx";
			Dalmemex.Debug.AddText("Check: UpdateURL:" + _soapServ.Url);
			_soapServ.CookieContainer = new CookieContainer();
			if(_UseSmallTimeOut)
			{
				_soapServ.Timeout=15000; // 15sec
			}
			// If the proxy check was cancelled, no SOAP call is made, yet Check still finishes and
			// returns true.
			if(chkP==null || chkP.Cancel==false)
			{
			// soap call Get Update 
			_soapServ.Timeout = 10000;
			// GetUpdate uses the 10-second timeout set just above. The later GetFile calls use 200
			// seconds.
			Dalmemex.Tools.de.dalmemex.soap1.cUpdate cUp = _soapServ.GetUpdate(AppId,debug);
			_soapServ.Timeout = 200000;

			if(false == _DontShowDebugLogging)
				_OnUpdate("get plugins");	
			// ab Version 4 ist Pluginunterstützung möglich
			// Plugins feststellen und update evtl. download
			CheckPlugins(cUp,AppId,debug,SourceDir);
			// Files überprüfen ob vorhanden und 
			if(false == _DontShowDebugLogging)
				_OnUpdate("get files");	
			CheckFile(cUp,AppId,debug,SourceDir);

			// Puts back the default proxy captured before the proxy check.
			GlobalProxySelection.Select = currentProxy;
			// Updateprogramm starten wenn parameter gesetzt ist und runInfo
			
			if(StartApp && cUp.Run != null)
			{
				// Run entries start in order without waiting, each with the caller's optional
				// parameters added.
				for(int i=0;i<cUp.Run.Length;i++)
				{
					Debug.AddText("Starte Applikation: " + cUp.Run[i].Name);
					RunProgramm(false,SourceDir,cUp.Run[i],_OptParameter);
				}
			}
			}

			if(false == _DontShowDebugLogging)
				_OnUpdate("Finish:");	
			_OnFinish();
			return true;
		}
		public bool Check(int AppId,string debug,string SourceDir,bool StartApp)
		{
			string [] _OptParameter={};
			return Check(AppId,debug,SourceDir,StartApp,_OptParameter);
		}
		public bool Check(int AppId,string debug,string SourceDir)
		{
			string [] _OptParameter={};
			return Check(AppId,debug,SourceDir,true,_OptParameter);
		}

		#endregion
		
		#region Auxiliary method CheckPlugin
		private void CheckPlugins(Dalmemex.Tools.de.dalmemex.soap1.cUpdate cUp,int AppId,string debug,string SourceDir)
		{
			// ist mindestens ein plugin vorhanden?
			if(cUp.Plugin != null)
			{
				// A plugin is downloaded as soon as any file or reg check fails. Other check types
				// are ignored, and a plugin with no checks is never downloaded.
				for(int i=0;i<cUp.Plugin.Length;i++)
				{
					bool bDownload=false;
					for(int j=0;j<cUp.Plugin[i].IsInstalled.Length;j++)
					{
						Dalmemex.Tools.de.dalmemex.soap1.cIsInstalled _is = cUp.Plugin[i].IsInstalled[j];
						if(_is.Type.ToLower() == "file")
						{
							if(!CheckFilePlugin(_is))
							{
								bDownload=true;
								break;
							}
						}
						else if(_is.Type.ToLower()=="reg")
						{
							if(!CheckRegPlugin(_is))
							{
								bDownload=true;
								break;
							}
						}
					}
					if(bDownload)
					{
						// nach \ suchen 
						int pos=cUp.Plugin[i].DownloadPfad.LastIndexOf("\\");
						if(pos==-1)
							pos=cUp.Plugin[i].DownloadPfad.LastIndexOf("/");
						if(pos>0)
						{
							// filenamen
							string Filename = cUp.Plugin[i].DownloadPfad.Substring(pos);
							_OnUpdate("Download: " + cUp.Plugin[i].Name);
							// Datei runterladen
							DownloadPluginFile(cUp.Plugin[i].DownloadPfad,SourceDir + Path.DirectorySeparatorChar + Filename);
							// run Vorher anstossen
							for(int j=0;j<cUp.Plugin[i].Run.Length;j++)
							{
								// The plugin's own Run entries run and are waited for before the
								// downloaded file itself is started.
								RunProgramm(true,SourceDir,cUp.Plugin[i].Run[j],new string[0]);
							}
							// The downloaded file is started as type File with the plugin's
							// parameter, and its exit is waited for.
							Dalmemex.Tools.de.dalmemex.soap1.cRun _run = new Dalmemex.Tools.de.dalmemex.soap1.cRun();
							_run.Name=Filename;
							_run.Parameter=cUp.Plugin[i].Parameter;
							_run.Typ = "File";
							RunProgramm(true,SourceDir,_run,new string[0]);
						}
					}
				}
			}
		}
		/// <summary>
		/// The first request only reads the length and is closed; WebClient then fetches the data
		/// again. With no length the maximum shown is 100,000,000 bytes.
		/// </summary>
		private void DownloadPluginFile(string Url,string dest)
		{
			const int iMB100 = 100000000;
			System.Net.WebRequest wr = WebRequest.Create(Url);
			System.Net.WebResponse ws = wr.GetResponse();
			// keine content length
			long iMaximum = iMB100;
			if(ws.ContentLength > 0)
				iMaximum=ws.ContentLength;
			// Antwort schließen, sonst bleibt die Verbindung belegt und der nächste Download wartet bis zum Timeout
			ws.Close();
			
			WebClient wc = new WebClient();
			System.IO.Stream data = wc.OpenRead(Url);
			System.IO.FileStream fstream = System.IO.File.Create(dest);
			int iCurrent = 0;
			byte [] bRead = new byte[2040];
			int iAnz=0;
			do
			{
				// OutputStream 
				iAnz = data.Read(bRead,0,2040);
				// The last pass reads 0 bytes, so it writes nothing, but it still reports
				// progress.
				fstream.Write(bRead,0,iAnz);
				iCurrent+=iAnz;
				_OnDownload((int)iMaximum,iCurrent);
			}while(iAnz!=0);
			
			data.Close();
			fstream.Close();
		}
		private bool CheckFilePlugin(Dalmemex.Tools.de.dalmemex.soap1.cIsInstalled _is)
		{
			string Pfad = MakePfad(_is.Pfad);
			if(File.Exists(Pfad))
				return true;
			return false;
		}
		private bool CheckRegPlugin(Dalmemex.Tools.de.dalmemex.soap1.cIsInstalled _is)
		{
			// Pfad anaylisieren
			Microsoft.Win32.RegistryKey reg = null;
			// Pfad must be "ROOT\subkey". Without a backslash, IndexOf returns -1 and Substring
			// throws. An unknown root returns false. Only the key's existence is checked.
			int pos = _is.Pfad.IndexOf("\\");
			string Root = _is.Pfad.Substring(0,pos);
			string KeyName = _is.Pfad.Substring(pos+1);
			
			if(Root.ToUpper()=="HKEY_CURRENT_USER")
				reg = Registry.CurrentUser.OpenSubKey(KeyName);
			else if(Root.ToUpper()=="HKEY_LOCAL_MACHINE")
				reg = Registry.LocalMachine.OpenSubKey(KeyName);
			else if(Root.ToUpper()=="HKEY_USERS")
				reg = Registry.Users.OpenSubKey(KeyName);
			else if(Root.ToUpper()=="HKEY_CURRENT_CONFIG")
				reg = Registry.CurrentConfig.OpenSubKey(KeyName);
			else if(Root.ToUpper()=="HKEY_CLASSES_ROOT")
				reg = Registry.ClassesRoot.OpenSubKey(KeyName);

			if(reg != null)
			{
				reg.Close();
				return true;
			}
			return false;
		}
		private string MakePfad(string Pfad)
		{
			Regex r = new Regex("%(.*)%",RegexOptions.IgnoreCase);
			Match m = r.Match(Pfad);
			
			if(m.Success)
			{
				// Ersetzt alle im Text vorhandene Environment-Variablen 
				// im Format %variable_name% durch den aktuellen Wert der
				// jeweils angegebenen Umgebungsvariablen.
				string Key=m.Groups[1].Value;
				if(Key.ToLower()=="system32")
				{
					// Systemverzeichnis, z.B. windows\system32
					string Pfad1 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
					Pfad = Pfad.Replace("%" + Key + "%",Pfad1);
				}
				else
				{
					// system32, in any case, maps to the system folder. ExpandEnvironmentVariables
					// leaves an unknown name unchanged.
					string Pfad1=System.Environment.ExpandEnvironmentVariables("%" + Key + "%");
					Pfad = Pfad.Replace("%" + Key + "%",Pfad1);
				}
			}
			// Environment Variablen ersetzen
			return Pfad;
		}
		#endregion
		
		#region Auxiliary method CheckFile
		/// <summary>
		/// Datei hinzufügen, die nicht gedownloadet werden soll.
		/// </summary>
		/// <param name="strFile"></param>
		public void AddNotToDownload(string strFile)
		{
			if(_htNotToDownload==null)
				_htNotToDownload = new Hashtable();
			// Names are stored lowercased so the lookup in CheckFile ignores case. Hashtable.Add
			// throws on a name that was already added.
			_htNotToDownload.Add(strFile.ToLower(),null);
		}

		private void CheckFile(Dalmemex.Tools.de.dalmemex.soap1.cUpdate cUp,int AppId,string debug,string SourceDir)
		{
			//1.Array mit Dateien von SOAP
			// wenn nicht vorhanden -> download
			if(cUp.Files != null)
			{
				int cFiles = cUp.Files.Length;
				for(int i=0;i<cFiles;i++)
				{
					if(_htNotToDownload==null || _htNotToDownload.ContainsKey(cUp.Files[i].Name.ToLower())==false)
					{
						// Progress is reported before each file, so the last value shown is
						// cFiles-1. Files that are skipped report nothing.
						_OnDownload(cFiles,i);
						// if file exsist , then compare MD5 hash
						if (File.Exists(SourceDir + Path.DirectorySeparatorChar + cUp.Files[i].Name))
						{
							// get local hash
							string _localHash = GetFileHash(SourceDir + Path.DirectorySeparatorChar + cUp.Files[i].Name);
							// The local hash is uppercase hex with no dashes, 32 characters for
							// MD5. The string comparison is case-sensitive, so MD5HASH must use
							// the same form.
							if (_localHash != cUp.Files[i].MD5HASH)
							{
								// not equal, we need an update
								_OnUpdate("Update file:" + cUp.Files[i].Name);
								// One failed download stops the remaining files. Check still goes
								// on and starts the Run programs.
								if (!DownloadFile(AppId, debug, cUp.Files[i].Name, SourceDir + Path.DirectorySeparatorChar + cUp.Files[i].Name, cUp.Files[i].LastWriteTime))
								{
									// if File could not be downloaded, abort now;
									break;
								}
							} 
							else if (File.GetLastWriteTime(SourceDir + Path.DirectorySeparatorChar + cUp.Files[i].Name)!=cUp.Files[i].LastWriteTime)
							{
								// Hash is equal, but lastwriteTime is not the same, we need an update
								_OnUpdate("Update file:" + cUp.Files[i].Name);
								if (!DownloadFile(AppId, debug, cUp.Files[i].Name, SourceDir + Path.DirectorySeparatorChar + cUp.Files[i].Name, cUp.Files[i].LastWriteTime))
								{
									// if File could not be downloaded, abort now;
									break;
								}
							}
						}
						else
						{
							_OnUpdate(cUp.Files[i].Name);
							if (!DownloadFile(AppId, debug, cUp.Files[i].Name, SourceDir + Path.DirectorySeparatorChar + cUp.Files[i].Name, cUp.Files[i].LastWriteTime))
							{
								// if File could not be downloaded, abort now;
								break;
							}
						}
					}
				}
			}
			// Resets the progress display once the list is done or aborted.
			_OnDownload(0,0);
		}

		private bool DownloadFile(int AppId,string DebugPfad, string FileName, string DestFile,DateTime LastWriteTime)
		{
			bool dataSavedProperly=false;

			// try 2 times download file, if Error abort now
			for (int i=0;dataSavedProperly==false && i<2; i++)
			{
				// Each call fetches the file again from the server, at most two times. Result 1
				// ends the loop, 0 tries once more, and 99 gives up at once.
				byte[] bData = _soapServ.GetFile(AppId,DebugPfad,FileName);
				// Decode ZIP and save to filename
				switch(DecodeZipAndSave(bData, DestFile, LastWriteTime))
				{
					// Success
					case 1	:	
						dataSavedProperly=true;
						i=0;
						break;
						// Error, download again
					case 0:
						dataSavedProperly=false;
						break;
						// Error, down't download anymore 
					case 99: return false;
				}
			}
			return dataSavedProperly;
		}
		#endregion

		/// <summary>
		/// Returns 1 when the file is written and 0 after any exception, so the caller retries.
		/// Returns 99 when the existing file cannot be removed or moved and retry is not chosen;
		/// without a GUI that is always the outcome.
		/// </summary>
		private int DecodeZipAndSave(byte[] bData, string FileName, DateTime LastWriteTime)
		{
			System.IO.FileStream fstream = null;
			try
			{
				MemoryStream iStream = new MemoryStream(bData);

				ICSharpCode.SharpZipLib.GZip.GZipInputStream inS = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(iStream);
				int count;
				const int cDataSize = 4024;
				byte [] data = new byte[cDataSize];

				// wenn die Datei exsistiert diese als Parameter /MakeCopyOfUpdatesFiles in anderes Verzeichnis verschieben
				if(File.Exists(FileName))
				{
					// Repeats until the delete or move succeeds, or until the answer is not Retry.
					while(true)
					{
						try
						{
							if(_MakeCopyOfUpdatesFiles==false)
							{
								// alte Datei löschen 
								File.Delete(FileName);
							}
							else
							{
								// incl Subdir anlegen und bereits vorhandene falsche Updates überschreiben ! 
								if(_strUpdatePath==null || _strUpdatePath.Length==0)
								{
									// The backup folder is created once per Check run, since Check
									// resets _strUpdatePath to empty. It lies next to the target
									// and is named by a six-digit yyMMdd stamp. Every file
									// replaced in that run goes into the same folder.
									_strUpdatePath = Path.GetDirectoryName(FileName) + Path.DirectorySeparatorChar  + DateTime.Now.ToString("yyMMdd") ;
									if(Directory.Exists(_strUpdatePath))
									{
										// wir haben bereits ein Unterverzeichnis mit folgendem Namen -> Enden z.B.  _0115.01 anhängen
										int iCount=1;
										// When the stamp folder exists, a two-digit suffix is
										// appended, starting at 01. The first free one is used, so
										// stamp01 is taken and the next run gets stamp02.
										while(Directory.Exists(_strUpdatePath + iCount.ToString("00"))){iCount++;}
										_strUpdatePath+=iCount.ToString("00");
									}
									Directory.CreateDirectory(_strUpdatePath);
									this._OnCreateSubDir(_strUpdatePath);
								}
								string _strUpdateToThisPath=_strUpdatePath + Path.DirectorySeparatorChar +  Path.GetFileName(FileName) ;
								// File.Move fails when the destination exists, so a copy from an
								// earlier failed attempt is deleted first.
								if(File.Exists(_strUpdateToThisPath))
									File.Delete(_strUpdateToThisPath);
								File.Move(FileName,_strUpdateToThisPath);
							}
							break;
						}
						catch
						{
							// ohne Oberfläche nicht fragen, sondern abbrechen
							DialogResult rc = _bNoGui ? DialogResult.Cancel : MessageBox.Show("Die Datei " + FileName + " kann nicht aktualisiert werden.\r\nBitte beenden Sie die Anwendung." ,"", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
							if(rc!=DialogResult.Retry)
								return 99;
							
						}
					}
				}
				
				// Datei öffnen hauptteil
				fstream = File.OpenWrite(FileName);
			
				while((count = inS.Read(data, 0, cDataSize))!=0)
				{
					 // write direkt in die Datei
					 fstream.Write(data,0,count);
				}
				fstream.Close();
				inS.Close();
				// Stamps the server's time on the new file. Without it the date check in CheckFile
				// would never match, and the file would be downloaded again on every run even with
				// an equal hash.
				File.SetLastWriteTime(FileName,LastWriteTime);
				_UpdateFiles++;
				return 1;
			}
			catch(Exception ex)
			{
				// Datei schließen, sonst bleibt sie für den zweiten Versuch gesperrt
				if(fstream != null)
					fstream.Close();
				Debug.ShowErrorDialog(ex);
			}
			return 0; 
		}

		private string GetFileHash(string FileName)
		{
			// A locked file throws here, and the exception passes through CheckFile to the caller
			// of Check.
			FileStream inStream = File.OpenRead(FileName);
			MD5CryptoServiceProvider cMd5 = new MD5CryptoServiceProvider();
			byte [] bHash = cMd5.ComputeHash(inStream);
			inStream.Close();
			return BitConverter.ToString(bHash).Replace("-","");
		}

		public void _OnUpdate(string Message)
		{
			if (OnUpdate != null)
			{
				OnUpdate(Message);
			}
		}

		public void _OnDownload(int Max,int Pos)
		{
			if(OnDownload != null)
			{
				OnDownload(Max,Pos);
			}
		}

		/// <summary>
		/// _UpdateFiles is never reset after construction, so the count covers all Check calls on
		/// this instance.
		/// </summary>
		public void _OnFinish()
		{
			if(OnFinish != null)
			{
				OnFinish();
			}
			if(OnFinishFiles != null)
			{
				OnFinishFiles(_UpdateFiles);
			}
		}

		public void _OnFinishFiles()
		{
			if(OnFinishFiles != null)
			{
				OnFinishFiles(_UpdateFiles);
			}
		}

		private void RunProgramm(bool Wait,string SourceDir,Dalmemex.Tools.de.dalmemex.soap1.cRun _run,string [] strParam)
		{
			// RUN
			try
			{
				// A blank name starts nothing. An empty Pfad falls back to SourceDir.
				if(_run.Name.Trim()=="")
					return;
				
				string pfad="";
				if(_run.Pfad == null || _run.Pfad == "")
					pfad = SourceDir + Path.DirectorySeparatorChar;
				else 
					pfad = _run.Pfad + Path.DirectorySeparatorChar;
				pfad+=_run.Name;
			
				if(_run.Typ.ToLower()=="file")
				{
					ProcessStartInfo pInfo = new ProcessStartInfo(pfad,_run.Parameter);
					// Hinzufuegen der OptParam aus Aufruf des Hauptprogramms
					if(strParam!=null && strParam.Length>0)
					{
						// The caller's parameters follow the entry's own parameters, separated by
						// spaces. Trim drops the leading space when the entry has none.
						pInfo.Arguments = pInfo.Arguments + @" " + string.Join(@" ",strParam);
						pInfo.Arguments = pInfo.Arguments.Trim();
					}
					// With shell execute the path can also be a document opened by its associated
					// program.
					pInfo.UseShellExecute=true;
					pInfo.ErrorDialog=false;
					pInfo.WindowStyle=ProcessWindowStyle.Normal;
					pInfo.WorkingDirectory=SourceDir;
					
					Process p = Process.Start(pInfo);
					if(Wait)
						p.WaitForExit();
				}
				// Assembly Typ
				else if(_run.Typ.ToLower()=="assembly")
				{
					Assembly ass = System.Reflection.Assembly.LoadFrom(pfad);
					// Main(string[] args) bekommt die Parameter durch Leerzeichen getrennt, Main() keine
					object[] obj = new object[ass.EntryPoint.GetParameters().Length];
					if(obj.Length > 0)
						obj[0] = (_run.Parameter + "").Split(new char[] {' '},StringSplitOptions.RemoveEmptyEntries);
					ass.EntryPoint.Invoke(ass.EntryPoint.GetType(),obj);
				}
			}
			catch(Exception ex)
			{
				// Start errors are shown and not rethrown, so later Run entries are still tried.
				Debug.ShowErrorDialog(ex);
			}
		}
		// Events weiterleiten 
		private void _OnCreateSubDir(string strText)
		{
			if(OnUpdateDirCreated!=null)
			{
				OnUpdateDirCreated(strText);
			}
		}
		#region Upload
		public bool UploadFile(string strAppId,string CustId,string strFilename,bool ShadowCopy)
		{
			string [] strFiles = {strFilename};
			return UploadFile(strAppId,CustId,strFiles,ShadowCopy);
		}
		public bool UploadFile(string strAppId,string CustId,string [] strFiels,bool ShadowCopy)
		{
			bool rc = false;
			// The zip is built outside the try, so an error while packing leaves no file to
			// delete.
			string zipFile=PackFile(strFiels ,ShadowCopy);
			try
			{
				rc = this.TransferFile(strAppId,CustId,zipFile);
			}
			finally
			{
				// temp. ZIP-Datei löschen, auch wenn das Senden fehlschlägt
				System.IO.File.Delete(zipFile);
			}
			return rc;
		}
		/// <summary>
		/// Updatedateien in eine temp ZIP Datei packen
		/// </summary>
		/// <param name="strFiles"></param>
		/// <param name="bShadowCopy"></param>
		/// <returns></returns>
		private string PackFile(string [] strFiles,bool bShadowCopy)
		{
			String sourceFile=string.Empty;

			// temp-Datei erstellen
			string strZipFile = System.IO.Path.GetTempFileName();
			ICSharpCode.SharpZipLib.Zip.ZipOutputStream s = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(System.IO.File.Create(strZipFile));

			//optional Setting compression level. 9 is best compression, 1 is best speed.
			s.SetLevel(9);
			
			// Temp FileName f.b.DataSetSerializer2.exe only used if ShadowCopy=true;
			if(bShadowCopy)
				sourceFile = System.IO.Path.GetTempFileName();

			for(int i=0 ;i<strFiles.Length ; i++)
			{
				//DataSetSerializer2.exe in eine Temp Datei kopieren und von dort als parameter uebergeben. 
				//Die Datei die in alle Unterordner vom Update.exe ausgefuehrt wird, um das zu aktualisierende DataSet zu erstellen.
				// Das habe ich gemacht, deshalb, weil durch die ReadOnly Memberfunktionen des erzeugten DataSet die evt. veränderte DataSetSerializer.exe im Verzeichnis gelockt wird.
				if(bShadowCopy)
					System.IO.File.Copy(strFiles[i],sourceFile,true);
				else
					sourceFile=strFiles[i];
				//Zip-Datei mit StreamArray bestücken.
				ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(System.IO.Path.GetFileName(strFiles[i]));
				// Entries are named by file name only, without directories, and are read in 100 KB
				// chunks.
				System.IO.BinaryReader binR2=new BinaryReader(System.IO.File.Open(sourceFile,FileMode.Open));
				s.PutNextEntry(entry);

				byte [] b ;
				do
				{
					b = binR2.ReadBytes(102400);
					if(b.Length > 0)
						s.Write(b,0,b.Length);
				}while(b.Length>0);
				
				binR2.Close();
				if(bShadowCopy)
					System.IO.File.Delete(sourceFile)	;
			}
			s.Close();
			return strZipFile;
		}

		private bool TransferFile(string strApp,string strCust,string strDBPacked)
		{
			// SOAP-Client
			Dalmemex.Tools.de.dalmemex.soap1.UpService soap = new Dalmemex.Tools.de.dalmemex.soap1.UpService();
			soap.Url = _UpdateUrl + "/Main.asmx";
			soap.CookieContainer = new CookieContainer();
			
			// Protocol: UploadStart, then parts numbered from 0, then UploadEnd. UploadEnd is not
			// called after an error.
			soap.UploadStart(strCust,strApp);
			byte [] bLastByte;
			
			System.IO.BinaryReader binR=new BinaryReader(System.IO.File.Open(strDBPacked,FileMode.Open));
			double dPercent;
			int i=0;
			try
			{
				do
				{
					bLastByte = binR.ReadBytes(102400);
					// Each part is tried up to 10 times. When j reaches 0 the part has failed, and
					// success sets j to -1.
					int j=10;
					if(bLastByte.Length > 0)
					{
						// nach Fehler 10 Versuche machen
						do
						{
							try
							{
								soap.UploadData(i,bLastByte);
								if(OnUploadFile != null)
								{
									// Fortschritt anzeigen
									dPercent=binR.BaseStream.Position*100;
									// For example, after the first 102,400-byte part of a
									// 250,000-byte file this gives 40.96.
									dPercent/=binR.BaseStream.Length;
									OnUploadFile(dPercent);
								}
								// nächste Teilnummer erst nach Erfolg, ein wiederholter Teil behält seine Nummer
								i++;
								j=-1;
							}
							catch(Exception ex)
							{
								Debug.AddText("UploadError: " + ex.Message  + "\r\nVerbleibende Versuche " + j);
								j--;
							}
						}while(j>0);
						//entweder fehlgeschlagen oder fertig.
						if(j==0)
							throw new Exception("Upload Error: Datei konnte nicht gesendet werden!");
					}
				} while (bLastByte.Length > 0);

				soap.UploadEnd();
				return true;
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				if(binR != null)
					binR.Close();
			}
		}
		#endregion

		#endregion
	}
}
