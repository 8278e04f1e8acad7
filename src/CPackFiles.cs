/*
 * Builds a packed image inside a destination file from a text list of ID and path pairs. DoPack
 * runs ParseFileList to collect one CFileInfo per usable line. It then runs WritePackedFile to
 * write a header at the chosen address followed by the file contents, and finally DisplayInfo to
 * print the layout. Offsets are assigned only during writing, so DisplayInfo depends on
 * WritePackedFile having run first. Multi-byte header fields go through WriteUShort and WriteUInt,
 * which apply the byte swap chosen at construction.
 */
using System;
using System.Collections;
using System.IO;             // Requied by StreamReader

namespace PackFiles
{
    public class CPackFiles
    {
        private CPackFiles()
        {
        }
        
        /// <summary>
        /// A true bSwapByte makes the header big endian. The address is parsed here, so a malformed
        /// one throws from the constructor instead of returning an e_IF code. For example, "0x100"
        /// becomes 256 through the hex branch and "256" through the decimal branch.
        /// </summary>
        public CPackFiles( string sourceFN, string destFN, string destAdd, bool bSwapByte )
        {
            m_sourceFN = sourceFN;
            m_destFN   = destFN;
            
            m_isSwapByte  = bSwapByte;
            
            string head = destAdd.Length >= 2 ? destAdd.Substring(0,2) : destAdd;
            if (head.CompareTo(HEX_HEAD1)==0 || head.CompareTo(HEX_HEAD2)==0)
            {
                // Only the digits after the prefix are parsed as hex; with nothing after "0x", the
                // empty string makes int.Parse throw.
                m_destAdd      = int.Parse(destAdd.Substring(2,destAdd.Length-2),System.Globalization.NumberStyles.AllowHexSpecifier|System.Globalization.NumberStyles.AllowLeadingWhite|System.Globalization.NumberStyles.AllowTrailingWhite);
            }
            else
            {
                m_destAdd      = int.Parse(destAdd);
            }
                
        }
        
        /// <summary>
        /// A parse failure returns its code before the destination is opened, so a bad list leaves
        /// the target untouched. Any exception, such as an unreadable source or a hex ID too long
        /// for int, is printed and reported as ERR_OTHER.
        /// </summary>
        public e_IF DoPack()
        {
            try
            {
                ArrayList infoArray = new ArrayList();
                
                e_IF ret ;

                ret = ParseFileList(infoArray);
                
                if(ret != e_IF.OK)
                    return ret ;
                
                ret = WritePackedFile(infoArray);
                
                
                // Relies on the offsets that WritePackedFile stored in each CFileInfo.
                DisplayInfo(infoArray);
                
                return ret ;
            }
            
            catch (Exception ex)
            {
                Console.WriteLine("{0}", ex.Message);
                
                return e_IF.ERR_OTHER ;
            }    
        }

