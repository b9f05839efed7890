// Stand-in for the Windows file dialog (System.Windows.Forms): only OpenFileDialog and DialogResult, as Browse's
// PowerShell command uses them. ShowDialog shows the real file dialog of Debian's zenity on the X display.
using System.Diagnostics;
using System.Linq;

namespace System.Windows.Forms
{
    public enum DialogResult { None, OK, Cancel }

    public sealed class OpenFileDialog
    {
        /// <summary>
        /// Pairs of a name and its patterns: "Text files (*.txt)|*.txt|All files (*.*)|*.*".
        /// </summary>
        public string Filter { get; set; } = string.Empty;
        public string InitialDirectory { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// OK with the chosen file in FileName, or Cancel when the dialog is closed.
        /// </summary>
        public DialogResult ShowDialog()
        {
            var startInfo = new ProcessStartInfo("zenity") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add("--file-selection");
            if (!string.IsNullOrEmpty(InitialDirectory)) startInfo.ArgumentList.Add("--filename=" + InitialDirectory.TrimEnd('/') + "/");
            string[] filter = Filter.Split('|');
            // zenity takes "name | pattern pattern"; Windows' *.* is every file.
            for (int index = 0; index + 1 < filter.Length; index += 2)
                startInfo.ArgumentList.Add("--file-filter=" + filter[index] + " | " + string.Join(" ", filter[index + 1].Split(';').Select(pattern => pattern == "*.*" ? "*" : pattern)));
            using (var process = Process.Start(startInfo))
            {
                string chosen = process.StandardOutput.ReadToEnd().TrimEnd('\n');
                process.WaitForExit();
                if (process.ExitCode != 0 || chosen.Length == 0) return DialogResult.Cancel;
                FileName = chosen;
                return DialogResult.OK;
            }
        }
    }
}
