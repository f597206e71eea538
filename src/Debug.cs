using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Dalmemex
{
	public class Debug
	{
		// Text als eine Zeile mit Zeitstempel ins Trace schreiben
		public static void AddText(string Text)
		{
			Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Text);
		}

		// Fehler protokollieren und dem Benutzer anzeigen
		public static void ShowErrorDialog(Exception ex)
		{
			AddText(ex.ToString());
			MessageBox.Show(ex.Message,"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
		}
	}
}