        /// <summary>
        /// Reads the list line by line and appends one CFileInfo per usable line. Each line holds
        /// an ID, then a space or tab, then a path. The ID is either 0x-prefixed hex or decimal
        /// with an optional sign. The first bad line stops parsing with an error code and leaves
        /// InfoArray partly filled.
        /// </summary>
        public e_IF ParseFileList(ArrayList InfoArray)
        {            
            if (!System.IO.File.Exists(m_sourceFN))
                return e_IF.ERR_FILE_LIST_NOTEXIST;
            
            using StreamReader readFile = System.IO.File.OpenText(m_sourceFN);
            
            string strLine;
            
            while ((strLine = readFile.ReadLine()) != null)
            {
                // Lines of two characters or fewer are skipped both before and after comment
                // stripping.
                if (strLine.Length > 2)
                {
                    // Remove comments.
                    int iStart;
                    // "//" is searched for anywhere on the line, so a path containing it is cut at
                    // that point.
                    if ((iStart=strLine.IndexOf("//"))==0)
                    {
                        strLine = string.Empty;
                        
                    }
                    else if (iStart > 0)
                    {
                        strLine = strLine.Substring(0,iStart);
                    }
                    
                    // Trim
                    strLine = strLine.Trim();
                    
                    if (strLine.Length > 2)
                    {
                        Console.WriteLine("Processing \"{0}\" ... ", strLine );
                    
                        // Store the file's info
                        CFileInfo fileInfo = new CFileInfo();
                        
                        // Parse file's ID
                        int iIDLength = 0;
                        
                        // Parse ID and the file path
                        int iFilePathStart = 0;
                        char t;
                        // Example: "0x1A data.bin" gives iIDLength=2, ID 0x1A, and a path
                        // starting at the space.
                        if (strLine.Length>=2 && (strLine.Substring(0,2).CompareTo(HEX_HEAD1)==0 || strLine.Substring(0,2).CompareTo(HEX_HEAD2)==0))
                        {
                            iFilePathStart += 2;
                            
                            while ( iFilePathStart < strLine.Length)
                            {
                                t = char.ToLower(strLine[iFilePathStart]);
                                
                                if ((t >= 'a' && t <= 'f') || (t >= '0' && t <= '9'))  
                                {
                                    // Counts the digit characters; it becomes the substring length
                                    // for the parse below.
                                    iIDLength ++;
                                }
                                else if (t == ' ' || t == '\t')
                                {
                                    break;
                                }
                                else
                                {
                                    return e_IF.ERR_FILE_ID ;
                                }
                                iFilePathStart ++;
                            }
                            if (iIDLength==0)
                                return e_IF.ERR_FILE_ID ;
                            
                            // The line is already trimmed, so a break on the separator always
                            // leaves at least one path character after it. A line with no
                            // separator ends the loop with iFilePathStart equal to Length and
                            // lands here.
                            if (iFilePathStart >= strLine.Length - 1)
                                return e_IF.ERR_SORCE_NOTEXIST ;

                            // int.Parse takes at most eight hex digits here; the ushort cast keeps
                            // only the low 16 bits, so 0x12345 becomes 0x2345.
                            fileInfo.ID = (ushort) int.Parse(strLine.Substring(2,iIDLength), System.Globalization.NumberStyles.AllowHexSpecifier|System.Globalization.NumberStyles.AllowLeadingWhite|System.Globalization.NumberStyles.AllowTrailingWhite);
                        }
                        else
                        {
                            // A leading sign counts toward iIDLength so that the Substring includes
                            // it. A lone sign is accepted as the ID length but then fails in
                            // int.Parse.
                            if (strLine[0]=='+' || strLine[0]=='-')
                            {
                                iFilePathStart ++ ;
                                iIDLength ++ ;
                            }
                            
                            while ( iFilePathStart < strLine.Length)
                            {
                                t = strLine[iFilePathStart];
                                
                                if (t >= '0' && t <= '9')  
                                {
                                    iIDLength ++;
                                }
                                else if (t == ' ' || t == '\t')
                                {
                                    break;
                                }
                                else
                                {
                                    return e_IF.ERR_FILE_ID ;
                                }
                                iFilePathStart ++;
                            }
                            if (iIDLength==0)
                                return e_IF.ERR_FILE_ID ;
                            
                            if (iFilePathStart >= strLine.Length - 1)
                                return e_IF.ERR_SORCE_NOTEXIST ;

                            // Example: "+12\tx.bin" gives iIDLength 3 and parses "+12". The ushort
                            // cast wraps values out of range, so -1 becomes 0xFFFF and 70000
                            // becomes 4464.
                            fileInfo.ID = (ushort) int.Parse(strLine.Substring(0,iIDLength));
                        }
                                        
                        
                        // Original Path
                        fileInfo.OriginalPath = strLine.Substring(iFilePathStart ).Trim();
                        if (fileInfo.OriginalPath.Length == 0)
                            return e_IF.ERR_SORCE_NOTEXIST ;
                            
                        // Relative paths resolve against the process's current directory, not the
                        // folder of the list file.
                        string fullpath = Path.GetFullPath( fileInfo.OriginalPath );
                        
                        if (!System.IO.File.Exists( fullpath ))
                            return e_IF.ERR_SORCE_NOTEXIST ;
                            
                        // The length is captured now, and WritePackedFile later copies exactly
                        // this many bytes.
                        fileInfo.Length = (uint) (new FileInfo(fullpath)).Length;
                        fileInfo.FullPath = fullpath;
                        
                        InfoArray.Add( fileInfo );
                    }
                }
            }
            
            readFile.Close();
            
            return e_IF.OK ;
        }
        
