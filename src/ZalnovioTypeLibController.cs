/*
 * Registers one assembly for COM with RegAsm.exe from the .NET Framework v4.0.30319 folder, run
 * through cmd with the assembly's folder as working directory. The constructor splits the path and
 * starts the status text; InstalService checks the files through LocateFramework, unregisters and
 * re-registers, then LogToFile writes the status beside the assembly. Steps report through
 * StatusMessage, whose setter appends, so the log holds the whole run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;

namespace tlins
{
    class ZalnovioTypeLibController
    {
        string PathToAssembly;
        string m_StatusMessage = "";
        string FullPathToFileToInstall = "";

        public ZalnovioTypeLibController( string cNameOfExe = "" )
        {
            StatusMessage = "";
            FullPathToFileToInstall = cNameOfExe;
            FileToInstall = Path.GetFileName( FullPathToFileToInstall );
            PathToAssembly = Path.GetDirectoryName( FullPathToFileToInstall );
            // GetDirectoryName gives an empty string for a bare file name, which then resolves
            // against the current directory.
            if ( PathToAssembly.Length > 0 )
                StatusMessage = String.Format( "Path ('{0}')\nAssembly\t'{1}'", PathToAssembly, FileToInstall );
            else
                StatusMessage = String.Format( "Assembly\t'{0}'", FileToInstall );
            FileVersionInfo VersionInfo = FileVersionInfo.GetVersionInfo( FullPathToFileToInstall );
            // Because the setter appends, the version line lands below the path text instead of
            // replacing it.
            StatusMessage = String.Format( "Version\t{0}\n",VersionInfo.FileVersion );
        }
        public string FileToInstall { get; set; }
        public bool ClearLog { get; set; }
        public string StatusMessage
        {
            get { return m_StatusMessage; }
            // An empty value clears the text; otherwise the value is stored as is when the text is
            // empty, or appended on a new line, so "a" then "b" gives "a\nb".
            set
            {
                if ( value.Length == 0 || m_StatusMessage.Length == 0 )
                    m_StatusMessage = value;
                else
                    m_StatusMessage = m_StatusMessage + "\n" + value;
            }
        }
        public bool ServiceExistAsFile { get { return File.Exists( FullPathToFileToInstall ); } }

        string Lastoutput = "";
        private void RunCMDCommand( string command, string path)
        {
            // Setup/Initialize the command shell. This executes RegAsm.exe in a separate process
            // Also captures the standard output from the process.
            ProcessStartInfo procStart = new ProcessStartInfo("cmd", "/c " + command);
            procStart.WorkingDirectory = path;
            procStart.RedirectStandardOutput = true;
            procStart.UseShellExecute = false;
            procStart.CreateNoWindow = true;
            Process proc = new Process();
            proc.StartInfo = procStart;
            proc.Start();
            // get the standard output
            Lastoutput = proc.StandardOutput.ReadToEnd();
            StatusMessage = Lastoutput;
            proc.Close();
        }

        private bool LocateFramework( ref string frameworkpath ) 
        {
            string regasmpath = "\\Microsoft.NET\\Framework\\v4.0.30319\\RegAsm.exe";
            frameworkpath = System.Environment.ExpandEnvironmentVariables("%systemroot%");
            frameworkpath = frameworkpath + regasmpath;

            // RegAsm is checked first, so when both files are missing only the RegAsm message is
            // recorded.
            if ( !File.Exists( frameworkpath ) )
            {
                StatusMessage = "RegAsm.exe -- NOT FOUND in Microsoft.NET Framework";
                return false;
            }
            else if (!ServiceExistAsFile)
            {
                StatusMessage = FileToInstall + "-- NOT FOUND";
                return false;
            }
            return true;
        }
        public bool InstalService() 
        {
            bool iOk = false;
            try
            {
                string framework = "";
                if ( LocateFramework( ref framework ) )
                {
                    StatusMessage = "Avinstallation " + FileToInstall + " ...";
                    // The bare file name resolves because the working directory is PathToAssembly;
                    // unregistering first drops any earlier registration before /codebase
                    // registers again.
                    RunCMDCommand( framework + " /u \"" + FileToInstall + "\"", PathToAssembly );
                    StatusMessage = "Installing " + FileToInstall + " ...";
                    RunCMDCommand( framework + " /codebase \"" + FileToInstall + "\"", PathToAssembly );

                    // Success rests only on the register run's output containing this text; other
                    // wording counts as failure.
                    iOk = Lastoutput.Contains( "Typerna registrerades" );
                }
            }
            catch ( Exception e ) 
            { 
                StatusMessage = "*** FAIL Exception: " + e.Message; 
            }
            // The log is written after success, a failed check or a caught exception alike.
            LogToFile();
            return iOk;
        }
        public void LogToFile()
        {
            DateTime time = DateTime.Now;
            // The log stands beside the assembly, named from its upper-cased file name without the
            // extension, so "a.dll" gives "A_Install.log".
            string logFile = Path.Combine( PathToAssembly, Path.GetFileNameWithoutExtension( FileToInstall ).ToUpper() + "_Install.log" );
            string StatusLine = new String( '-', 20 );
            // With false as the second argument the writer overwrites, so ClearLog starts a fresh
            // log instead of appending.
            using ( StreamWriter w = new StreamWriter( logFile, !ClearLog ) )
            {
                w.WriteLine( "\n{0}\n--- Install Type Lib \t{1}\n{2}", StatusLine, time.ToString( "yyMMdd HHmm" ), StatusLine );
                w.WriteLine( StatusMessage );
                w.WriteLine( "\n{0}", StatusLine );
            }
        }
    }

}
