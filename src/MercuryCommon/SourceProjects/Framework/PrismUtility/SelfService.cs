/*
 * A base for services that raise property-change notifications and pull their collaborators from
 * the process-wide CommonServiceLocator.
 */
using System.ComponentModel;
using CommonServiceLocator;

namespace CalroVex.PrismUtility
{
    public abstract class SelfService<T> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// ServiceLocator.Current is looked up on every call, and it needs a provider set through
        /// SetLocatorProvider before the first call.
        /// </summary>
        protected TService Resolve<TService>() => ServiceLocator.Current.GetInstance<TService>();
    }
}
