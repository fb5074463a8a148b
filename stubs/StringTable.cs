// Stand-in: the string table that CdslUnPledgeExport reads its SQL, column names, file names and
// messages from is hidden from this source and not part of it. Get throws, so that export cannot
// run here.
using System;

namespace exportdemat
{
    internal static class StringTable
    {
        public static string Get(int tnId)
        {
            throw new NotSupportedException("String " + tnId + " is not available: the string table is not part of this source.");
        }
    }
}
