/*
 * Starts the app, or acts as one step of a self-update when given two arguments. With --update and
 * a path, this copy overwrites that path, starts it with --clean and its own path, then exits;
 * with --clean and a path, it deletes that file and then starts normally, showing the update
 * dialog before the main form.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace LormeRo
{
    internal static class Program
    {
        public static string ExePath;

        [STAThread]
        static void Main(string[] args)
        {
            ExePath = Assembly.GetEntryAssembly().Location;
            // Fewer than two arguments, or an unknown first one, means a normal start; --clean
            // uses break rather than return so startup continues.
            if(args.Length >= 2)
            {
                switch(args[0])
                {
                    case "--update":
                        SelfUpdate(args[1]);
                        return;
                    case "--clean":
                        Clean(args[1]);
                        break;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            new UpdateDialog().ShowDialog();

            Application.Run(new MainForm());
        }

        private static void SelfUpdate(string originalExe)
        {
            // Aspetto 1.5 secondi che il programma finisca di chiudersi
            // The wait is repeated while its file is still in use, up to ten times.
            for (int attempt = 1; ; attempt++)
            {
                Thread.Sleep(1500);

                // On the tenth IOException the filter is false and the exception leaves Main;
                // other exception types are not retried.
                try
                {
                    File.Copy(ExePath, originalExe, true);
                    break;
                }
                catch (IOException) when (attempt < 10)
                {
                }
            }

            // The path is quoted so that one containing spaces stays a single argument.
            Process.Start(originalExe, $"--clean \"{ExePath}\"");
        }

        private static void Clean(string tempExe)
        {
            Thread.Sleep(1500);

            try
            {
                // Any failure to delete is ignored so startup goes on.
                File.Delete(tempExe);
            }
            catch
            {}
        }
    }
}
