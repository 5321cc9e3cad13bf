/*
 * Reads the command-line arguments into a list of existing files and a log-clearing switch. Each
 * file is then passed to its own ZalnovioTypeLibController, which unregisters it, re-registers it
 * and writes a log. When a file fails, its status text is printed, and the console waits for a key
 * only if no file was given or any file failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace tlins
{
    class Program
    {
        static void Main( string[] args )
        {
            string ExeAssemblyName = "";
            List<string> ListWithAssemblyNames = new List<string>( );
            bool ClearLog = false;
            // Any argument starting with /A, in either case, sets ClearLog for every file,
            // wherever it appears; arguments that are neither the switch nor an existing file are
            // silently skipped.
            if ( args != null && args.Count() > 0 )
            {
                for ( int i = 0; i < args.Length; i++ )
                {
                    string argm = args[i];
                    if ( argm.ToUpper().StartsWith( "/A" ) )
                        ClearLog = true;
                    else if ( File.Exists( argm ) )
                    {
                        ExeAssemblyName = argm;
                        ListWithAssemblyNames.Add( ExeAssemblyName );
                    }
                }
            }
            // ExeAssemblyName is set only by an existing file, so an empty name means the list is
            // empty too.
            if ( ExeAssemblyName.Length == 0 )
            {
                Console.WriteLine( "******************************" );
                Console.WriteLine( "**** NOT ENOUGH PARAMTERS ****" );
                Console.WriteLine( "******************************" );
                Console.WriteLine( "\n...Press any Key to stop program..." ); Console.ReadKey();
                return;
            }
            Console.WriteLine( "*******************************" );
            Console.WriteLine( "**** Assembly Registration ****" );
            Console.WriteLine( "*******************************" );
            int iFailures = 0;
            foreach ( string AssemblyFile in ListWithAssemblyNames )
            {
                Console.WriteLine( AssemblyFile );
                // A fresh controller per file keeps one file's status text out of the next file's
                // output and log.
                ZalnovioTypeLibController tlController = new ZalnovioTypeLibController( AssemblyFile );
                tlController.ClearLog = ClearLog;
                if ( !tlController.InstalService() )
                {
                    Console.WriteLine( tlController.StatusMessage );
                    iFailures++;
                }
            }
            if ( iFailures > 0 )
            {
                Console.WriteLine( "\n...Press any Key to stop program..." ); Console.ReadKey();
            }
        }
    }
}
