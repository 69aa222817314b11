/*
 * Holds one backup file's path, a display label and its size in whole kilobytes, formatted
 * together by ToString.
 */
namespace BackupComparator
{
	internal class BackupFile
	{
		public string Path { get; private set; }

		public string DateAndTime { get; private set; }

		public string Size { get; private set; }

		public BackupFile(string path, string dt, long size)
		{
			Path = path;
			DateAndTime = dt;
			// Integer division by 1000 truncates, so 1999 bytes becomes "1" and anything under
			// 1000 bytes becomes "0".
			Size = (size / 1000).ToString();
		}
		
		public override string ToString()
		{
			return this.DateAndTime + @" (" + this.Size + @" KB)";
		}
	
	}
}
