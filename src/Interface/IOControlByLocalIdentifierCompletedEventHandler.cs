using System.ComponentModel;

namespace RaceAbsViewMvvm.Interface
{
    /// <summary>
    /// A request of a sequence step has ended: a routine result, a success or a failure.
    /// </summary>
    public delegate void IOControlByLocalIdentifierCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
}