        /// <summary>
        /// Layout starting at m_destAdd: a 2-byte file count, then a 10-byte entry per file (2-byte
        /// ID, 4-byte absolute offset, 4-byte length), then the file bodies at those offsets.
        /// OpenOrCreate keeps existing content, so bytes outside the written range, including
        /// anything before the address, are preserved.
        /// </summary>
        public e_IF WritePackedFile(ArrayList InfoArray)
        {
            using FileStream    writeFile   = new FileStream(m_destFN, FileMode.OpenOrCreate,FileAccess.ReadWrite );
            BinaryWriter  fileWriter  = new BinaryWriter(writeFile);
            
            fileWriter.Seek(m_destAdd, SeekOrigin.Begin);
            
            // File Amount
            ushort fileAmount = (ushort) InfoArray.Count ;
            
            WriteUShort(fileWriter, fileAmount);
            
            // Calculate File Starting Address.
            
            uint fileStart = (uint) fileWriter.Seek(0, SeekOrigin.Current) ;
            
            // Example: address 0x100 with three files puts the count at 0x100, the entries from
            // 0x102, and the first body at 0x102 + 30 = 0x120.
            fileStart += (uint) (InfoArray.Count * 10 );
            
            // Align File Start Address...
            fileStart = (fileStart+OFFSET_ALIGNMENT-1)/OFFSET_ALIGNMENT*OFFSET_ALIGNMENT;

            
            // Write each file information
            for (int i=0 ; i < InfoArray.Count; i ++)
            {
                CFileInfo fileInfo = (CFileInfo)InfoArray[i];
                
                // Offsets are absolute positions in the destination file, not relative to
                // m_destAdd. Continuing the example, lengths of 5 and 8 give offsets 0x120 and
                // 0x125.
                fileInfo.Offset = fileStart ;
                
                WriteUShort(fileWriter, fileInfo.ID);
                WriteUInt( fileWriter, fileInfo.Offset);
                WriteUInt( fileWriter, fileInfo.Length);
                
                // Align File Start Address...
                fileStart += (fileInfo.Length+OFFSET_ALIGNMENT-1)/OFFSET_ALIGNMENT*OFFSET_ALIGNMENT;
            }
            
            
            // Write all file
            for (int i=0 ; i < InfoArray.Count; i ++)
            {
                CFileInfo fileInfo = (CFileInfo)InfoArray[i];
                
                // Move to file's starting address
                fileWriter.Seek((int)fileInfo.Offset, SeekOrigin.Begin);
            
                // Read Source File
                using FileStream    readFile   = new FileStream(fileInfo.FullPath, FileMode.Open,FileAccess.Read );
                BinaryReader  fileReader = new BinaryReader(readFile);
                
                // If a source file shrank after parsing, ReadByte throws at end of stream and
                // DoPack reports ERR_OTHER.
                for (uint j=0 ; j < fileInfo.Length ; j ++)
                {
                    // Copy each byte
                    WriteByte(fileWriter,fileReader.ReadByte());
                }
                
                fileReader.Close();
                
                readFile.Close();
            }
            
            writeFile.Close();
            
            return e_IF.OK;
        }
        
