using System;

namespace DorleNex.Components
{
    /// <summary>
    /// Egy fájl utoljára ellenőrzött állapota (méret, utolsó módosítás, hash).
    /// </summary>
    class CacheEntry
    {
        public Int64 Size;
        /// <summary>
        /// Size and Ticks are kept together with the hash for the file's last check.
        /// </summary>
        public Int64 Ticks;  // utolsó módosítás (UTC tick)
        public String Hash;  // utoljára számolt hash
    }
}
