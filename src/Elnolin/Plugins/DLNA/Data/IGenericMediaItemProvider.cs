using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Nero.Framework.MediaLibrary;
using Nero.MediaLibrary;
using System.Data.Objects;
using System.Windows.Threading;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Interface of IGenericMediaItemProvider 
    /// </summary>
    public interface IGenericMediaItemProvider
    {
        /// <summary>
        /// Searches Generdic items in the database
        /// </summary>
        /// <param name="queryString">A valid query string in Entity SQL</param>
        /// <param name="parameters">The ObjectParameter[] object that represents a list of parameters to use for the query. This parameter is optional.</param>
        /// <returns>List of records matching the specified criteria</returns>
        IList<IGenericMediaItem> Search(string queryString, params ObjectParameter[] parameters);
    }
}
