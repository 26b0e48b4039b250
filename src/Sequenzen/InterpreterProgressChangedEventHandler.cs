namespace RaceAbsViewMvvm.Sequenzen
{
    /// <summary>
    /// The interpreter has moved on to another command.
    /// </summary>
    public delegate void InterpreterProgressChangedEventHandler(object sender, InterpreterProgressEventArgs e);
}
