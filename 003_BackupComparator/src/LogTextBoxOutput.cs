/*
 * Sends log text to a WinForms TextBox and shows message boxes. SetTextBox binds the box and its
 * owning form, and the append methods write only while that box is bound and not disposed. Appends
 * from other threads are marshalled through the owning form's Invoke.
 */
using BRIVANIX;

namespace BackupComparator
{

	public class LogTextBoxOutput : IOutLog
	{
		private System.Windows.Forms.TextBox? m_textBox;
		private System.Windows.Forms.Form?    m_owningForm;

		public bool SetTextBox(object textControl)
		{
			var tbox = textControl as System.Windows.Forms.TextBox;
			if (tbox == null)
			{
				return false;
			}

			// The box is kept only when its top-level control is a Form, because that form is
			// needed later for Invoke and as the message-box owner. Otherwise both fields are
			// cleared, yet the method still returns true.
			var tlc = tbox.TopLevelControl;
			if (tlc != null && typeof(System.Windows.Forms.Form).IsAssignableFrom(tlc.GetType()))
			{
				m_owningForm = (System.Windows.Forms.Form)tlc;
				m_textBox    = tbox;
				return true;
			}

			m_textBox    = null;
			m_owningForm = null;
			return true;
		}

		public void ClearTextBox(object? caller = null)
		{
			// A caller that is not a Form casts to null. It therefore clears the binding only when
			// no form is bound.
			if (caller != null && caller as System.Windows.Forms.Form != m_owningForm)
			{
				return;
			}

			m_textBox    = null;
			m_owningForm = null;
		}

		public bool AppendText(string text)
		{
			if (m_textBox == null || m_textBox.IsDisposed)
			{
				return false;
			}

			appendToTextBox(text);
			return true;
		}

		public bool AppendLine(string text)
		{
			if (m_textBox == null || m_textBox.IsDisposed)
			{
				return false;
			}

			appendToTextBox(text);
			appendToTextBox(System.Environment.NewLine);
			return true;
		}

		private void appendToTextBox(string text)
		{
			// Invoke runs the append synchronously on the form's thread. The box may be disposed
			// before the delegate runs, so appendByDelegate checks IsDisposed again.
			if (m_textBox!.InvokeRequired)
			{
				m_owningForm!.Invoke(() =>
				{
					appendByDelegate(text);
				});
				return;
			}

			m_textBox.AppendText(text);
		}

		private void appendByDelegate(string text)
		{
			if (m_textBox!.IsDisposed == false)
			{
				m_textBox.AppendText(text);
			}
		}


		public void Show(string text, object? owner = null, int severity = 0)
		{
			Show(text, "Notification", owner, severity);
		}

		public void Show(string text, string caption, object? owner = null, int severity = 0)
		{
			// An owner that is not a Form falls back to the bound form. With neither, the message
			// box is shown without a parent.
			var owningForm = owner != null ? (owner as System.Windows.Forms.Form) : null;
			owningForm ??= m_owningForm;
			if (owningForm == null)
			{
				System.Windows.Forms.MessageBox.Show(text, caption, 
					System.Windows.Forms.MessageBoxButtons.OK, getProperIcon(severity), 
					System.Windows.Forms.MessageBoxDefaultButton.Button1);
				return;
			}

			System.Windows.Forms.MessageBox.Show(owningForm, text, caption,
				System.Windows.Forms.MessageBoxButtons.OK, getProperIcon(severity),
				System.Windows.Forms.MessageBoxDefaultButton.Button1);
		}

		private static System.Windows.Forms.MessageBoxIcon getProperIcon(int severity)
		{
			switch (severity)
			{
				// Severity 0 maps to Information, and every other value, including 1, maps to
				// Stop.
				case 0: return System.Windows.Forms.MessageBoxIcon.Information;
				case 1: return System.Windows.Forms.MessageBoxIcon.Stop;
			}
			return System.Windows.Forms.MessageBoxIcon.Stop;
		}

	}

}
