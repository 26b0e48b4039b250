// Part of the stand-in for the DevExpress WPF suite: the data grid.
using System.Windows.Controls;

namespace DevExpress.Xpf.Grid
{
    /// <summary>
    /// A data grid.
    /// </summary>
    public class GridControl : DataGrid
    {
    }
}
