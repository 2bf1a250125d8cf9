using ReactiveUI;

namespace QuaroVex.UI.Views.Base
{
    /// <summary>
    /// The base of the routed views: a ReactiveUserControl of the view's view model.
    /// </summary>
    public class BaseControl<TViewModel> : ReactiveUserControl<TViewModel> where TViewModel : class
    {
    }
}
