/*
 * Provides file and folder pickers and scans the configured backup directory. Each picker returns
 * an empty string on cancel, an invalid choice or an exception. GetBackupContents sorts the *.db
 * files by name and splits them into two groups. Names matching backup_ plus BackupFormat plus
 * ".db" are grouped by their creation date. All other files are listed as foreign.
 */
using System.Globalization;

namespace BackupComparator
{
	
	internal class Util
	{
		#region Static Methods

		public static string GetFilePath(string title, string filter = "SQlite File(*.db)|*.db|SQlite File(*.sdf)|*.sdf|All files(*.*)|*.*")
		{
			using (var ofd = new System.Windows.Forms.OpenFileDialog())
			{
				try
				{
					ofd.Title = title;
					ofd.FileName = "";
					ofd.Filter = filter;
					if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					{
						return "";
					}
					if (string.IsNullOrWhiteSpace(ofd.FileName))
					{
						// An empty string is the only failure signal. Callers must test for it
						// rather than for null.
						return "";    // rejected
					}
					if (System.IO.File.Exists(ofd.FileName) == false)
					{
						return "";
					}
					return ofd.FileName;
				}
				catch (Exception e)
				{
					System.Windows.Forms.MessageBox.Show(e.Message);
				}
				return "";
			}
		}

		public static string GetFolderPath(string description, bool allowNew = false)
		{
			using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
			{
				try
				{
					fbd.ShowNewFolderButton = allowNew;
					fbd.Description = description;
					if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					{
						return "";
					}

					if (System.IO.Directory.Exists(fbd.SelectedPath) == false)
					{
						return "";
					}
					return fbd.SelectedPath;

				}
				catch (Exception e)
				{
					System.Windows.Forms.MessageBox.Show(e.Message);
				}
				return "";
			}
		}

		public const string BackupFormat = "yyyyMMdd_HH-mm-ss";
		public const string BackupPrefix = @"backup_";
		public const string BackupDateFormat = @"yyyyMMdd";

		public static bool GetBackupContents(out SortedDictionary<string, List<BackupFile>> files, out List<BackupFile> foreignFiles)
		{
			foreignFiles = new List<BackupFile>();
			files = new SortedDictionary<string, List<BackupFile>>();
			var list = new List<BackupFile>();

			// An unset or missing directory returns false, leaving both out collections empty but
			// not null.
			var bdir = Properties.Settings.Default.BackupDirectory;
			if (string.IsNullOrEmpty(bdir) || System.IO.Directory.Exists(bdir) == false)
			{
				return false;
			}

			try
			{
				var flist = System.IO.Directory.GetFiles(bdir, "*.db");
				// Sorted by name once, here: each day's backups follow in time order, the foreign
				// files in name order.
				Array.Sort(flist, StringComparer.OrdinalIgnoreCase);
				// The expected length is 17 + 7 + 3 = 27 characters, so a backup_ name of any
				// other length counts as foreign.
				var fnamelen = BackupFormat.Length + BackupPrefix.Length + 3;     // 3 = length of the file export extension ".db"
				foreach (var ff in flist)
				{
					var finfo = new System.IO.FileInfo(ff);
					var fname = finfo.Name;
					// The length check runs first, so the prefix Substring never sees a name shorter
					// than the prefix.
					if ((fname.Length != fnamelen) || (fname.Substring(0, BackupPrefix.Length).Equals(BackupPrefix, StringComparison.OrdinalIgnoreCase) == false))
					{
						foreignFiles.Add(new BackupFile(ff, fname, finfo.Length));
						continue;
					}

					var cd = finfo.CreationTime;
					// Days are keyed by the file's creation time, not by the date in its name.
					// Each key starts with yyyy-MM-dd, so the SortedDictionary orders days
					// chronologically.
					var dt = cd.Date.ToString("yyyy-MM-dd, dddd", CultureInfo.CurrentCulture);
					if (files.TryGetValue(dt, out list) == false)
					{
						list = new List<BackupFile>();
						files.Add(dt, list);
					}

					// Every hyphen becomes a colon, turning HH-mm-ss into HH:mm:ss for display.
					// The label still includes the prefix and the extension.
					var s = fname.Replace('-', ':');
					list.Add(new BackupFile(ff, s, finfo.Length));
				}
				return true;
			}
			catch (Exception e)
			{
				// Entries added before the exception stay in the out collections, but the method
				// returns false.
				OutputLog.PROCESS_EXCEPTION_NOTIFY("Error while getting the Backup Directory contents", e);
			}
			return false;
		}

		#endregion

	}

}
