/*
 * Three states of a step card, Pending, Active and Done, numbered 0 to 2.
 */
namespace DiscImageStudio.Controls
{
    public enum StepCardState
    {
        Pending = 0,
        Active = 1,
        Done = 2,
    }
}
