using System;
using System.Data;
using System.IO;

namespace Renlera.Common.Para
{
    /// <summary>
    /// The parameter dump that ships with the library (DecCustoms.xml beside it).
    /// </summary>
    public class DumpManager
    {
        public static readonly DumpManager Instance = new DumpManager();

        private DataTable decCustoms;

        /// <summary>
        /// The declaration-customs parameter table (CUSTOMS_CODE, CUSTOMS_FLAG_STATUS); the
        /// caller picks the row of customsCode.
        /// </summary>
        public DataTable GetDecCustomsInfo(string customsCode)
        {
            if (decCustoms == null)
            {
                DataSet dump = new DataSet();
                dump.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DecCustoms.xml"));
                decCustoms = dump.Tables["DEC_CUSTOMS"];
            }
            return decCustoms;
        }
    }
}
