/*
 * Shows a browser form that opens the given address and checks each loaded page's URL for a
 * "?code=" or "?error=" value. A code is kept in authorization_code and the dialog closes with
 * Yes. An "access_denied" error closes it with No, and any other error closes it with Abort.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace CALBELIX.API.OneDrive
{
	internal class SignInDialog : Form
	{
		#region Interface

		public SignInDialog(Uri address)
		{
			InitializeComponent();

			// Starts with no result, so the caller can tell whether a code or error page was ever
			// reached.
			DialogResult = DialogResult.None;

			WebBrowser.DocumentCompleted 
				// Explicitly reference System namespace to avoid ambiguous reference
				+= new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(RetrieveAuthorizationCode);
			WebBrowser.Navigate(address);
		}

		#endregion

		#region Tools

		private void RetrieveAuthorizationCode(Object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs context)
		{
			string absolute_uri = context.Url.AbsoluteUri;

			if (absolute_uri.Contains("?code="))
			{
				authorization_code = GetUriParameterValue(absolute_uri, "?code=");

				DialogResult = DialogResult.Yes;
				Close();
			}

			if (absolute_uri.Contains("?error="))
			{
				string error = GetUriParameterValue(absolute_uri, "?error=");

				DialogResult = ("access_denied" == error) ? DialogResult.No : DialogResult.Abort;
				Close();
			}
		}

		private string GetUriParameterValue(string absolute_uri, string urn)
		{
			// Takes the text after the marker, up to the next '&'. For example, "...?code=abc&x=1"
			// gives "abc".
			return absolute_uri.Split(new string[] { urn }, StringSplitOptions.RemoveEmptyEntries)[1].Split('&')[0];
		}

		#endregion

		#region Properties

		public string authorization_code { get; private set; }

		#endregion

		#region Form setup

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			WebBrowser = new WebBrowser();

			SuspendLayout();

			WebBrowser.Dock = DockStyle.Fill;
			WebBrowser.Location = new System.Drawing.Point(0, 0);
			WebBrowser.MinimumSize = new System.Drawing.Size(20, 20);
			WebBrowser.Name = "WebBrowser";
			WebBrowser.Size = new System.Drawing.Size(354, 642);
			WebBrowser.TabIndex = 0;
			AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(354, 642);
			Controls.Add(WebBrowser);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "SignInDialog";
			ShowIcon = false;
			ShowInTaskbar = false;
			Text = "Sign-in to Microsoft OneDrive";
			TopMost = true;

			ResumeLayout(false);
		}

		private IContainer components;
		private WebBrowser WebBrowser;

		#endregion
	}
}
