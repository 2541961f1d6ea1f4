/*
 * Entry point. "-i" as the first argument runs a conversion without a window, writes a log next to
 * the output and exits with 0 or 1. Otherwise it starts the form, preselecting a single
 * existing-file argument.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace KrlReader
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // 命令行模式：-i <输入> -o <输出>，用于调试与脚本化转换
            if (args.Length >= 2 && args[0] == "-i")
            {
                string input = args[1];
                string output = Converter.DefaultOutputPath(input);
                // A later "-o" wins, and it needs a following value. For example, "-i a.wvs -o
                // b.zip" writes b.zip and b.zip.log.
                for (int i = 2; i + 1 < args.Length; i++)
                    if (args[i] == "-o") output = args[i + 1];
                string log = output + ".log";
                try
                {
                    // Progress messages are discarded in this mode.
                    int c = Converter.Convert(input, output, delegate(string msg) { });
                    File.WriteAllText(log, "OK " + c + "\r\n" + output, System.Text.Encoding.UTF8);
                    // Exits the process here, so the window code below never runs after a
                    // command-line conversion.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    // A failure to write the log is swallowed, and the process still exits with
                    // code 1.
                    try { File.WriteAllText(log, ex.ToString(), System.Text.Encoding.UTF8); } catch { }
                    Environment.Exit(1);
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Preselects only when there is exactly one argument and that file exists. Otherwise
            // the form opens empty.
            string file = args.Length == 1 && File.Exists(args[0]) ? args[0] : null;
            Application.Run(new MainForm(file));
        }
    }
}
