/*
 * Three failure scopes with explicit values, ordered from presentation to fatal.
 */
namespace AlsaNor.Desktop.Diagnostics;

public enum FailureScope
{
    Presentation = 0,
    SaleDraftMutation = 1,
    Fatal = 2,
}
