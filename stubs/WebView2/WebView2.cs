// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms / .Core), a
// Windows-only renderer that cannot run here. It renders nothing: it shows the page's path and,
// for a local file, the file's text. Only the members that 003_BackupComparator uses.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
	public class CoreWebView2EnvironmentOptions
	{
		public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
		{
			AdditionalBrowserArguments = additionalBrowserArguments;
		}

		public string AdditionalBrowserArguments { get; set; }
	}

	public class CoreWebView2Environment
	{
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
		{
			return Task.FromResult(new CoreWebView2Environment());
		}
	}

	public class CoreWebView2
	{
	}

	public class CoreWebView2NavigationCompletedEventArgs : EventArgs
	{
	}
}

namespace Microsoft.Web.WebView2.WinForms
{
	public class CoreWebView2CreationProperties
	{
	}

	public class WebView2 : Control, ISupportInitialize
	{
		private readonly TextBox m_page = new TextBox();
		private Uri m_source;

		public WebView2()
		{
			m_page.Multiline = true;
			m_page.ReadOnly = true;
			m_page.ScrollBars = ScrollBars.Both;
			m_page.Dock = DockStyle.Fill;
			Controls.Add(m_page);
		}

		public bool AllowExternalDrop { get; set; }

		public CoreWebView2CreationProperties CreationProperties { get; set; }

		public Color DefaultBackgroundColor
		{
			get { return m_page.BackColor; }
			set { m_page.BackColor = value; }
		}

		public double ZoomFactor { get; set; } = 1D;

		public Uri Source
		{
			get { return m_source; }
			set
			{
				m_source = value;
				string text = value.IsFile ? value.LocalPath : value.ToString();
				if (value.IsFile && File.Exists(value.LocalPath))
				{
					text += Environment.NewLine + Environment.NewLine + File.ReadAllText(value.LocalPath);
				}
				m_page.Text = text;
			}
		}

		public CoreWebView2 CoreWebView2 { get; private set; }

		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
		{
			CoreWebView2 = new CoreWebView2();
			return Task.CompletedTask;
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}
}
