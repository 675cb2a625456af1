namespace SelmeNex.AppForms
{
    /// <summary>
    /// Importing an exam; registered, not run on macOS.
    /// </summary>
    public class ImportFormWorkflow
    {
    }

    /// <summary>
    /// Extracting a student's responses; registered, not run on macOS.
    /// </summary>
    public class ExtractFormWorkflow
    {
    }
}