        public string ToKBytes(uint Bytes )
        {            
            double Kbytes = Bytes/1024.0;
            
            // The "###.0" pattern drops a leading zero: 1536 gives "1.5", 512 gives ".5" and 0
            // gives ".0".
            return Kbytes.ToString("###.0");
        }
        
        public void DisplayInfo(ArrayList InfoArray)
        {
            Console.WriteLine("-------------------------------------------------------------------------------");
            
            for (int i=0 ; i < InfoArray.Count; i ++)
            {
                CFileInfo fileInfo = (CFileInfo)InfoArray[i];
     
                // The end is Offset + Length - 1, so an empty file shows an end one below its
                // start.
                Console.WriteLine("{0,2}. ID=0x{1,4:X04}, start=0x{2,4:X04}, end=0x{3,4:X04}, length={4,4} KB, path={5}", 
                                        (i+1), fileInfo.ID, fileInfo.Offset, fileInfo.Offset+fileInfo.Length-1, ToKBytes(fileInfo.Length), fileInfo.OriginalPath);
            }
            
            uint Bytes;
            
            if (InfoArray.Count ==0)
            {
                Bytes = 0;
            }
            else
            {
                CFileInfo fileInfo = (CFileInfo)InfoArray[InfoArray.Count-1];
         
                // Span from the start of the header to the end of the last body, header included;
                // in the example above, 0x125 + 8 - 0x100 = 45 bytes.
                Bytes = (uint) (fileInfo.Offset + fileInfo.Length - m_destAdd );
            }
                   
            Console.WriteLine("   Total length: {0} KB",ToKBytes(Bytes));
            
            if (System.IO.File.Exists( m_destFN))
            {
                // This is the whole file's size, which may also count bytes before m_destAdd or
                // left over beyond the packed data.
                Bytes = (uint) (new FileInfo(m_destFN)).Length;
            }
            else
            {
                Bytes = 0 ;
            }
                   
            Console.WriteLine("   Target file length: {0} KB",ToKBytes(Bytes));
            
            Console.WriteLine("-------------------------------------------------------------------------------");
            
        }
        
        
        // Write ( unswap )
        public void WriteByte( BinaryWriter bw, byte data )
        {
            bw.Write(data);
        }
        
        /// <summary>
        /// BinaryWriter writes little endian, so swapping first stores the value big endian: 0x1234
        /// becomes 0x3412 and is written as the bytes 12 34.
        /// </summary>
        public void WriteUShort( BinaryWriter bw, ushort data )
        {
            if (m_isSwapByte)
            {
                data = (ushort)(((data >>   8) &   0xFF) | ((data << 8) & 0xFF00));
            }
            bw.Write(data);
        }
        
        public void WriteUInt( BinaryWriter bw, uint data )
        {
            if (m_isSwapByte)
            {
                // The high half is written first and each half is swapped, so 0x12345678 is
                // written as the bytes 12 34 56 78.
                WriteUShort( bw, (ushort)((data>>16)&0x0000FFFF) );
                WriteUShort( bw, (ushort)((data    )&0x0000FFFF) );
            }
            else
            {
                bw.Write(data);
            }
        }

        /// <summary>
        /// The body start and each body length are rounded up to a multiple of this value. A value
        /// of 1 adds no padding, and it must not be zero because it is a divisor. With 4, a 5-byte
        /// body would take 8 bytes.
        /// </summary>
        private uint OFFSET_ALIGNMENT = 1;
        
        // Members
        private string m_sourceFN, m_destFN;
        /// <summary>
        /// Position of the header in the destination, set once by the constructor; DisplayInfo also
        /// uses it as the base of its total.
        /// </summary>
        private int    m_destAdd;        
        private bool   m_isSwapByte;
        
            // Constants
        static private string HEX_HEAD1 = "0x";
        static private string HEX_HEAD2 = "0X";
    }
}
