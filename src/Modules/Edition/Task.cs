/*
 * Editing task kinds; None, the zero value, is the default.
 */
namespace PelbeTro.Comic.Modules.Edition
{
    public enum Task
    {
        None,
        MoveBalloon,
        MoveHandle,
        EditText
    }
}
