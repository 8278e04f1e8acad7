/*
 * Command-line entry point. It strips the byte-order switches from the arguments, then dispatches
 * on how many arguments remain. Zero or any unexpected count prints the help text. One argument
 * prints the version when it ends in /V or /v. Exactly three are handed to CPackFiles as list,
 * address and destination. A failure on that path becomes an e_IF code, is reported on standard
 * error with the help text, and the process exits with 1; only a successful pack exits with 0.
 */
using System;
using System.IO;               // Requied by StreamReader
using System.Text;             // Requried by StringBuilder
using System.Text.RegularExpressions;  // Required for RegEx
using System.Collections;      // Required For ArrayList

namespace PackFiles
{
    // Parameter indec
    public enum t_PAR_ARG
    {
        /// <summary>
        /// Positions within the arguments left after the endian switches are removed, not within
        /// the raw command line.
        /// </summary>
        PA_SOURCE_FN     = 0,
        PA_DEST_ADD      = 1,
        PA_DEST_FN       = 2,

        /// <summary>
        /// Required number of remaining arguments for a pack run; Main's switch uses it as a case
        /// label.
        /// </summary>
        PA_COUNT         = 3
    };

    // Error Code
    public enum e_IF
    { 
        OK                    = 0 ,
        ERR_DEST_NOTEXIST     = 1 ,
        ERR_FILE_LIST_NOTEXIST= 2 ,
        ERR_SORCE_NOTEXIST    = 3 ,
        ERR_DEST_SIZETOOSMALL = 4 ,
        ERR_FILE_ID           = 5 ,
        /// <summary>
        /// Default result when packing throws before returning; GetErrMsg has no specific text for
        /// it.
        /// </summary>
        ERR_OTHER             = 6 ,
    };

    class CMain
    {
        /// Version
        public static string PROG_VER  = "1.3";
        public static string PROG_DATE = "2006.09.06";

        /// Help
        static string[] helps = 
                                       { 
            /*00*/  "=============================================================================================",
            /*01*/  "PackFiles: Pack binary files into another.",	
            /*02*/  "",
            /*03*/  "Usage:",
            /*04*/  "PackFiles.exe [-BigEndian] PackList.txt Address DestFile.",
            /*05*/  "\t-BigEndian: Optional byte order. Header of DestFile is saved in big endian. Default is little endian.",
            /*06*/  "\tPackList.txt: The packing list. A text file that lists the paths line by line.",
            /*07*/  "\tAddress: The starting address on the DestFile to save the packing files. It must be 0xHex or Decimal.",
            /*08*/  "\tDestFile: The path of target file.",
            /*09*/  "PackFiles.exe /? : Show this help.",
            /*10*/  "PackFiles.exe /V : Show version info."
        };
        
        [STAThread]
        static int Main( string[] OrgArgs )
        {
            // True (the default) writes the header in little endian; CPackFiles takes the inverse
            // as its byte-swap flag.
            bool IsLittleEndian = true;
            ArrayList ARGs = new ArrayList();
            
            // Parse arguments
            int i;
            for ( i=0; i<OrgArgs.Length; i++ )
            {
                // Switches are matched case-insensitively anywhere on the command line and the
                // last one wins, so "-bigendian x -littleendian" ends up little endian.
                if (OrgArgs[i].ToLower().CompareTo("-bigendian")==0)
                {
                    IsLittleEndian = false;
                }
                else if (OrgArgs[i].ToLower().CompareTo("-littleendian")==0)
                {
                    IsLittleEndian = true;
                }
                else
                {
                    ARGs.Add(OrgArgs[i]);
                }
            }
            
            string[] args = (string[])ARGs.ToArray(typeof(string));
            switch (args.Length)
            {
                case 0:
                    showUsage();
                    break;

                case 1:
                    // Only the suffix is checked, so any single argument ending in /V shows the
                    // version; /? and every other single argument fall back to the help.
                    if (args[0].EndsWith("/V") || args[0].EndsWith("/v"))
                    {
                        showVersion();
                    }
                    else
                    {
                        showUsage();
                    }
                    break;

                case (int)t_PAR_ARG.PA_COUNT:
                    // Stays ERR_OTHER if the constructor or DoPack throws, so that failure still
                    // reaches the error branch below.
                    e_IF eRet = e_IF.ERR_OTHER;
                    
                    try
                    {
                        CPackFiles cPackFiles = new CPackFiles( args[(int)t_PAR_ARG.PA_SOURCE_FN], args[(int)t_PAR_ARG.PA_DEST_FN], args[(int)t_PAR_ARG.PA_DEST_ADD], IsLittleEndian == false );    

                        eRet = cPackFiles.DoPack();
                    
                    }
                    catch
                    {
                        // The constructor throws here when the address is neither decimal nor
                        // 0x-prefixed hex, for example "0x" alone or "12k".
                        Console.Error.WriteLine("Error: Wrong destination address format or failed to read/write file!");
                    }
                    
                    if (eRet != e_IF.OK)
                    {
                        Console.Error.WriteLine("### " + GetErrMsg(eRet) );
                        showUsage();
                    }
                    else
                    {
                        return 0;
                    }    
                    break;
                
                default:
                    showUsage();
                    break;
            }
            
            // Reached by the help, version, bad-argument and failed-pack paths alike, so all of
            // them exit with 1.
            return 1;            
        }
        
        static private void showVersion()
        {
            Console.WriteLine("Version: "+PROG_VER);
            Console.WriteLine("Release: "+PROG_DATE);
        }
        
        static private void showUsage()
        {
            for ( int i = helps.GetLowerBound(0); i <= helps.GetUpperBound(0); i++ )
            {
                Console.WriteLine( helps[i] );
            }
        }
        
        static public String GetErrMsg( e_IF errNo )
        {
            switch (errNo)
            {
                case e_IF.ERR_DEST_NOTEXIST:
                    return "Error: Dest file not exist!";
                case e_IF.ERR_SORCE_NOTEXIST:
                    return "Error: Source file not exist!";
                case e_IF.ERR_DEST_SIZETOOSMALL:
                    return "Error: Dest size too small!";
                case e_IF.ERR_FILE_ID:
                    return "File ID error!";
                case e_IF.ERR_FILE_LIST_NOTEXIST:
                    return "File list not exist!";
            }
            // OK and ERR_OTHER both fall through to this generic text.
            return "Error!";
        }        
        
    } // class CMain
    
}
