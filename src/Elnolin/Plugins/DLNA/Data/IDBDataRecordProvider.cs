using System.Collections.Generic;
using System.Data.Common;
using System.Data.Objects;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Search Interface 
    /// </summary>
    public interface IDBDataRecordProvider
    {
        /// <summary>
        /// Searches playback objects in the database
        /// </summary>
        /// <param name="queryString">A valid query string in Entity SQL</param>
        /// <param name="parameters">The ObjectParameter[] object that represents a list of parameters to use for the query. This parameter is optional.</param>
        /// <returns>List of records matching the specified criteria</returns>
        IList<DbDataRecord> Search(string queryString, params ObjectParameter[] parameters);
    }
}
