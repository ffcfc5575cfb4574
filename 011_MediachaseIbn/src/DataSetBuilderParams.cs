#region

using System;

#endregion

namespace Mediachase.Ibn
{
    /// <summary>
    /// Represented DataSetParams that store filters and deeps on loading transaction.
    /// </summary>
    public class DataSetBuilderParams
    {
        private FilterElementList _filters = new FilterElementList();
        private DeepElementList _deeps = new DeepElementList();
        /// <summary>
        /// -1 means no TOP limit is applied.
        /// </summary>
        private int _topLevel = -1;
        /// <summary>
        /// An empty sort leaves the query unsorted; any other value must pass the sort check in
        /// CreateSqlQuery.
        /// </summary>
        private string _sort = String.Empty;
        /// <summary>
        /// Initializes a new instance of the <see cref="DataSetBuilderParams"/> class.
        /// </summary>
        public DataSetBuilderParams()
        {
        }
        /// <summary>
        /// Gets the filters.
        /// </summary>
        /// <value>The filters.</value>
        public FilterElementList Filters
        {
            get { return _filters; }
        }
        /// <summary>
        /// Gets the deeps.
        /// </summary>
        /// <value>The deeps.</value>
        public DeepElementList Deeps
        {
            get { return _deeps; }
        }
        /// <summary>
        /// Gets or sets the top level.
        /// </summary>
        /// <value>The top level.</value>
        public int TopLevel
        {
            get { return _topLevel; }
            set { _topLevel = value; }
        }
        /// <summary>
        /// Gets or sets the sort.
        /// </summary>
        /// <value>The sort.</value>
        public string Sort
        {
            get { return _sort; }
            set { _sort = value; }
        }
    }
}
