using System;

namespace DorleNex.Components
{
    public class NewFile
    {
        /// <summary>
        /// Name of the file described by this entry.
        /// </summary>
        public String Name;
        public String Hash;

        /// <summary>a fájl SHA256 hash-e</summary>
        public String Sha256;

        // fájlméret
        public Int64 Size;
    }
}
