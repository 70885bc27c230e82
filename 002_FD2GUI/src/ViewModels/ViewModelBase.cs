/*
 * Common ReactiveObject base that gives view models ReactiveUI change notification.
 */
using ReactiveUI;

namespace FD2GUI.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
