namespace BRIVANIX
{
    /// <summary>
    /// Where OutputLog echoes its lines and shows its notifications (a text box, a console, ...).
    /// Severity 0 is information, 1 is an error.
    /// </summary>
    public interface IOutLog
    {
        bool SetTextBox(object textControl);
        void ClearTextBox(object? caller = null);
        bool AppendText(string text);
        bool AppendLine(string text);
        void Show(string text, object? owner = null, int severity = 0);
        void Show(string text, string caption, object? owner = null, int severity = 0);
    }
}
