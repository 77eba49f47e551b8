/*
 * Shared base that gives derived view models ObservableObject's property-change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BroadcastClient.ViewModels
{
    public abstract class ViewModelBase : ObservableObject
    {
    }
}
