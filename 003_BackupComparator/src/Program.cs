namespace BackupComparator
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Form1 attaches its text box in Form1_Shown; the output needs a target before that.
            OutputLog.Initialize(new LogTextBoxOutput());
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
