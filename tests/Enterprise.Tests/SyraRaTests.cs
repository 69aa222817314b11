using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRIVANIX;
using SyraRa;
using Xunit;

public class SyraRaTests
{
    class RecordingOutLog : IOutLog
    {
        public List<string> Lines = new List<string>();
        public bool SetTextBox(object textControl) => true;
        public void ClearTextBox(object caller = null) { }
        public bool AppendText(string text) { Lines.Add(text); return true; }
        public bool AppendLine(string text) { Lines.Add(text); return true; }
        public void Show(string text, object owner = null, int severity = 0) => Lines.Add(text);
        public void Show(string text, string caption, object owner = null, int severity = 0) => Lines.Add(text);
    }

    [Fact]
    public void LogWritesFileAndEchoesOnlyAboveInfo()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var pane = new RecordingOutLog();
        OutputLog.Initialize(pane);
        OutputLog.SetLogDirectoryPath(dir);

        Assert.True(OutputLog.OPEN_LOG("test_"));
        string file = OutputLog.LogFileName;
        OutputLog.LOG("disk is nearly full", OutputLog.LOG_TYPE.WARNING);
        OutputLog.LOG("started", OutputLog.LOG_TYPE.INFO);
        OutputLog.LOG("debug detail", OutputLog.LOG_TYPE.DEBUG); // dropped: debugging is off
        OutputLog.CLOSE_LOG();

        Assert.StartsWith(dir, file);
        string[] written = File.ReadAllLines(file);
        Assert.StartsWith("Log open ", written[0]);
        Assert.Equal(new[] { "disk is nearly full", "started" }, written.Skip(1));
        Assert.Contains("disk is nearly full", pane.Lines);
        Assert.DoesNotContain("started", pane.Lines);
        Assert.DoesNotContain("debug detail", pane.Lines);
        Assert.Equal("Log closed", pane.Lines[pane.Lines.Count - 1]);
        Directory.Delete(dir, true);
    }
}
