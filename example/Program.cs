// Example: uses Dalmemex.UpdateClient as a program would and prints what its events report.
using System;

namespace Dalmemex.Tools.Example
{
	public class Program
	{
		public static int Main(string[] args)
		{
			// Check needs mode, URL, app id and folder, and upload needs at least one file after
			// the customer id, so it takes five arguments or more; wrong input exits with 2.
			if(args.Length < 4 || (args[0] != "check" && args[0] != "upload") || (args[0] == "upload" && args.Length < 5))
			{
				Console.WriteLine("usage: Example.exe check URL|builtin|builtin-nogui APPID FOLDER [start [PARAMETER...]]");
				Console.WriteLine("       Example.exe upload URL APPID CUSTID FILE...");
				return 2;
			}
			UpdateClient uc;
			// builtin and builtin-nogui use the parameterless and the true constructor; any other
			// value is passed on as the service URL.
			if(args[1] == "builtin")
				uc = new UpdateClient();
			else if(args[1] == "builtin-nogui")
				uc = new UpdateClient(true);
			else
				uc = new UpdateClient(args[1]);
			uc.OnUpdate += delegate(string Message) { Console.WriteLine("update: " + Message); };
			uc.OnDownload += delegate(int Max,int Pos) { Console.WriteLine("download: " + Pos + "/" + Max); };
			uc.OnFinishFiles += delegate(int UpdatedFiles) { Console.WriteLine("finished: " + UpdatedFiles + " files updated"); };
			uc.OnUpdateDirCreated += delegate(string Dir) { Console.WriteLine("copies of replaced files: " + Dir); };
			uc.OnUploadFile += delegate(double dPercent) { Console.WriteLine("upload: " + dPercent.ToString("0.0") + "%"); };
			bool rc;
			if(args[0] == "check")
			{
				bool start = args.Length > 4 && args[4] == "start";
				// Arguments after index 4 become parameters: for check URL 7 DIR start a b the
				// array is {a, b}, and with five or fewer arguments it is empty.
				string[] parameters = new string[Math.Max(0,args.Length - 5)];
				Array.Copy(args,args.Length - parameters.Length,parameters,0,parameters.Length);
				// int.Parse throws on an app id that is not a number.
				rc = uc.Check(int.Parse(args[2]),"",args[3],start,parameters);
			}
			else
			{
				string[] files = new string[args.Length - 4];
				Array.Copy(args,4,files,0,files.Length);
				rc = uc.UploadFile(args[2],args[3],files,false);
			}
			Console.WriteLine("result: " + rc);
			// Exit code 0 for true, 1 for false.
			return rc ? 0 : 1;
		}
	}
}
