/*
 * Tests whether requests to a URL through the global proxy get HTTP 407 and, if so, sets
 * credentials on that proxy object. Without a GUI it tries the default credentials once; otherwise
 * it asks in a dialog until the answer is no longer 407. Cancel tells the caller whether to give
 * up.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Dalmemex.Tools
{
	/// <summary>
	/// Prüft, ob der Proxy eine Anmeldung verlangt (HTTP 407), und meldet sich an.
	/// </summary>
	public class CheckProxyAut
	{
		/// <summary>
		/// Stays false when no login is needed or one succeeded; true when 407 persists without a
		/// GUI or the dialog is cancelled.
		/// </summary>
		public bool Cancel=false;

		public CheckProxyAut(string Url,bool NoGui)
		{
			IWebProxy proxy = GlobalProxySelection.Select;
			if(NoGui)
			{
				// ohne Oberfläche einmal mit den Standard-Anmeldedaten versuchen
				if(IsAuthRequired(Url,proxy))
				{
					proxy.Credentials = CredentialCache.DefaultCredentials;
					Cancel = IsAuthRequired(Url,proxy);
				}
				return;
			}
			// Wrong credentials bring the dialog back; the loop ends only on an answer other than
			// 407 or on cancel.
			while(IsAuthRequired(Url,proxy))
			{
				NetworkCredential cred = AskCredentials();
				if(cred == null)
				{
					Cancel=true;
					return;
				}
				proxy.Credentials = cred;
			}
		}

		/// <summary>
		/// Only a 407 response counts; success, any other status, a failure without a response or
		/// any other exception all give false.
		/// </summary>
		private static bool IsAuthRequired(string Url,IWebProxy proxy)
		{
			try
			{
				WebRequest wr = WebRequest.Create(Url);
				wr.Proxy = proxy;
				wr.GetResponse().Close();
			}
			catch(WebException ex)
			{
				HttpWebResponse rs = ex.Response as HttpWebResponse;
				if(rs != null)
				{
					rs.Close();
					return rs.StatusCode == HttpStatusCode.ProxyAuthenticationRequired;
				}
			}
			catch
			{
			}
			return false;
		}

		// Benutzername und Passwort abfragen, null bei Abbruch
		private static NetworkCredential AskCredentials()
		{
			Form f = new Form();
			f.Text = "Proxy: Benutzer / Passwort";
			f.FormBorderStyle = FormBorderStyle.FixedDialog;
			f.ClientSize = new Size(220,100);
			TextBox tbUser = new TextBox();
			tbUser.SetBounds(10,10,200,20);
			TextBox tbPassword = new TextBox();
			tbPassword.SetBounds(10,40,200,20);
			tbPassword.PasswordChar = '*';
			Button bOk = new Button();
			bOk.SetBounds(10,70,95,25);
			bOk.Text = "OK";
			bOk.DialogResult = DialogResult.OK;
			Button bCancel = new Button();
			bCancel.SetBounds(115,70,95,25);
			bCancel.Text = "Cancel";
			bCancel.DialogResult = DialogResult.Cancel;
			f.Controls.AddRange(new Control[] {tbUser,tbPassword,bOk,bCancel});
			f.AcceptButton = bOk;
			f.CancelButton = bCancel;
			if(f.ShowDialog() != DialogResult.OK)
				return null;
			return new NetworkCredential(tbUser.Text,tbPassword.Text);
		}
	}
}
