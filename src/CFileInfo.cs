using System.IO;               // Requied by StreamReader
using System.Text;             // Requried by StringBuilder
using System.Text.RegularExpressions;  // Required for RegEx
using System.Collections;      // Required For ArrayList

namespace PackFiles
{
    /// <summary>
    /// One packing-list entry. ID and Length are filled while parsing the list; Offset is only set
    /// when the header is written.
    /// </summary>
    public class CFileInfo
    {
        public string FullPath;      // File's full path
        public string OriginalPath;  // File's original path
        public ushort ID;            // File's ID
        /// <summary>
        /// Absolute position in the destination file, not relative to the header address.
        /// </summary>
        public uint   Offset;        // File's offset instead of entire image
        /// <summary>
        /// Holds the source size cast to uint, so it is only meaningful for files below 4 GB.
        /// </summary>
        public uint   Length;        // File's length
    }

}
