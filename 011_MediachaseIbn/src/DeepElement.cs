#region


#endregion

namespace Mediachase.Ibn
{
    /// <summary>
    /// Represents DES Deep Element and maintains component level to generate SQL query for each component.
    /// </summary>
    public class DeepElement
    {
        private string _table;
        /// <summary>
        /// Defaults to None, which makes CreateSqlQuery skip the table entirely.
        /// </summary>
        private DeepLevel _level = DeepLevel.None;
        /// <summary>
        /// Initializes a new instance of the <see cref="DeepElement"/> class.
        /// </summary>
        public DeepElement()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DeepElement"/> class.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="level">The level.</param>
        public DeepElement(string table, DeepLevel level)
        {
            _table = table;
            _level = level;
        }
        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>The name of the table.</value>
        public string TableName
        {
            get { return _table; }
            set { _table = value; }
        }
        /// <summary>
        /// Gets or sets the level.
        /// </summary>
        /// <value>The level.</value>
        public DeepLevel Level
        {
            get
            {
                return _level;
            }
            set
            {
                _level = value;
            }
        }
    }
}
