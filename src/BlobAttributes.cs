/*
 * Holds a blob's create, modify and last-access times plus a numeric attribute mask, and converts
 * them to and from the text form "MOD=..., CREATE=..., ATTRIB=n". ToString writes both times in
 * invariant yyyy-MM-dd HH:mm:ss. Parse reads the same keys back. It returns null when a key or the
 * comma after a date is missing, and throws when a date or the attribute number does not parse.
 * The constructor stores every time in UTC.
 */
using System;
using System.Globalization;

namespace ReplicatorModule
{
    public class BlobAttributes
    {
        public DateTime CreateTime;
        public DateTime ModTime;
        public DateTime LastAccessTime;
        public long Attributes;

        public BlobAttributes(DateTime createTime, DateTime modTime, DateTime lastAccessTime, long attributes)
        {
            CreateTime = createTime.ToUniversalTime();
            ModTime = modTime.ToUniversalTime();
            LastAccessTime = lastAccessTime.ToUniversalTime();
            Attributes = attributes;
        }

        public static BlobAttributes Parse(string input)
        {
            DateTimeFormatInfo dtfi = DateTimeFormatInfo.InvariantInfo;

            // The MOD and CREATE values end at the next comma, but the ATTRIB value is taken to
            // the end of the string, so ATTRIB must come last.
            int pos = input.IndexOf("MOD=");
            if (pos < 0)
            {
                return null;
            }
            pos += "MOD=".Length;
            int n = input.IndexOf(",", pos);
            if (n < 0)
            {
                return null;
            }
            string firstDate = input.Substring(pos, n - pos);

            DateTime modTime = DateTime.Parse(firstDate, dtfi);
            // The time is turned into local time here and back into UTC by the constructor.
            modTime = modTime.ToLocalTime();

            // The text form has no access time, so LastAccessTime is set equal to the modify time.
            DateTime lastAccessTime = modTime;

            pos = input.IndexOf("CREATE=");
            if (pos < 0)
            {
                return null;
            }
            pos += "CREATE=".Length;
            n = input.IndexOf(",", pos);
            if (n < 0)
            {
                return null;
            }
            string secondDate = input.Substring(pos, n - pos);
            DateTime createTime = DateTime.Parse(secondDate, dtfi);
            createTime = createTime.ToLocalTime();

            pos = input.IndexOf("ATTRIB=");
            if (pos < 20)
            {
                return null;
            }
            pos += "ATTRIB=".Length;
            long attributes = long.Parse(input.Substring(pos));

            return new BlobAttributes(createTime, modTime, lastAccessTime, attributes );
        }

        public override string ToString()
        {
            return "MOD=" + ModTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) 
                + ", CREATE=" + CreateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) 
                + ", ATTRIB=" + Attributes;
        }
    }


}
