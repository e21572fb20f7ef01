// Stand-in for the AutoMate host: the dataset a step hands back to the task.
using System.Collections.Generic;

namespace AutoMate.Plugins.Types
{
    /// <summary>
    ///     A table of named columns and rows of values.
    /// </summary>
    public class DataSet
    {
        public DataSet(params string[] columns)
        {
            Columns = columns;
        }

        public string[] Columns { get; }

        public List<object[]> Rows { get; } = new List<object[]>();

        public object[] CreateRow(params object[] values)
        {
            return values;
        }
    }
}
