/*
 * Integration tests that start the built tlins.dll through dotnet, each in a new temporary folder.
 * PATH is extended with the stubs folder, and systemroot points either at the Windows folder under
 * stubs or at an empty folder. Run writes one key to standard input, closes it, and returns the
 * exit code with the collected output. Sample assemblies are renamed copies of tlins.dll. Each
 * test then checks the console text and the NAME_Install.log files written beside the assemblies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace tlins.Tests
{
    // Runs the built tlins as a user does, in a fresh folder, with the stand-ins of stubs/ for
    // cmd.exe and RegAsm.exe.
    public class ProgramTests
    {
        /// <summary>
        /// The program under test is expected in the test output directory, beside the test
        /// assembly.
        /// </summary>
        static readonly string Tlins = Path.Combine( AppContext.BaseDirectory, "tlins.dll" );
        /// <summary>
        /// Computed once, when the type is first used; if no ancestor folder holds stubs, the
        /// search reaches the root, GetDirectoryName returns null and Path.Combine throws.
        /// </summary>
        static readonly string Stubs = FindStubs( AppContext.BaseDirectory );
        /// <summary>
        /// The default systemroot for a run; WithoutRegAsmLogsNotFoundAndWaits passes an empty
        /// folder instead.
        /// </summary>
        static readonly string SystemRoot = Path.Combine( Stubs, "Windows" );

        static string FindStubs( string dir )
        {
            while ( !Directory.Exists( Path.Combine( dir, "stubs" ) ) )
                dir = Path.GetDirectoryName( dir );
            return Path.Combine( dir, "stubs" );
        }

        static string NewFolder( )
        {
            // Each call gives a unique folder, so logs from earlier runs or other tests cannot
            // leak in; the folders are not deleted afterwards.
            return Directory.CreateTempSubdirectory( "tlins" ).FullName;
        }

        // With a terminal the run goes through script(1) and gets a key on its standard input;
        // without one, a Console.ReadKey fails the run.
        static (int, string) Run( string dir, string systemroot, bool terminal, params string[] args )
        {
            string[] command = new[] { Tlins }.Concat( args ).ToArray( );
            // script -q runs quietly, -e returns the child's exit code and -c takes the command
            // line, with the transcript discarded to /dev/null; each argument is single-quoted so
            // the shell keeps it as one word.
            ProcessStartInfo start = terminal
                ? new ProcessStartInfo( "script", new[] { "-qec", "dotnet " + String.Join( " ", command.Select( a => "'" + a + "'" ) ), "/dev/null" } )
                : new ProcessStartInfo( "dotnet", command );
            start.WorkingDirectory = dir;
            start.Environment["systemroot"] = systemroot;
            // The colon is the Unix PATH separator; putting Stubs first makes its programs win
            // over any of the same name.
            start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable( "PATH" );
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using ( Process proc = Process.Start( start ) )
            {
                // Closing standard input after one character lets a key read complete instead of
                // blocking the run.
                proc.StandardInput.Write( "x" );
                proc.StandardInput.Close();
                // Standard error is drained asynchronously while standard output is read, so
                // neither pipe can fill and stall the child.
                var error = proc.StandardError.ReadToEndAsync();
                string output = proc.StandardOutput.ReadToEnd();
                Assert.True( proc.WaitForExit( 60000 ), "tlins did not stop" );
                // Standard error is appended after standard output, so the order between the two
                // streams is not kept.
                return (proc.ExitCode, output + error.Result);
            }
        }

        static string NewAssembly( string dir, string name )
        {
            string path = Path.Combine( dir, name );
            File.Copy( Tlins, path );
            return path;
        }

        [Fact]
        public void RegistersEachAssemblyAndLogsBesideIt( )
        {
            string work = NewFolder( ), other = NewFolder( );
            NewAssembly( work, "Alpha.exe" );
            // Beta is given as a full path in another folder, so the test can check that its log
            // is written there and not in the working folder.
            string beta = NewAssembly( other, "Beta.dll" );
            (int code, string output) = Run( work, SystemRoot, false, "Alpha.exe", beta );
            Assert.True( code == 0, output );
            string version = FileVersionInfo.GetVersionInfo( Tlins ).FileVersion;
            foreach ( string log in new[] { Path.Combine( work, "ALPHA_Install.log" ), Path.Combine( other, "BETA_Install.log" ) } )
            {
                string text = File.ReadAllText( log );
                Assert.Contains( "Version\t" + version, text );
                Assert.Contains( "Avinstallation", text );
                Assert.Contains( "Typerna avregistrerades", text );
                Assert.Contains( "Typerna registrerades", text );
            }
        }

        [Fact]
        public void ReportsOnlyTheFailedFileAndWaits( )
        {
            string work = NewFolder( );
            NewAssembly( work, "Good.dll" );
            // Plain text with a .dll name.
            File.WriteAllText( Path.Combine( work, "Bad.dll" ), "no assembly" );
            (int code, string output) = Run( work, SystemRoot, true, "Good.dll", "Bad.dll" );
            string error = "RegAsm : error RA0000 : 'Bad.dll'";
            Assert.Contains( "Assembly\t'Bad.dll'", output );
            Assert.DoesNotContain( "Assembly\t'Good.dll'", output );
            // The error must appear, and it must come before the key prompt.
            Assert.True( output.IndexOf( error ) >= 0 && output.IndexOf( error ) < output.IndexOf( "Press any Key" ), output );
            Assert.Contains( error, File.ReadAllText( Path.Combine( work, "BAD_Install.log" ) ) );
            // A failed registration still ends with exit code 0.
            Assert.Equal( 0, code );
        }

        [Fact]
        public void WithoutAnExistingFileAsksForParametersAndWritesNoLog( )
        {
            string work = NewFolder( );
            (int code, string output) = Run( work, SystemRoot, true, "/A", "Missing.dll" );
            // The only file argument does not exist.
            Assert.Contains( "NOT ENOUGH PARAMTERS", output );
            Assert.Contains( "Press any Key", output );
            // No log or other file may be created in this case.
            Assert.Empty( Directory.GetFiles( work ) );
            Assert.Equal( 0, code );
        }

        [Fact]
        public void WithoutRegAsmLogsNotFoundAndWaits( )
        {
            string work = NewFolder( );
            NewAssembly( work, "Good.dll" );
            (int code, string output) = Run( work, NewFolder( ), true, "Good.dll" );
            Assert.Contains( "RegAsm.exe -- NOT FOUND in Microsoft.NET Framework", File.ReadAllText( Path.Combine( work, "GOOD_Install.log" ) ) );
            Assert.Contains( "Press any Key", output );
            Assert.Equal( 0, code );
        }

        [Fact]
        public void SlashAStartsTheLogAnewAndOtherwiseItIsAppended( )
        {
            string work = NewFolder( );
            // Splitting on the entry header gives one more piece than there are headers, e.g. two
            // entries give three pieces, hence the minus one.
            Func<int> entries = ( ) => File.ReadAllText( Path.Combine( work, "GOOD_Install.log" ) ).Split( "Install Type Lib" ).Length - 1;
            NewAssembly( work, "Good.dll" );
            Run( work, SystemRoot, false, "/A", "Good.dll" );
            Run( work, SystemRoot, false, "/A", "Good.dll" );
            // The second /A run replaced the first run's entry instead of adding to it.
            Assert.Equal( 1, entries( ) );
            Run( work, SystemRoot, false, "Good.dll" );
            Assert.Equal( 2, entries( ) );
        }
    }
}
