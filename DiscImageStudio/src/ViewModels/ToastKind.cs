/*
 * Toast notification categories, Info through Error, numbered 0 to 3.
 */
namespace DiscImageStudio.ViewModels
{
    public enum ToastKind
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
    }
}
