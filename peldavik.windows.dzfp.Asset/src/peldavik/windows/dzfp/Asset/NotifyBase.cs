/*
 * Lets derived classes raise INotifyPropertyChanged notifications through one helper that
 * listeners such as data bindings subscribe to.
 */
using System.ComponentModel;

namespace peldavik.windows.dzfp.Asset
{
  public class NotifyBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
    public void DoNotify(string propName = "")
    {
      // Copying the handler to a local keeps it from becoming null between the check and the call.
      var onPropChanged = PropertyChanged;
      onPropChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
  }
}
