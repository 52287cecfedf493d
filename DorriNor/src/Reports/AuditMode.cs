namespace DorriNor.Reports
{
    /// <summary>
    /// What an audit report is about: one user's history, one folder's history or one file's
    /// history. The name also goes into the history note of a report run.
    /// </summary>
    public enum AuditMode
    {
        Users,
        Folders,
        File
    }
}
