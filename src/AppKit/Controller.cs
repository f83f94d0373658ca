namespace TELTATRO.AppKit
{
    /// <summary>
    /// The base of the application's controllers: the objects that run a task with its dialogs.
    /// </summary>
    public class Controller
    {
    }
}
