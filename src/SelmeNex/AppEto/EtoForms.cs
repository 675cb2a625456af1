namespace SelmeNex.AppEto
{
    /// <summary>
    /// The app's forms; registered, not shown on macOS.
    /// </summary>
    public class EtoExtractStudentResponseForm
    {
    }

    public class EtoImportForm
    {
    }

    public class EtoUnlockForm
    {
    }
}
